/*
 * Binds a cross-platform container description to an AppKit view or window and animates native
 * layers. animateView builds one Core Animation basic animation for a property, sets the view's
 * model state to the start value, and attaches handlers for stop, cleanup and start, where the
 * start handler receives the final target. loadContainerProperties publishes getters for the
 * native item, subscribes a helper observer to each container property stream, and collects the
 * subscriptions in one shared list that the returned DisposeList wraps. Several steps apply only
 * when the target is a view rather than a window.
 */
using System;
using System.Runtime.InteropServices;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using System.Reactive.Linq;
using static CrossPlatformUI;

public static partial class CrossPlatformToNativeUI
{
  public static partial class NativeUI
  {
    /// <summary>
    /// Animates one layer property from an optional start value to toValue over duration, after an
    /// optional delay, then runs the optional complete callback.
    /// </summary>
    internal static void animateView(CrossPlatformUI.AnimationType animationType, FSharpOption<double> from, double toValue, FSharpOption<TimeSpan> delay, TimeSpan duration, CrossPlatformUI.AnimationEase ease, FSharpOption<FSharpFunc<Unit, Unit>> complete, AppKit.NSView viewNative, Unit unitVar)
    {
        // Opacity and Zoom animate opacity and scale, ShapeWidth and ShapeHeight animate bounds, and every other tag
        // animates position; this key path is also the key the animation is added under.
        var keyPath = animationType.Tag == AnimationType.Tags.Opacity ? "opacity" : animationType.Tag == AnimationType.Tags.Zoom ? "transform.scale" : animationType.Tag == AnimationType.Tags.ShapeWidth || animationType.Tag == AnimationType.Tags.ShapeHeight ? "bounds" : "position";
        var animation = CoreAnimation.CABasicAnimation.FromKeyPath(keyPath);
        // Core Animation takes seconds, so 250 ms becomes 0.25.
        animation.Duration = duration.TotalSeconds;

        // Zero starts at once; otherwise BeginTime is an absolute media time, so a 0.5 s delay
        // starts half a second after now.
        animation.BeginTime = delay == null ? 0 : CoreAnimation.CAAnimation.CurrentMediaTime() + delay.Value.TotalSeconds;

        var onCompleted = new CompleteOnFinished(complete);
        // The optional callback is wrapped and handed the stopped event's arguments.
        animation.AnimationStopped += (sender, e) => onCompleted.Invoke(e);

        // CGPoint is a struct, so changing this copy leaves the layer's position untouched; with
        // no "from" it stays the current position.
        var startPosition = viewNative.Layer.Position;
        if (from != null)
        {
            if (animationType.Tag == AnimationType.Tags.PositionX || animationType.Tag == AnimationType.Tags.ShapeX)
            {
                startPosition.X = new NFloat(from.Value);
            }
            else if (animationType.Tag == AnimationType.Tags.Top || animationType.Tag == AnimationType.Tags.ShapeY)
            {
                startPosition.Y = new NFloat(from.Value);
            }
        }

        CoreGraphics.CGRect startBounds = viewNative.Layer.Bounds;
        // Ref cells hold the targets so the start handler created later sees the values computed
        // in the switch below.
        var toPosition = new FSharpRef<CoreGraphics.CGPoint>(viewNative.Layer.Position);
        var toBounds = new FSharpRef<CoreGraphics.CGRect>(viewNative.Layer.Bounds);

        if (animationType.Tag == AnimationType.Tags.Zoom)
        {
            // Scale is animated about the centre: the transform is reset and the anchor is moved
            // to the middle, so the position is set to the frame's centre to keep the layer in
            // place, e.g. 200 x 100 at (10, 20) gives (110, 70).
            viewNative.Layer.Transform = CoreAnimation.CATransform3D.Identity;
            viewNative.Layer.AnchorPoint = new CoreGraphics.CGPoint(0.5, 0.5);
            viewNative.Layer.Position = new CoreGraphics.CGPoint(viewNative.Frame.X + viewNative.Frame.Width / 2, viewNative.Frame.Y + viewNative.Frame.Height / 2);
        }

        // Opacity and Zoom animate plain floats; without "from", From stays unset and Core
        // Animation starts from the layer's current value.
        switch (animationType.Tag) {
            case AnimationType.Tags.Opacity: case AnimationType.Tags.Zoom:
                if (from != null) {animation.From = Foundation.NSNumber.FromFloat((float) from.Value);}
                animation.To = Foundation.NSNumber.FromFloat((float) toValue);
                break;
            case AnimationType.Tags.ShapeWidth: case AnimationType.Tags.ShapeHeight:
                if (from != null)
                {
                    // Only the chosen dimension takes "from"; the other keeps its current bounds
                    // value, e.g. bounds 0,0,300,40 with ShapeWidth and from 120 starts at 0,0,120,40.
                    if (animationType.Tag == AnimationType.Tags.ShapeWidth) {startBounds.Width = new NFloat(from.Value);} else {startBounds.Height = new NFloat(from.Value);}
                    animation.From = Foundation.NSValue.FromCGRect(startBounds);
                }
                else
                {
                    // With no "from", the bounds animation starts from the current bounds.
                    animation.From = Foundation.NSValue.FromCGRect(viewNative.Layer.Bounds);
                }
                var targetBounds = toBounds.contents;
                // The target keeps the other dimension, e.g. bounds 0,0,300,40 with ShapeHeight
                // and toValue 80 gives 0,0,300,80.
                if (animationType.Tag == AnimationType.Tags.ShapeWidth) {targetBounds.Width = new NFloat(toValue);} else {targetBounds.Height = new NFloat(toValue);}
                toBounds.contents = targetBounds;
                animation.To = Foundation.NSValue.FromCGRect(toBounds.contents);
                break;
            default:
                // Position animations always set From, using the current position when no "from"
                // is given.
                animation.From = (Foundation.NSValue.FromCGPoint(startPosition));
                var targetPosition = toPosition.contents;
                // PositionX and ShapeX move X toward toValue, Top and ShapeY move Y.
                if (animationType.Tag == AnimationType.Tags.PositionX || animationType.Tag == AnimationType.Tags.ShapeX) {targetPosition.X = new NFloat(toValue);} else if (animationType.Tag == AnimationType.Tags.Top || animationType.Tag == AnimationType.Tags.ShapeY) {targetPosition.Y = new NFloat(toValue);}
                // E.g. position (50, 30) with PositionX and toValue 200 targets (200, 30).
                toPosition.contents = targetPosition;
                animation.To = (Foundation.NSValue.FromCGPoint(toPosition.contents));
                break;
        }

        // Linear ease uses the system linear curve; every other ease uses one fixed cubic Bezier
        // curve given by its control points.
        animation.TimingFunction = ease.IsLinear ? CoreAnimation.CAMediaTimingFunction.FromName(CoreAnimation.CAMediaTimingFunction.Linear) : CoreAnimation.CAMediaTimingFunction.FromControlPoints(0.19f, 1.0f, 0.22f, 1.0f);

        var onStopped = new CleanupAfterAnimation(viewNative, animation);
        // Events fire in subscription order, so on stop the completion wrapper runs before this
        // cleanup.
        animation.AnimationStopped += (sender, e) => onStopped.Invoke(e);

        // Sets the model layer to the start value before the animation is added, so the view shows
        // that value when it is not overridden by the animation.
        CoreGraphics.CGRect frame;
        switch (animationType.Tag)
        {
            case AnimationType.Tags.Opacity:
                if (from != null)
                {
                    viewNative.Layer.Opacity = (float) from.Value;
                }
                break;
            case AnimationType.Tags.Zoom:
                if (from != null)
                {
                    // Sets a uniform scale, e.g. from 0.5 halves the layer about the centre anchor
                    // set above.
                    viewNative.Layer.Transform = CoreAnimation.CATransform3D.Identity.Scale(new NFloat(from.Value));
                }
                break;
            // Moves the frame's Y to the start Y, which is the "from" value when given and the
            // current Y otherwise.
            case AnimationType.Tags.Top: case AnimationType.Tags.ShapeY:
                frame = viewNative.Frame;
                frame.Y = startPosition.Y;
                viewNative.Frame = frame;
                break;
            case AnimationType.Tags.ShapeWidth: case AnimationType.Tags.ShapeHeight:
                frame = viewNative.Frame;
                if (animationType.Tag == AnimationType.Tags.ShapeHeight)
                {
                    frame.Height = startBounds.Height;
                }
                else
                {
                    frame.Width = startBounds.Width;
                }
                viewNative.Frame = frame;
                break;
            default:
                // Every tag not otherwise listed (PositionX and ShapeX) pins the frame's X to the start X,
                // which is the "from" value only for those two.
                frame = viewNative.Frame;
                frame.X = startPosition.X;
                viewNative.Frame = frame;
                break;
        }

        // Built last so it captures the final target holders and the animation it belongs to.
        var onStarted = new ApplyFinalValueOnStart(animationType, toValue, viewNative, animation, toPosition, toBounds);
        animation.AnimationStarted += (sender, e) => onStarted.Invoke(e);

        // Adding under an existing key replaces the running animation of that key on this layer.
        viewNative.Layer.AddAnimation(animation, keyPath);
    }

    /// <summary>
    /// Wires every observable property of the container to the native view or window and returns
    /// one disposable for all subscriptions.
    /// </summary>
    public static IDisposable loadContainerProperties(CrossPlatformUI.Container<AppKit.NSKey, AppKit.NSImage> container, CrossPlatformUI.Content<AppKit.NSKey, AppKit.NSImage> content, CoreGraphics.CGRect parentFrame, ViewOrWindow view)
    {
        // Hands the container a getter for its native item before any subscription runs.
        container.getNativeContainer.OnNext(new ViewItemGetter(view));

        // The ref cell is shared with the tooltip subscriber; each subscription is consed onto the
        // head, so the list runs newest first.
        var disposables = new FSharpRef<FSharpList<IDisposable>>(ListModule.Empty<IDisposable>());

        // Views get a backing layer, marked opaque, and keep a reference to the content they show.
        if (!(view is ViewOrWindow.Window))
        {
            var item = ((ViewOrWindow.View) view).item;
            item.NSView.WantsLayer = true;
            item.NSView.Layer.Opaque = true;
            item.CPContent = FSharpOption<CrossPlatformUI.Content<AppKit.NSKey, AppKit.NSImage>>.Some(content);
        }
        
        disposables.contents = FSharpList<IDisposable>.Cons(FSharp.Control.Reactive.ObservableModule.subscribe(new ToolTipSubscriber(view, disposables), container.tooltip), disposables.contents);
        
        disposables.contents = FSharpList<IDisposable>.Cons(FSharp.Control.Reactive.ObservableModule.subscribe(new ViewDisposer(view), container.dispose), disposables.contents);

        // Tags are split on single spaces and matched exactly, so "card shadow" matches while
        // "shadowed" does not.
        var elem = container.tag.Split(' ').FirstOrDefault(tag => tag == "shadow");

        if (elem != null)
        {
            var nsShadow = new AppKit.NSShadow();
            // Blur radius in points for the view's shadow.
            nsShadow.ShadowBlurRadius = 4;

            if (view is ViewOrWindow.Window window)
            {
                window.item.HasShadow = elem != null;
            }
            else if (view is ViewOrWindow.View viewVar)
            {
                var item = viewVar.item;
                item.NSView.Shadow = nsShadow;
            }
        }

        if (!(view is ViewOrWindow.Window))
        {
            var item = ((ViewOrWindow.View) view).item;
            // Border colour in sRGB: red 0.8, green 0, blue 0.1, full alpha; MasksToBounds clips
            // sublayers to the layer's bounds.
            item.NSView.Layer.BorderColor = CoreGraphics.CGColor.CreateSrgb(new NFloat(0.8), new NFloat(0), new NFloat(0.1), new NFloat(1));
            item.NSView.Layer.MasksToBounds = true;
        }

        // DistinctUntilChanged drops repeated equal names, so the identifier is set only when it
        // changes.
        disposables.contents = FSharpList<IDisposable>.Cons(FSharp.Control.Reactive.ObservableModule.subscribe(new IdentifierSetter(view), container.name.DistinctUntilChanged()), disposables.contents);

        // Gives the container a hit-test finder bound to this view or window.
        container.inputHitTest.OnNext(new HitTestContentFinder(view));

        if (!(view is ViewOrWindow.Window))
        {
            var item = ((ViewOrWindow.View) view).item;
            // combineLatest emits only after both height and width have emitted once, then on each
            // change of either; the pair is applied against the parent frame.
            disposables.contents = FSharpList<IDisposable>.Cons(FSharp.Control.Reactive.ObservableModule.subscribe(new FrameSizeUpdater(parentFrame, item), FSharp.Control.Reactive.ObservableModule.combineLatest(container.height, container.width).DistinctUntilChanged()), disposables.contents);
        }
        
        // Both margin streams are combined the same way and apply to windows as well as views.
        disposables.contents = FSharpList<IDisposable>.Cons(FSharp.Control.Reactive.ObservableModule.subscribe(new MarginPositionSetter(view), FSharp.Control.Reactive.ObservableModule.combineLatest(container.marginPrivate, container.margin).DistinctUntilChanged()), disposables.contents);

        if (view is ViewOrWindow.View containerView)
        {
            // Stores the container on the view item, next to the content stored above.
            containerView.item.CPContainer = FSharpOption<CrossPlatformUI.Container<AppKit.NSKey, AppKit.NSImage>>.Some(container);
        }

        // Opacity, visibility, hit-testing and background are each applied only when their value
        // changes.
        disposables.contents = FSharpList<IDisposable>.Cons(FSharp.Control.Reactive.ObservableModule.subscribe(new ViewAlphaSetter(view), container.opacity.DistinctUntilChanged()), disposables.contents);

        disposables.contents = FSharpList<IDisposable>.Cons(FSharp.Control.Reactive.ObservableModule.subscribe(new ViewVisibilitySetter(view), container.visible.DistinctUntilChanged()), disposables.contents);

        if (!(view is ViewOrWindow.Window))
        {
            var item = ((ViewOrWindow.View) view).item;
            disposables.contents = FSharpList<IDisposable>.Cons(FSharp.Control.Reactive.ObservableModule.subscribe(new HitTestVisibleSetter(item), container.hitTestVisible.DistinctUntilChanged()), disposables.contents);
        }
        
        disposables.contents = FSharpList<IDisposable>.Cons(FSharp.Control.Reactive.ObservableModule.subscribe(new BackgroundColorSetter(view), container.background.DistinctUntilChanged()), disposables.contents);

        // Animation requests are not filtered for duplicates, so each one emitted is handled.
        disposables.contents = FSharpList<IDisposable>.Cons(FSharp.Control.Reactive.ObservableModule.subscribe(RunAnimations.Instance, container.animate), disposables.contents);

        // The wrapper holds the ref cell itself, so it sees the list as it stands when disposed.
        return new DisposeList(disposables);
    }
  }
}
