// Stand-in for the macOS framework AppKit: colours keep their RGBA components; images keep their size
// and what was drawn into them (no pixels); bezier paths record their fills and strokes into the current
// graphics context (a recording CGContext); the cursor, the pasteboard and image files report to
// standard error instead of reaching the screen, the clipboard or the disk's viewers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public class NSColor : NSObject
    {
        private readonly double r, g, b, a;
        private CGColor cgColor;

        private NSColor(double r, double g, double b, double a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static NSColor FromRgba(NFloat red, NFloat green, NFloat blue, NFloat alpha) => new NSColor(red, green, blue, alpha);

        public static NSColor FromRgba(byte red, byte green, byte blue, byte alpha) => new NSColor(red / 255.0, green / 255.0, blue / 255.0, alpha / 255.0);

        public static NSColor Black { get; } = new NSColor(0, 0, 0, 1);
        public static NSColor White { get; } = new NSColor(1, 1, 1, 1);
        public static NSColor Red { get; } = new NSColor(1, 0, 0, 1);
        public static NSColor Clear { get; } = new NSColor(0, 0, 0, 0);

        public CGColor CGColor => cgColor ??= new CGColor(r, g, b, a);

        /// <summary>Makes this the fill and stroke colour of the current graphics context.</summary>
        public void Set() => NSGraphicsContext.CurrentContext?.CGContext.SetFillAndStroke(CGColor);

        public override bool Equals(object obj) => obj is NSColor c && (c.r, c.g, c.b, c.a) == (r, g, b, a);
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
    }

    /// <summary>The drawing target of the code running now: a view's DrawRect, a layer's or a focused image.</summary>
    public class NSGraphicsContext : NSObject
    {
        [ThreadStatic] private static Stack<NSGraphicsContext> stack;

        private NSGraphicsContext(CGContext context) { CGContext = context; }

        public static NSGraphicsContext CurrentContext => stack != null && stack.Count > 0 ? stack.Peek() : null;

        public CGContext CGContext { get; }

        internal static void Push(CGContext context) => (stack ??= new Stack<NSGraphicsContext>()).Push(new NSGraphicsContext(context));

        internal static void Pop() => stack.Pop();
    }

    public enum NSLineJoinStyle : ulong { Miter, Round, Bevel }

    public enum NSLineCapStyle : ulong { Butt, Round, Square }

    public class NSBezierPath : NSObject
    {
        private readonly List<CGPoint> points = new List<CGPoint>();
        private string kind = "path";

        public static NSBezierPath FromRect(CGRect rect) => Shape("rect", rect);

        public static NSBezierPath FromOvalInRect(CGRect rect) => Shape("ellipse", rect);

        private static NSBezierPath Shape(string kind, CGRect rect)
        {
            var path = new NSBezierPath { kind = kind };
            path.points.Add(rect.Location);
            path.points.Add(new CGPoint(rect.Right, rect.Bottom));
            return path;
        }

        public NFloat LineWidth { get; set; } = 1;
        public NSLineJoinStyle LineJoinStyle { get; set; }
        public NSLineCapStyle LineCapStyle { get; set; }
        public NFloat Flatness { get; set; } = (NFloat)0.6;

        public void MoveTo(CGPoint point) => points.Add(point);

        public void LineTo(CGPoint point)
        {
            kind = "lines";
            points.Add(point);
        }

        public void Append(NSBezierPath path)
        {
            kind = "lines";
            points.AddRange(path.points);
        }

        public void Fill() => NSGraphicsContext.CurrentContext?.CGContext.FillPath(kind, Recording.Bounds(points));

        public void Stroke() => NSGraphicsContext.CurrentContext?.CGContext.StrokePath(kind, LineWidth, Recording.Bounds(points));
    }

    public interface INSPasteboardWriting
    {
    }

    public class NSImage : NSObject, INSPasteboardWriting
    {
        private readonly CGImage image;
        internal readonly Recording Drawn = new Recording();

        public NSImage() { }

        public NSImage(CGSize aSize) { Size = aSize; }

        public NSImage(CGImage cgImage, CGSize size)
        {
            image = cgImage;
            Size = size;
        }

        /// <summary>The size of a PNG stream (its pixels are not read); anything else is refused.</summary>
        public static NSImage FromStream(Stream stream)
        {
            var head = new byte[24];
            if (stream.Read(head, 0, 24) < 24 || head[1] != 'P' || head[2] != 'N' || head[3] != 'G')
                throw new ArgumentException("not a PNG image");
            int Int(int at) => head[at] << 24 | head[at + 1] << 16 | head[at + 2] << 8 | head[at + 3];
            return new NSImage(new CGSize(Int(16), Int(20)));
        }

        public CGSize Size { get; }

        public string Name { get; set; }

        /// <summary>The image it was made from, else a new blank image of its size.</summary>
        public CGImage CGImage => image ?? new CGImage((nint)Size.Width, (nint)Size.Height);

        /// <summary>Drawing until UnlockFocus records into the image.</summary>
        public void LockFocus() => NSGraphicsContext.Push(new CGContext());

        public void LockFocusFlipped(bool flipped) => LockFocus();

        public void UnlockFocus()
        {
            Drawn.Ops.AddRange(NSGraphicsContext.CurrentContext.CGContext.Recording.Ops);
            NSGraphicsContext.Pop();
        }

        /// <summary>"WxH".</summary>
        internal string SizeText => CGRect.Num(Size.Width) + "x" + CGRect.Num(Size.Height);
    }

    public class NSCursor : NSObject
    {
        private static NSCursor current;
        private readonly string name;

        /// <summary>Named after the image's Name, else "image WxH", the colours drawn into it and "hotspot X,Y".</summary>
        public NSCursor(NSImage newImage, CGPoint aPoint)
        {
            name = newImage.Name ?? string.Join(" ", new[] { "image " + newImage.SizeText }.Concat(newImage.Drawn.Ops.Select(o => o.Color).Distinct())
                .Append("hotspot " + CGRect.Num(aPoint.X) + "," + CGRect.Num(aPoint.Y)));
        }


        /// <summary>Prints "cursor: NAME" on standard error when the cursor changes.</summary>
        public void Set()
        {
            if (current == this) return;
            current = this;
            Console.Error.WriteLine("cursor: " + name);
        }
    }

    public enum NSBitmapImageFileType : ulong { Tiff, Bmp, Gif, Jpeg, Png, Jpeg2000 }

    public class NSBitmapImageRep : NSObject
    {
        private readonly CGImage image;

        public NSBitmapImageRep(CGImage cgImage) { image = cgImage; }

        /// <summary>The image encoded as PNG (the stand-in encodes PNG only).</summary>
        public NSData RepresentationUsingTypeProperties(NSBitmapImageFileType storageType, NSDictionary properties = null) =>
            new NSData(image.EncodePng());
    }

    public class NSPasteboard : NSObject
    {
        public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard();

        public nint ClearContents() => 0;

        /// <summary>Prints "pasteboard: image WxH" on standard error for each image.</summary>
        public bool WriteObjects(INSPasteboardWriting[] objects)
        {
            foreach (var o in objects)
                Console.Error.WriteLine("pasteboard: " + (o is NSImage image ? "image " + image.SizeText : o.GetType().Name));
            return true;
        }
    }
}
