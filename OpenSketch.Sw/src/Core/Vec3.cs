/*
 * Small value type for 3D vector arithmetic: component-wise operators, dot and cross products,
 * length, normalising, and conversion to and from double arrays and invariant text.
 */
using System;
using System.Globalization;

namespace OpenSketch.Sw.Core
{
    // A point or direction; millimetres unless a caller says metres.
    public struct Vec3
    {
        public double X, Y, Z;

        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static readonly Vec3 Zero = new Vec3(0, 0, 0);
        public static readonly Vec3 XAxis = new Vec3(1, 0, 0);
        public static readonly Vec3 YAxis = new Vec3(0, 1, 0);
        public static readonly Vec3 ZAxis = new Vec3(0, 0, 1);

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator -(Vec3 a) => new Vec3(-a.X, -a.Y, -a.Z);
        public static Vec3 operator *(Vec3 a, double k) => new Vec3(a.X * k, a.Y * k, a.Z * k);

        public double Dot(Vec3 b) => X * b.X + Y * b.Y + Z * b.Z;
        /// <summary>
        /// Right-handed: XAxis.Cross(YAxis) gives ZAxis.
        /// </summary>
        public Vec3 Cross(Vec3 b) => new Vec3(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public double Length => Math.Sqrt(Dot(this));
        // A zero vector stays zero rather than becoming NaN.
        public Vec3 Unit() { var l = Length; return l < 1e-300 ? this : this * (1.0 / l); }
        public double[] Arr() => new[] { X, Y, Z };
        /// <summary>
        /// Reads the three numbers starting at offset; offset 3 of a nine-number array gives its
        /// second triple.
        /// </summary>
        public static Vec3 From(double[] a, int offset) => new Vec3(a[offset], a[offset + 1], a[offset + 2]);

        /// <summary>
        /// Each part is rounded to at most three decimals with trailing zeros dropped, so (1.23456,
        /// 2, 0) prints as (1.235, 2, 0), with '.' in any locale.
        /// </summary>
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", X, Y, Z);
    }
}
