using System;
using System.Collections.Generic;

namespace OpenSketch.Sw.Core
{
    // A rigid placement: p' = R p + T, with R row by row and T in millimetres.
    public struct Pose
    {
        public double[] R;
        public Vec3 T;

        public static Pose Identity => new Pose { R = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, T = Vec3.Zero };

        public Vec3 Rotate(Vec3 v) => new Vec3(R[0] * v.X + R[1] * v.Y + R[2] * v.Z,
                                               R[3] * v.X + R[4] * v.Y + R[5] * v.Z,
                                               R[6] * v.X + R[7] * v.Y + R[8] * v.Z);
        public Vec3 Apply(Vec3 p) => Rotate(p) + T;

        // Rotation in degrees about X, then Y, then Z (fixed axes): R = Rz * Ry * Rx.
        public static Pose FromEuler(Vec3 position, Vec3 rotationDeg)
        {
            double a = Units.Rad(rotationDeg.X), b = Units.Rad(rotationDeg.Y), c = Units.Rad(rotationDeg.Z);
            double ca = Math.Cos(a), sa = Math.Sin(a), cb = Math.Cos(b), sb = Math.Sin(b), cc = Math.Cos(c), sc = Math.Sin(c);
            return new Pose
            {
                R = new[]
                {
                    cc * cb, cc * sb * sa - sc * ca, cc * sb * ca + sc * sa,
                    sc * cb, sc * sb * sa + cc * ca, sc * sb * ca - cc * sa,
                    -sb,     cb * sa,                cb * ca,
                },
                T = position,
            };
        }

        // The 3x4 matrix [R | T] row by row.
        public List<object> ToList12()
        {
            var l = new List<object>();
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) l.Add(Math.Round(R[i * 3 + j], 9));
                l.Add(Math.Round(i == 0 ? T.X : i == 1 ? T.Y : T.Z, 6));
            }
            return l;
        }
    }
}
