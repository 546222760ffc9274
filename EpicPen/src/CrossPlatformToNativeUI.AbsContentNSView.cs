/*
 * Turns an abstract Content tree into native AppKit objects. A Window tag becomes an EPWindow,
 * most other tags become NSView subclasses, and container tags build their children by calling
 * absContentNSView again. Every call keeps its own list of disposables, which holds the
 * subscriptions that push Content observables into native properties and, in most cases, the
 * native object itself. The static deinit event disposes that list for every node built so far,
 * and a window also disposes its list when it is about to close. Child collections go through
 * childSubscriber, which diffs each new Content array against the children it already built.
 * Native events such as key presses, moves and scrolling flow back out through the Window and
 * ScrollViewer observables.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using AppKit;
using AVFoundation;
using AVKit;
using CoreGraphics;
using CoreMedia;
using Foundation;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

using static CrossPlatformUI;
using static CrossPlatformUI.EpicPenUIImplementationUtils;
using static EpicPenCommonUtils.Utils;

using Unit = Microsoft.FSharp.Core.Unit;
using Content = CrossPlatformUI.Content<AppKit.NSKey, AppKit.NSImage>;
using KeyEvent = System.Tuple<bool, bool, AppKit.NSKey[], AppKit.NSKey>;
using ShapeAnimation = System.Tuple<CrossPlatformUI.Shape, System.Reactive.Subjects.Subject<System.Tuple<CrossPlatformUI.AnimationType, Microsoft.FSharp.Core.FSharpOption<double>, double, Microsoft.FSharp.Core.FSharpOption<System.TimeSpan>, System.TimeSpan, CrossPlatformUI.AnimationEase, Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>>>;
using ShapeAnimationArgs = System.Tuple<CrossPlatformUI.AnimationType, Microsoft.FSharp.Core.FSharpOption<double>, double, Microsoft.FSharp.Core.FSharpOption<System.TimeSpan>, System.TimeSpan, CrossPlatformUI.AnimationEase, Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>>>;


public static partial class CrossPlatformToNativeUI {
    public static partial class NativeUI {
        /// <summary>
        /// Returns the EPWindow for Window content, a view for most other tags, and the wrapped
        /// object for ContentShape and WPFElement. Canvas, Grid, ScrollViewer, Border, Image,
        /// Video, Ellipse and Rectangle read parentFrame.Value, so they need parentFrame to be
        /// Some. Image and Video also read window.Value, so those two need window to be Some as
        /// well.
        /// </summary>
        public static NSObject absContentNSView(
            Content abs,
            NSApplicationDelegate appDelegate,
            FSharpOption<CGRect> parentFrame,
            FSharpOption<CrossPlatformUI.Window<NSKey>> window,
            FSharpOption<EPWindow> nwindow
            ) { //can be a window or a view
            // A mutable ref to an immutable F# list lets every closure below share one list. Cons
            // puts each new disposable at the head, so the foreach loops that dispose it run from
            // the newest registration to the oldest.
            var disposableList = new FSharpRef<FSharpList<IDisposable>>(FSharpList<IDisposable>.Empty);

            // Returns null, which is the F# unit value expected by FSharpFunc<_, Unit>.
            var addToDisposableList = FSharpFunc<IDisposable, Unit>.FromConverter(delegate (IDisposable d) {
                disposableList.Value = FSharpList<IDisposable>.Cons(d, disposableList.Value);
                return null;
            });

            // Each call adds one handler to the static deinit event, so raising it disposes every
            // node built so far. Emptying the list afterwards means that a second raise, or a
            // window's WillClose after a raise, finds nothing left to dispose.
            deinit += delegate (object sender, Unit _) {
                foreach (var d in disposableList.Value) {
                    d.Dispose();
                }
                disposableList.Value = FSharpList<IDisposable>.Empty;
            };

            // The Window case shares its body with default, so any tag not matched below is also
            // cast to Content.Window.
            switch (abs.Tag) {
                case Content.Tags.Window:
                default: {
                    // Item1 holds the container properties, Item2 is the stream of canvas
                    // contents, and Item3 is the cross-platform Window whose observables are bound
                    // below.
                    var windowContent = (Content.Window) abs;
                    var win = windowContent.Item3;
                    var container = windowContent.Item1;
                    var canvases = windowContent.Item2;

                    var w = new EPWindow();

                    // CanJoinAllSpaces shows the window on every Space. FullScreenAuxiliary lets
                    // it sit alongside a full-screen app.
                    w.CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces | NSWindowCollectionBehavior.FullScreenAuxiliary;

                    // In KeyEvent, the first item is true for a key down and false for a key up.
                    // The second item marks a modifier-only change, so plain key presses pass
                    // false.
                    addToDisposableList.Invoke(robustSubscribe(FSharpFunc<Tuple<NSKey[], NSKey>, Unit>.FromConverter(delegate (Tuple<NSKey[], NSKey> keys) {
                        var (modifierKeys, keyPressed) = keys;

                        win.keyDown.Invoke(Tuple.Create(true, false, modifierKeys, keyPressed));
                        return null;
                    }), w.keyDown));
                    addToDisposableList.Invoke(robustSubscribe(FSharpFunc<Tuple<NSKey[], NSKey>, Unit>.FromConverter(delegate (Tuple<NSKey[], NSKey> keys) {
                        var (modifierKeys, keyPressed) = keys;
                        win.keyUp.Invoke(Tuple.Create(false, false, modifierKeys, keyPressed));
                        return null;
                    }), w.keyUp));

                    // Captured by keysChanged. It holds the last modifier set that was forwarded,
                    // so a repeat of the same set can be recognised.
                    NSKey[] prevKeyCodes = {};
                    // Drops a modifier-only event whose modifier array equals the previous one
                    // element by element and in the same order. Everything else updates
                    // prevKeyCodes and goes to win.keyUp. For example, pressing A while Shift is
                    // held records [Shift]. A following flagsChanged that also reports [Shift] is
                    // dropped, while one that reports [Shift, Command] passes.
                    var keysChanged = FSharpFunc<KeyEvent, Unit>.FromConverter(delegate (KeyEvent val) {
                        var (_, isModifierChange, modifierKeys, _) = val;
                        if (isModifierChange && prevKeyCodes.SequenceEqual(modifierKeys)) {
                            return null;
                        }
                        prevKeyCodes = modifierKeys;
                        win.keyUp.Invoke(val);
                        return null;
                    });
                    // Merges three streams into one. Flag changes are tagged as modifier changes
                    // and carry NSKey.Function as their key. Key downs and key ups are tagged with
                    // false in both flags, so they always pass the filter and refresh
                    // prevKeyCodes.
                    addToDisposableList.Invoke(robustSubscribe(keysChanged,
                        w.flagsChanged.Select(delegate (Tuple<NSKey[], NSKey> keys) {
                            var (modifierKeys, _) = keys;
                            return Tuple.Create(false, true, modifierKeys, NSKey.Function);
                        }).Merge(w.keyDown.Select(delegate (Tuple<NSKey[], NSKey> keys) {
                            var (modifierKeys, k) = keys;
                            return Tuple.Create(false, false, modifierKeys, k);
                        })).Merge(w.keyUp.Select(delegate (Tuple<NSKey[], NSKey> keys) {
                            var (modifierKeys, k) = keys;
                            return Tuple.Create(false, false, modifierKeys, k);
                        }))));

                    w.EnableCursorRects();

                    // The BehaviorSubject starts with the current backing scale and hands it to
                    // each new subscriber at once. DidChangeBackingProperties pushes the new scale
                    // when the window's backing store changes, for example after the window moves
                    // to a display with a different pixel density.
                    var scaleFactor = new BehaviorSubject<double>(w.BackingScaleFactor);
                    w.DidChangeBackingProperties += delegate (object sender, EventArgs _) {
                        scaleFactor.OnNext(w.BackingScaleFactor);
                    };

                    // Publishes a converter from screen to window coordinates that reads w.Frame
                    // on every call, so it follows later moves. With the frame origin at (100,
                    // 200), the point (150, 260) maps to (50, 60).
                    win.screenSpaceToWindowSpace.OnNext(FSharpFunc<CrossPlatformUI.Point, CrossPlatformUI.Point>.FromConverter(delegate (CrossPlatformUI.Point p) {
                        var origin = w.Frame.Location;
                        return new CrossPlatformUI.Point(p.X - origin.X, p.Y - origin.Y);
                    }));

                    // The frame is set only after height, width and topLeft have each produced a
                    // value. Both sizes must hold a value at that point. topLeft is deduplicated
                    // on its point alone, so a change only in its second item does not resize the
                    // window. topLeft is in flipped screen space, so the native (bottom-left) Y is its
                    // converted bottom edge.
                    var frameSubscription = container.height
                        .CombineLatest(container.width.CombineLatest(win.topLeft.DistinctUntilChanged(x => x.Item1), (width, topLeft) => Tuple.Create(width, topLeft)),
                                       (height, rest) => Tuple.Create(height, rest))
                        .Subscribe(delegate (Tuple<FSharpOption<double>, Tuple<FSharpOption<double>, Tuple<CrossPlatformUI.Point, FSharpOption<string>>>> x) {
                            var (height, (width, (p, _))) = x;
                            if (w == null) return;
                            var frm = w.Frame;
                            frm.X = new NFloat(p.X); frm.Y = new NFloat(flippedScreenSpaceToNativeScreenSpace(p.Y + height.Value));
                            frm.Width = new NFloat(width.Value); frm.Height = new NFloat(height.Value);
                            // The second argument asks AppKit to redisplay the window right after
                            // the frame changes.
                            w.SetFrame(frm, true);
                        });
                    addToDisposableList.Invoke(frameSubscription);

                    // On every Space switch the window is brought to the front, even while the
                    // application is not active. The observer token is registered so teardown can
                    // release it.
                    var spaceChangeObserver = NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(NSWorkspace.ActiveSpaceDidChangeNotification, delegate (NSNotification _) {
                        w.OrderFrontRegardless();
                    });

                    addToDisposableList.Invoke(spaceChangeObserver);

                    // Because scaleFactor is a BehaviorSubject, uiScale receives the current scale
                    // as soon as this subscription is made, and again on every later change.
                    var uiScale = win.uiScale;
                    var uiScaleSubscription = scaleFactor.Subscribe(delegate (double sc) {
                        //have to force an update so mouse coordinates are calculated correctly.
                        uiScale.OnNext(sc);
                    });

                    addToDisposableList.Invoke(uiScaleSubscription);
                    var dispatch = win.dispatch;
                    // Runs each dispatched callback through InvokeOnMainThread, which is
                    // synchronous, so the emitting thread waits until the callback finishes. A
                    // null callback is logged and skipped.
                    var dispatchSubscription = dispatch.Subscribe(delegate (FSharpFunc<Unit, Unit> callback) {
                        if (callback == null) {
                            Console.WriteLine("null dispatch object");
                            return;
                        }
                        w.InvokeOnMainThread(delegate {
                            callback.Invoke(null);
                        });
                    });

                    addToDisposableList.Invoke(dispatchSubscription);

                    var show = win.show;
                    // AppKit window calls belong on the main thread. Calls from other threads are
                    // marshalled there, and appDelegate is passed as the sender.
                    var showSubscription = show.Subscribe(delegate (Unit _) {
                        if (NSThread.Current != NSThread.MainThread) {
                            NSApplication.SharedApplication.InvokeOnMainThread(delegate {
                                w.MakeKeyAndOrderFront(appDelegate);
                            });
                        } else {
                            w.MakeKeyAndOrderFront(appDelegate);
                        }
                    });

                    addToDisposableList.Invoke(showSubscription);

                    var close = win.close;
                    // Closing follows the same main-thread rule as show. Closing raises WillClose,
                    // which disposes this node's list.
                    var closeSubscription = close.Subscribe(delegate (Unit _) {
                        if (NSThread.Current != NSThread.MainThread) {
                            NSApplication.SharedApplication.InvokeOnMainThread(delegate {
                                w.Close();
                            });
                        } else {
                            w.Close();
                        }
                    });

                    addToDisposableList.Invoke(closeSubscription);

                    // The window's own disposables are released here as well as on deinit. Because
                    // the window was registered last, it sits at the head of the list and is
                    // disposed first. The list is emptied so that deinit does not dispose it
                    // again.
                    w.WillClose += delegate (object sender, EventArgs _) {
                        foreach (var d in disposableList.Value) {
                            d.Dispose();
                        }
                        disposableList.Value = FSharpList<IDisposable>.Empty;
                    };

                    // didMove carries no data (unit, passed as null). Listeners re-read the frame
                    // when it fires. It is also raised when a live resize ends, below.
                    w.DidMove += delegate (object sender, EventArgs _) {
                        win.didMove.OnNext(null);
                    };

                    // Losing key status, for example when another window is clicked, is reported
                    // as didUnfocusWindow.
                    w.DidResignKey += delegate (object sender, EventArgs _) {
                        win.didUnfocusWindow.OnNext(null);
                    };

                    var clickThrough = win.clickThrough;

                    // When the value is true, the window ignores mouse events, so clicks fall
                    // through to whatever lies beneath it.
                    var clickThroughSubscription = clickThrough.Subscribe(delegate (bool isClickThrough) {
                        w.IgnoresMouseEvents = isClickThrough;
                    });

                    addToDisposableList.Invoke(clickThroughSubscription);

                    var topMostMode = win.topMostMode;
                    // Each new mode is applied at once. The current value is applied again when
                    // the container reports loaded, below.
                    var topMostModeSubscription = topMostMode.Subscribe(delegate (TopMostMode level) {
                        w.SetTopLevelWindowBehavior(level);
                    });

                    addToDisposableList.Invoke(topMostModeSubscription);

                    var style = win.style;
                    var styleSubscription = robustSubscribe(FSharpFunc<CrossPlatformUI.Style, Unit>.FromConverter(delegate (CrossPlatformUI.Style windowStyle) {
                        w.SetWindowStyle(windowStyle);
                        return null;
                    }), style);

                    addToDisposableList.Invoke(styleSubscription);

                    var title = win.title;
                    var titleSubscription = robustSubscribe(FSharpFunc<string, Unit>.FromConverter(delegate (string windowTitle) {
                        w.Title = windowTitle;
                        return null;
                    }), title);

                    addToDisposableList.Invoke(titleSubscription);

                    // The alpha is zero, so the window background is fully transparent whatever
                    // the RGB values; only the content views draw.
                    w.BackgroundColor = NSColor.FromRgba(new NFloat(1d), new NFloat(0.1), new NFloat(0.1), new NFloat(0d));

                    // FromEventPattern attaches the handler on subscribe and detaches it when the
                    // subscription is disposed, which ties the handler to this node's lifetime.
                    var liveResizeSubscription = Observable.FromEventPattern<EventHandler, EventArgs>(h => w.DidEndLiveResize += h, h => w.DidEndLiveResize -= h)
                        .Subscribe(delegate (EventPattern<EventArgs> _) {
                            win.didMove.OnNext(null);
                        });
                    addToDisposableList.Invoke(liveResizeSubscription);

                    var loadedSubscription = container.loaded.Subscribe(delegate (Unit _) {
                        // Reads the current topMostMode value directly rather than waiting for a
                        // new emission.
                        w.SetTopLevelWindowBehavior(win.topMostMode.Value);
                    });
                    addToDisposableList.Invoke(loadedSubscription);

                    w.ContentView = new EPView.EPBareView(); //need this empty view otherwise I can't see any constraints because this NSWindow's content view would be null

                    addToDisposableList.Invoke(loadContainerProperties(container, abs, w.Frame, ViewOrWindow.NewWindow(w)));

                    // Each canvas content emitted is built recursively with this window's frame
                    // and window objects. It then replaces every existing subview, so only the
                    // latest canvas is shown.
                    var canvasesSubscriber = canvases.Subscribe(delegate (Content childContent) {
                        var child = (NSView) absContentNSView(childContent, appDelegate, FSharpOption<CGRect>.Some(w.Frame), FSharpOption<CrossPlatformUI.Window<NSKey>>.Some(win), FSharpOption<EPWindow>.Some(w));
                        foreach (var subview in w.ContentView.Subviews) {
                            subview.RemoveFromSuperview();
                        }
                        w.ContentView.AddSubview(child);
                    });
                    addToDisposableList.Invoke(canvasesSubscriber);

                    // Once the window is built, its container reports loaded on the main thread.
                    Task t = new Task(delegate {
                        new MainThreadDispatcher(container, w).Invoke(null);
                    });

                    // The task runs on the thread pool, so absContentNSView returns the window
                    // before MainThreadDispatcher is invoked.
                    t.Start();
                    // Registering the window itself lets deinit dispose it along with its
                    // subscriptions.
                    addToDisposableList.Invoke(w);
                    return w;
                }
                // A canvas takes only ContentShape children and draws them on a ShapeCanvas.
                // MasksToBounds clips any shape that extends past the canvas bounds.
                case Content.Tags.Canvas: {
                    var canvas = (Content.Canvas) abs;
                    var container = canvas.Item1;
                    var children = canvas.Item2;
                    var shapeCanvas = new ShapeCanvas();
                    addToDisposableList.Invoke(loadContainerProperties(container, abs, parentFrame.Value, ViewOrWindow.NewView(shapeCanvas)));

                    shapeCanvas.Layer.MasksToBounds = true;
                    shapeCanvas.Layer.Actions = layerActions;

                    // Pairs each shape with a new Subject for its animation arguments. Any child
                    // that is not a ContentShape makes this throw.
                    var createShape = FSharpFunc<Content, ShapeAnimation>.FromConverter(delegate (Content childContent) {
                        var child = childContent as Content.ContentShape;
                        if (child != null) {
                            return Tuple.Create(child.Item1, new Subject<ShapeAnimationArgs>());
                        }

                        throw new System.Exception();
                    });
                    var removeShape = FSharpFunc<ShapeAnimation, Unit>.FromConverter(delegate (ShapeAnimation shape) {
                        return null;
                    });
                    // New shapes go to the canvas through AddShape, in array order.
                    var childSubscription = childSubscriber(createShape, shapeCanvas.AddShape, removeShape, false, children);

                    addToDisposableList.Invoke(childSubscription);

                    addToDisposableList.Invoke(shapeCanvas);
                    return shapeCanvas;
                }

                // Each grid child is built recursively. Its parent frame is bv.Frame as it stands
                // when that child is created, and it inherits this node's window objects.
                case Content.Tags.Grid: {
                    var grid = (Content.Grid) abs;
                    var container = grid.Item1;
                    var children = grid.Item2;
                    var bv = new EPView.EPBareView();
                    addToDisposableList.Invoke(loadContainerProperties(container, abs, parentFrame.Value, ViewOrWindow.NewView(bv)));

                    var childSubscription = childSubscriber(
                        FSharpFunc<Content, NSView>.FromConverter(delegate (Content childContent) {
                            return (NSView) absContentNSView(childContent, appDelegate, FSharpOption<CGRect>.Some(bv.Frame), window, nwindow);
                        }),
                        FSharpFunc<NSView, Unit>.FromConverter(delegate (NSView child) {
                            // AddChildOnTop places each new child above the earlier ones, which
                            // matches the array order that childSubscriber follows.
                            bv.AddChildOnTop(child);
                            return null;
                        }),
                        FSharpFunc<NSView, Unit>.FromConverter(delegate (NSView child) {
                            deinitChild(child);
                            return null;
                        }),
                        false, children);
                    addToDisposableList.Invoke(childSubscription);

                    addToDisposableList.Invoke(bv);
                    return bv;
                }
                case Content.Tags.ScrollViewer: {
                    //An NSScrollView has three parts: a scroll view pseudo container (itself), 
                    //its content view and the document itself which is assigned to the scroll view's document view property. 
                    //The content view is what does the clipping. By default, the content view has a document view as a subview.
                    var scrollViewer = (Content.ScrollViewer) abs;
                    // Item3 carries the offset, extent and viewPort subjects that report scroll
                    // state back out.
                    var viewer = scrollViewer.Item3;
                    var container = scrollViewer.Item1;
                    var contentOut = scrollViewer.Item2;
                    var sv = new EPView.EPScrollView();
                    // Without this flag, scrolling would not post BoundsChangedNotification. The
                    // observer listens only to notifications from sv.ContentView.
                    sv.ContentView.PostsBoundsChangedNotifications = true;
                    var boundsChanged = NSNotificationCenter.DefaultCenter.AddObserver(NSView.BoundsChangedNotification, delegate (NSNotification _) {
                        // Offset is the clip view's bounds origin, extent is the document size,
                        // and viewPort is the clip view's size. With clip bounds (0, 300, 400,
                        // 400) and a 200 by 1200 document, the values sent are (0, 300), (200,
                        // 1200) and (400, 400).
                        viewer.offset.OnNext(new CrossPlatformUI.Point(sv.ContentView.Bounds.X, sv.ContentView.Bounds.Y));
                        viewer.extent.OnNext(new CrossPlatformUI.Point(sv.DocumentView.Bounds.Width, sv.DocumentView.Bounds.Height));
                        viewer.viewPort.OnNext(new CrossPlatformUI.Point(sv.ContentView.Bounds.Width, sv.ContentView.Bounds.Height));
                    }, sv.ContentView);

                    addToDisposableList.Invoke(boundsChanged);
                    sv.HasVerticalScroller = true;
                    sv.WantsLayer = true;
                    sv.BackgroundColor = NSColor.White;
                    sv.SetFrameSize(new CGSize(400, 400));
                    sv.ContentView.SetFrameSize(new CGSize(200, 1200));
                    // No horizontal rubber-banding is allowed. Since AutohidesScrollers is false,
                    // the vertical scroller stays visible even when nothing scrolls.
                    sv.HorizontalScrollElasticity = NSScrollElasticity.None;
                    sv.InvalidateIntrinsicContentSize();
                    sv.AutohidesScrollers = false;

                    addToDisposableList.Invoke(loadContainerProperties(container, abs, parentFrame.Value, ViewOrWindow.NewView(sv)));

                    // The single content becomes the document view. On a change, childSubscriber
                    // removes the old view first and then adds the new one. The remove callback
                    // clears DocumentView only when it still holds that old view.
                    var contentOutSubscription = childSubscriber(
                        FSharpFunc<Content, NSView>.FromConverter(delegate (Content childContent) {
                            return (NSView) absContentNSView(childContent, appDelegate, FSharpOption<CGRect>.Some(sv.Frame), window, nwindow);
                        }),
                        FSharpFunc<NSView, Unit>.FromConverter(delegate (NSView content) {
                            sv.DocumentView = content;
                            return null;
                        }),
                        FSharpFunc<NSView, Unit>.FromConverter(delegate (NSView content) {
                            if (sv.DocumentView == content) {
                                sv.DocumentView = null;
                            }
                            return null;
                        }),
                        false, contentOut.Select(x => new Content[] { x }));

                    addToDisposableList.Invoke(contentOutSubscription);

                    addToDisposableList.Invoke(sv);
                    return sv;
                }
                // A border stacks two views in bv: rectangleView draws the outline, and
                // clippingSubview holds the child, inset by the four thickness values.
                case Content.Tags.Border: {
                    var border = (Content.Border) abs;
                    var container = border.Item1;
                    var contentOut = border.Item2;
                    var borderConfig = border.Item3;
                    var bv = new EPView.EPBareView();

                    addToDisposableList.Invoke(loadContainerProperties(container, abs, parentFrame.Value, ViewOrWindow.NewView(bv)));

                    var rectangleView = new EPRectangleView(borderConfig.color, borderConfig.thickness);

                    // The outline is redrawn whenever either size changes. Both sizes must have
                    // emitted before the first draw happens.
                    addToDisposableList.Invoke(container.height.CombineLatest(container.width, (height, width) => Tuple.Create(height, width))
                        .Subscribe(delegate (Tuple<FSharpOption<double>, FSharpOption<double>> size) {
                            rectangleView.drawBorder(size);
                        }));

                    bv.AddSubview(rectangleView);
                    var clippingSubview = new EPView.EPBareView();
                    clippingSubview.WantsLayer = true;

                    addToDisposableList.Invoke(container.height.CombineLatest(container.width.CombineLatest(borderConfig.thickness, (width, thickness) => Tuple.Create(width, thickness)),
                                                   (height, rest) => Tuple.Create(height, rest))
                        .Subscribe(delegate (Tuple<FSharpOption<double>, Tuple<FSharpOption<double>, Tuple<double, double, double, double>>> values) {
                            var (height, (width, (left, top, right, bottom))) = values;
                            // A missing width or height falls back to the parent frame's size.
                            // With a 200 by 80 parent frame, no width or height set, and thickness
                            // (1, 1, 1, 1), the frame becomes (1, 1, 198, 78).
                            var frameWidth = width != null ? width.Value : parentFrame.Value.Width;
                            var frameHeight = height != null ? height.Value : parentFrame.Value.Height;

                            // For example, with width 100, height 50, left 2, top 1, right 3 and
                            // bottom 4, the frame becomes (2, 1, 95, 45).
                            clippingSubview.Frame = new CGRect(left, top, frameWidth - left - right, frameHeight - top - bottom);
                        }));

                    bv.AddSubview(clippingSubview);

                    var childSubscription = childSubscriber(
                        FSharpFunc<Content, NSView>.FromConverter(delegate (Content childContent) {
                            // The child receives bv.Frame as its parent frame, even though it is
                            // placed inside clippingSubview.
                            return (NSView) absContentNSView(childContent, appDelegate, FSharpOption<CGRect>.Some(bv.Frame), window, nwindow);
                        }),
                        FSharpFunc<NSView, Unit>.FromConverter(delegate (NSView content) {
                            clippingSubview.AddSubview(content);
                            return null;
                        }),
                        FSharpFunc<NSView, Unit>.FromConverter(delegate (NSView child) {
                            deinitChild(child);
                            return null;
                        }),
                        false, contentOut.Select(x => new Content[] { x }));

                    addToDisposableList.Invoke(childSubscription);

                    addToDisposableList.Invoke(bv);
                    return bv;
                }
                // TextBlock and TextBox share createTextBlock. A TextBlock passes null, which is
                // F# None, in place of the TextBox options.
                case Content.Tags.TextBlock: {
                    var tb = (Content.TextBlock) abs;
                    var container = tb.Item1;
                    var tt = tb.Item2;
                    return createTextBlock(container, abs, tt.text, tt.fontSize, tt.fontWeight, tt.fontFamily, tt.color,
                                      tt.textAlignment, tt.verticalAlignment, tt.expectedSize, tt.wordWrap, tt.maxWidth, null, addToDisposableList, parentFrame, nwindow);
                }
                case Content.Tags.TextBox: {
                    var tb = (Content.TextBox) abs;
                    var container = tb.Item1;
                    var tx = tb.Item2;
                    return createTextBlock(container, abs, tx.text, tx.fontSize, tx.fontWeight, tx.fontFamily, tx.color,
                                  tx.textAlignment, tx.verticalAlignment, tx.expectedSize, tx.wordWrap, tx.maxWidth, FSharpOption<CrossPlatformUI.TextBox>.Some
                                  (tx), addToDisposableList, parentFrame, nwindow);
                }
                // ComboBox receives the list ref itself rather than the add function.
                case Content.Tags.ComboBox: {
                    return createComboBox(parentFrame, abs, disposableList, null);
                }
                case Content.Tags.Image: {
                    var image = (Content.Image) abs;
                    var imageSource = image.Item2;
                    var container = image.Item1;

                    var nsimageview = new EPImageView();

                    addToDisposableList.Invoke(loadContainerProperties(container, abs, parentFrame.Value, ViewOrWindow.NewView(nsimageview)));

                    // The scale is reduced to a high-resolution flag, and DistinctUntilChanged
                    // skips repeats. Nothing is shown until both the flag and the source have
                    // emitted. A None source, which arrives as null, leaves the current image in
                    // place.
                    var imageSubscription = window.Value.uiScale.Select(x => x > 1).DistinctUntilChanged()
                        .CombineLatest(imageSource, (isHighResolution, fsOpt) => Tuple.Create(isHighResolution, fsOpt))
                        .Subscribe(delegate (Tuple<bool, FSharpOption<BitmapImage<NSImage>>> val) {
                            var (isHighResolution, fsOpt) = val;
                            if (fsOpt != null) {
                                var bmi = fsOpt.Value;
                                nsimageview.Image = bmi.bitmap;
                            }
                        });

                    addToDisposableList.Invoke(imageSubscription);

                    // This is a static event, so a drop raised anywhere clears this view's image
                    // until the view is torn down.
                    EventHandler<Unit> onDrop = delegate (object sender, Unit _) {
                        nsimageview.Image = null;
                    };
                    EPImageView.dropEvent += onDrop;

                    // On teardown this unhooks the static handler, so dropEvent no longer reaches
                    // this view, and clears the image.
                    addToDisposableList.Invoke(Disposable.Create(delegate {
                        EPImageView.dropEvent -= onDrop;
                        nsimageview.Image = null;
                    }));
                    return nsimageview;
                }

                case Content.Tags.Video: {
                    var vid = (Content.Video) abs;
                    var video = vid.Item2;
                    var container = vid.Item1;
                    var nsView = new EPView.EPBareView();
                    addToDisposableList.Invoke(loadContainerProperties(container, abs, parentFrame.Value, ViewOrWindow.NewView(nsView)));

                    // These refs keep the end-of-play observer and the player between emissions. A
                    // null value means None.
                    var did_play_end_notification = new FSharpRef<FSharpOption<NSObject>>(null);
                    var player = new FSharpRef<FSharpOption<AVPlayer>>(null);

                    // Each new source, or a change in the high-resolution flag, first removes the
                    // previous observer, pauses the previous player and clears the subviews, so at
                    // most one player view remains.
                    var videoSubscription = window.Value.uiScale.Select(x => x > 1).DistinctUntilChanged()
                        .CombineLatest(video.source, (isHighResolution, source) => Tuple.Create(isHighResolution, source))
                        .Subscribe(delegate (Tuple<bool, FSharpOption<string>> val) {
                            if (did_play_end_notification.Value != null) {
                                NSNotificationCenter.DefaultCenter.RemoveObserver(did_play_end_notification.Value.Value);
                                did_play_end_notification.Value = null;
                            }
                            if (player.Value != null) {
                                player.Value.Value.Pause();
                                player.Value = null;
                            }

                            nsView.Subviews.ToList().ForEach(delegate (NSView t) {
                                t.RemoveFromSuperview();
                            });

                            var (_, source) = val;
                            if (source != null) {
                                var path = source.Value;

                                // The source string is parsed as a URL with NSUrl.FromString.
                                var urlAsset = new AVUrlAsset(NSUrl.FromString(path), new AVUrlAssetOptions());
                                var playerItem = new AVPlayerItem(urlAsset);
                                var avPlayer = new AVPlayer(playerItem);

                                var avPlayerView = new AVPlayerView();
                                avPlayerView.Player = avPlayer;
                                avPlayerView.ShowsFullScreenToggleButton = false;

                                nsView.WantsLayer = true;

                                nsView.AddSubview(avPlayerView);

                                // Filtered to this playerItem. When it reaches the end, it seeks
                                // back to zero and plays again, once the seek completes, so the
                                // video loops.
                                var observer = NSNotificationCenter.DefaultCenter.AddObserver(AVPlayerItem.DidPlayToEndTimeNotification, delegate (NSNotification _) {
                                    avPlayer.Seek(CMTime.Zero, delegate (bool finished) {
                                        avPlayer.Play();
                                    });
                                }, playerItem);
                                did_play_end_notification.Value = FSharpOption<NSObject>.Some(observer);
                                // The observer token is also pushed straight onto the list, so
                                // deinit removes it even if no newer source replaces it.
                                disposableList.Value = FSharpList<IDisposable>.Cons(observer, disposableList.Value);

                                player.Value = FSharpOption<AVPlayer>.Some(avPlayer);
                            }
                        });

                    addToDisposableList.Invoke(videoSubscription);
                    addToDisposableList.Invoke(nsView);
                    return nsView;
                }

                case Content.Tags.Ellipse: {
                    var ellipse = (Content.Ellipse) abs;
                    var container = ellipse.Item;
                    var ellipseView = new EPView.EPBareView();

                    addToDisposableList.Invoke(loadContainerProperties(container, abs, parentFrame.Value, ViewOrWindow.NewView(ellipseView)));

                    // Only the width is passed to drawEllipse, so a change in height alone does
                    // not redraw the ellipse.
                    addToDisposableList.Invoke(container.width.Subscribe(delegate (FSharpOption<double> width) {
                        ellipseView.drawEllipse(width);
                    }));
                    ((EPView.IEPView) ellipseView).DragsWindow = true;

                    addToDisposableList.Invoke(ellipseView);
                    return ellipseView;
                }

                case Content.Tags.Rectangle: {
                    var rectangle = (Content.Rectangle) abs;
                    var container = rectangle.Item1;
                    var cornerRadius = rectangle.Item2;
                    var rectangleView = new EPView.EPBareView();

                    addToDisposableList.Invoke(loadContainerProperties(container, abs, parentFrame.Value, ViewOrWindow.NewView(rectangleView)));

                    // Each corner radius emitted is applied to the view as it arrives.
                    var cornerRadiusSubscription = robustSubscribe(FSharpFunc<double, Unit>.FromConverter(delegate (double value) {
                        rectangleView.setCornerRadius(value);
                        return null;
                    }), cornerRadius);
                    addToDisposableList.Invoke(cornerRadiusSubscription);

                    addToDisposableList.Invoke(rectangleView);
                    return rectangleView;
                }

                case Content.Tags.ContentShape: {
                    var shapeContent = (Content.ContentShape) abs;
                    var shape = shapeContent.Item1;
                    // The shape object is returned as an NSObject instead of a view.
                    return NSObject.FromObject(shape);
                }

                case Content.Tags.WPFElement: {
                    var wpfElement = (Content.WPFElement) abs;
                    return (NSObject) wpfElement.Item;
                }
            }
        }
    
        /// <summary>
        /// Raised to tear down every native node: each disposes everything it holds.
        /// </summary>
        public static event Microsoft.FSharp.Control.FSharpHandler<Unit> deinit;

        /// <summary>
        /// A child view taken out of its parent is removed and disposed with all it holds.
        /// </summary>
        internal static void deinitChild(NSView child) => DisposeUtils.DisposeEx(child);

        /// <summary>
        /// Keeps native children in step with the content arrays: each array's new contents are
        /// created and added in array order, so later ones lie on top, and contents no longer in it
        /// are removed. The flag is false at every call site and changes nothing.
        /// </summary>
        internal static IDisposable childSubscriber<TChild>(FSharpFunc<Content, TChild> create, FSharpFunc<TChild, Unit> add, FSharpFunc<TChild, Unit> remove, bool flag, IObservable<Content[]> children)
        {
            // Pairs of content and built child, in the order they were added. Each subscription
            // keeps its own list.
            var current = new System.Collections.Generic.List<Tuple<Content, TChild>>();
            return robustSubscribe(FSharpFunc<Content[], Unit>.FromConverter(delegate (Content[] contents) {
                // Stale children are removed before new ones are added. ToList takes a copy so
                // current can change during the loop. Contains matches by the content type's
                // Equals.
                foreach (var old in current.Where(c => !contents.Contains(c.Item1)).ToList()) {
                    current.Remove(old);
                    remove.Invoke(old.Item2);
                }
                // Where is evaluated lazily against current while the loop adds to it, so a
                // content repeated within one array builds only one child. For example, after [A,
                // B], the array [B, C] removes A, keeps B and builds C on top. An empty array
                // removes every child.
                foreach (var content in contents.Where(c => !current.Any(old => old.Item1.Equals(c)))) {
                    var child = create.Invoke(content);
                    current.Add(Tuple.Create(content, child));
                    add.Invoke(child);
                }
                return null;
            }), children);
        }
    }
}
