// Stand-in for the macOS framework CoreGraphics: colours keep their sRGB components, paths their points,
// images their size (blank, no pixels; PNG-encoded blank on request), and a CGContext records what is drawn
// into it (kind, colour, line width, alpha, extent) instead of drawing pixels. Screen capture returns a
// blank image of the asked size and reports it on standard error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using Foundation;
using ObjCRuntime;

namespace CoreGraphics
{
    public enum CGLineCap { Butt, Round, Square }

    public enum CGLineJoin { Miter, Round, Bevel }

    [Flags]
    public enum CGWindowListOption : uint { All = 0, OnScreenOnly = 1, OnScreenAboveWindow = 2, OnScreenBelowWindow = 4, IncludingWindow = 8, ExcludeDesktopElements = 16 }

    [Flags]
    public enum CGWindowImageOption : uint { Default = 0, BoundsIgnoreFraming = 1, ShouldBeOpaque = 2, OnlyShadows = 4, BestResolution = 8, NominalResolution = 16 }

    public class CGColor : NativeObject
    {
        private readonly NFloat[] components;

        internal CGColor(double r, double g, double b, double a) { components = new[] { (NFloat)r, (NFloat)g, (NFloat)b, (NFloat)a }; }

        public static CGColor CreateSrgb(NFloat red, NFloat green, NFloat blue, NFloat alpha) => new CGColor(red, green, blue, alpha);

        /// <summary>Red, green, blue and alpha, each 0 to 1.</summary>
        public NFloat[] Components => (NFloat[])components.Clone();

        /// <summary>"#RRGGBBAA", the form the stand-in prints colours in.</summary>
        internal string Hex => "#" + string.Concat(components.Select(c => ((int)Math.Round(Math.Clamp(c, 0, 1) * 255)).ToString("X2")));
    }

    public class CGPath : NativeObject
    {
        internal readonly List<CGPoint> Points = new List<CGPoint>();
        internal int Rects, Segments;

        public void AddLines(CGPoint[] points) => Points.AddRange(points);

        /// <summary>
        /// Only two opposite corners are stored, and they count among the path's points;
        /// CoreGraphics adds a closed four-sided subpath.
        /// </summary>
        public void AddRect(CGRect rect)
        {
            Rects++;
            Points.Add(rect.Location);
            Points.Add(new CGPoint(rect.Right, rect.Bottom));
        }

        public void MoveToPoint(CGPoint point) => Points.Add(point);

        public void AddLineToPoint(CGPoint point)
        {
            Segments++;
            Points.Add(point);
        }

        /// <summary>"rect X,Y WxH", "lines N points from X,Y to X,Y", or "empty".</summary>
        internal string Summary
        {
            get
            {
                if (Points.Count == 0) return "empty";
                if (Rects * 2 == Points.Count) return "rect " + Recording.Bounds(Points);
                return $"lines {Points.Count} points from {Recording.Pt(Points[0])} to {Recording.Pt(Points[Points.Count - 1])}";
            }
        }
    }

    public class CGImage : NativeObject
    {
        internal CGImage(nint width, nint height) { Width = width; Height = height; }

        public nint Width { get; }
        public nint Height { get; }

        /// <summary>A blank image of the bounds' size (no screen to read here); prints "screen captured WxH at X,Y".</summary>
        public static CGImage ScreenImage(int windowNumber, CGRect bounds, CGWindowListOption listOption, CGWindowImageOption imageOption)
        {
            Console.Error.WriteLine($"screen captured {CGRect.Num(bounds.Width)}x{CGRect.Num(bounds.Height)} at {CGRect.Num(bounds.X)},{CGRect.Num(bounds.Y)}");
            return new CGImage((nint)bounds.Width, (nint)bounds.Height);
        }

        /// <summary>A valid PNG of the image: every pixel transparent black.</summary>
        internal byte[] EncodePng()
        {
            int w = (int)Width, h = (int)Height;
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new MemoryStream();
            WriteInt(header, w);
            WriteInt(header, h);
            header.Write(new byte[] { 8, 6, 0, 0, 0 });
            Chunk(png, "IHDR", header.ToArray());
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + 4 * w];
                for (var y = 0; y < h; y++) z.Write(row);
            }
            Chunk(png, "IDAT", pixels.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WriteInt(Stream s, int v) => s.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });

        private static void Chunk(Stream s, string type, byte[] data)
        {
            WriteInt(s, data.Length);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(body);
            var crc = 0xFFFFFFFFu;
            foreach (var b in body)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            WriteInt(s, (int)~crc);
        }
    }

    /// <summary>What was drawn into one context: one entry per drawing call.</summary>
    internal sealed class Recording
    {
        internal sealed class Op
        {
            internal string Kind, Color;
            internal double Width, Alpha;
            internal CGRect Box;
        }

        internal readonly List<Op> Ops = new List<Op>();

        internal void Add(string kind, CGColor color, double width, double alpha, CGRect box) =>
            Ops.Add(new Op { Kind = kind, Color = color?.Hex, Width = width, Alpha = alpha, Box = box });

        /// <summary>One line per kind, colour and alpha: "draw KIND xCOUNT [#RRGGBBAA] [width W|MIN..MAX] alpha A box X,Y WxH".</summary>
        internal IEnumerable<string> Summary() =>
            Ops.GroupBy(o => (o.Kind, o.Color, o.Alpha)).Select(g =>
            {
                var line = $"draw {g.Key.Kind} x{g.Count()}" + (g.Key.Color == null ? "" : " " + g.Key.Color);
                if (g.Key.Kind.StartsWith("stroke"))
                {
                    double min = g.Min(o => o.Width), max = g.Max(o => o.Width);
                    line += " width " + CGRect.Num(min) + (max > min ? ".." + CGRect.Num(max) : "");
                }
                var box = g.Select(o => o.Box).Aggregate(Union);
                return line + " alpha " + CGRect.Num(g.Key.Alpha) + " box " + box;
            });

        internal static CGRect Union(CGRect a, CGRect b)
        {
            double x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
            return new CGRect(x, y, Math.Max(a.Right, b.Right) - x, Math.Max(a.Bottom, b.Bottom) - y);
        }

        internal static CGRect Bounds(IEnumerable<CGPoint> points) =>
            points.Select(p => new CGRect(p.X, p.Y, 0, 0)).DefaultIfEmpty().Aggregate(Union);

        internal static string Pt(CGPoint p) => CGRect.Num(p.X) + "," + CGRect.Num(p.Y);
    }

    /// <summary>Records each drawing call with the colour, line width and alpha in force; draws nothing.</summary>
    public class CGContext : NativeObject
    {
        internal readonly Recording Recording = new Recording();
        private readonly Stack<State> saved = new Stack<State>();
        private State state = new State();
        private readonly List<CGRect> path = new List<CGRect>();

        private sealed class State
        {
            internal CGColor Fill = new CGColor(0, 0, 0, 1), Stroke = new CGColor(0, 0, 0, 1);
            internal double Width = 1, Alpha = 1;
            internal State Copy() => (State)MemberwiseClone();
        }

        public void SaveState() => saved.Push(state.Copy());
        public void RestoreState() => state = saved.Pop();
        public void SetFillColor(CGColor color) => state.Fill = color;
        public void SetStrokeColor(CGColor color) => state.Stroke = color;
        public void SetLineWidth(NFloat w) => state.Width = w;
        /// <summary>
        /// Join and cap are dropped here and never reach the recording; CoreGraphics keeps them in
        /// the graphics state that SaveState and RestoreState save and restore.
        /// </summary>
        public void SetLineJoin(CGLineJoin join) { }
        public void SetLineCap(CGLineCap cap) { }
        public void SetAlpha(NFloat alpha) => state.Alpha = alpha;

        public void FillEllipseInRect(CGRect rect) => Recording.Add("fill-ellipse", state.Fill, 0, state.Alpha, rect);
        public void FillRect(CGRect rect) => Recording.Add("fill-rect", state.Fill, 0, state.Alpha, rect);
        public void ClearRect(CGRect rect) => Recording.Add("clear-rect", null, 0, state.Alpha, rect);

        public void StrokeRectWithWidth(CGRect rect, NFloat width) => Recording.Add("stroke-rect", state.Stroke, width, state.Alpha, rect);

        public void DrawImage(CGRect rect, CGImage image) => Recording.Add($"image-{image.Width}x{image.Height}", null, 0, state.Alpha, rect);

        public void AddEllipseInRect(CGRect rect) => path.Add(rect);

        /// <summary>Strokes the ellipses added since the last stroke.</summary>
        public void StrokePath()
        {
            foreach (var rect in path) Recording.Add("stroke-ellipse", state.Stroke, state.Width, state.Alpha, rect);
            path.Clear();
        }

        public void StrokeLineSegments(CGPoint[] points) =>
            Recording.Add("stroke-lines", state.Stroke, state.Width, state.Alpha, Recording.Bounds(points));

        internal void SetFillAndStroke(CGColor color) => state.Fill = state.Stroke = color;

        internal void FillPath(string kind, CGRect box) => Recording.Add("fill-" + kind, state.Fill, 0, state.Alpha, box);

        internal void StrokePath(string kind, double width, CGRect box) => Recording.Add("stroke-" + kind, state.Stroke, width, state.Alpha, box);
    }
}
