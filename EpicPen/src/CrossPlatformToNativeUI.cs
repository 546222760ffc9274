/*
 * Adapts the cross-platform UI model to AppKit on macOS. It turns key events into a list of held
 * modifiers plus a key, and converts y positions between flipped and native screen space using the
 * main screen's height. It also looks up screens by their device number and supplies layer-backed
 * views for ellipses, rectangles, images and shapes. ShapeCanvas.addShape turns each Shape into a
 * Core Animation layer and subscribes an updater to the combined observables of its geometry and
 * stroke settings, so each later value reshapes the layer. Small FSharpFunc subclasses carry the
 * callbacks into the F# list and seq helpers and into Utils.robustSubscribe.
 */
using System;
using System.Runtime.InteropServices;
using AppKit;
using CoreAnimation;
using CoreGraphics;
using Foundation;
using static CrossPlatformUI;
using System.Reactive.Subjects;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using FSharp.Control.Reactive;
using EpicPenCommonUtils;
using System.Reactive.Linq;
using AnimationArgs = System.Tuple<CrossPlatformUI.AnimationType, Microsoft.FSharp.Core.FSharpOption<double>, double, Microsoft.FSharp.Core.FSharpOption<System.TimeSpan>, System.TimeSpan, CrossPlatformUI.AnimationEase, Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>;
using AnimationSubject = System.Reactive.Subjects.Subject<System.Tuple<CrossPlatformUI.AnimationType, Microsoft.FSharp.Core.FSharpOption<double>, double, Microsoft.FSharp.Core.FSharpOption<System.TimeSpan>, System.TimeSpan, CrossPlatformUI.AnimationEase, Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>>;

public static partial class CrossPlatformToNativeUI
{
    /// <summary>
    /// This is an expression-bodied property, so the mapping is read on each access; addShape
    /// assigns it to the circle layer and to the canvas layer.
    /// </summary>
    public static NSDictionary layerActions => LayerActions.LayerActionKeys.ActionMapping;

    /// <summary>
    /// Returns the held modifiers in the fixed order Control, Command, Shift, plus the key. For
    /// example, Command+Shift+S gives ([Command; Shift], the key). Other modifier flags, such as
    /// Option, are not reported. The second element is the raw hardware key code cast straight to
    /// NSKey.
    /// </summary>
    public static Tuple<NSKey[], NSKey> getKeysFromEvent(NSEvent ev)
    {
        FSharpList<Tuple<bool, NSKey>> flaggedKeys =
            FSharpList<Tuple<bool, NSKey>>.Cons(new Tuple<bool, NSKey>((ev.ModifierFlags & NSEventModifierMask.ControlKeyMask) != 0, NSKey.Control),
            FSharpList<Tuple<bool, NSKey>>.Cons(new Tuple<bool, NSKey>((ev.ModifierFlags & NSEventModifierMask.CommandKeyMask) != 0, NSKey.Command),
            FSharpList<Tuple<bool, NSKey>>.Cons(new Tuple<bool, NSKey>((ev.ModifierFlags & NSEventModifierMask.ShiftKeyMask) != 0, NSKey.Shift),
            FSharpList<Tuple<bool, NSKey>>.Empty)));
        // The filter keeps only pairs whose modifier bit was set, and the map then drops the flag
        // and leaves just the key.
        FSharpList<NSKey> pressed = ListModule.Map(KeySelector.Instance, ListModule.Filter(ModifierFlagSelector.Instance, flaggedKeys));
        return new Tuple<NSKey[], NSKey>(ArrayModule.OfList(pressed), (NSKey)ev.KeyCode);
    }

    /// <summary>
    /// Treats the screen whose frame origin is at (0,0) in global screen coordinates as the main
    /// screen; no other test is made.
    /// </summary>
    public static bool isMainScreen(NSScreen nsScreen)
    {
        return nsScreen.Frame.X == 0 && nsScreen.Frame.Y == 0;
    }

    /// <summary>
    /// Computes mainHeight - y. With a main screen 1080 high, flipped y 100 becomes native 980.
    /// Seq.find raises KeyNotFoundException if no screen sits at the origin.
    /// </summary>
    public static double flippedScreenSpaceToNativeScreenSpace(double flippedYPosition)
    {
        double correctedYPos = -flippedYPosition;
        NSScreen mainScreen = SeqModule.Find(MainScreenPredicate.Instance, NSScreen.Screens);
        NFloat mainScreenHeight = mainScreen.Frame.Height;
        return mainScreenHeight + correctedYPos;
    }

    /// <summary>
    /// Uses the same formula as flippedScreenSpaceToNativeScreenSpace, so the two calls undo each
    /// other: 980 on a 1080-high screen maps back to 100.
    /// </summary>
    public static double nativeScreenSpaceToFlippedScreenSpace(double nativeYPosition)
    {
        double correctedYPos = -nativeYPosition;
        NSScreen mainScreen = SeqModule.Find(MainScreenMatcher.Instance, NSScreen.Screens);
        NFloat mainScreenHeight = mainScreen.Frame.Height;
        return mainScreenHeight + correctedYPos;
    }

    /// <summary>
    /// Reads the NSScreenNumber entry from the device description and casts it to NSNumber. Its
    /// decimal string is the id that getNSScreenFromId compares against.
    /// </summary>
    public static string getNSScreenId(NSScreen screen)
    {
        long id = ((NSNumber)screen.DeviceDescription.ValueForKey(new NSString("NSScreenNumber"))).Int64Value;
        return id.ToString();
    }

    public static FSharpOption<NSScreen> getNSScreenFromId(string screenId)
    {
        // Unlike the Find calls above, TryFind yields None (null from C#) instead of throwing when
        // no screen matches.
        return SeqModule.TryFind(new ScreenIdMatcher(screenId), NSScreen.Screens);
    }

    /// <summary>
    /// Has no initializer for the subject, so WindowMoved returns whatever has been stored in
    /// windowMoved, which is null until then.
    /// </summary>
    public class EPWindowDelegate : NSWindowDelegate
    {
        internal System.Reactive.Subjects.Subject<Unit> windowMoved;

        public System.Reactive.Subjects.Subject<Unit> WindowMoved => windowMoved;
    }

    /// <summary>
    /// Stateless, so a single shared Instance serves every getKeysFromEvent call as its map
    /// function.
    /// </summary>
    internal sealed class KeySelector : FSharpFunc<Tuple<bool, NSKey>, NSKey>
    {
        internal static readonly KeySelector Instance = new KeySelector();

        public override NSKey Invoke(Tuple<bool, NSKey> tupledArg)
        {
            return tupledArg.Item2;
        }
    }

    /// <summary>
    /// The filter function for getKeysFromEvent; it keeps a pair when its first element, the
    /// modifier bit test, is true.
    /// </summary>
    internal sealed class ModifierFlagSelector : FSharpFunc<Tuple<bool, NSKey>, bool>
    {
        internal static readonly ModifierFlagSelector Instance = new ModifierFlagSelector();

        public override bool Invoke(Tuple<bool, NSKey> tupledArg)
        {
            return tupledArg.Item1;
        }
    }

    /// <summary>
    /// Used by flippedScreenSpaceToNativeScreenSpace; it only forwards to isMainScreen.
    /// </summary>
    internal sealed class MainScreenPredicate : FSharpFunc<NSScreen, bool>
    {
        internal static readonly MainScreenPredicate Instance = new MainScreenPredicate();

        public override bool Invoke(NSScreen nsScreen)
        {
            return isMainScreen(nsScreen);
        }
    }

    /// <summary>
    /// Used by nativeScreenSpaceToFlippedScreenSpace; it behaves exactly like MainScreenPredicate.
    /// </summary>
    internal sealed class MainScreenMatcher : FSharpFunc<NSScreen, bool>
    {
        internal static readonly MainScreenMatcher Instance = new MainScreenMatcher();

        public override bool Invoke(NSScreen nsScreen)
        {
            return isMainScreen(nsScreen);
        }
    }

    public class EPEllipseView : EPView.EPBareView
    {
        /// <summary>
        /// Fills, in red, the ellipse inscribed in the rectangle being redrawn.
        /// </summary>
        public override void DrawRect(CGRect dirtyRect)
        {
            base.DrawRect(dirtyRect);

            CGContext ctx = NSGraphicsContext.CurrentContext.CGContext;
            // Saving and restoring the state keeps the red fill color from carrying over into
            // later drawing in the shared context.
            ctx.SaveState();
            ctx.SetFillColor(NSColor.Red.CGColor);
            ctx.FillEllipseInRect(dirtyRect);
            ctx.RestoreState();
        }
    }

    public class EPRectangleView : EPView.EPBareView
    {
        /// <summary>
        /// The color is read from the subject's current value at draw time. A color change alone
        /// does not mark the view dirty, so it appears at the next redraw.
        /// </summary>
        internal BehaviorSubject<Color> col;
        internal double strokeWidth;

        /// <summary>
        /// Each thickness change stores the new width and redraws the border.
        /// </summary>
        public EPRectangleView(BehaviorSubject<Color> col, IObservable<Tuple<double, double, double, double>> thickness)
        {
            this.col = col;
            // Only the first of the four thickness values becomes the stroke width. The second
            // subscription merely marks the view dirty; AppKit draws later in its display cycle,
            // so DrawRect sees the stored width.
            Utils.robustSubscribe(new ThicknessUpdater { view = this }, thickness);
            Utils.robustSubscribe(new NeedsDisplayInvalidator { view = this }, thickness.Select(_ => (Unit)null));
        }

        /// <summary>
        /// The tuple is (height, width); None gives 0.
        /// </summary>
        public void drawBorder(Tuple<FSharpOption<double>, FSharpOption<double>> heightWidth) => new NativeUI.BorderSizeSetter(this).Invoke(heightWidth);

        public override void DrawRect(CGRect dirtyRect)
        {
            base.DrawRect(dirtyRect);

            CGContext ctx = NSGraphicsContext.CurrentContext.CGContext;
            ctx.SaveState();
            ctx.SetStrokeColor(EPView.CPColorToNSColor(col.Value).CGColor);
            // Strokes the rectangle twice, both strokes centered on the dirty rectangle's edges.
            // With strokeWidth 3, the strokes are 3 and then 6 points wide.
            ctx.StrokeRectWithWidth(dirtyRect, new NFloat(strokeWidth));
            ctx.StrokeRectWithWidth(dirtyRect, new NFloat(strokeWidth * 2d));
            ctx.RestoreState();
        }
    }

    internal sealed class ThicknessUpdater : FSharpFunc<Tuple<double, double, double, double>, Unit>
    {
        public EPRectangleView view;

        /// <summary>
        /// Keeps Item1 and ignores the other three values. Returning null is the F# unit value.
        /// </summary>
        public override Unit Invoke(Tuple<double, double, double, double> tupledArg)
        {
            view.strokeWidth = tupledArg.Item1;
            return null;
        }
    }

    internal sealed class NeedsDisplayInvalidator : FSharpFunc<Unit, Unit>
    {
        public EPRectangleView view;

        public override Unit Invoke(Unit unitVar0)
        {
            // Only marks the view as needing display; the actual DrawRect call comes later from
            // AppKit.
            view.NeedsDisplay = true;
            return null;
        }
    }

    /// <summary>
    /// Discards each color and returns unit.
    /// </summary>
    internal sealed class IgnoreColorHandler : FSharpFunc<Color, Unit>
    {
        internal static readonly IgnoreColorHandler Instance = new IgnoreColorHandler();

        public override Unit Invoke(Color color)
        {
            return null;
        }
    }

    /// <summary>
    /// Discards each thickness tuple and returns unit.
    /// </summary>
    internal sealed class IgnoreThicknessHandler : FSharpFunc<Tuple<double, double, double, double>, Unit>
    {
        internal static readonly IgnoreThicknessHandler Instance = new IgnoreThicknessHandler();

        public override Unit Invoke(Tuple<double, double, double, double> thickness)
        {
            return null;
        }
    }

    public class EPImageView : EPView.EPBareView
    {
        /// <summary>
        /// A null option inside the ref means no image (None).
        /// </summary>
        internal FSharpRef<FSharpOption<NSImage>> nsimage = new FSharpRef<FSharpOption<NSImage>>(null);

        /// <summary>
        /// Raised to clear every image view.
        /// </summary>
        public static event EventHandler<Unit> dropEvent;

        /// <summary>
        /// Null clears the image. Setting it redraws the view.
        /// </summary>
        public NSImage Image
        {
            // Unwraps the option, so None reads back as null.
            get => nsimage.Value == null ? null : nsimage.Value.Value;
            set
            {
                // Null is stored as None, because F# represents None as null; any other value is
                // wrapped in Some.
                nsimage.Value = value == null ? null : FSharpOption<NSImage>.Some(value);
                NeedsDisplay = true;
            }
        }

        public override void DrawRect(CGRect dirtyRect)
        {
            base.DrawRect(dirtyRect);
            CGContext ctx = NSGraphicsContext.CurrentContext.CGContext;

            ctx.SaveState();

            // The option is read once into a local so that the null check and the draw use the
            // same value.
            FSharpOption<NSImage> image = nsimage.Value;
            if (image != null)
            {
                NSImage nims = image.Value;
                // The image is scaled to fill the dirty rectangle rather than drawn at its own
                // size.
                ctx.DrawImage(dirtyRect, nims.CGImage);
            }

            ctx.RestoreState();
        }

        public void SpecialDispose()
        {
            // Releases the CGImage and the NSImage before the view itself. nsimage still refers to
            // the disposed image afterwards, so the view must not draw or be reused after this
            // call.
            FSharpOption<NSImage> image = nsimage.Value;
            if (image != null)
            {
                NSImage nims = image.Value;
                nims.CGImage.Dispose();
                nims.Dispose();
            }
            base.Dispose();
        }
    }

    public class ShapeCanvas : EPView.EPBareView
    {
        /// <summary>
        /// The canvas itself, for the updaters that redraw it.
        /// </summary>
        internal FSharpRef<ShapeCanvas> @this;

        public ShapeCanvas()
        {
            @this = new FSharpRef<ShapeCanvas>(this);
        }

        /// <summary>
        /// Each access builds a new function object that forwards to addShape on this canvas.
        /// </summary>
        public FSharpFunc<Tuple<Shape, AnimationSubject>, Unit> AddShape => new CanvasShapeAdder(this);

        /// <summary>
        /// Flipped, so y grows downward inside the canvas, in line with the flipped coordinate
        /// convention above.
        /// </summary>
        public override bool IsFlipped => true;

        public void Redraw()
        {
            NeedsDisplay = true;
        }

        /// <summary>
        /// Both layers are created for every shape. The shape layer is attached only for
        /// rectangles, polygons and lines, and the circle layer only for ellipses. Layer must
        /// already exist, because both frames are sized from the canvas layer's bounds at the
        /// moment the shape is added.
        /// </summary>
        internal void addShape(Shape shape, AnimationSubject anim)
        {
            CAShapeLayer shapeLayer = new CAShapeLayer();
            shapeLayer.Frame = new CGRect(0d, 0d, Layer.Bounds.Width, Layer.Bounds.Height);

            // With no fill, paths are only stroked, and they get round joins and caps.
            shapeLayer.FillColor = null;
            shapeLayer.LineJoin = CAShapeLayer.JoinRound;
            shapeLayer.LineCap = CAShapeLayer.CapRound;

            ShapeLayers.CircleLayer circleLayer = new ShapeLayers.CircleLayer();

            switch (shape)
            {
                case Shape.Rectangle rectangle:
                {
                    StrokeProperties props = rectangle.Item1;
                    BehaviorSubject<Point> size = rectangle.Item2.Item2;
                    BehaviorSubject<Point> position = rectangle.Item2.Item1;

                    // combineLatest emits once every input has a value, then again on any change,
                    // so each update delivers the full current state.
                    IObservable<Tuple<bool, Tuple<double, Color>>> visibleThicknessAndColor =
                        ObservableModule.combineLatest(props.visible, ObservableModule.combineLatest(props.thickness, props.color));
                    IObservable<Tuple<Point, Tuple<Point, Tuple<bool, Tuple<double, Color>>>>> points =
                        ObservableModule.combineLatest(size, ObservableModule.combineLatest(position, visibleThicknessAndColor));
                    // The dash array is the outermost element: (dashes, (size, (position,
                    // (visible, (thickness, color))))).
                    Utils.robustSubscribe(new DashedRectUpdate(this, shapeLayer), ObservableModule.combineLatest(props.strokeDashArray, points));

                    Layer.AddSublayer(shapeLayer);
                    break;
                }
                case Shape.Ellipse ellipse:
                {
                    StrokeProperties props = ellipse.Item1;
                    BehaviorSubject<Point> size = ellipse.Item2.Item2;
                    BehaviorSubject<Point> position = ellipse.Item2.Item1;

                    circleLayer.Actions = layerActions;
                    circleLayer.Frame = new CGRect(0d, 0d, Layer.Bounds.Width, Layer.Bounds.Height);
                    // Matching the canvas scale makes the circle layer render at the same pixel
                    // density as the canvas.
                    circleLayer.ContentsScale = Layer.ContentsScale;

                    IObservable<Tuple<bool, Tuple<double, Color>>> visibleThicknessAndColor =
                        ObservableModule.combineLatest(props.visible, ObservableModule.combineLatest(props.thickness, props.color));
                    Utils.robustSubscribe(new CircleLayerUpdate(this, circleLayer),
                        ObservableModule.combineLatest(size, ObservableModule.combineLatest(position, visibleThicknessAndColor)));

                    // The canvas layer gets the same action mapping as the circle layer.
                    Layer.Actions = layerActions;
                    Layer.AddSublayer(circleLayer);
                    break;
                }
                case Shape.Polygon polygon:
                {
                    BehaviorSubject<Point[]> points = polygon.Item2;
                    BehaviorSubject<Color> polyCol = polygon.Item1;

                    // Polygons carry no stroke properties; the updater receives (points, color).
                    Utils.robustSubscribe(new FilledPathUpdate(this, shapeLayer), ObservableModule.combineLatest(points, polyCol));

                    Layer.AddSublayer(shapeLayer);
                    break;
                }
                default:
                {
                    // Any shape that is not a rectangle, ellipse or polygon is cast to Line, and
                    // another case would throw InvalidCastException here.
                    Shape.Line line = (Shape.Line)shape;
                    StrokeProperties props = line.Item1;
                    BehaviorSubject<Point> endPoint = line.Item2.Item2;
                    BehaviorSubject<Point> startPoint = line.Item2.Item1;

                    IObservable<Tuple<bool, Tuple<double, Color>>> visibleThicknessAndColor =
                        ObservableModule.combineLatest(props.visible, ObservableModule.combineLatest(props.thickness, props.color));
                    // The tuple starts with the end point: (end, (start, (visible, (thickness,
                    // color)))).
                    Utils.robustSubscribe(new LineShapeUpdater(this, shapeLayer),
                        ObservableModule.combineLatest(endPoint, ObservableModule.combineLatest(startPoint, visibleThicknessAndColor)));

                    Layer.AddSublayer(shapeLayer);
                    break;
                }
            }

            // The animation subscription is made for every shape kind and is always given
            // circleLayer, whether or not that layer was attached.
            Utils.robustSubscribe(new ShapeAnimationHandler(shape, circleLayer), anim);
        }
    }

    internal sealed class CanvasShapeAdder : FSharpFunc<Tuple<Shape, AnimationSubject>, Unit>
    {
        public ShapeCanvas canvas;

        public CanvasShapeAdder(ShapeCanvas canvas)
        {
            this.canvas = canvas;
        }

        /// <summary>
        /// Unpacks the (shape, animation subject) pair and forwards both to the canvas, so F#
        /// callers can add shapes through a plain function value.
        /// </summary>
        public override Unit Invoke(Tuple<Shape, AnimationSubject> tupledArg)
        {
            Shape shape = tupledArg.Item1;
            AnimationSubject anim = tupledArg.Item2;
            canvas.addShape(shape, anim);
            return null;
        }
    }
}
