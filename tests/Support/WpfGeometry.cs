/*
 * Test-side copies of WPF's Point, Rect and Matrix value types, so that PdfVectorReader and
 * DieDrawingImporter compile unchanged on Linux, where WPF cannot load. They hold only the members
 * those two files call, and compute as WPF's do (Matrix uses the row-vector convention).
 */
namespace System.Windows
{
    public struct Point(double x, double y)
    {
        public double X { get; } = x;
        public double Y { get; } = y;
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Width and Height must be non-negative.");
            X = x; Y = y; Width = width; Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
        public double Top => Y;
        public double Right => X + Width;
        public double Bottom => Y + Height;

        /// <summary>The smallest rectangle holding both (neither is Rect.Empty here).</summary>
        public static Rect Union(Rect a, Rect b)
        {
            double x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
            return new Rect(x, y, Math.Max(a.Right, b.Right) - x, Math.Max(a.Bottom, b.Bottom) - y);
        }
    }
}

namespace System.Windows.Media
{
    public struct Matrix(double m11, double m12, double m21, double m22, double offsetX, double offsetY)
    {
        private readonly double _m11 = m11, _m12 = m12, _m21 = m21, _m22 = m22, _dx = offsetX, _dy = offsetY;

        public static Matrix Identity => new(1, 0, 0, 1, 0, 0);

        /// <summary>a × b: applying the result equals applying a, then b.</summary>
        public static Matrix Multiply(Matrix a, Matrix b) => new(
            a._m11 * b._m11 + a._m12 * b._m21, a._m11 * b._m12 + a._m12 * b._m22,
            a._m21 * b._m11 + a._m22 * b._m21, a._m21 * b._m12 + a._m22 * b._m22,
            a._dx * b._m11 + a._dy * b._m21 + b._dx, a._dx * b._m12 + a._dy * b._m22 + b._dy);

        public Point Transform(Point p) =>
            new(p.X * _m11 + p.Y * _m21 + _dx, p.X * _m12 + p.Y * _m22 + _dy);
    }
}
