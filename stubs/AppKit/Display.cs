// Stand-in for the macOS window server and AppKit's display cycle: no pixels. The display pass (run by the
// main loop once its queue has drained, and before "screen" prints) calls DrawRect on each view of a visible
// window that needs display, and DrawInContext on each layer that needs display, with a recording CGContext
// as NSGraphicsContext.CurrentContext; "screen" prints the visible windows, views, layers and what they drew.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CoreAnimation;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    internal static class Display
    {
        /// <summary>Something may need display: the main loop runs a pass when idle.</summary>
        internal static volatile bool Dirty;

        /// <summary>Visible windows, topmost first.</summary>
        private static IEnumerable<NSWindow> Windows => NSWindow.All.Where(w => w.IsVisible)
            .OrderByDescending(w => (long)w.Level).ThenByDescending(w => w.Order).ToArray();

        /// <summary>The view and its subviews, leaving out hidden ones and what they hold.</summary>
        internal static IEnumerable<NSView> VisibleViews(NSView view) =>
            view == null || view.Hidden ? Enumerable.Empty<NSView>() : new[] { view }.Concat(view.Subviews.SelectMany(VisibleViews));

        internal static void Pass()
        {
            Dirty = false;
            foreach (var view in Windows.SelectMany(w => VisibleViews(w.ContentView)).ToArray())
            {
                if (view.NeedsDisplay)
                {
                    view.NeedsDisplay = false;
                    // DrawRect always gets the view's whole Bounds here, while AppKit passes only
                    // the dirty part, which can be smaller.
                    view.Drawn = Record(ctx => view.DrawRect(view.Bounds));
                }
                if (view.ExistingLayer != null) DrawLayers(view.ExistingLayer);
            }
        }

        private static void DrawLayers(CALayer layer)
        {
            foreach (var sub in layer.Sublayers)
            {
                if (sub.NeedsDisplay)
                {
                    sub.NeedsDisplay = false;
                    sub.Drawn = Record(sub.DrawInContext);
                }
                DrawLayers(sub);
            }
        }

        private static Recording Record(Action<CGContext> draw)
        {
            var ctx = new CGContext();
            NSGraphicsContext.Push(ctx);
            try { draw(ctx); }
            finally { NSGraphicsContext.Pop(); }
            return ctx.Recording;
        }

        /// <summary>Prints the display on standard output; the README describes the format.</summary>
        internal static void Print()
        {
            var o = new StringBuilder("screen\n");
            var mainHeight = (double)NSScreen.All[0].Frame.Height;
            foreach (var w in Windows)
            {
                var f = w.Frame;
                var topLeft = new CGRect(f.X, mainHeight - f.Bottom, f.Width, f.Height);
                o.Append($"window {Quote(w.Title)} frame {topLeft} level {(long)w.Level} ignores-mouse {YesNo(w.IgnoresMouseEvents)} key {YesNo(w.IsKeyWindow)}");
                o.Append(w.AlphaValue != 1 ? " alpha " + N(w.AlphaValue) : "").Append('\n');
                PrintView(o, w.ContentView, 1);
            }
            foreach (var item in NSStatusBar.Items) o.Append($"statusbar {Quote(item.Button.Title)}\n");
            Console.Out.Write(o.Append("end\n").ToString());
            Console.Out.Flush();
        }

        private static void PrintView(StringBuilder o, NSView v, int depth)
        {
            var pad = new string(' ', 2 * depth);
            o.Append(pad).Append(v.GetType().Name).Append(" frame ").Append(v.Frame);
            if (v.Hidden) o.Append(" hidden");
            if (v.AlphaValue != 1) o.Append(" alpha ").Append(N(v.AlphaValue));
            if (v.ExistingLayer != null) LayerTraits(o, v.ExistingLayer);
            if (v is NSText t) o.Append(" text ").Append(Quote(t.Value));
            if (v is NSImageView iv && iv.Image != null) o.Append(" image ").Append(iv.Image.SizeText);
            o.Append('\n');
            if (v.Hidden) return;
            if (v.Drawn != null) foreach (var line in v.Drawn.Summary()) o.Append(pad).Append("  ").Append(line).Append('\n');
            if (v.ExistingLayer != null) foreach (var sub in v.ExistingLayer.Sublayers) PrintLayer(o, sub, depth + 1);
            foreach (var sub in v.Subviews) PrintView(o, sub, depth + 1);
        }

        private static void PrintLayer(StringBuilder o, CALayer l, int depth)
        {
            var pad = new string(' ', 2 * depth);
            o.Append(pad).Append(l.GetType().Name).Append(" frame ").Append(l.Frame);
            if (l is CAShapeLayer s)
            {
                o.Append(" path ").Append(s.Path?.Summary ?? "none");
                o.Append(" stroke ").Append(s.StrokeColor?.Hex ?? "none").Append(" fill ").Append(s.FillColor?.Hex ?? "none");
                o.Append(" width ").Append(N(s.LineWidth));
                if (s.LineDashPattern != null && s.LineDashPattern.Length > 0)
                    o.Append(" dash ").Append(string.Join(",", s.LineDashPattern.Select(d => d.ToString())));
            }
            LayerTraits(o, l);
            o.Append('\n');
            if (l.Hidden) return;
            if (l.Drawn != null) foreach (var line in l.Drawn.Summary()) o.Append(pad).Append("  ").Append(line).Append('\n');
            foreach (var sub in l.Sublayers) PrintLayer(o, sub, depth + 1);
        }

        private static void LayerTraits(StringBuilder o, CALayer l)
        {
            if (l.Hidden) o.Append(" layer-hidden");
            if (l.Opacity != 1) o.Append(" opacity ").Append(N(l.Opacity));
            if (l.Transform.ScaleFactor != 1) o.Append(" scale ").Append(N(l.Transform.ScaleFactor));
            if (l.BackgroundColor != null) o.Append(" bg ").Append(l.BackgroundColor.Hex);
            if (l.Animations.Count > 0) o.Append(" animations ").Append(string.Join(",", l.Animations.Keys));
        }

        private static string N(double v) => CGRect.Num(v);
        private static string YesNo(bool b) => b ? "yes" : "no";
        private static string Quote(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
    }
}
