/*
 * Builds the macOS side of the ink canvas and the screen cutout out of AppKit views, and turns
 * input and controller values into native drawing. createNativeInkCanvas stacks a stroke view and
 * a preview view in one parent view, turns drag events from the preview container into a live
 * preview stroke, and moves each finished stroke into its own InkStrokeView under the stroke view.
 * The same drag stream, taken in pairs, drives erasing by stroke through StrokeHitTest and
 * IsHitStrokeView. Pen state (colour, size, mode, highlighter, cursor) is held in locals shared by
 * the drag handlers and the callbacks passed to StandardInkCanvas. Every view and subscription
 * goes into a shared disposal list that disposeAll empties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using static CrossPlatformToNativeUI;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using CoreAnimation;
using Foundation;
using Point = CrossPlatformUI.Point;
using Color = CrossPlatformUI.Color;
using StylusPoint = CrossPlatformUI.StylusPoint;
using DragState = EpicPen.MouseUtils.DragState;

namespace InkWindow
{
    public static partial class Mac
    {
        internal static Random random { get; } = new Random();

        /// <summary>
        /// Maps a 0–255 channel onto the 0–1 range AppKit colours use, e.g. 255 gives 1.0 and 51
        /// gives 0.2.
        /// </summary>
        public static NFloat byteToNFloat(byte b) { return new NFloat(b / 255.0); }

        /// <summary>
        /// Converts a stored stroke into the native form: two paths, the point list with pressure,
        /// the thickness and both the AppKit and the cross-platform colour.
        /// </summary>
        public static NativeInkStroke StandardInkStrokeToNativeInkStroke(EpicPen.InkCanvas.Stroke stroke)
        {
            // Round joins and caps keep the joins between the many short segments smooth.
            var path = new NSBezierPath();
            path.LineWidth = new NFloat(stroke.thickness);
            path.LineJoinStyle = NSLineJoinStyle.Round;
            path.LineCapStyle = NSLineCapStyle.Round;

            // Each consecutive pair of points becomes its own move-then-line subpath, so a stroke
            // with n points yields n-1 segments; with zero or one point the path stays empty.
            foreach (var tupledArg in ArrayModule.Pairwise<EpicPen.InkCanvas.StrokePoint>(stroke.points))
            {
                EpicPen.InkCanvas.StrokePoint p1 = tupledArg.Item1;
                EpicPen.InkCanvas.StrokePoint p2 = tupledArg.Item2;
                path.MoveTo(new CGPoint(p1.point.X, p1.point.Y));
                path.LineTo(new CGPoint(p2.point.X, p2.point.Y));
            }

            // The CGPath gets the same segments as the NSBezierPath, built the same way.
            var cgpath = new CGPath();
            foreach (var tupledArg in ArrayModule.Pairwise<EpicPen.InkCanvas.StrokePoint>(stroke.points))
            {
                EpicPen.InkCanvas.StrokePoint p1 = tupledArg.Item1;
                EpicPen.InkCanvas.StrokePoint p2 = tupledArg.Item2;
                cgpath.MoveToPoint(new CGPoint(p1.point.X, p1.point.Y));
                cgpath.AddLineToPoint(new CGPoint(p2.point.X, p2.point.Y));
            }

            // Points are copied into a new list with their pressure factor, in the same shape the
            // live drawing code appends to.
            var points =
                new List<Tuple<Point, double>>(
                    stroke.points.Select(sp => new Tuple<Point, double>(sp.point, sp.pressureFactor)));

            // The colour is carried twice: converted for AppKit drawing and unchanged as cpColor,
            // which GetStrokes hands back when strokes are read out.
            return new NativeInkStroke(path, cgpath, points, stroke.thickness, NSColor.FromRgba(byteToNFloat(stroke.color.R), byteToNFloat(stroke.color.G), byteToNFloat(stroke.color.B), byteToNFloat(stroke.color.A)), stroke.color, stroke.isHighlighter);
        }

        /// <summary>
        /// Builds the cutout overlay: a CutoutController whose colour and inner rectangle start at
        /// black and zero, a CutoutView that draws from it, and the container and content that
        /// place the view in the cross-platform layout.
        /// </summary>
        public static Tuple<EpicPen.InkWindow.CutoutController, CrossPlatformUI.Container<NSKey, NSImage>, CrossPlatformUI.Content<NSKey, NSImage>> createNativeCutout(CrossPlatformUI.Window<NSKey> _window)
        {
            // Everything that must be released goes into this list; the disposeAll function given
            // to the controller disposes each entry.
            var dispList = new FSharpRef<FSharpList<IDisposable>>(FSharpList<IDisposable>.Empty);
            FSharpFunc<Unit, Unit> disposeAll = FuncConvert.FromAction<Unit>(_ =>
            {
                foreach (var d in dispList.contents)
                    d.Dispose();
            });

            var container = CrossPlatformUI.createNewContainer<NSKey, NSImage>();

            // The controller's subjects are the only inputs of the view; anything that pushes new
            // values into them triggers a redraw through the subscription below.
            var cutoutController = new EpicPen.InkWindow.CutoutController(
                new BehaviorSubject<Color>(CrossPlatformUI.Colors.black),
                new BehaviorSubject<double>(0.0),
                new BehaviorSubject<double>(0.0),
                new BehaviorSubject<double>(0.0),
                new BehaviorSubject<double>(0.0),
                disposeAll);

            EPView.EPBareView cutout = new CutoutView(container, cutoutController);
            dispList.contents = FSharpList<IDisposable>.Cons(cutout, dispList.contents);

            // Redrawing is requested by marking the view dirty, so AppKit calls DrawRect on its
            // next pass rather than drawing at once.
            FSharpFunc<Unit, Unit> invalidate = FuncConvert.FromAction<Unit>(_ => cutout.NeedsDisplay = true);

            // The five value streams are merged and their values dropped, so a change to any of
            // them, colour or one rectangle side, leads to one invalidation.
            var changes = Observable.Merge(
                cutoutController.color.Select(_ => (Unit)null),
                cutoutController.innerRectX.Select(_ => (Unit)null),
                cutoutController.innerRectY.Select(_ => (Unit)null),
                cutoutController.innerRectWidth.Select(_ => (Unit)null),
                cutoutController.innerRectHeight.Select(_ => (Unit)null));

            // The subscription is added to the disposal list so that disposeAll stops redraws
            // along with the view.
            var cutoutDisp = EpicPenCommonUtils.Utils.robustSubscribe<Unit>(invalidate, changes);
            dispList.contents = FSharpList<IDisposable>.Cons(cutoutDisp, dispList.contents);

            var content = CrossPlatformUI.Content<NSKey, NSImage>.NewWPFElement(cutout);

            CommonExtensions.AddToObservable<Unit>(
                new FSharpEvent<Unit>().Publish,
                FuncConvert.FromAction<Unit>(_ => DisposeUtils.DisposeEx(cutout)));

            // Links the container's properties to the cutout view, using its current frame.
            NativeUI.loadContainerProperties(container, content, cutout.Frame, NativeUI.ViewOrWindow.NewView(cutout));

            return new Tuple<EpicPen.InkWindow.CutoutController, CrossPlatformUI.Container<NSKey, NSImage>, CrossPlatformUI.Content<NSKey, NSImage>>(cutoutController, container, content);
        }

        /// <summary>
        /// Applies the stored cursor, if any, on the main thread, since AppKit cursor changes
        /// belong there; with None stored nothing changes.
        /// </summary>
        internal static void setCursorOnMainThread(EPView.EPBareView inkCanvasView, FSharpRef<FSharpOption<NSCursor>> currentCursor)
        {
            inkCanvasView.BeginInvokeOnMainThread(() =>
            {
                // The reference is read inside the queued block, so the cursor applied is the one
                // stored when the block runs, not when it was queued.
                var cursor = currentCursor.contents;
                if (cursor != null)
                    cursor.Value.Set();
            });
        }

        /// <summary>
        /// Disposes each entry, then empties the list so that a later call disposes nothing twice.
        /// </summary>
        internal static void disposeAndClear(FSharpRef<FSharpList<IDisposable>> dispList)
        {
            foreach (var d in dispList.contents)
                d.Dispose();
            dispList.contents = FSharpList<IDisposable>.Empty;
        }

        /// <summary>
        /// Builds the ink canvas and returns the StandardInkCanvas object, whose callbacks drive
        /// pen state and stroke loading, with the outer container and content to place in the
        /// window; width and height size all three containers.
        /// </summary>
        public static Tuple<EpicPen.InkWindow.StandardInkCanvas, CrossPlatformUI.Container<NSKey, NSImage>, CrossPlatformUI.Content<NSKey, NSImage>> createNativeInkCanvas(CrossPlatformUI.Window<NSKey> window, BehaviorSubject<ViewModel.Color> currentColor, BehaviorSubject<ViewModel.FadingInkMode> fadingInkMode, BehaviorSubject<double> uiScale, double width, double height)
        {
            var dispList = new FSharpRef<FSharpList<IDisposable>>(FSharpList<IDisposable>.Empty);
            FSharpFunc<Unit, Unit> disposeAll = FuncConvert.FromAction<Unit>(_ =>
            {
                foreach (var d in dispList.contents)
                    d.Dispose();
            });

            // inkCanvasView holds one InkStrokeView per committed stroke, inkCanvasViewPreview
            // shows the stroke being drawn, and nativeInkCanvas is the parent of both.
            var inkCanvasView = new EPView.EPBareView();
            var inkCanvasViewPreview = new InkStrokeView();
            var nativeInkCanvas = new EPView.EPBareView();

            dispList.contents = FSharpList<IDisposable>.Cons(inkCanvasView, dispList.contents);
            dispList.contents = FSharpList<IDisposable>.Cons(inkCanvasViewPreview, dispList.contents);
            dispList.contents = FSharpList<IDisposable>.Cons(nativeInkCanvas, dispList.contents);

            // The preview is added second, so it sits above the committed strokes and the live
            // stroke is drawn on top.
            nativeInkCanvas.AddSubview(inkCanvasView);
            nativeInkCanvas.AddSubview(inkCanvasViewPreview);

            var content = CrossPlatformUI.Content<NSKey, NSImage>.NewWPFElement(inkCanvasView);
            var contentPreview = CrossPlatformUI.Content<NSKey, NSImage>.NewWPFElement(inkCanvasViewPreview);
            var outerContent = CrossPlatformUI.Content<NSKey, NSImage>.NewWPFElement(nativeInkCanvas);

            // Holds the cursor chosen through setCursor; None until one is set.
            var currentCursor = new FSharpRef<FSharpOption<NSCursor>>(null);

            // These locals are the pen state: the callbacks given to StandardInkCanvas write them,
            // and onDrag and onErase read them when drag events arrive.
            bool isHighlighter = false;
            double currentPenSize = 1.0;
            Color selectedColor = CrossPlatformUI.Colors.black;
            EpicPen.InkWindow.StandardInkCanvasEditMode currentEditingMode = EpicPen.InkWindow.StandardInkCanvasEditMode.Ink;
            // Subjects handed to StandardInkCanvas: strokeCollected fires when a drawn stroke is
            // committed, strokeErased when erasing removes strokes, propertyChanged when
            // loadStrokes replaces all strokes.
            var strokeCollected = new Subject<Unit>();
            var strokeErased = new Subject<Unit>();
            var propertyChanged = new Subject<Unit>();

            // Three containers, one per view, each sized to the given width and height and named
            // so they can be told apart.
            var container = CrossPlatformUI.createNewContainer<NSKey, NSImage>();
            container.width.OnNext(FSharpOption<double>.Some(width));
            container.height.OnNext(FSharpOption<double>.Some(height));
            container.name.OnNext(FSharpOption<string>.Some("NativeInkCanvas"));

            var containerPreview = CrossPlatformUI.createNewContainer<NSKey, NSImage>();
            containerPreview.width.OnNext(FSharpOption<double>.Some(width));
            containerPreview.height.OnNext(FSharpOption<double>.Some(height));
            containerPreview.name.OnNext(FSharpOption<string>.Some("PreviewNativeInkCanvas"));

            var outerContainer = CrossPlatformUI.createNewContainer<NSKey, NSImage>();
            outerContainer.width.OnNext(FSharpOption<double>.Some(width));
            outerContainer.height.OnNext(FSharpOption<double>.Some(height));
            outerContainer.name.OnNext(FSharpOption<string>.Some("NativeInkCanvasParent"));

            NativeUI.loadContainerProperties(container, content, inkCanvasView.Frame, NativeUI.ViewOrWindow.NewView(inkCanvasView));
            NativeUI.loadContainerProperties(containerPreview, contentPreview, inkCanvasViewPreview.Frame, NativeUI.ViewOrWindow.NewView(inkCanvasViewPreview));
            NativeUI.loadContainerProperties(outerContainer, outerContent, nativeInkCanvas.Frame, NativeUI.ViewOrWindow.NewView(nativeInkCanvas));

            // Applies the stored cursor twice on the main thread, at once and again 200 ms later;
            // it runs on mouse enter and mouse down of the stroke container.
            void refreshCursor(CrossPlatformUI.MouseArgs _)
            {
                Task.Run(async () =>
                {
                    setCursorOnMainThread(inkCanvasView, currentCursor);
                    await Task.Delay(200);
                    setCursorOnMainThread(inkCanvasView, currentCursor);
                });
            }

            var mouseEnterSubs = container.mouseEnter.Subscribe(refreshCursor);
            dispList.contents = FSharpList<IDisposable>.Cons(mouseEnterSubs, dispList.contents);

            // Drag events come from the preview container, because the preview view is the top
            // view and receives the pointer input.
            var standardDragObservable = EpicPen.MouseUtils.getDragObservableCrossPlatformWithStylus<NSKey, NSImage>(containerPreview, new BehaviorSubject<bool>(false), new BehaviorSubject<bool>(false), true);

            // Placeholder stroke; each drag start replaces it before any segment is added.
            var currentDrawnLine = new NativeInkStroke(new NSBezierPath(), new CGPath(), new List<Tuple<Point, double>>(), 1.0, NSColor.Black, CrossPlatformUI.Colors.black, isHighlighter);
            var lastPointAdded = new CGPoint();
            bool dragInProgress = false;
            // Views of strokes that fade; clearFadingStrokes removes and disposes those still
            // alive.
            var fadingInkCanvasViews = new FSharpRef<FSharpList<InkStrokeView>>(FSharpList<InkStrokeView>.Empty);

            // Handles one drag event while in ink mode: a start opens a new preview stroke, every
            // event while dragging appends a segment, and an end commits the preview stroke as a
            // stroke view.
            void onDrag(Tuple<Point, Point, FSharpOption<StylusPoint[]>, DragState> args)
            {
                Point anchorPoint = args.Item1;
                Point currentPoint = args.Item2;
                FSharpOption<StylusPoint[]> stylusPoints = args.Item3;
                DragState dragState = args.Item4;

                // In any other edit mode drag events are ignored here; erasing has its own handler
                // on the same stream.
                if (!currentEditingMode.IsInk)
                    return;

                // Pen size, colour and highlighter flag are read at drag start, so changes during
                // a drag apply from the next stroke on.
                double penSize = currentPenSize;
                if (dragState.IsDragStart)
                {
                    dragInProgress = true;
                    Color color = selectedColor;
                    var path = new NSBezierPath();
                    path.LineWidth = new NFloat(penSize);
                    path.LineJoinStyle = NSLineJoinStyle.Round;
                    path.LineCapStyle = NSLineCapStyle.Round;
                    currentDrawnLine = new NativeInkStroke(
                        path,
                        new CGPath(),
                        new List<Tuple<Point, double>>(),
                        penSize,
                        NSColor.FromRgba(byteToNFloat(color.R), byteToNFloat(color.G), byteToNFloat(color.B), byteToNFloat(color.A)),
                        color,
                        isHighlighter);
                    inkCanvasViewPreview.Stroke = FSharpOption<NativeInkStroke>.Some(currentDrawnLine);
                    // The anchor is the first segment's start, so the line begins where the press
                    // began rather than at the first move.
                    lastPointAdded = new CGPoint(anchorPoint.X, anchorPoint.Y);
                }
                else if (dragState.IsDragEnd)
                {
                    // Clearing the flag here means the end event adds no segment of its own.
                    dragInProgress = false;
                    // Sets the flatness of the finished NSBezierPath; the drawing in InkStrokeView
                    // uses the point list, not this path.
                    currentDrawnLine.NSPath.Flatness = new NFloat(10.0);
                    // The preview view is emptied and its stroke handed to a new stroke view, with
                    // a fade only when fading ink is on.
                    var previewStroke = inkCanvasViewPreview.Stroke;
                    if (previewStroke != null)
                    {
                        inkCanvasViewPreview.Stroke = null;
                        // The fade timing is read from the fading mode when the stroke ends, not
                        // when it started.
                        addFadingStrokeView(inkCanvasView, fadingInkCanvasViews, previewStroke.Value, Utils.fadingInkModeToTimeSpans(fadingInkMode.Value));
                        strokeCollected.OnNext(null);
                        inkCanvasViewPreview.Redraw();
                    }
                }

                // Runs for the start event too, since dragInProgress was just set, adding the
                // first segment from the anchor to the current point.
                if (dragInProgress)
                {
                    var segment = new NSBezierPath();
                    segment.MoveTo(lastPointAdded);
                    segment.LineTo(new CGPoint(currentPoint.X, currentPoint.Y));
                    // The segment goes into both paths and its end point into the point list,
                    // which is what InkStrokeView draws from.
                    currentDrawnLine.NSPath.Append(segment);
                    currentDrawnLine.CGPath.MoveToPoint(lastPointAdded);
                    currentDrawnLine.CGPath.AddLineToPoint(new CGPoint(currentPoint.X, currentPoint.Y));
                    // With stylus data the first sample's pressure is used; mouse input gets 1.0,
                    // i.e. the full pen width.
                    double pressure = stylusPoints != null ? SeqModule.Head<StylusPoint>(stylusPoints.Value).pressure : 1.0;
                    currentDrawnLine.points.Add(new Tuple<Point, double>(currentPoint, pressure));
                    // The end of this segment becomes the start of the next, so the segments join
                    // without gaps.
                    lastPointAdded = new CGPoint(currentPoint.X, currentPoint.Y);
                    inkCanvasViewPreview.Redraw();
                }
            }

            var drawingStrokeDisp = standardDragObservable.Subscribe(onDrag);
            dispList.contents = FSharpList<IDisposable>.Cons(drawingStrokeDisp, dispList.contents);

            // Replaces all strokes: existing stroke views are removed and disposed, each given
            // stroke gets a new view without fade, and listeners are told.
            FSharpFunc<EpicPen.InkCanvas.Stroke[], Unit> loadStrokes = FuncConvert.FromAction<EpicPen.InkCanvas.Stroke[]>(strokes =>
            {
                // Every subview of inkCanvasView is an InkStrokeView here, as addFadingStrokeView
                // is what adds them.
                foreach (var sv in inkCanvasView.Subviews.Cast<InkStrokeView>())
                {
                    sv.RemoveFromSuperview();
                    DisposeUtils.DisposeEx(sv);
                }
                // Strokes loaded this way have no fade and stay until erased or replaced.
                foreach (var stroke in strokes.Select(StandardInkStrokeToNativeInkStroke))
                    addFadingStrokeView(inkCanvasView, fadingInkCanvasViews, stroke, null);
                foreach (var sv in inkCanvasView.Subviews.Cast<InkStrokeView>())
                    sv.Redraw();
                // Listeners learn that the strokes were replaced.
                propertyChanged.OnNext(null);
            });

            var mouseDownSubs = container.mouseDown.Subscribe(refreshCursor);
            dispList.contents = FSharpList<IDisposable>.Cons(mouseDownSubs, dispList.contents);

            // Handles erasing by stroke from consecutive drag events, so the eraser sweeps the
            // whole path between two pointer positions, not only the positions themselves.
            void onErase(Tuple<Tuple<Point, Point, FSharpOption<StylusPoint[]>, DragState>, Tuple<Point, Point, FSharpOption<StylusPoint[]>, DragState>> pair)
            {
                var previous = pair.Item1;
                var current = pair.Item2;

                if (!currentEditingMode.IsEraseByStroke)
                    return;

                // While dragging, the line between the last two positions is split into points no
                // farther apart than half the very-small pen size; otherwise only the current
                // point is tested. A jump of 10 units with spacing 4 gives 4 points.
                FSharpList<Point> erasePoints =
                    current.Item4.IsDragging && previous.Item4.IsDragging
                        ? HelperMethods.tesselateLine(previous.Item2, current.Item2, EpicPen.Core.penSizeToFloat.Invoke(ViewModel.PenSize.VerySmall) / 2.0)
                        : FSharpList<Point>.Cons(current.Item2, FSharpList<Point>.Empty);

                // Each test point is checked against each stroke shown; Distinct keeps a stroke
                // hit by several points only once.
                var hitStrokes = SeqModule.ToList(SeqModule.Distinct(
                    erasePoints.SelectMany(point =>
                        SeqModule.Choose(
                            new StrokeHitTest(point),
                            inkCanvasView.Subviews.Cast<InkStrokeView>()
                                .Select(sv => sv.Stroke)
                                .Where(s => s != null)
                                .Select(s => s.Value)))));

                // With no hits nothing changes and strokeErased does not fire.
                if (hitStrokes.Length > 0)
                {
                    // Views are matched by stroke equality against the hit list, then removed and
                    // disposed.
                    foreach (var sv in SeqModule.Filter(new IsHitStrokeView(hitStrokes), inkCanvasView.Subviews.Cast<InkStrokeView>()))
                    {
                        sv.RemoveFromSuperview();
                        DisposeUtils.DisposeEx(sv);
                    }

                    // Fires once per erase event, however many strokes it removed.
                    strokeErased.OnNext(null);

                    foreach (var sv in inkCanvasView.Subviews.Cast<InkStrokeView>())
                        sv.Redraw();
                }
            }

            // Pairwise on the drag stream gives each event together with the one before it, which
            // onErase needs for the sweep.
            var erasingStrokeDisp = Microsoft.FSharp.Control.ObservableModule.Pairwise(standardDragObservable).Subscribe(onErase);
            dispList.contents = FSharpList<IDisposable>.Cons(erasingStrokeDisp, dispList.contents);

            // Only stores the chosen cursor; refreshCursor applies it on the next mouse enter or
            // mouse down. Cursor modes other than pencil, highlighter and eraser store None.
            FSharpFunc<EpicPen.InkWindow.InkCursor, Unit> setCursor = FuncConvert.FromAction<EpicPen.InkWindow.InkCursor>(cursor =>
            {
                FSharpOption<NSCursor> newCursor;
                if (cursor.IsPencil)
                    newCursor = FSharpOption<NSCursor>.Some(Cursors.pencil);
                else if (cursor.IsHighlighter)
                    newCursor = FSharpOption<NSCursor>.Some(Cursors.highlighter);
                else if (cursor.IsEraser)
                    newCursor = FSharpOption<NSCursor>.Some(Cursors.eraser);
                else
                    newCursor = null;
                currentCursor.contents = newCursor;
            });

            // These callbacks only update the pen state read by onDrag and onErase.
            FSharpFunc<Color, Unit> colorChanged = FuncConvert.FromAction<Color>(color => selectedColor = color);
            FSharpFunc<double, Unit> penSizeChanged = FuncConvert.FromAction<double>(size => currentPenSize = size);
            FSharpFunc<EpicPen.InkWindow.StandardInkCanvasEditMode, Unit> editingModeChanged = FuncConvert.FromAction<EpicPen.InkWindow.StandardInkCanvasEditMode>(mode => currentEditingMode = mode);
            FSharpFunc<bool, Unit> isHighlighterChanged = FuncConvert.FromAction<bool>(highlighter => isHighlighter = highlighter);

            // Adds one stored stroke without fade and without clearing existing strokes.
            FSharpFunc<EpicPen.InkCanvas.Stroke, Unit> loadStroke = FuncConvert.FromAction<EpicPen.InkCanvas.Stroke>(stroke =>
                addStandardStrokeView(inkCanvasView, fadingInkCanvasViews, stroke, null));

            // Adds one stored stroke that fades: the tuple's second item is the delay, the third
            // the fade duration.
            FSharpFunc<Tuple<EpicPen.InkCanvas.Stroke, TimeSpan, TimeSpan>, Unit> loadFadingStroke = FuncConvert.FromAction<Tuple<EpicPen.InkCanvas.Stroke, TimeSpan, TimeSpan>>(args =>
                addStandardStrokeView(inkCanvasView, fadingInkCanvasViews, args.Item1, FSharpOption<Tuple<TimeSpan, TimeSpan>>.Some(new Tuple<TimeSpan, TimeSpan>(args.Item2, args.Item3))));

            // Removes the fading views still on screen and empties the list.
            FSharpFunc<Unit, Unit> clearFadingStrokes = FuncConvert.FromAction<Unit>(_ =>
            {
                foreach (var view in fadingInkCanvasViews.contents)
                {
                    // A view already disposed after its fade ended has a zero handle and is
                    // skipped.
                    if (view.Handle != ObjCRuntime.NativeHandle.Zero)
                    {
                        view.RemoveFromSuperview();
                        DisposeUtils.DisposeEx(view);
                    }
                }
                fadingInkCanvasViews.contents = FSharpList<InkStrokeView>.Empty;
            });

            // The canvas object receives all callbacks, the GetStrokes reader over the stroke
            // view, the three event subjects and disposeAll.
            var standardInkCanvas = new EpicPen.InkWindow.StandardInkCanvas(
                setCursor,
                loadStrokes,
                colorChanged,
                penSizeChanged,
                editingModeChanged,
                isHighlighterChanged,
                loadStroke,
                loadFadingStroke,
                clearFadingStrokes,
                new GetStrokes(inkCanvasView),
                strokeCollected,
                strokeErased,
                propertyChanged,
                disposeAll);

            // The outer view and outerContainer are returned, because they hold both the stroke view
            // and the preview view.
            return new Tuple<EpicPen.InkWindow.StandardInkCanvas, CrossPlatformUI.Container<NSKey, NSImage>, CrossPlatformUI.Content<NSKey, NSImage>>(standardInkCanvas, outerContainer, outerContent);
        }

        /// <summary>
        /// A line between two points; equality and hashing go by both points.
        /// </summary>
        public sealed class InkLine : IEquatable<InkLine>, IStructuralEquatable
        {
            public InkLine(CGPoint startPoint, CGPoint endPoint)
            {
                this.startPoint = startPoint;
                this.endPoint = endPoint;
            }

            public CGPoint startPoint { get; set; }

            public CGPoint endPoint { get; set; }

            public override string ToString() =>
                ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<InkLine, string>>(new PrintfFormat<FSharpFunc<InkLine, string>, Unit, string, string, InkLine>("%+A")).Invoke(this);

            /// <summary>
            /// Combines the hash of each point with a shift-and-add mix, end point first, then
            /// start point.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int num = 0;
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<CGPoint>(comp, endPoint) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<CGPoint>(comp, startPoint) + ((num << 6) + (num >> 2)));
                return num;
            }

            public override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);

            /// <summary>
            /// Equal when the other object is an InkLine with equal start and end points under the
            /// given comparer.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                return obj is InkLine inkLine
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<CGPoint>(comp, startPoint, inkLine.startPoint)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<CGPoint>(comp, endPoint, inkLine.endPoint);
            }

            public bool Equals(InkLine obj)
            {
                return obj != null
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<CGPoint>(startPoint, obj.startPoint)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<CGPoint>(endPoint, obj.endPoint);
            }

            public override bool Equals(object obj) => obj is InkLine obj2 && Equals(obj2);
        }

        /// <summary>
        /// The native form of a stroke: both paths, the points with pressure, thickness, both
        /// colours and the highlighter flag. Equality compares all seven.
        /// </summary>
        public sealed class NativeInkStroke : IEquatable<NativeInkStroke>, IStructuralEquatable
        {
            public NativeInkStroke(
                NSBezierPath nsPath,
                CGPath cgPath,
                List<Tuple<Point, double>> points,
                double thickness,
                NSColor color,
                Color cpColor,
                bool isHighlighter)
            {
                this.NSPath = nsPath;
                this.CGPath = cgPath;
                this.points = points;
                this.thickness = thickness;
                this.color = color;
                this.cpColor = cpColor;
                this.isHighlighter = isHighlighter;
            }

            public NSBezierPath NSPath { get; }

            public CGPath CGPath { get; }

            /// <summary>
            /// Each entry is a position and its pressure factor, which scales the width of the
            /// segments it belongs to.
            /// </summary>
            public List<Tuple<Point, double>> points { get; }

            public double thickness { get; }

            public NSColor color { get; }

            public Color cpColor { get; }

            public bool isHighlighter { get; }

            public override string ToString() =>
                ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<NativeInkStroke, string>>(new PrintfFormat<FSharpFunc<NativeInkStroke, string>, Unit, string, string, NativeInkStroke>("%+A")).Invoke(this);

            /// <summary>
            /// Combines the hash of each field in turn, from isHighlighter through to NSPath, with
            /// the same shift-and-add mix as InkLine.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int num = 0;
                num = -1640531527 + ((isHighlighter ? 1 : 0) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (cpColor.GetHashCode(comp) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<NSColor>(comp, color) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, thickness) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<List<Tuple<Point, double>>>(comp, points) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<CGPath>(comp, CGPath) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<NSBezierPath>(comp, NSPath) + ((num << 6) + (num >> 2)));
                return num;
            }

            public override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);

            public bool Equals(object obj, IEqualityComparer comp)
            {
                return obj is NativeInkStroke nativeInkStroke
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<NSBezierPath>(comp, NSPath, nativeInkStroke.NSPath)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<CGPath>(comp, CGPath, nativeInkStroke.CGPath)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<List<Tuple<Point, double>>>(comp, points, nativeInkStroke.points)
                    && thickness == nativeInkStroke.thickness
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<NSColor>(comp, color, nativeInkStroke.color)
                    && cpColor.Equals(nativeInkStroke.cpColor, comp)
                    && isHighlighter == nativeInkStroke.isHighlighter;
            }

            /// <summary>
            /// Typed equality: the seven fields are compared in the same order as in the comparer
            /// overload.
            /// </summary>
            public bool Equals(NativeInkStroke obj)
            {
                return obj != null
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<NSBezierPath>(NSPath, obj.NSPath)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<CGPath>(CGPath, obj.CGPath)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<List<Tuple<Point, double>>>(points, obj.points)
                    && thickness.Equals(obj.thickness)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<NSColor>(color, obj.color)
                    && cpColor.Equals(obj.cpColor)
                    && isHighlighter == obj.isHighlighter;
            }

            public override bool Equals(object obj) => obj is NativeInkStroke obj2 && Equals(obj2);
        }

        /// <summary>
        /// A view that draws one stroke, or nothing when its stroke is None.
        /// </summary>
        public class InkStrokeView : EPView.EPBareView
        {
            internal FSharpOption<NativeInkStroke> stroke;

            /// <summary>
            /// Draws the stroke segment by segment from its point list, each segment with its own
            /// width, between saving and restoring the graphics state.
            /// </summary>
            public override void DrawRect(CGRect r)
            {
                if (stroke != null)
                {
                    NativeInkStroke value = stroke.Value;
                    value.color.Set();
                    CGContext cgcontext = NSGraphicsContext.CurrentContext.CGContext;
                    cgcontext.SaveState();
                    cgcontext.SetStrokeColor(value.color.CGColor);
                    cgcontext.SetLineCap(CGLineCap.Round);
                    cgcontext.SetAlpha(new NFloat(1f));
                    // Points become drawing points, each with its pressure kept beside it.
                    var points = value.points.Select(p => new Tuple<CGPoint, double>(new CGPoint(p.Item1.X, p.Item1.Y), p.Item2)).ToArray();
                    foreach (var segment in ArrayModule.Pairwise(points))
                    {
                        // The width is the thickness times the mean pressure of the segment's two
                        // ends, e.g. thickness 4 with pressures 0.5 and 1.0 gives 3.
                        cgcontext.SetLineWidth(new NFloat(value.thickness * ((segment.Item1.Item2 + segment.Item2.Item2) / 2.0)));
                        cgcontext.StrokeLineSegments(new CGPoint[]
                        {
                            segment.Item1.Item1,
                            segment.Item2.Item1
                        });
                    }
                    cgcontext.RestoreState();
                }
            }

            /// <summary>
            /// A flipped view puts the origin at the top left, matching the input coordinates the
            /// strokes are stored in.
            /// </summary>
            public override bool IsFlipped => true;

            /// <summary>
            /// Setting the stroke also sets the layer opacity: 0.5 for a highlighter stroke, 1
            /// otherwise.
            /// </summary>
            public FSharpOption<NativeInkStroke> Stroke
            {
                get
                {
                    return this.stroke;
                }
                set
                {
                    this.stroke = value;
                    // This writes Layer, so the view needs a layer before a stroke is assigned;
                    // addFadingStrokeView sets WantsLayer first.
                    this.Layer.Opacity = ((value == null) ? 1f : (value.Value.isHighlighter ? 0.5f : 1f));
                }
            }

            public void Redraw()
            {
                NeedsDisplay = true;
            }

            /// <summary>
            /// A tracking area is added on every update, in place of the earlier ones, so it always
            /// covers the current bounds.
            /// </summary>
            public override void UpdateTrackingAreas()
            {
                foreach (var area in TrackingAreas()) RemoveTrackingArea(area);
                base.UpdateTrackingAreas();
                // A tracking area is added on every update, in place of the ones before it, with
                // cursor-update and in-drag events, so the view keeps receiving enter and cursor
                // events while a stroke is dragged.
                AddTrackingArea(new NSTrackingArea(this.Bounds,
                    NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.MouseMoved | NSTrackingAreaOptions.CursorUpdate
                    | NSTrackingAreaOptions.ActiveAlways | NSTrackingAreaOptions.AssumeInside | NSTrackingAreaOptions.InVisibleRect
                    | NSTrackingAreaOptions.EnabledDuringMouseDrag,
                    this, null));
            }
        }

        internal sealed partial class StrokeHitTest : FSharpFunc<NativeInkStroke, FSharpOption<NativeInkStroke>>
        {
            /// <summary>
            /// The position tested against strokes.
            /// </summary>
            public Point point;

            internal StrokeHitTest(Point point)
            {
                this.point = point;
            }

            /// <summary>
            /// The stroke is hit when the point lies within half its thickness of one of its
            /// segments (or of its only point).
            /// </summary>
            public override FSharpOption<NativeInkStroke> Invoke(NativeInkStroke stroke)
            {
                // Each point is paired with the next one; the last is paired with itself, so a
                // stroke with one point is tested by distance to that point, and an empty stroke
                // is never hit.
                var pts = stroke.points.Select(p => p.Item1).ToList();
                for (int i = 0; i < pts.Count; i++)
                {
                    Point a = pts[i];
                    Point b = pts[Math.Min(i + 1, pts.Count - 1)];
                    double dx = b.X - a.X, dy = b.Y - a.Y;
                    double lengthSquared = dx * dx + dy * dy;
                    // t is the projection of the point onto the segment, clamped to 0–1 to stay on
                    // it; a zero-length segment uses t = 0. For segment (0,0)–(10,0) and point
                    // (5,1), t = 0.5.
                    double t = lengthSquared == 0.0 ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared));
                    double ex = point.X - (a.X + t * dx), ey = point.Y - (a.Y + t * dy);
                    // In the example the nearest point is (5,0), one unit away, so a stroke of
                    // thickness 4 is hit since 1 ≤ 2.
                    if (Math.Sqrt(ex * ex + ey * ey) <= stroke.thickness / 2.0)
                        return FSharpOption<NativeInkStroke>.Some(stroke);
                }
                return null;
            }
        }

        internal sealed partial class IsHitStrokeView : FSharpFunc<InkStrokeView, bool>
        {
            /// <summary>
            /// The strokes found by hit testing; views showing one of them are removed.
            /// </summary>
            public FSharpList<NativeInkStroke> hitLines;

            internal IsHitStrokeView(FSharpList<NativeInkStroke> hitLines)
            {
                this.hitLines = hitLines;
            }

            /// <summary>
            /// Uses F# structural equality, i.e. NativeInkStroke's Equals; views without a stroke
            /// never match.
            /// </summary>
            public override bool Invoke(InkStrokeView view) => view.Stroke != null && ListModule.Contains(view.Stroke.Value, hitLines);
        }

        internal sealed partial class GetStrokes : FSharpFunc<Unit, EpicPen.InkCanvas.Stroke[]>
        {
            /// <summary>
            /// The view whose InkStrokeView subviews hold the strokes.
            /// </summary>
            public EPView.EPBareView inkCanvasView;

            internal GetStrokes(EPView.EPBareView inkCanvasView)
            {
                this.inkCanvasView = inkCanvasView;
            }

            /// <summary>
            /// The strokes of the stroke views, back in the form they were loaded in.
            /// </summary>
            public override EpicPen.InkCanvas.Stroke[] Invoke(Unit unitVar)
            {
                // Fading strokes still on screen are included; views without a stroke are skipped.
                return inkCanvasView.Subviews.Cast<InkStrokeView>()
                    .Where(view => view.Stroke != null)
                    .Select(view => view.Stroke.Value)
                    .Select(stroke => new EpicPen.InkCanvas.Stroke(
                        stroke.points.Select(p => new EpicPen.InkCanvas.StrokePoint(p.Item1, p.Item2)).ToArray(),
                        stroke.thickness,
                        stroke.cpColor,
                        stroke.isHighlighter))
                    .ToArray();
            }
        }

        /// <summary>
        /// Shows the stroke in a new view over the whole canvas. With a fade (delay, duration) the
        /// view fades out once the delay has passed and is then removed; it is kept in fadingViews
        /// until then, so clearFadingStrokes can take it away early.
        /// </summary>
        internal static void addFadingStrokeView(EPView.EPBareView inkCanvasView, FSharpRef<FSharpList<InkStrokeView>> fadingViews, NativeInkStroke stroke, FSharpOption<Tuple<TimeSpan, TimeSpan>> fade)
        {
            // Each stroke gets its own view covering the canvas bounds, so its coordinates need no
            // offset.
            var view = new InkStrokeView();
            // The layer must exist before Stroke is set, as the Stroke setter writes its opacity.
            view.WantsLayer = true;
            view.Frame = inkCanvasView.Bounds;
            view.Stroke = FSharpOption<NativeInkStroke>.Some(stroke);
            inkCanvasView.AddSubview(view);
            view.Redraw();
            // Without a fade the view is not tracked in fadingViews and stays until the strokes
            // are replaced or erased.
            if (fade != null)
            {
                fadingViews.contents = FSharpList<InkStrokeView>.Cons(view, fadingViews.contents);
                var fadeOut = CABasicAnimation.FromKeyPath("opacity");
                // The fade starts from the current opacity, so a highlighter fades from 0.5 and a
                // normal stroke from 1.
                fadeOut.From = NSNumber.FromFloat(view.Layer.Opacity);
                fadeOut.To = NSNumber.FromFloat(0f);
                // The begin time is in media time, so adding the delay in seconds makes the fade
                // start that long after now.
                fadeOut.BeginTime = CAAnimation.CurrentMediaTime() + fade.Value.Item1.TotalSeconds;
                fadeOut.Duration = fade.Value.Item2.TotalSeconds;
                // When the fade finishes the view is removed and disposed; a fade that stops
                // before finishing, or a view already disposed by clearFadingStrokes, leaves
                // nothing to do.
                fadeOut.AnimationStopped += (sender, e) =>
                {
                    if (e.Finished && view.Handle != ObjCRuntime.NativeHandle.Zero)
                    {
                        view.RemoveFromSuperview();
                        DisposeUtils.DisposeEx(view);
                    }
                };
                view.Layer.AddAnimation(fadeOut, "fade");
            }
        }

        /// <summary>
        /// Converts a stored stroke to the native form and adds it as a view, with the optional
        /// fade.
        /// </summary>
        internal static void addStandardStrokeView(EPView.EPBareView inkCanvasView, FSharpRef<FSharpList<InkStrokeView>> fadingViews, EpicPen.InkCanvas.Stroke stroke, FSharpOption<Tuple<TimeSpan, TimeSpan>> fade)
        {
            addFadingStrokeView(inkCanvasView, fadingViews, StandardInkStrokeToNativeInkStroke(stroke), fade);
        }

        public static class Utils
        {
            /// <summary>
            /// Fading ink waits two seconds, then fades out over one; without it strokes stay.
            /// </summary>
            public static FSharpOption<Tuple<TimeSpan, TimeSpan>> fadingInkModeToTimeSpans(ViewModel.FadingInkMode mode) =>
                mode.Tag == ViewModel.FadingInkMode.Tags.On ? FSharpOption<Tuple<TimeSpan, TimeSpan>>.Some(new Tuple<TimeSpan, TimeSpan>(TimeSpan.FromSeconds(2.0), TimeSpan.FromSeconds(1.0))) : null;
        }

        /// <summary>
        /// Dims the whole view with the controller's colour except the inner rectangle, which stays
        /// clear.
        /// </summary>
        public class CutoutView : EPView.EPBareView
        {
            /// <summary>
            /// Source of the fill colour and inner rectangle read on every draw.
            /// </summary>
            internal EpicPen.InkWindow.CutoutController controller;

            public CutoutView(CrossPlatformUI.Container<NSKey, NSImage> container, EpicPen.InkWindow.CutoutController controller)
            {
                this.controller = controller;
            }

            public override void DrawRect(CGRect dirtyRect)
            {
                CGContext ctx = NSGraphicsContext.CurrentContext.CGContext;
                ctx.SaveState();
                // Fills the whole bounds with the controller's colour first.
                ctx.SetFillColor(EPView.CPColorToNSColor(controller.color.Value).CGColor);
                ctx.FillRect(Bounds);
                // Then clears the inner rectangle to transparent; with bounds 800x600 and inner
                // rectangle (100,100,200,150), only that 200x150 area shows through.
                ctx.ClearRect(new CGRect(controller.innerRectX.Value, controller.innerRectY.Value, controller.innerRectWidth.Value, controller.innerRectHeight.Value));
                ctx.RestoreState();
            }
        }

        public static class HelperMethods
        {
            /// <summary>
            /// Splits the line from point1 to point2 into evenly spaced points, both ends included,
            /// no farther apart than maxDistance.
            /// </summary>
            public static FSharpList<Point> tesselateLine(Point point1, Point point2, double maxDistance)
            {
                double dx = point1.X - point2.X;
                double dy = point1.Y - point2.Y;
                double distance = Math.Sqrt(dx * dx + dy * dy);
                // The section count rounds up, e.g. distance 10 with maxDistance 4 gives 3
                // sections and 4 points at x = 0, 3.33, 6.67 and 10.
                int sectionsNeeded = (int)Math.Ceiling(distance / maxDistance);
                var points = new Point[sectionsNeeded + 1];
                for (int i = 0; i < points.Length; i++)
                {
                    // Equal points give zero sections and a single point at point1.
                    double t = sectionsNeeded == 0 ? 0.0 : (double)i / sectionsNeeded;
                    points[i] = new Point(point1.X * (1.0 - t) + point2.X * t, point1.Y * (1.0 - t) + point2.Y * t);
                }
                return ListModule.OfArray(points);
            }
        }
    }
}
