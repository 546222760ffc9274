/*
 * Connects cross-platform shape drawing to macOS Core Animation through function objects that the
 * shared layer calls with nested tuples. Each updater first sets stroke width, colour and
 * visibility on its layer, then builds the new geometry, then flags both the layer and the canvas
 * contents view for redraw. The circle layer can also be animated, and an F# completion callback
 * is attached to the animation's AnimationStopped event through a chain of adapter classes. A text
 * view subclass maps the usual Command shortcuts to editing actions. Helpers convert colours, find
 * the enclosing canvas view and write final animation values straight onto a view.
 */
using System;
using System.Runtime.InteropServices;

using AppKit;
using Foundation;
using CoreAnimation;
using CoreGraphics;
using ObjCRuntime;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Control;
using static CrossPlatformUI;

public static partial class CrossPlatformToNativeUI
{
    #region layers
    /// <summary>
    /// Updates a straight-line layer from a tuple of end point, start point, visibility, thickness
    /// and colour, in that order.
    /// </summary>
    internal sealed class LineShapeUpdater : FSharpFunc<Tuple<Point, Tuple<Point, Tuple<bool, Tuple<double, Color>>>>, Unit>
    {
        public ShapeCanvas canvas;
        public CAShapeLayer pathLayer;

        internal LineShapeUpdater(ShapeCanvas canvas, CAShapeLayer pathLayer)
        {
            this.canvas = canvas;
            this.pathLayer = pathLayer;
        }

        /// <summary>
        /// Items are unpacked in tuple order, so the end point comes before the start point; the
        /// path still runs from the start point to the end point.
        /// </summary>
        public override Unit Invoke(Tuple<Point, Tuple<Point, Tuple<bool, Tuple<double, Color>>>> tupledArg)
        {
            var ep = tupledArg.Item1;
            var sp = tupledArg.Item2.Item1;
            var isVisible = tupledArg.Item2.Item2.Item1;
            var thickness = tupledArg.Item2.Item2.Item2.Item1;
            var col = tupledArg.Item2.Item2.Item2.Item2;

            pathLayer.LineWidth = (NFloat)thickness;
            pathLayer.StrokeColor = EPView.CPColorToNSColor(col).CGColor;
            pathLayer.Hidden = !isVisible;

            var stroke = new CGPath();
            stroke.AddLines(new CGPoint[]{
                new CGPoint(sp.X, sp.Y),
                new CGPoint(ep.X, ep.Y)
            });
            pathLayer.Path = stroke;

            // Marking only the layer is not enough; the canvas contents view is flagged as well so
            // the change reaches the screen.
            pathLayer.SetNeedsDisplay();
            canvas.@this.contents.NeedsDisplay = true;
            return null;
        }
    }

    /// <summary>
    /// Updates a dashed rectangle outline from a tuple of dash lengths, size, origin, visibility,
    /// thickness and colour.
    /// </summary>
    internal sealed class DashedRectUpdate : FSharpFunc<Tuple<double[], Tuple<Point, Tuple<Point, Tuple<bool, Tuple<double, Color>>>>>, Unit>
    {
        public ShapeCanvas canvas;
        public CAShapeLayer pathLayer;

        internal DashedRectUpdate(ShapeCanvas canvas, CAShapeLayer pathLayer)
        {
            this.canvas = canvas;
            this.pathLayer = pathLayer;
        }

        public override Unit Invoke(Tuple<double[], Tuple<Point, Tuple<Point, Tuple<bool, Tuple<double, Color>>>>> tupledArg)
        {
            var lineSegmentsLengths = tupledArg.Item1;
            var size = tupledArg.Item2.Item1;
            var origin = tupledArg.Item2.Item2.Item1;
            var isVisible = tupledArg.Item2.Item2.Item2.Item1;
            var thickness = tupledArg.Item2.Item2.Item2.Item2.Item1;
            var col = tupledArg.Item2.Item2.Item2.Item2.Item2;

            pathLayer.LineWidth = (NFloat)thickness;
            pathLayer.StrokeColor = EPView.CPColorToNSColor(col).CGColor;
            pathLayer.Hidden = !isVisible;

            // A missing or empty array leaves the previous dash pattern unchanged.
            if (lineSegmentsLengths != null && lineSegmentsLengths.Length > 0)
            {
                // Each dash or gap length is narrowed to float and wrapped in an NSNumber, the
                // element type Core Animation expects for a dash pattern.
                pathLayer.LineDashPattern = Array.ConvertAll(lineSegmentsLengths, el => NSNumber.FromFloat((float)el));
            }

            var stroke = new CGPath();
            // The stroke is centred on the path, so the rectangle is inset by half the thickness
            // on every side to keep the whole line inside the given bounds. For origin (10,10),
            // size (100,50) and thickness 4 the path rectangle is (12,12,96,46), and the painted
            // edge spans 10 to 110 horizontally.
            stroke.AddRect(new CGRect(origin.X+(thickness/2), origin.Y+(thickness/2), size.X-thickness, size.Y-thickness));
            pathLayer.Path = stroke;

            pathLayer.SetNeedsDisplay();
            canvas.@this.contents.NeedsDisplay = true;
            return null;
        }
    }

    /// <summary>
    /// Updates the custom circle layer from a tuple of size, position, visibility, thickness and
    /// colour by setting its own properties rather than a path.
    /// </summary>
    internal sealed class CircleLayerUpdate : FSharpFunc<Tuple<Point, Tuple<Point, Tuple<bool, Tuple<double, Color>>>>, Unit>
    {
        public ShapeCanvas canvas;
        public ShapeLayers.CircleLayer ellipseLayer;

        internal CircleLayerUpdate(ShapeCanvas canvas, ShapeLayers.CircleLayer ellipseLayer)
        {
            this.canvas = canvas;
            this.ellipseLayer = ellipseLayer;
        }

        public override Unit Invoke(Tuple<Point, Tuple<Point, Tuple<bool, Tuple<double, Color>>>> tupledArg)
        {
            var size = tupledArg.Item1;
            var coordinates = tupledArg.Item2.Item1;
            var isVisible = tupledArg.Item2.Item2.Item1;
            var thickness = tupledArg.Item2.Item2.Item2.Item1;
            var col = tupledArg.Item2.Item2.Item2.Item2;
            var contents = canvas.@this.contents;

            ellipseLayer.Hidden = !isVisible;
            ellipseLayer.SetNeedsDisplay();
            // Position, size, thickness and colour are set inside one explicit transaction, so
            // they are committed together rather than one at a time.
            CATransaction.Begin();
            ellipseLayer.x = coordinates.X;
            ellipseLayer.y = coordinates.Y;
            ellipseLayer.width = size.X;
            ellipseLayer.height = size.Y;
            ellipseLayer.thickness = thickness;
            ellipseLayer.circleColor = EPView.CPColorToNSColor(col).CGColor;
            CATransaction.Commit();
            var circleColorTransition = CABasicAnimation.FromKeyPath("circleColor");
            circleColorTransition.Duration = 0.0;
            circleColorTransition.From = Runtime.GetNSObject(EPView.CPColorToNSColor(col).CGColor.Handle);
            circleColorTransition.To = Runtime.GetNSObject(EPView.CPColorToNSColor(col).CGColor.Handle);

            ellipseLayer.SetNeedsDisplay();
            contents.NeedsDisplay = true;

            // The shared layerActions table is assigned to both the ellipse layer and the canvas
            // contents layer on every update.
            ellipseLayer.Actions = layerActions;
            contents.Layer.Actions = layerActions;
            return null;
        }
    }

    /// <summary>
    /// Fills a polygon given as a point array and a colour; the stroke colour is cleared so only
    /// the fill is drawn.
    /// </summary>
    internal sealed class FilledPathUpdate : FSharpFunc<Tuple<Point[], Color>, Unit>
    {
        public ShapeCanvas canvas;
        public CAShapeLayer pathLayer;

        internal FilledPathUpdate(ShapeCanvas canvas, CAShapeLayer pathLayer)
        {
            this.canvas = canvas;
            this.pathLayer = pathLayer;
        }

        public override Unit Invoke(Tuple<Point[], Color> tupledArg)
        {
            var path = tupledArg.Item1;
            var col = tupledArg.Item2;

            pathLayer.FillColor = EPView.CPColorToNSColor(col).CGColor;
            pathLayer.StrokeColor = null;
            var stroke = new CGPath();
            // AddLines joins the points in order without closing the subpath; filling treats an
            // open subpath as closed, so the last point links back to the first.
            stroke.AddLines(Array.ConvertAll(path, p => new CGPoint(p.X, p.Y)));
            pathLayer.Path = stroke;

            pathLayer.SetNeedsDisplay();
            canvas.@this.contents.NeedsDisplay = true;
            return null;
        }
    }

    /// <summary>
    /// Subscribes a handler to an animation's AnimationStopped event; used as the add half of the
    /// F# event built in ShapeAnimationHandler.
    /// </summary>
    internal sealed class AnimationStoppedAdder : FSharpFunc<EventHandler<CAAnimationStateEventArgs>, Unit>
    {
        public CABasicAnimation anim;

        internal AnimationStoppedAdder(CABasicAnimation anim)
        {
            this.anim = anim;
        }

        public override Unit Invoke(EventHandler<CAAnimationStateEventArgs> eventDelegate)
        {
            anim.AnimationStopped += eventDelegate;
            return null;
        }
    }

    /// <summary>
    /// Unsubscribes a handler from the same event; used as the remove half of that F# event.
    /// </summary>
    internal sealed class AnimationStoppedRemover : FSharpFunc<EventHandler<CAAnimationStateEventArgs>, Unit>
    {
        public CABasicAnimation anim;

        internal AnimationStoppedRemover(CABasicAnimation anim)
        {
            this.anim = anim;
        }

        public override Unit Invoke(EventHandler<CAAnimationStateEventArgs> eventDelegate)
        {
            anim.AnimationStopped -= eventDelegate;
            return null;
        }
    }

    /// <summary>
    /// Adapts a curried F# callback taking sender then event args to the two-argument .NET event
    /// handler shape.
    /// </summary>
    internal sealed class AnimationStateHandler
    {
        public FSharpFunc<object, FSharpFunc<CAAnimationStateEventArgs, Unit>> callback;

        public AnimationStateHandler(FSharpFunc<object, FSharpFunc<CAAnimationStateEventArgs, Unit>> callback)
        {
            this.callback = callback;
        }

        internal void Invoke(object sender, CAAnimationStateEventArgs args)
        {
            // InvokeFast applies both arguments to the curried callback in one call.
            FSharpFunc<object, CAAnimationStateEventArgs>.InvokeFast(callback, sender, args);
        }
    }

    /// <summary>
    /// Shared, stateless factory that the F# event uses to turn a curried callback into an
    /// EventHandler.
    /// </summary>
    internal sealed class AnimationHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<CAAnimationStateEventArgs, Unit>>, EventHandler<CAAnimationStateEventArgs>>
    {
        internal static readonly AnimationHandlerFactory Instance = new AnimationHandlerFactory();

        internal AnimationHandlerFactory()
        {
        }

        public override EventHandler<CAAnimationStateEventArgs> Invoke(FSharpFunc<object, FSharpFunc<CAAnimationStateEventArgs, Unit>> callback)
        {
            return new EventHandler<CAAnimationStateEventArgs>(new AnimationStateHandler(callback).Invoke);
        }
    }

    /// <summary>
    /// Runs the optional completion callback, but only when the animation ran to its end.
    /// </summary>
    internal sealed class CompletionHandler : FSharpFunc<CAAnimationStateEventArgs, Unit>
    {
        public FSharpOption<FSharpFunc<Unit, Unit>> completed;

        internal CompletionHandler(FSharpOption<FSharpFunc<Unit, Unit>> completed)
        {
            this.completed = completed;
        }

        public override Unit Invoke(CAAnimationStateEventArgs args)
        {
            var finished = args.Finished;

            // A None option is null here, so a missing callback is skipped; an animation stopped
            // early reports Finished as false and also runs nothing.
            if (completed != null && finished)
            {
                return completed.Value.Invoke(null);
            }
            return null;
        }
    }

    /// <summary>
    /// Animates the circle layer from a tuple of animation type, optional start value, end value,
    /// optional delay, duration, easing and optional completion callback.
    /// </summary>
    internal sealed class ShapeAnimationHandler : FSharpFunc<Tuple<AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, FSharpOption<FSharpFunc<Unit, Unit>>>, Unit>
    {
        public Shape shape;
        public ShapeLayers.CircleLayer ellipseLayer;

        internal ShapeAnimationHandler(Shape shape, ShapeLayers.CircleLayer ellipseLayer)
        {
            this.shape = shape;
            this.ellipseLayer = ellipseLayer;
        }

        public override Unit Invoke(Tuple<AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, FSharpOption<FSharpFunc<Unit, Unit>>> tupledArg)
        {
            var animationType = tupledArg.Item1;
            var fromValue = tupledArg.Item2;
            var toValue = tupledArg.Item3;
            var fromWhen = tupledArg.Item4;
            var duration = tupledArg.Item5;
            var ease = tupledArg.Item6;
            var completed = tupledArg.Item7;
            string animationTypeStr;

            // Maps the animation type to a key path on the circle layer. Zoom and ShapeWidth both
            // animate shapeWidth, and any type not tested here, such as PositionX, falls to
            // shapeY.
            switch (animationType)
            {
                case var _ when animationType.IsOpacity:
                    animationTypeStr = "opacity";
                    break;

                case var _ when animationType.IsShapeX:
                    animationTypeStr = "shapeX";
                    break;

                case var _ when animationType.IsZoom || animationType.IsShapeWidth:
                    animationTypeStr = "shapeWidth";
                    break;

                case var _ when animationType.IsShapeHeight:
                    animationTypeStr = "shapeHeight";
                    break;

                default:
                    animationTypeStr = "shapeY";
                    break;
            }

            // Only ellipses, drawn by the circle layer, are animated; every other shape leaves the
            // layer untouched.
            if (shape.IsEllipse)
            {
                var animation = CABasicAnimation.FromKeyPath(animationTypeStr);
                animation.Duration = duration.TotalSeconds;
                // With no start value, From stays unset and Core Animation starts from the layer's
                // current value.
                if (!(fromValue == null))
                {
                    animation.From = NSNumber.FromFloat((float)fromValue.Value);
                }

                animation.To = NSNumber.FromFloat((float)toValue);
                // Keeping the animation on the layer after it ends, together with the forwards
                // fill mode, leaves the end value showing instead of snapping back.
                animation.RemovedOnCompletion = false;
                // Linear easing uses the named linear curve; every other ease uses a cubic Bezier
                // with control points (0.19, 1) and (0.22, 1), which rises steeply and then levels
                // off.
                animation.TimingFunction = ease.IsLinear ? CAMediaTimingFunction.FromName(CAMediaTimingFunction.Linear) : CAMediaTimingFunction.FromControlPoints(0.19f, 1f, 0.22f, 1f);
                // A delay is added to the current media time to give an absolute start; for a 0.5
                // second delay at media time 100.0 the animation begins at 100.5. Zero means start
                // at once.
                animation.BeginTime = fromWhen != null ? fromWhen.Value.TotalSeconds + CAAnimation.CurrentMediaTime() : 0.0;
                // Builds an F# event over AnimationStopped from the adder, remover and handler
                // factory, then subscribes the completion handler so it runs when the animation
                // stops.
                CommonExtensions.AddToObservable<CAAnimationStateEventArgs>(
                    RuntimeHelpers.CreateEvent<EventHandler<CAAnimationStateEventArgs>, CAAnimationStateEventArgs>(
                        new AnimationStoppedAdder(animation),
                        new AnimationStoppedRemover(animation),
                        AnimationHandlerFactory.Instance),
                    new CompletionHandler(completed));

                animation.FillMode = CAFillMode.Forwards.ToString();

                // The key is the key path plus "-animation", so a new animation of the same kind
                // replaces the one already running on that key.
                ellipseLayer.AddAnimation(animation, animationTypeStr + "-animation");
            }

            return null;
        }
    }

    /// <summary>
    /// Predicate that matches a screen whose identifier from getNSScreenId equals the stored id.
    /// </summary>
    internal sealed class ScreenIdMatcher : FSharpFunc<NSScreen, bool>
    {
        public string screenId;

        internal ScreenIdMatcher(string screenId)
        {
            this.screenId = screenId;
        }

        public override bool Invoke(NSScreen scrn)
        {
            // string.Equals compares ordinally and counts two nulls as equal.
            return string.Equals(getNSScreenId(scrn), screenId);
        }
    }
    #endregion

    #region StaticNSObjects
    /// <summary>
    /// Text view that maps Command shortcuts to editing actions itself before falling back to the
    /// normal key-equivalent handling.
    /// </summary>
    public class EPTextView : NSTextView
    {
        /// <summary>
        /// Reference cell holding the view itself; the shortcut actions use it as their sender.
        /// </summary>
        internal FSharpRef<EPTextView> @this;
        internal NSEventModifierMask commandKey;
        internal NSEventModifierMask commandShiftKey;
        /// <summary>
        /// Set to 1 when the constructor finishes; PerformKeyEquivalent fails through FailInit if
        /// it is called before that.
        /// </summary>
        internal int initializationCount;

        public EPTextView()
        {
            @this = new FSharpRef<EPTextView>(this);
            commandKey = NSEventModifierMask.CommandKeyMask;
            commandShiftKey = NSEventModifierMask.CommandKeyMask | NSEventModifierMask.ShiftKeyMask;
            initializationCount = 1;
        }

        public override bool PerformKeyEquivalent(NSEvent ev)
        {
            if (initializationCount < 1) LanguagePrimitives.IntrinsicFunctions.FailInit();
            // Masking with DeviceIndependentModifierFlagsMask keeps only the device-independent modifier bits, so left and
            // right Command compare equal. Any extra modifier such as Option makes the match fail
            // and falls through to the base class.
            if ((((ulong)ev.ModifierFlags) & (ulong)NSEventModifierMask.DeviceIndependentModifierFlagsMask) == ((ulong)commandKey))
            {
                switch (ev.CharactersIgnoringModifiers)
                {
                    case var _ when String.Equals(ev.CharactersIgnoringModifiers, "x"):
                        // A null target sends the action along the responder chain, starting with
                        // the first responder.
                        return NSApplication.SharedApplication.SendAction(new Selector("cut:"), null, @this.contents);

                    case var _ when String.Equals(ev.CharactersIgnoringModifiers, "c"):
                        return NSApplication.SharedApplication.SendAction(new Selector("copy:"), null, @this.contents);

                    case var _ when String.Equals(ev.CharactersIgnoringModifiers, "v"):
                        return NSApplication.SharedApplication.SendAction(new Selector("paste:"), null, @this.contents);

                    case var _ when String.Equals(ev.CharactersIgnoringModifiers, "z"):
                        return NSApplication.SharedApplication.SendAction(new Selector("undo:"), null, @this.contents);

                    case var _ when String.Equals(ev.CharactersIgnoringModifiers, "a"):
                        return NSApplication.SharedApplication.SendAction(new Selector("selectAll:"), null, @this.contents);

                    default:
                        return base.PerformKeyEquivalent(ev);
                }
            }
            else if ((((ulong)ev.ModifierFlags) & (ulong)NSEventModifierMask.DeviceIndependentModifierFlagsMask) == ((ulong)commandShiftKey))
            {
                switch (ev.CharactersIgnoringModifiers)
                {
                    case "Z":
                        return NSApplication.SharedApplication.SendAction(new Selector("redo:"), null, @this.contents);

                    default:
                        return base.PerformKeyEquivalent(ev);
                }
            }
            else
            {
                return base.PerformKeyEquivalent(ev);
            }
        }
    }
    #endregion

    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class NativeUI
    {
        [CompilationMapping(SourceConstructFlags.Value)]
        public static System.Random RandomSource
        {
            // Returns the random generator held by LayerActions.LayerActionKeys rather than making
            // a new one.
            get
            {
                return LayerActions.LayerActionKeys.Rng;
            }
        }

        /// <summary>
        /// Scales each 0–255 channel to the 0–1 range used by sRGB CGColor; for example a red value
        /// of 128 becomes about 0.502 and alpha 255 becomes 1.0.
        /// </summary>
        public static CoreGraphics.CGColor absColToCGColor(Color absCol )
        {
            return CGColor.CreateSrgb((NFloat)(absCol.R / 255.0), (NFloat)(absCol.G / 255.0), (NFloat)(absCol.B / 255.0), (NFloat)(absCol.A / 255.0));
        }

        /// <summary>
        /// Walks up the superview chain and returns the first EPBareView, which may be the given
        /// view itself. The caller must pass a view that is, or sits inside, an EPBareView.
        /// </summary>
        internal static EPView.EPBareView FindCanvasAncestor(NSView view)
        {
            NSView self = view;
            while (true)
            {
                var bareView = self as EPView.EPBareView;
                if (bareView != null)
                {
                    return bareView;
                }
                else
                {
                    self = self.Superview;
                }
            }
        }

        /// <summary>
        /// Writes an animation's end value directly onto the view, so the view keeps that value
        /// once the animation is gone.
        /// </summary>
        internal static void ApplyAnimationValue(AnimationType animationType, double toValue, NSView viewNative, CABasicAnimation anim, FSharpRef<CGPoint> toPosition, FSharpRef<CGRect> toBounds, Unit unit)
        {
            // A zero native handle means the view has already been released, so only the animation
            // is disposed and no property is touched.
            if (viewNative.Handle.Handle == IntPtr.Zero)
            {
                anim.Dispose();
            }
            else
                switch (animationType)
                {
                    case var _ when animationType.IsOpacity:
                        viewNative.Layer.Opacity = (float)toValue;
                        break;

                    case var _ when animationType.IsZoom:
                        // Zoom replaces the whole layer transform with a uniform scale of
                        // identity, which discards any earlier transform.
                        viewNative.Layer.Transform = CATransform3D.Identity.Scale((NFloat)toValue);
                        break;

                    // Width and height share one branch; the frame's origin is kept and only the
                    // matching size field is copied from the target bounds.
                    case var _ when animationType.IsShapeWidth:
                    case var _ when animationType.IsShapeHeight:
                        var frame = viewNative.Frame;
                        if (animationType.IsShapeWidth)
                        {
                            frame.Width = toBounds.Value.Width;
                        }
                        else
                        {
                            frame.Height = toBounds.Value.Height;
                        }
                        viewNative.Frame = frame;
                        break;

                    case var _ when animationType.IsShapeX || animationType.IsPositionX:
                        var x = viewNative.Frame;
                        x.X = toPosition.Value.X;
                        viewNative.Frame = x;
                        break;

                    // Every remaining type, such as PositionY or ShapeY, moves the frame's Y to
                    // the target position.
                    default:
                        var y = viewNative.Frame;
                        y.Y = toPosition.Value.Y;
                        viewNative.Frame = y;
                        break;
                }
        }
    }
}
