/*
 * Adapts macOS native objects to the F# function and event shapes that the cross-platform UI code
 * calls. It covers adding and removing handlers on the deinit event, disposing images, playing
 * video through AVPlayer, setting corner radii, a circle-drawing layer, and a window that
 * publishes key events. For video, PlaybackStarter loads a file, registers a VideoEndedHandler
 * that feeds the owner's mediaEnded, and subscribes a PlayerSeeker to seekToAndPlay. All of these
 * share one playerRef, one playToEndObserver and one dispList. PlaybackStarter writes each new
 * player into playerRef, and PlayerSeeker reads it back when a seek arrives.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Reactive.Subjects;
using AppKit;
using Foundation;
using CoreAnimation;
using CoreGraphics;
using AVFoundation;
using CoreMedia;
using static CrossPlatformUI;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

public static partial class CrossPlatformToNativeUI
{
    public static partial class NativeUI {
        /// <summary>
        /// Removes the given handler from deinit, so it has to be the same delegate instance that
        /// was added.
        /// </summary>
        internal sealed class HandlerRemover : FSharpFunc<FSharpHandler<Unit>, Unit> {
            internal static readonly HandlerRemover Instance = new HandlerRemover();

            internal HandlerRemover() {
            }

            public override Unit Invoke(FSharpHandler<Unit> eventDelegate) {
                deinit -= eventDelegate;
                // C# sees F# Unit as null, so every Unit-returning Invoke here returns null.
                return null;
            }
        }

        /// <summary>
        /// Lets a curried F# callback (sender, then args) be called with the two-argument signature
        /// that FSharpHandler expects.
        /// </summary>
        internal sealed class EventHandlerAdapter {
            public FSharpFunc<object, FSharpFunc<Unit, Unit>> callback;

            public EventHandlerAdapter(FSharpFunc<object, FSharpFunc<Unit, Unit>> callback) {
                this.callback = callback;
            }

            internal void Invoke(object sender, Unit args) {
                // Applies the arguments one at a time: the sender gives back a function, and that
                // function then takes the args.
                callback.Invoke(sender).Invoke(args);
            }
        }

        /// <summary>
        /// Each call wraps the callback in a new adapter, so the returned delegates are never equal
        /// to one another and only the exact instance returned can be removed later.
        /// </summary>
        internal sealed class HandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<Unit, Unit>>, FSharpHandler<Unit>> {
            internal static readonly HandlerFactory Instance = new HandlerFactory();

            internal HandlerFactory() {
            }

            public override FSharpHandler<Unit> Invoke(FSharpFunc<object, FSharpFunc<Unit, Unit>> callback) {
                return new FSharpHandler<Unit>(new EventHandlerAdapter(callback).Invoke);
            }
        }

        /// <summary>
        /// Wraps disposal of the captured image as an F# unit-to-unit function.
        /// </summary>
        internal sealed class ImageDisposer : FSharpFunc<Unit, Unit> {
            public EPImageView image;

            internal ImageDisposer(EPImageView image) {
                this.image = image;
            }

            public override Unit Invoke(Unit unit) {
                image.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Has no constructor, so whoever creates it must assign image before Dispose runs.
        /// </summary>
        internal sealed class ImageDisposable : IDisposable {
            public EPImageView image;

            void IDisposable.Dispose() {
                image.Dispose();
            }
        }

        internal sealed class VideoEndedHandler {
            public Video VideoOwner;
            public string videoSourcePath;

            public VideoEndedHandler(Video owner, string videoSourcePath) {
                VideoOwner = owner;
                this.videoSourcePath = videoSourcePath;
            }

            /// <summary>
            /// The notification argument is not read; each end-of-play just emits null on the
            /// owner's mediaEnded.
            /// </summary>
            internal void Invoke(NSNotification args) {
                VideoOwner.mediaEnded.OnNext(null);
            }
        }

        /// <summary>
        /// Reads playerRef when it is called, not when it is built, so it always targets the last
        /// player that PlaybackStarter stored.
        /// </summary>
        internal sealed class PlayerSeeker : FSharpFunc<TimeSpan, Unit> {
            public FSharpRef<FSharpOption<AVPlayer>> playerRef;

            internal PlayerSeeker(FSharpRef<FSharpOption<AVPlayer>> playerRef) {
                this.playerRef = playerRef;
            }

            public override Unit Invoke(TimeSpan time) {
                FSharpOption<AVPlayer> currentPlayer = playerRef.contents;
                // A null option is None, meaning no player has started yet, and then the seek does
                // nothing.
                if (currentPlayer != null) {
                    AVPlayer player = currentPlayer.Value;
                    // A timescale of 1 counts whole seconds, so a 2.7 s request is not held as
                    // 2.7.
                    player.Seek(CMTime.FromSeconds(time.TotalSeconds, 1));
                    player.Play();
                }
                return null;
            }
        }

        internal sealed class PlaybackStarter : FSharpFunc<Tuple<bool, FSharpOption<string>>, Unit> {
            public FSharpRef<FSharpList<IDisposable>> dispList;
            public Video VideoHost;
            public EPView.EPBareView video;
            public FSharpRef<FSharpOption<NSObject>> playToEndObserver;
            public FSharpRef<FSharpOption<AVPlayer>> playerRef;

            internal PlaybackStarter(FSharpRef<FSharpList<IDisposable>> dispList, Video host, EPView.EPBareView video, FSharpRef<FSharpOption<NSObject>> playToEndObserver, FSharpRef<FSharpOption<AVPlayer>> playerRef) {
                this.dispList = dispList;
                VideoHost = host;
                this.video = video;
                this.playToEndObserver = playToEndObserver;
                this.playerRef = playerRef;
            }

            /// <summary>
            /// Only the second item is read, and it names the file to play.
            /// </summary>
            public override Unit Invoke(Tuple<bool, FSharpOption<string>> tupledArg) {
                FSharpOption<string> source = tupledArg.Item2;
                if (source == null)
                    return null;

                string fileName = source.Value;
                // Removes the earlier video's end-of-play observer before registering a new one,
                // so a replaced item can no longer fire mediaEnded.
                FSharpOption<NSObject> previousObserver = playToEndObserver.contents;
                if (previousObserver != null)
                    NSNotificationCenter.DefaultCenter.RemoveObserver(previousObserver.Value);

                // The file is looked up in a "video" folder next to the running assembly, so for
                // fileName "a.mp4" the path is <assembly dir>/video/a.mp4.
                string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                AVAsset asset = AVAsset.FromUrl(NSUrl.FromFilename(Path.Combine(directory, "video", fileName)));
                AVPlayerItem item = new AVPlayerItem(asset);
                // Passing item as the sender filter limits the notification to this player item.
                NSObject observer = NSNotificationCenter.DefaultCenter.AddObserver(AVPlayerItem.DidPlayToEndTimeNotification, new VideoEndedHandler(VideoHost, fileName).Invoke, item);
                playToEndObserver.contents = FSharpOption<NSObject>.Some(observer);

                // Each call adds one more seek subscription to dispList, where the owner can
                // dispose it.
                IDisposable seekSubscription = EpicPenCommonUtils.Utils.robustSubscribe<TimeSpan>(new PlayerSeeker(playerRef), VideoHost.seekToAndPlay);
                dispList.contents = FSharpList<IDisposable>.Cons(seekSubscription, dispList.contents);

                AVPlayer player = new AVPlayer(item);
                AVPlayerLayer playerLayer = AVPlayerLayer.FromPlayer(player);
                // The player layer is sized from the view's frame once, when playback starts.
                playerLayer.Frame = video.Frame;
                video.Layer.AddSublayer(playerLayer);
                // Until this store, seeks go to the previous player, or to none at all.
                playerRef.contents = FSharpOption<AVPlayer>.Some(player);
                player.Play();
                return null;
            }
        }

        internal sealed class GreaterThanOne : FSharpFunc<double, bool> {
            internal static readonly GreaterThanOne Instance = new GreaterThanOne();

            internal GreaterThanOne() {
            }

            public override bool Invoke(double scale) {
                return scale > 1.0;
            }
        }

        /// <summary>
        /// A None width gives a radius of 0. A width of 40 gives a radius of 20, which turns a
        /// square view into a circle.
        /// </summary>
        internal sealed class HalfCornerRadiusSetter : FSharpFunc<FSharpOption<double>, Unit> {
            public EPView.EPBareView view;

            internal HalfCornerRadiusSetter(EPView.EPBareView view) {
                this.view = view;
            }

            public override Unit Invoke(FSharpOption<double> width) {
                double size = width == null ? 0.0 : width.Value;
                view.Layer.CornerRadius = new NFloat(size / 2.0);
                return null;
            }
        }

        internal sealed class CornerRadiusSetter : FSharpFunc<double, Unit> {
            public EPView.EPBareView view;

            internal CornerRadiusSetter(EPView.EPBareView view) {
                this.view = view;
            }

            public override Unit Invoke(double radius) {
                view.Layer.CornerRadius = new NFloat(radius);
                return null;
            }
        }
    }

    public static class ShapeLayers {
        [Serializable]
        public class CircleLayer: CALayer {
            public double x;
            
            [Export("shapeX")]
            public double X {
            get { return x; }
            set {
                    x = value;
                }
            }

            public double y;
            [Export("shapeY")]
            public double Y {
                get { return y; }
                set
                    {
                    y = value;
                }
            }

            public double height;

            [Export("shapeHeight")]
            public double Height {
                get { return height; }
                set
                {
                    height = value;
                }
            }

            public double width;

            [Export("shapeWidth")]
            public double Width {
                get { return width; }
                set
                {
                    width = value;
                }
            }

            public double thickness;

            [Export("thickness")]
            public double Thickness {
                get { return thickness; }
                set {
                    thickness = value;
                }
            }

            public CGColor circleColor;

            [Export("circleColor")]
            public CGColor Color {
                get { return circleColor; }
                set {
                    circleColor = value;
                }
            }

            /// <summary>
            /// Core Animation copies layers through this override, for example to build
            /// presentation copies during an animation, so every shape field has to be copied or
            /// the copy would draw with defaults.
            /// </summary>
            public override void Clone(CALayer other)
            {
                var circleLayer = ((CircleLayer)other);
                X = circleLayer.X;
                Y = circleLayer.Y;
                Width = circleLayer.Width;
                Height = circleLayer.Height;
                Color = circleLayer.Color;
                Thickness = circleLayer.Thickness;
                Actions = layerActions;
                
                base.Clone(other);
            }

            [Export("needsDisplayForKey:")]
            public static new bool NeedsDisplayForKey(NSString key)
            {
                // Returns true for the six exported shape keys so a change to any of them redraws
                // the layer; all other keys fall back to CALayer's default answer.
                if (
                    key.ToString() == "shapeX" ||
                    key.ToString() == "shapeY" ||
                    key.ToString() == "shapeWidth" ||
                    key.ToString() == "shapeHeight" ||
                    key.ToString() == "thickness" ||
                    key.ToString() == "circleColor"
                )
                    return true;
                return CALayer.NeedsDisplayForKey(key.ToString());
            }
            public override void DrawInContext(CGContext context)
            {
                base.DrawInContext(context);
                // Insets the rectangle by half the thickness so the stroke stays inside the box.
                // For example, x=0, width=100, thickness=10 gives an ellipse from 5 to 95, and the
                // stroke then covers 0 to 100.
                context.AddEllipseInRect(new CGRect(x + thickness / 2, y + thickness / 2, width - thickness, height - thickness));
                context.SetStrokeColor(circleColor);
                context.SetLineWidth(new NFloat(thickness));
                context.SetLineJoin(CGLineJoin.Round);
                context.SetLineCap(CGLineCap.Round);
                context.StrokePath();
            }
        }
    }

    [Serializable]
    public class EPWindow : NSWindow
    {
        /// <summary>
        /// Starts at false, and being a BehaviorSubject, it hands each new subscriber the current
        /// state right away.
        /// </summary>
        internal BehaviorSubject<bool> isMouseDown;
        /// <summary>
        /// Each value holds the modifier keys held down and the key itself, as produced by
        /// getKeysFromEvent.
        /// </summary>
        internal Subject<Tuple<NSKey[], NSKey>> keyDown;
        internal Subject<Tuple<NSKey[], NSKey>> keyUp;
        internal Subject<Tuple<NSKey[], NSKey>> flagsChanged;

        public EPWindow()
        {
            isMouseDown = new BehaviorSubject<bool>(false);
            keyDown = new Subject<Tuple<NSKey[], NSKey>>();
            keyUp = new Subject<Tuple<NSKey[], NSKey>>();
            flagsChanged = new Subject<Tuple<NSKey[], NSKey>>();
        }

        /// <summary>
        /// Key events reach the subjects as the held modifiers and the key; they are not passed on.
        /// </summary>
        public override void KeyDown(NSEvent ev) => keyDown.OnNext(getKeysFromEvent(ev));

        public override void KeyUp(NSEvent ev) => keyUp.OnNext(getKeysFromEvent(ev));

        /// <summary>
        /// Modifier key presses arrive here, not in KeyDown.
        /// </summary>
        public override void FlagsChanged(NSEvent ev) => flagsChanged.OnNext(getKeysFromEvent(ev));

        /// <summary>
        /// Builds a new handler for every call rather than keeping one.
        /// </summary>
        public void SetTopLevelWindowBehavior(TopMostMode mode) => new NativeUI.TopMostModeHandler(this).Invoke(mode);

        public void SetWindowStyle(Style style) => new NativeUI.WindowStyleApplier(this).Invoke(style);
    }
}
