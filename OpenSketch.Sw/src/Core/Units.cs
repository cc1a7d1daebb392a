namespace OpenSketch.Sw.Core
{
    // SOLIDWORKS takes radians; commands speak degrees.
    public static class Units
    {
        public static double Rad(double degrees) => degrees * System.Math.PI / 180.0;
        public static double Deg(double radians) => radians * 180.0 / System.Math.PI;
    }
}
