using System;

namespace OpenSketch.Sw.Core
{
    // An in-plane sketch frame: local coordinates are (u, v), model coordinates are origin + u*X + v*Y.
    // X and Y are right-handed with N.
    public struct SketchFrame
    {
        public Vec3 O, X, Y, N;   // N is the face normal, i.e. the extrude direction

        public SketchFrame(Vec3 origin, Vec3 xdir, Vec3 normal)
        {
            N = normal.Unit();
            // Removing the component along N keeps X in the sketch plane even when xdir is tilted.
            var x = xdir - N * xdir.Dot(N);         // project into the plane
            // If xdir is parallel to the normal its projection vanishes, so any perpendicular is
            // used instead.
            X = x.Length < 1e-12 ? Perp(N) : x.Unit();
            // N cross X gives Y, so (X, Y, N) is right-handed and unit length.
            Y = N.Cross(X);
            O = origin;
        }

        public Vec3 ToModel(double u, double v) => O + X * u + Y * v;
        public (double u, double v) ToLocal(Vec3 p) { var d = p - O; return (d.Dot(X), d.Dot(Y)); }

        // Any unit vector perpendicular to n.
        public static Vec3 Perp(Vec3 n)
        {
            // Below 0.9 the X axis cannot be almost parallel to n; otherwise the Y axis is used,
            // which keeps the projection from collapsing to zero.
            var axis = System.Math.Abs(n.X) < 0.9 ? Vec3.XAxis : Vec3.YAxis;
            return (axis - n * axis.Dot(n)).Unit();
        }

        // The standard planes of a part document.
        public static SketchFrame Std(int which) => which switch
        {
            1 => new SketchFrame(Vec3.Zero, Vec3.XAxis, Vec3.ZAxis),      // Front plane (XY)
            2 => new SketchFrame(Vec3.Zero, Vec3.XAxis, Vec3.YAxis),      // Top plane (XZ)
            3 => new SketchFrame(Vec3.Zero, -Vec3.ZAxis, Vec3.XAxis),     // Right plane (YZ)
            _ => throw new ArgumentException("plane 1..3"),
        };

        // 0 = not a recognised standard plane.
        public static int StdIndex(string name) => (name ?? "").Trim().ToLowerInvariant() switch
        {
            "front plane" or "front" or "xy" => 1,
            "top plane" or "top" or "xz" => 2,
            "right plane" or "right" or "yz" => 3,
            _ => 0,
        };
    }
}
