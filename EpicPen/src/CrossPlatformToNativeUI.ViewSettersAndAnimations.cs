/*
 * Supplies the small F# function objects that the cross-platform UI layer hands to AppKit views
 * and windows. The setters push a margin, alpha, visibility, hit-test flag or background color
 * onto a ViewOrWindow or IEPView. RunAnimations walks a list of animation requests, resolves each
 * container to its NSView and passes live ones to animateView. The Add/Remove handler pairs,
 * handler factories and invokers let curried F# callbacks subscribe to a CABasicAnimation's
 * started and stopped events. ApplyFinalValueOnStart, CompleteOnFinished and CleanupAfterAnimation
 * are shaped as those event callbacks. FontNameSelector maps fonts to Helvetica faces, and
 * TextViewUpdater forwards text layout to updateTextView.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static CrossPlatformUI;
using CoreAnimation;
using CoreGraphics;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Unit = Microsoft.FSharp.Core.Unit;
using AppKit;
using static EPView;
using Foundation;
using ObjCRuntime;

public static partial class CrossPlatformToNativeUI {
  public static partial class NativeUI {
    internal sealed partial class MarginPositionSetter : FSharpFunc<Tuple<Tuple<Double, Double, Double, Double>, Tuple<Double, Double, Double, Double>>, Unit> {
      /// <summary>
      /// Window targets are left unchanged. For a view, only the first two items of each four-tuple
      /// are used. X becomes margin.Item1 + privateMargin.Item1 and Y becomes margin.Item2 +
      /// privateMargin.Item2, so a margin of (10, 20, …) with a privateMargin of (2, 3, …) moves
      /// the frame origin to (12, 23) and keeps the width and height.
      /// </summary>
      public override Unit Invoke(Tuple<Tuple<Double, Double, Double, Double>, Tuple<Double, Double, Double, Double>> tupledArg) {
        Tuple<Double, Double, Double, Double> privateMargin = tupledArg.Item1;
        Tuple<Double, Double, Double, Double> margin = tupledArg.Item2;
        if (view.IsWindow) {
          // Returning null is how the F# unit value is represented, here and in every other
          // Invoke.
          return null;
        }
        else {
          ViewOrWindow.View v = (ViewOrWindow.View)view;
          // CGRect is a struct, so the frame is copied, edited and written back; changing the copy
          // alone would not move the view.
          CGRect frame = v.item.NSView.Frame;
          frame.X = new NFloat(margin.Item1 + privateMargin.Item1);
          frame.Y = new NFloat(margin.Item2 + privateMargin.Item2);
          v.item.NSView.Frame = frame;
          return null;
        }
      }
    }
    
    [Serializable]
    internal sealed class ViewAlphaSetter : FSharpFunc<double, Unit> {
      /// <summary>
      /// The target, either a window or a view wrapper; Invoke checks IsWindow to pick the native
      /// object.
      /// </summary>
      public ViewOrWindow view;
      
      [DebuggerNonUserCode]
      internal ViewAlphaSetter(ViewOrWindow view) {
        this.view = view;
      }
      
      /// <summary>
      /// Alpha goes to the NSWindow's AlphaValue for windows and to the wrapped NSView's AlphaValue
      /// for views. The double is converted to NFloat without any clamping here.
      /// </summary>
      public override Unit Invoke(double alpha) {
        if (view.IsWindow) {
          ((ViewOrWindow.Window)view).item.AlphaValue = new NFloat(alpha);
        }
        else {
          ((ViewOrWindow.View)view).item.NSView.AlphaValue = new NFloat(alpha);
        }
        return null;
      }
    }
    
    [Serializable]
    internal sealed class ViewVisibilitySetter : FSharpFunc<bool, Unit> {
      public ViewOrWindow view;
      
      [DebuggerNonUserCode]
      internal ViewVisibilitySetter(ViewOrWindow view) {
        this.view = view;
      }
      
      /// <summary>
      /// Windows get IsVisible set directly, while views invert the flag into Hidden, so true shows
      /// the view and false hides it.
      /// </summary>
      public override Unit Invoke(bool v) {
        if (view.IsWindow) {
          ((ViewOrWindow.Window)view).item.IsVisible = v;
        }
        else {
          ((ViewOrWindow.View)view).item.NSView.Hidden = v == false;
        }
        return null;
      }
    }
    
    [Serializable]
    internal sealed class HitTestVisibleSetter : FSharpFunc<bool, Unit> {
      /// <summary>
      /// Holds any IEPView rather than a ViewOrWindow, so this setter has no window branch.
      /// </summary>
      public IEPView view;
      
      [DebuggerNonUserCode]
      internal HitTestVisibleSetter(IEPView view) {
        this.view = view;
      }
      
      public override Unit Invoke(bool h) {
        view.HitTestVisible = h;
        return null;
      }
    }
    
    [Serializable]
    internal sealed class BackgroundColorSetter : FSharpFunc<FSharpOption<Color>, Unit> {
      public ViewOrWindow view;
      
      [DebuggerNonUserCode]
      internal BackgroundColorSetter(ViewOrWindow view) {
        this.view = view;
      }
      
      /// <summary>
      /// None arrives as null and clears the layer's background, while Some is converted by
      /// absColToCGColor. Windows ignore the call.
      /// </summary>
      public override Unit Invoke(FSharpOption<Color> c) {
        if (view.IsWindow) {
          return null;
        }
        else {
          ViewOrWindow.View v = (ViewOrWindow.View)view;
          v.item.NSView.Layer.BackgroundColor = c == null ? null : absColToCGColor(c.Value);
          return null;
        }
      }
    }
    
    [Serializable]
    internal sealed class AddStoppedHandler : FSharpFunc<EventHandler<CAAnimationStateEventArgs>, Unit> {
      public CABasicAnimation anim;
      
      [DebuggerNonUserCode]
      internal AddStoppedHandler(CABasicAnimation anim) {
        this.anim = anim;
      }
      
      /// <summary>
      /// Serves as the add half of an F# event subscription on the animation's AnimationStopped
      /// event.
      /// </summary>
      public override Unit Invoke(EventHandler<CAAnimationStateEventArgs> eventDelegate) {
        anim.AnimationStopped += eventDelegate;
        return null;
      }
    }
    
    [Serializable]
    internal sealed class RemoveStoppedHandler : FSharpFunc<EventHandler<CAAnimationStateEventArgs>, Unit> {
      public CABasicAnimation anim;
      
      [DebuggerNonUserCode]
      internal RemoveStoppedHandler(CABasicAnimation anim) {
        this.anim = anim;
      }
      
      /// <summary>
      /// Unsubscribing only takes effect with a delegate equal to the one added. For delegates
      /// built by StoppedHandlerFactory, that means the same instance, since each one wraps its own
      /// StoppedDelegateInvoker.
      /// </summary>
      public override Unit Invoke(EventHandler<CAAnimationStateEventArgs> eventDelegate) {
        anim.AnimationStopped -= eventDelegate;
        return null;
      }
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.Closure)]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    internal sealed class StoppedDelegateInvoker {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<object, FSharpFunc<CAAnimationStateEventArgs, Unit>> callback;

      
      public StoppedDelegateInvoker(FSharpFunc<object, FSharpFunc<CAAnimationStateEventArgs, Unit>> callback) {
        this.callback = callback;
      }
      
      /// <summary>
      /// InvokeFast applies both arguments in one call instead of building the intermediate partial
      /// function.
      /// </summary>
      internal void Invoke(object delegateArg0, CAAnimationStateEventArgs delegateArg1) {
        FSharpFunc<object, CAAnimationStateEventArgs>.InvokeFast<Unit>(this.callback, delegateArg0, delegateArg1);
      }
    }

    [Serializable]
    internal sealed class StoppedHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<CAAnimationStateEventArgs, Unit>>, EventHandler<CAAnimationStateEventArgs>> {
      [DebuggerNonUserCode]
      internal StoppedHandlerFactory() {
      }
      
      /// <summary>
      /// Each call creates a new invoker, so two handlers built from the same callback are distinct
      /// delegates.
      /// </summary>
      public override EventHandler<CAAnimationStateEventArgs> Invoke(FSharpFunc<object, FSharpFunc<CAAnimationStateEventArgs, Unit>> callback) {
        return new EventHandler<CAAnimationStateEventArgs>(new StoppedDelegateInvoker(callback).Invoke);
      }

      /// <summary>
      /// The factory is stateless, so one shared instance serves every call.
      /// </summary>
      internal static readonly StoppedHandlerFactory Instance = new StoppedHandlerFactory();
    }

    [Serializable]
    internal sealed class CompleteOnFinished : FSharpFunc<CAAnimationStateEventArgs, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpFunc<Unit, Unit>> complete;

      [DebuggerNonUserCode]
      internal CompleteOnFinished(FSharpOption<FSharpFunc<Unit, Unit>> complete) {
        this.complete = complete;
      }
      
      /// <summary>
      /// Finished is false when the animation is removed before reaching its end, so the completion
      /// only runs for animations that played through.
      /// </summary>
      public override Unit Invoke(CAAnimationStateEventArgs a) {
        if (a.Finished) {
          NativeUI.runCompletion(this.complete, null);
          return null;
        }
        return null;
      }
    }
    
    /// <summary>
    /// Runs the completion callback, if there is one.
    /// </summary>
    internal static void runCompletion(FSharpOption<FSharpFunc<Unit, Unit>> complete, Unit unitVar) {
      // None is represented as null, so this is the None check; unitVar is not read.
      if (complete != null) {
        complete.Value.Invoke(null);
      }
    }

    [Serializable]
    internal sealed class AddCleanupStoppedHandler : FSharpFunc<EventHandler<CAAnimationStateEventArgs>, Unit> {
      public CABasicAnimation anim;
      
      [DebuggerNonUserCode]
      internal AddCleanupStoppedHandler(CABasicAnimation anim) {
        this.anim = anim;
      }
      
      /// <summary>
      /// A second subscription point on AnimationStopped, kept as its own type so the cleanup
      /// handler can be added and removed independently of AddStoppedHandler.
      /// </summary>
      public override Unit Invoke(EventHandler<CAAnimationStateEventArgs> eventDelegate) {
        anim.AnimationStopped += eventDelegate;
        return null;
      }
    }
    
    [Serializable]
    internal sealed class RemoveCleanupStoppedHandler : FSharpFunc<EventHandler<CAAnimationStateEventArgs>, Unit> {
      public CABasicAnimation anim;
      
      [DebuggerNonUserCode]
      internal RemoveCleanupStoppedHandler(CABasicAnimation anim) {
        this.anim = anim;
      }
      
      public override Unit Invoke(EventHandler<CAAnimationStateEventArgs> eventDelegate) {
        anim.AnimationStopped -= eventDelegate;
        return null;
      }
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.Closure)]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    internal sealed class CleanupStoppedDelegateInvoker {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<object, FSharpFunc<CAAnimationStateEventArgs, Unit>> callback;

      
      public CleanupStoppedDelegateInvoker(FSharpFunc<object, FSharpFunc<CAAnimationStateEventArgs, Unit>> callback) {
        this.callback = callback;
      }
      
      internal void Invoke(object delegateArg0, CAAnimationStateEventArgs delegateArg1) {
        FSharpFunc<object, CAAnimationStateEventArgs>.InvokeFast<Unit>(this.callback, delegateArg0, delegateArg1);
      }
    }

    [Serializable]
    internal sealed class CleanupStoppedHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<CAAnimationStateEventArgs, Unit>>, EventHandler<CAAnimationStateEventArgs>> {
      [DebuggerNonUserCode]
      internal CleanupStoppedHandlerFactory() {
      }
      
      /// <summary>
      /// Same wrapping as StoppedHandlerFactory, done through CleanupStoppedDelegateInvoker.
      /// </summary>
      public override EventHandler<CAAnimationStateEventArgs> Invoke(FSharpFunc<object, FSharpFunc<CAAnimationStateEventArgs, Unit>> callback) {
        return new EventHandler<CAAnimationStateEventArgs>(new CleanupStoppedDelegateInvoker(callback).Invoke);
      }

      internal static readonly CleanupStoppedHandlerFactory Instance = new CleanupStoppedHandlerFactory();
    }

    [Serializable]
    internal sealed class CleanupAfterAnimation : FSharpFunc<CAAnimationStateEventArgs, Unit> {
      public NSView viewNative;
      
      public CABasicAnimation anim;
      
      [DebuggerNonUserCode]
      internal CleanupAfterAnimation(NSView viewNative, CABasicAnimation anim) {
        this.viewNative = viewNative;
        this.anim = anim;
      }
      
      /// <summary>
      /// A zero handle means the native view has been released, so tracking areas and the window
      /// shadow are refreshed only while the view is alive. The animation is disposed in both
      /// cases, so it must not be reused once it stops.
      /// </summary>
      public override Unit Invoke(CAAnimationStateEventArgs a) {
        if (!LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<NativeHandle>(this.viewNative.Handle, NativeHandle.Zero)) {
          this.viewNative.UpdateTrackingAreas();
          // Window is null for a view outside any window, and the null-conditional skips that
          // case.
          this.viewNative.Window?.InvalidateShadow();
        }
        this.anim.Dispose();
        return null;
      }
    }

    [Serializable]
    internal sealed class AddStartedHandler : FSharpFunc<EventHandler, Unit> {
      public CABasicAnimation anim;
      
      [DebuggerNonUserCode]
      internal AddStartedHandler(CABasicAnimation anim) {
        this.anim = anim;
      }
      
      /// <summary>
      /// Subscribes to AnimationStarted, whose handler is a plain EventHandler rather than the
      /// stopped event's typed one.
      /// </summary>
      public override Unit Invoke(EventHandler eventDelegate) {
        anim.AnimationStarted += eventDelegate;
        return null;
      }
    }

    [Serializable]
    internal sealed class RemoveStartedHandler : FSharpFunc<EventHandler, Unit> {
      public CABasicAnimation anim;
      
      [DebuggerNonUserCode]
      internal RemoveStartedHandler(CABasicAnimation anim) {
        this.anim = anim;
      }
      
      public override Unit Invoke(EventHandler eventDelegate) {
        anim.AnimationStarted -= eventDelegate;
        return null;
      }
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.Closure)]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    internal sealed class StartedDelegateInvoker {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback;

      
      public StartedDelegateInvoker(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback) {
        this.callback = callback;
      }
      
      internal void Invoke(object delegateArg0, EventArgs delegateArg1) {
        FSharpFunc<object, EventArgs>.InvokeFast<Unit>(this.callback, delegateArg0, delegateArg1);
      }
    }

    [Serializable]
    internal sealed class StartedHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<EventArgs, Unit>>, EventHandler> {
      [DebuggerNonUserCode]
      internal StartedHandlerFactory() {
      }
      
      public override EventHandler Invoke(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback) {
        return new EventHandler(new StartedDelegateInvoker(callback).Invoke);
      }

      internal static readonly StartedHandlerFactory Instance = new StartedHandlerFactory();
    }

    [Serializable]
    internal sealed class ApplyFinalValueOnStart : FSharpFunc<EventArgs, Unit> {
      public AnimationType animationType;
      
      public double toValue;
      
      public NSView viewNative;
      
      public CABasicAnimation anim;
      
      /// <summary>
      /// These ref cells share the target position and bounds with any other holder of the same
      /// cells, so their contents are read when the animation starts rather than captured as values
      /// at construction.
      /// </summary>
      public FSharpRef<CGPoint> toPosition;
      
      public FSharpRef<CGRect> toBounds;
      
      [DebuggerNonUserCode]
      internal ApplyFinalValueOnStart(AnimationType animationType, double toValue, NSView viewNative, CABasicAnimation anim, FSharpRef<CGPoint> toPosition, FSharpRef<CGRect> toBounds) {
        this.animationType = animationType;
        this.toValue = toValue;
        this.viewNative = viewNative;
        this.anim = anim;
        this.toPosition = toPosition;
        this.toBounds = toBounds;
      }
      
      public override Unit Invoke(EventArgs x) {
        // Runs when the animation starts and forwards every captured value to ApplyAnimationValue;
        // the final null is the unit argument.
        NativeUI.ApplyAnimationValue(this.animationType, this.toValue, this.viewNative, this.anim, this.toPosition, this.toBounds, null);
        return null;
      }
    }

    [Serializable]
    internal sealed class RunAnimations : FSharpFunc<FSharpList<Tuple<Container<NSKey, NSImage>, AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>>>, Unit> {
      [DebuggerNonUserCode]
      internal RunAnimations() {
      }
      
      /// <summary>
      /// Each tuple holds the container, the AnimationType, an optional double, a double, an
      /// optional TimeSpan, a TimeSpan and the ease, with an optional completion in Rest.Item1.
      /// These are passed to animateView in that order, followed by the resolved NSView.
      /// </summary>
      public override Unit Invoke(FSharpList<Tuple<Container<NSKey, NSImage>, AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>>> anims) {
        foreach (var entry in anims) {
          // getNativeContainer is read with .Value twice: once for the option holding the function
          // and once for the function's result. Both must therefore be Some here, and the result
          // is cast to NSView.
          NSView viewNative = (NSView) entry.Item1.getNativeContainer.Value.Invoke(null).Value;
          // Entries whose native view has a zero handle are skipped, so their animation and any
          // completion never run.
          if (!LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<NativeHandle>(viewNative.Handle, NativeHandle.Zero)) {
            NativeUI.animateView(entry.Item2, entry.Item3, entry.Item4, entry.Item5, entry.Item6, entry.Item7, entry.Rest.Item1, viewNative, null);
          }
        }
        return null;
      }

      internal static readonly RunAnimations Instance = new RunAnimations();
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.Closure)]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    internal sealed class DisposeList : IDisposable {
      /// <summary>
      /// Held as a ref cell, so items added to the list after construction are still disposed.
      /// </summary>
      public FSharpRef<FSharpList<System.IDisposable>> dispList;

      internal DisposeList(FSharpRef<FSharpList<System.IDisposable>> dispList) {
        this.dispList = dispList;
      }
      
      /// <summary>
      /// The empty F# list is the only node whose TailOrNull is null. The loop therefore disposes
      /// each element's head in list order and stops at the end. For the list [a; b] it disposes a,
      /// then b, and an empty list disposes nothing.
      /// </summary>
      void IDisposable.Dispose() {
        FSharpList<System.IDisposable> node = this.dispList.contents;
        FSharpList<System.IDisposable> tailOrNull = node.TailOrNull;
        while (tailOrNull != null) {
          node.HeadOrDefault.Dispose();
          node = tailOrNull;
          tailOrNull = node.TailOrNull;
        }
      }
    }

    [Serializable]
    internal sealed class FontWeightSuffixMatcher : FSharpFunc<string, bool> {
      public FontWeight weight;
      
      [DebuggerNonUserCode]
      internal FontWeightSuffixMatcher(FontWeight weight) {
        this.weight = weight;
      }
      
      public override bool Invoke(string str) {
        // Light matches Light faces and every other weight matches Bold faces.
        // EndsWith(string) uses the current culture and is case-sensitive.
        switch (this.weight.Tag) {
          case FontWeight.Tags.Light:
            return str.EndsWith("-Light");
          case FontWeight.Tags.Bold:
            return str.EndsWith("-Bold");
          default:
            return str.EndsWith("-Bold");
        }
      }
    }

    [Serializable]
    internal sealed class HelveticaFamilyMatcher : FSharpFunc<string, bool> {
      [DebuggerNonUserCode]
      internal HelveticaFamilyMatcher() {
      }
      
      public override bool Invoke(string str) {
        // Only the text before the first '-' is compared, ordinally and case-sensitively. So
        // 'Helvetica-Bold' and 'Helvetica' match, while 'HelveticaNeue-Light' does not.
        return string.Equals(str.Split(new char[1]{ '-' })[0], "Helvetica");
      }

      internal static readonly HelveticaFamilyMatcher Instance = new HelveticaFamilyMatcher();
    }

    [Serializable]
    internal sealed class FontNameSelector : FSharpFunc<Tuple<string, Tuple<FontWeight, double>>, Tuple<string, double>> {
      [DebuggerNonUserCode]
      internal FontNameSelector() {
      }

      /// <summary>
      /// Every family is shown in a Helvetica face of the asked weight, or in plain Helvetica when
      /// no such face is installed. The size is passed through.
      /// </summary>
      public override Tuple<string, double> Invoke(Tuple<string, Tuple<FontWeight, double>> tupledArg) {
        // The installed font list is queried again on every call.
        string[] faces = ArrayModule.Filter(HelveticaFamilyMatcher.Instance, NSFontManager.SharedFontManager.AvailableFonts);
        // TryFind returns the first face, in AvailableFonts order, whose name ends with the weight
        // suffix. With the faces 'Helvetica', 'Helvetica-Bold' and 'Helvetica-BoldOblique' and the
        // weight Bold, 'Helvetica-Bold' is chosen because 'Helvetica-BoldOblique' lacks the exact
        // suffix.
        FSharpOption<string> face = ArrayModule.TryFind(new FontWeightSuffixMatcher(tupledArg.Item2.Item1), faces);
        return new Tuple<string, double>(face == null ? "Helvetica" : face.Value, tupledArg.Item2.Item2);
      }

      internal static readonly FontNameSelector Instance = new FontNameSelector();
    }

    [Serializable]
    internal sealed partial class TextViewUpdater : FSharpFunc<Tuple<VerticalTextAlignment, Tuple<string, Tuple<Tuple<double, double, double, double>, Tuple<FSharpOption<double>, Tuple<FSharpOption<double>, Tuple<string, double>>>>>>, Unit> {
      /// <summary>
      /// Container passed through unchanged as the first argument of updateTextView.
      /// </summary>
      public Container<NSKey, NSImage> i;
      
      public EPView.EPBareView view;
      
      public EPTextView textView;
      
      public EPTextView textViewDummy;
      
      [DebuggerNonUserCode]
      internal TextViewUpdater(Container<NSKey, NSImage> i, EPView.EPBareView view, EPTextView textView, EPTextView textViewDummy) {
        this.i = i;
        this.view = view;
        this.textView = textView;
        this.textViewDummy = textViewDummy;
      }

      public override Unit Invoke(Tuple<VerticalTextAlignment, Tuple<string, Tuple<Tuple<double, double, double, double>, Tuple<FSharpOption<double>, Tuple<FSharpOption<double>, Tuple<string, double>>>>>> tupledArg) {
        // Pattern deconstruction flattens the nested tuple. The values are then passed to
        // updateTextView in its own parameter order, together with the container, the bare view
        // and both text views captured at construction.
        var (verticalTextAlign, (text, (margin, (height, (width, (name, size)))))) = tupledArg;
        NativeUI.updateTextView(i, view, verticalTextAlign, width, text, size, name, margin, textView, textViewDummy, null);
        return null;
      }
    }
  }
}
