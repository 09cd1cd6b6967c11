// Stand-in for the iOS SDK (CoreGraphics): not Apple's code; only the members this app calls.
using System.Globalization;

namespace CoreGraphics;

/// <summary>A point, in points.</summary>
public struct CGPoint
{
    public CGPoint(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; set; }

    public double Y { get; set; }

    public override readonly string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{{{X}, {Y}}}");
}

/// <summary>A size, in points.</summary>
public struct CGSize
{
    public CGSize(double width, double height)
    {
        Width = width;
        Height = height;
    }

    public double Width { get; set; }

    public double Height { get; set; }

    public override readonly string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{{{Width}, {Height}}}");
}

/// <summary>A rectangle: origin and size, in points.</summary>
public struct CGRect
{
    public CGRect(double x, double y, double width, double height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public double X { get; set; }

    public double Y { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }

    public CGPoint Location
    {
        readonly get => new(X, Y);
        set { X = value.X; Y = value.Y; }
    }

    public CGSize Size
    {
        readonly get => new(Width, Height);
        set { Width = value.Width; Height = value.Height; }
    }

    public override readonly string ToString() => $"{{{Location}, {Size}}}";
}
