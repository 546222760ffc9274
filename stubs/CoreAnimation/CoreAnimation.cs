// Stand-in for the macOS framework CoreAnimation: layers keep their geometry, properties, sublayers and
// animations, and draw (DrawInContext) into a recording context in AppKit's display pass; an added
// animation runs on the main loop: AnimationStarted after its begin time, AnimationStopped (Finished =
// true) after its duration, then it is removed unless RemovedOnCompletion is false. Model values change
// only where the program sets them. The media clock is a managed stopwatch.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;
using Foundation;

namespace CoreAnimation
{
    /// <summary>
    /// Only one uniform scale factor is kept, whereas Core Animation's transform is a full 4 by 4
    /// matrix, so translation, rotation and unequal scales are lost here.
    /// </summary>
    public struct CATransform3D
    {
        public static readonly CATransform3D Identity = new CATransform3D { ScaleFactor = 1 };

        internal double ScaleFactor;

        public CATransform3D Scale(NFloat s) => new CATransform3D { ScaleFactor = ScaleFactor * s };
    }

    public class CALayer : NSObject
    {
        private CGRect bounds;
        private readonly List<CALayer> sublayers = new List<CALayer>();
        internal readonly Dictionary<string, CAAnimation> Animations = new Dictionary<string, CAAnimation>();
        internal NSView View;
        internal bool NeedsDisplay;
        internal Recording Drawn;

        public CGRect Bounds => bounds;
        public CGPoint Position { get; set; }
        public CGPoint AnchorPoint { get; set; } = new CGPoint(0.5, 0.5);

        /// <summary>Derived from Bounds, Position and AnchorPoint, as in Core Animation.</summary>
        public CGRect Frame
        {
            get => new CGRect(Position.X - AnchorPoint.X * bounds.Width, Position.Y - AnchorPoint.Y * bounds.Height, bounds.Width, bounds.Height);
            set
            {
                bounds = new CGRect(0, 0, value.Width, value.Height);
                Position = new CGPoint(value.X + AnchorPoint.X * value.Width, value.Y + AnchorPoint.Y * value.Height);
            }
        }

        public float Opacity { get; set; } = 1;
        public CATransform3D Transform { get; set; } = CATransform3D.Identity;
        public bool Opaque { get; set; }
        public bool Hidden { get; set; }
        public bool MasksToBounds { get; set; }
        public CGColor BorderColor { get; set; }
        public CGColor BackgroundColor { get; set; }
        public NFloat CornerRadius { get; set; }
        public NFloat ContentsScale { get; set; } = 1;
        public NSDictionary Actions { get; set; }

        internal CALayer[] Sublayers => sublayers.ToArray();

        public void AddSublayer(CALayer layer)
        {
            sublayers.Add(layer);
            Display.Dirty = true;
        }

        /// <summary>DrawInContext runs in the next display pass.</summary>
        public void SetNeedsDisplay()
        {
            NeedsDisplay = true;
            Display.Dirty = true;
        }

        public virtual void DrawInContext(CGContext ctx) { }

        public virtual void Clone(CALayer other) { }

        public static bool NeedsDisplayForKey(string key) => false;

        /// <summary>Runs the animation under the key; one already there under it stops (Finished = false).</summary>
        public void AddAnimation(CAAnimation animation, string key)
        {
            // A null key is stored as the empty string, so animations added without a key replace
            // one another here; Core Animation instead adds each keyless animation alongside the
            // others.
            key ??= "";
            RemoveAnimation(key);
            Animations[key] = animation;
            animation.Start(this, key);
        }

        public void RemoveAnimation(string key)
        {
            if (Animations.Remove(key, out var old)) old.Stop(false);
        }

        public void RemoveAllAnimations()
        {
            foreach (var key in new List<string>(Animations.Keys)) RemoveAnimation(key);
        }
    }

    public class CAShapeLayer : CALayer
    {
        public static NSString JoinRound { get; } = new NSString("round");
        public static NSString CapRound { get; } = new NSString("round");

        public CGPath Path { get; set; }
        public CGColor FillColor { get; set; } = new CGColor(0, 0, 0, 1);
        public CGColor StrokeColor { get; set; }
        public NFloat LineWidth { get; set; } = 1;
        public NSString LineJoin { get; set; }
        public NSString LineCap { get; set; }
        public NSNumber[] LineDashPattern { get; set; }
    }

    public class CAAnimationStateEventArgs : EventArgs
    {
        internal CAAnimationStateEventArgs(bool finished) { Finished = finished; }

        public bool Finished { get; }
    }

    public class CAMediaTimingFunction : NSObject
    {
        public static NSString Linear { get; } = new NSString("linear");

        /// <summary>
        /// Both factories ignore their arguments and return an empty timing function; Core
        /// Animation builds the named or control-point curve.
        /// </summary>
        public static CAMediaTimingFunction FromName(NSString name) => new CAMediaTimingFunction();

        public static CAMediaTimingFunction FromControlPoints(float c1x, float c1y, float c2x, float c2y) => new CAMediaTimingFunction();
    }

    public static class CAFillMode
    {
        public static NSString Forwards { get; } = new NSString("forwards");
    }

    public class CATransaction : NSObject
    {
        /// <summary>
        /// Begin and Commit do nothing here; Core Animation groups the layer changes made between
        /// them into one transaction.
        /// </summary>
        public static void Begin() { }

        public static void Commit() { }
    }

    public class CAAnimation : NSObject
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private int run;
        private bool running;
        private CALayer layer;
        private string key;

        /// <summary>Seconds of the stand-in's media clock.</summary>
        public static double CurrentMediaTime() => clock.Elapsed.TotalSeconds;

        /// <summary>0 means Core Animation's default, 0.25 s.</summary>
        public double Duration { get; set; }

        /// <summary>In media time; 0 starts at once.</summary>
        public double BeginTime { get; set; }

        public CAMediaTimingFunction TimingFunction { get; set; }
        public bool RemovedOnCompletion { get; set; } = true;
        public string FillMode { get; set; }

        public event EventHandler AnimationStarted;
        public event EventHandler<CAAnimationStateEventArgs> AnimationStopped;

        internal void Start(CALayer onLayer, string underKey)
        {
            var mine = ++run;
            layer = onLayer;
            key = underKey;
            running = true;
            var delay = BeginTime > 0 ? Math.Max(0, BeginTime - CurrentMediaTime()) : 0;
            MainLoop.After(TimeSpan.FromSeconds(delay), () =>
            {
                if (mine != run) return;
                AnimationStarted?.Invoke(this, EventArgs.Empty);
                MainLoop.After(TimeSpan.FromSeconds(Duration > 0 ? Duration : 0.25), () =>
                {
                    if (mine != run) return;
                    if (RemovedOnCompletion && layer.Animations.TryGetValue(key, out var a) && a == this) layer.Animations.Remove(key);
                    Stop(true);
                });
            });
        }

        internal void Stop(bool finished)
        {
            if (!running) return;
            running = false;
            run++;
            AnimationStopped?.Invoke(this, new CAAnimationStateEventArgs(finished));
        }
    }

    public class CAPropertyAnimation : CAAnimation
    {
        internal string KeyPath;
    }

    public class CABasicAnimation : CAPropertyAnimation
    {
        public static CABasicAnimation FromKeyPath(string path) => new CABasicAnimation { KeyPath = path };

        public NSObject From { get; set; }
        public NSObject To { get; set; }
    }
}
