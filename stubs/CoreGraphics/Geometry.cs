// Stand-in for the macOS framework CoreGraphics: points, sizes and rectangles as plain NFloat structs with
// AppKit's meanings (Y is the bottom edge in AppKit's bottom-left coordinates, Bottom is Y + Height).
using System;
using System.Runtime.InteropServices;

namespace CoreGraphics
{
    public struct CGPoint : IEquatable<CGPoint>
    {
        public CGPoint(double x, double y) { X = new NFloat(x); Y = new NFloat(y); }
        public CGPoint(NFloat x, NFloat y) { X = x; Y = y; }

        public NFloat X { get; set; }
        public NFloat Y { get; set; }

        public bool Equals(CGPoint other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is CGPoint p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y);
    }

    public struct CGSize : IEquatable<CGSize>
    {
        public static readonly CGSize Empty = default;

        public CGSize(double width, double height) { Width = new NFloat(width); Height = new NFloat(height); }

        public NFloat Width { get; set; }
        public NFloat Height { get; set; }

        public bool Equals(CGSize other) => Width == other.Width && Height == other.Height;
        public override bool Equals(object obj) => obj is CGSize s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(Width, Height);
    }

    public struct CGRect : IEquatable<CGRect>
    {
        public CGRect(double x, double y, double width, double height)
            : this(new NFloat(x), new NFloat(y), new NFloat(width), new NFloat(height)) { }

        public CGRect(NFloat x, NFloat y, NFloat width, NFloat height) { X = x; Y = y; Width = width; Height = height; }

        public NFloat X { get; set; }
        public NFloat Y { get; set; }
        public NFloat Width { get; set; }
        public NFloat Height { get; set; }

        /// <summary>Y, the bottom edge in AppKit's coordinates.</summary>
        public NFloat Top => Y;
        public NFloat Bottom => Y + Height;
        public NFloat Right => X + Width;
        public CGPoint Location => new CGPoint(X, Y);

        public bool Contains(CGPoint point) => point.X >= X && point.X < X + Width && point.Y >= Y && point.Y < Y + Height;

        public bool Equals(CGRect other) => X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
        public override bool Equals(object obj) => obj is CGRect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);

        /// <summary>The rectangle as "X,Y WxH" (the form the stand-in prints).</summary>
        public override string ToString() => $"{Num(X)},{Num(Y)} {Num(Width)}x{Num(Height)}";

        /// <summary>
        /// Num rounds each value to two decimals and prints it in the invariant culture, which the
        /// library's CGRect.ToString does not do. A rectangle at 0,0 with width 10.5 and height
        /// 20.456 prints as "0,0 10.5x20.46".
        /// </summary>
        internal static string Num(double v) => Math.Round(v, 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
