/*
 * Test-side copies of WPF's Point, Rect and Matrix value types, so that PdfVectorReader and
 * DieDrawingImporter compile unchanged on Linux, where WPF cannot load. They hold only the members
 * those two files call, and compute as WPF's do (Matrix uses the row-vector convention).
 */
namespace System.Windows
{
    public struct Point(double x, double y)
    {
        public double X { get; set; } = x;
        public double Y { get; set; } = y;
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Width and Height must be non-negative.");
            X = x; Y = y; Width = width; Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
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
        public double M11 = m11, M12 = m12, M21 = m21, M22 = m22, OffsetX = offsetX, OffsetY = offsetY;

        public static Matrix Identity => new(1, 0, 0, 1, 0, 0);

        /// <summary>a × b: applying the result equals applying a, then b.</summary>
        public static Matrix Multiply(Matrix a, Matrix b) => new(
            a.M11 * b.M11 + a.M12 * b.M21, a.M11 * b.M12 + a.M12 * b.M22,
            a.M21 * b.M11 + a.M22 * b.M21, a.M21 * b.M12 + a.M22 * b.M22,
            a.OffsetX * b.M11 + a.OffsetY * b.M21 + b.OffsetX, a.OffsetX * b.M12 + a.OffsetY * b.M22 + b.OffsetY);

        public Point Transform(Point p) =>
            new(p.X * M11 + p.Y * M21 + OffsetX, p.X * M12 + p.Y * M22 + OffsetY);
    }
}
