/*
 * Starts the macOS side of the app. On launch it builds one shared tools view model, opens one ink
 * window per screen, adds a status bar item and registers Control+Command hotkeys. Keys reach the
 * hotkeys through globalKeyListener, which is fed both by a global event monitor and by the ink
 * windows' own key handler; hotKey subscribes each binding to that one stream. Each window reports
 * its undo states through a callback that appends to undoStates; undo pops from the end of that
 * list and clear-all empties it. Screenshot requests arrive as pixel regions and are turned back
 * into points before capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using AppKit;
using CoreGraphics;
using EpicPen.InkCanvas;
using Foundation;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using ObjCRuntime;
using ViewModel;
using static CrossPlatformToNativeUI;
using static EpicPen.InkWindow;

namespace EpicPen.Mac
{
    public partial class AppDelegate
    {
        public AppDelegate(string[] args)
        {
            this.args = args;
            statusBarItemClick = new Subject<Unit>();
            // Each value is (key went down, modifiers held, the key or None when only modifiers
            // changed), and every binding registered by hotKey filters this one stream.
            globalKeyListener = new Subject<Tuple<bool, NSKey[], FSharpOption<NSKey>>>();
            // createHotkey is hotKey in curried form: applying it to a handlers tuple gives a
            // function that registers one binding subject, which is how hotkey in
            // DidFinishLaunching calls it.
            createHotkey = FSharpFunc<Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Unit, Unit>, IObservable<bool>, IObservable<bool>>, FSharpFunc<BehaviorSubject<Tuple<NSKey, FSharpList<NSKey>, bool>>, Unit>>.FromConverter(
                handlers => FSharpFunc<BehaviorSubject<Tuple<NSKey, FSharpList<NSKey>, bool>>, Unit>.FromConverter(binding => hotKey(handlers, binding)));
        }

        /// <summary>
        /// The ink windows, one per screen, and every window's undo states, newest last.
        /// </summary>
        internal List<LoadedInkWindow<NSKey, NSImage>> inkWindows = new List<LoadedInkWindow<NSKey, NSImage>>();
        /// <summary>
        /// Each window's undo callback appends here in the order states arrive across all windows,
        /// so the last entry is the newest change on any screen; undo pops it and the
        /// Control+Command+X handler empties the list.
        /// </summary>
        internal List<Tuple<LoadedInkWindow<NSKey, NSImage>, UndoState>> undoStates = new List<Tuple<LoadedInkWindow<NSKey, NSImage>, UndoState>>();

        /// <summary>
        /// resize uses a PenSize's Tag as its index into this array and clamps it to 0..4: a size
        /// with Tag 4 stepped up stays at index 4, ExtraLarge, and one with Tag 0 stepped down
        /// stays at VerySmall.
        /// </summary>
        private static readonly PenSize[] penSizes = { PenSize.VerySmall, PenSize.Small, PenSize.Medium, PenSize.Large, PenSize.ExtraLarge };

        public override void DidFinishLaunching(NSNotification notification)
        {
            // Each call makes a new subject, so the seven size slots passed below all start at
            // Medium but change independently.
            BehaviorSubject<PenSize> medium() => new BehaviorSubject<PenSize>(PenSize.Medium);
            var tools = new ToolsViewModel(new BehaviorSubject<Color>(new Color(255, 0, 0)), new BehaviorSubject<BrushMode>(BrushMode.Cursor),
                medium(), medium(), medium(), medium(), medium(), medium(), medium(), new Subject<Unit>(),
                new BehaviorSubject<WhiteboardMode>(WhiteboardMode.Off), new BehaviorSubject<bool>(true));
            var fadingInkMode = new BehaviorSubject<FadingInkMode>(FadingInkMode.Off);
            var mouseWheelChangesSize = new BehaviorSubject<bool>(true);
            var isShiftDown = new BehaviorSubject<bool>(false);
            var images = new Images.ImageProvider<NSImage>(FSharpFunc<Tuple<CrossPlatformUI.Color, string>, NSImage>.FromConverter(placeholderImage));
            FSharpFunc<Unit, Unit> resize(int step) => FSharpFunc<Unit, Unit>.FromConverter(_ =>
            {
                tools.PenSize.OnNext(penSizes[Math.Clamp(tools.PenSize.Value.Tag + step, 0, penSizes.Length - 1)]);
                return null;
            });
            // The ink windows' keys feed the hotkeys, as the global monitor does when no ink window is key.
            var keyHandler = FSharpFunc<Tuple<bool, bool, NSKey[], NSKey>, Unit>.FromConverter(key =>
            {
                // Only keys from ink windows update isShiftDown; the global monitor below feeds
                // the hotkeys alone.
                isShiftDown.OnNext(key.Item3.Contains(NSKey.Shift));
                // When Item2 is set there is no pressed key, so the key becomes null, which is
                // F#'s None, and no hotkey can match it.
                globalKeyListener.OnNext(Tuple.Create(key.Item1, key.Item3, key.Item2 ? null : FSharpOption<NSKey>.Some(key.Item4)));
                return null;
            });
            // AppKit's global monitors see only events sent to other applications, so this covers
            // the time the app is not receiving keys. Key-down gives true; key-up and modifier
            // changes give false, and a modifier change carries no key.
            NSEvent.AddGlobalMonitorForEventsMatchingMask(NSEventMask.KeyDown | NSEventMask.KeyUp | NSEventMask.FlagsChanged, ev =>
            {
                var keys = getKeysFromEvent(ev);
                globalKeyListener.OnNext(Tuple.Create(ev.Type == NSEventType.KeyDown, keys.Item1, ev.Type == NSEventType.FlagsChanged ? null : FSharpOption<NSKey>.Some(keys.Item2)));
            });

            // The first screen is the one with the menu bar, and its Cocoa frame starts at 0,0.
            // Its height turns every screen's bottom-left, y-up frame into a top-left, y-down
            // offset.
            var mainHeight = (double)NSScreen.Screens[0].Frame.Height;
            foreach (var (screen, index) in NSScreen.Screens.Select((screen, index) => (screen, index)))
            {
                var scale = (double)screen.BackingScaleFactor;
                var frame = screen.Frame;
                // The screen's bounds in pixels from the main screen's top-left corner.
                var bounds = new Rect((int)(frame.X * scale), (int)((mainHeight - frame.Y - frame.Height) * scale), (int)(frame.Width * scale), (int)(frame.Height * scale));
                // Each loop pass has its own variable, assigned after loadInkWindow returns, so
                // the undo callback pairs each state with this screen's window; a state reported
                // while loadInkWindow is still running would be stored with null.
                LoadedInkWindow<NSKey, NSImage> inkWindow = null;
                var pars = new LoadInkWindowParams<NSKey, NSImage>(tools, index,
                    FSharpFunc<UndoState, Unit>.FromConverter(state => { undoStates.Add(Tuple.Create(inkWindow, state)); return null; }),
                    new ScreenInfo(screen.LocalizedName, bounds),
                    FSharpFunc<Tuple<FSharpOption<Tuple<Rect, ScreenInfo>>, bool>, Unit>.FromConverter(takeScreenshot),
                    mouseWheelChangesSize, resize(1), resize(-1),
                    FSharpFunc<Tuple<CrossPlatformUI.Window<NSKey>, BehaviorSubject<Color>, BehaviorSubject<double>, double, double>, Tuple<StandardInkCanvas, CrossPlatformUI.Container<NSKey, NSImage>, CrossPlatformUI.Content<NSKey, NSImage>>>.FromConverter(
                        args => global::InkWindow.Mac.createNativeInkCanvas(args.Item1, args.Item2, fadingInkMode, args.Item3, args.Item4, args.Item5)),
                    FSharpFunc<CrossPlatformUI.Window<NSKey>, Tuple<CutoutController, CrossPlatformUI.Container<NSKey, NSImage>, CrossPlatformUI.Content<NSKey, NSImage>>>.FromConverter(global::InkWindow.Mac.createNativeCutout),
                    images, keyHandler, scale, OSType.MacOS, isShiftDown);
                inkWindow = loadInkWindow(pars);
                // The list keeps screen order, so inkWindows.Last() in the clear hotkey is the
                // window of the last screen.
                inkWindows.Add(inkWindow);
                NativeUI.absContentNSView(inkWindow.content, this, null, null, null);
                inkWindow.window.show.OnNext(null);
            }

            // A click on the status bar item or the Dock icon switches between the cursor and the
            // last drawing tool.
            var lastTool = BrushMode.Pen;
            // Cursor and the two capture modes are filtered out, so lastTool is always the last
            // drawing mode chosen, starting at Pen; a click while in a capture mode therefore
            // switches to Cursor.
            tools.BrushMode.Where(mode => !mode.IsCursor && !mode.IsScreenCapture && !mode.IsRegionCapture).Subscribe(mode => lastTool = mode);
            statusBarItemClick.Subscribe(_ => tools.BrushMode.OnNext(tools.BrushMode.Value.IsCursor ? lastTool : BrushMode.Cursor));
            var statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Variable);
            statusItem.Button.Title = "EpicPen";
            statusItem.Button.Target = this;
            statusItem.Button.Action = new Selector("StatusBarClicked:");

            // Every binding is Control+Command plus the key, always on, with both flags true. The
            // no-op goes first because hotKey reads the up handler first, so action runs on key
            // down.
            void hotkey(NSKey key, Action action) =>
                createHotkey.Invoke(Tuple.Create(FSharpFunc<Unit, Unit>.FromConverter(_ => null), FSharpFunc<Unit, Unit>.FromConverter(_ => { action(); return null; }), (IObservable<bool>)new BehaviorSubject<bool>(true), (IObservable<bool>)new BehaviorSubject<bool>(true)))
                    .Invoke(new BehaviorSubject<Tuple<NSKey, FSharpList<NSKey>, bool>>(Tuple.Create(key, ListModule.OfArray(new[] { NSKey.Control, NSKey.Command }), true)));
            void tool(NSKey key, BrushMode mode) => hotkey(key, () => tools.BrushMode.OnNext(mode));
            tool(NSKey.C, BrushMode.Cursor);
            tool(NSKey.P, BrushMode.Pen);
            tool(NSKey.H, BrushMode.Highlighter);
            tool(NSKey.E, BrushMode.Eraser);
            tool(NSKey.T, BrushMode.Text);
            tool(NSKey.L, BrushMode.Line);
            tool(NSKey.A, BrushMode.Arrow);
            tool(NSKey.R, BrushMode.Rectangle);
            tool(NSKey.O, BrushMode.Ellipse);
            tool(NSKey.S, BrushMode.ScreenCapture);
            tool(NSKey.G, BrushMode.RegionCapture);
            hotkey(NSKey.Z, undo);
            // Each window is cleared, with true passed only for the last one, and afterwards the
            // undo history is emptied, so undo cannot step back past the clear.
            hotkey(NSKey.X, () =>
            {
                foreach (var inkWindow in inkWindows)
                    inkWindow.clearAll.Invoke(inkWindow == inkWindows.Last());
                undoStates.Clear();
            });
            hotkey(NSKey.V, () => tools.InkVisible.OnNext(!tools.InkVisible.Value));
            // Each toggle returns to Off only from its own mode: W in blackboard mode switches to
            // whiteboard, and B in whiteboard mode switches to blackboard.
            hotkey(NSKey.W, () => tools.WhiteboardMode.OnNext(tools.WhiteboardMode.Value.IsWhiteboard ? WhiteboardMode.Off : WhiteboardMode.Whiteboard));
            hotkey(NSKey.B, () => tools.WhiteboardMode.OnNext(tools.WhiteboardMode.Value.IsBlackboard ? WhiteboardMode.Off : WhiteboardMode.Blackboard));
            // Any value other than On switches to On.
            hotkey(NSKey.F, () => fadingInkMode.OnNext(fadingInkMode.Value.Tag == FadingInkMode.Tags.On ? FadingInkMode.Off : FadingInkMode.On));
        }

        public override void WillTerminate(NSNotification notification)
        {
            foreach (var inkWindow in inkWindows)
                inkWindow.close.Invoke(null);
        }

        /// <summary>
        /// Takes back the newest undo state: its window gets the newest ink and text states it has
        /// left (none means empty).
        /// </summary>
        internal void undo()
        {
            if (undoStates.Count == 0)
                return;
            // Only the window that made the newest change is restored; the other windows keep
            // their ink.
            var inkWindow = undoStates.Last().Item1;
            undoStates.RemoveAt(undoStates.Count - 1);
            // Each state is a whole snapshot of one window's strokes or of its texts, so the
            // newest of each kind is enough. Example: for entries [stroke s1, text t1, stroke s2],
            // undo drops s2 and restores (s1, t1); the next undo drops t1 and restores (s1, no
            // texts).
            var states = undoStates.Where(s => s.Item1 == inkWindow).Select(s => s.Item2).ToList();
            var strokes = states.OfType<UndoState.Stroke>().LastOrDefault()?.Item ?? new Stroke[0];
            var texts = states.OfType<UndoState.Text>().LastOrDefault()?.Item ?? new TextItem[0];
            inkWindow.restoreUndoState.Invoke(Tuple.Create(strokes, texts));
        }

        /// <summary>
        /// Captures the region (in pixels) of its screen, or the main screen, to the pasteboard or to a PNG file
        /// in the user's Pictures folder.
        /// </summary>
        internal Unit takeScreenshot(Tuple<FSharpOption<Tuple<Rect, ScreenInfo>>, bool> request)
        {
            var (region, toPasteboard) = request;
            // Without a region the main screen is used. With a region, the first screen whose
            // localized name matches is used, falling back to the main screen, so two screens with
            // the same name both resolve to the first.
            var targetScreen = NSScreen.Screens.FirstOrDefault(s => region != null && s.LocalizedName == region.Value.Item2.freindlyName) ?? NSScreen.Screens[0];
            double scale = targetScreen.BackingScaleFactor;
            Rect rect = region == null ? new Rect(0, 0, (int)(targetScreen.Frame.Width * scale), (int)(targetScreen.Frame.Height * scale)) : region.Value.Item1;
            Rect screen = region == null ? new Rect(0, 0, 0, 0) : region.Value.Item2.bounds;
            // Region and screen offset are in pixels from the main screen's top-left, so dividing
            // by the scale gives the top-left, point-based global space that CGImage.ScreenImage
            // takes. Example: screen bounds at 1440,-280, scale 1, and region 100,50, 400 by 300
            // give a capture rectangle at 1540,-230, 400 by 300 points.
            var bounds = new CGRect((screen.x + rect.x) / scale, (screen.y + rect.y) / scale, rect.width / scale, rect.height / scale);
            var image = CGImage.ScreenImage(0, bounds, CGWindowListOption.All, CGWindowImageOption.Default);
            if (toPasteboard)
            {
                // The pasteboard is cleared first so that the screenshot is its only content; the
                // NSImage gets its size in points so it shows at the capture's on-screen size.
                NSPasteboard.GeneralPasteboard.ClearContents();
                NSPasteboard.GeneralPasteboard.WriteObjects(new INSPasteboardWriting[] { new NSImage(image, new CGSize(bounds.Width, bounds.Height)) });
            }
            else
            {
                // The Pictures folder is created if it is missing. The file name has one-second
                // resolution, so two captures within one second write to the same file and the
                // later one replaces the earlier.
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.Create);
                var file = Path.Combine(folder, string.Format("Screenshot {0:yyyy-MM-dd HH.mm.ss}.png", DateTime.Now));
                new NSBitmapImageRep(image).RepresentationUsingTypeProperties(NSBitmapImageFileType.Png).Save(file, true);
            }
            return null;
        }

        /// <summary>
        /// The project has no image files: every image is a blank placeholder of its colour.
        /// </summary>
        private static NSImage placeholderImage(Tuple<CrossPlatformUI.Color, string> request)
        {
            // Everything drawn between LockFocus and UnlockFocus goes into the image, so the 16 by
            // 16 square is filled once with the requested colour.
            var image = new NSImage(new CGSize(16, 16));
            image.LockFocus();
            EPView.CPColorToNSColor(request.Item1).Set();
            NSBezierPath.FromRect(new CGRect(0, 0, 16, 16)).Fill();
            image.UnlockFocus();
            return image;
        }

        /// <summary>
        /// Registers a hotkey: binding holds (key, modifiers, on). Its down handler runs when the
        /// key goes down with exactly those modifiers held, its up handler when the key goes up, and
        /// only while the binding is on and both flags are true.
        /// </summary>
        internal Unit hotKey(Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Unit, Unit>, IObservable<bool>, IObservable<bool>> handlers, BehaviorSubject<Tuple<NSKey, FSharpList<NSKey>, bool>> binding)
        {
            var (upHandler, downHandler, flag1, flag2) = handlers;
            // The record's refs are read by the key subscription below and rewritten whenever the
            // binding or the flags change, so a changed binding takes effect without subscribing
            // again.
            var record = new HotKeyManagerHotKey(
                new FSharpRef<Tuple<NSKey, FSharpList<NSKey>, bool>>(binding.Value),
                new FSharpRef<NSKey>(binding.Value.Item1),
                new FSharpRef<NSKey[]>(ArrayModule.OfList(binding.Value.Item2)),
                new FSharpRef<bool>(false),
                upHandler,
                downHandler);
            // StartWith(false) keeps the binding disabled until both flags have a value.
            // BehaviorSubjects of true, as hotkey passes, emit at once on subscription, so such a
            // binding is already on when hotKey returns.
            var flags = flag1.CombineLatest(flag2, (a, b) => a && b).StartWith(false);
            binding.CombineLatest(flags, Tuple.Create).Subscribe(state =>
            {
                record.hotKey.contents = state.Item1;
                record.keys.contents = state.Item1.Item1;
                record.keysArray.contents = ArrayModule.OfList(state.Item1.Item2);
                record.enabled.contents = state.Item1.Item3 && state.Item2;
            });
            globalKeyListener.Subscribe(key =>
            {
                var (isDown, modifiers, pressed) = key;
                // The modifiers must match exactly, in any order: a Control+Command binding does
                // not fire with Shift also held, and if a modifier is released before the key, the
                // key-up no longer matches and the up handler is skipped. Modifier-only events
                // carry no key and never match.
                if (record.enabled.contents && pressed != null && pressed.Value == record.keys.contents
                    && modifiers.OrderBy(k => k).SequenceEqual(record.keysArray.contents.OrderBy(k => k)))
                    (isDown ? record.downHandler : record.upHandler).Invoke(null);
            });
            return null;
        }
    }
}
