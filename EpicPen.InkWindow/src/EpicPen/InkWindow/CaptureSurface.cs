/*
 * Builds, for one window, the dimmed screen-capture layer and drives it from the brush mode, the
 * capture switch, the window size and the UI scale. createCaptureSurface assembles a tree of named
 * containers: the cutout, an outline canvas, a drag grid, and a button strip with Save, Copy and
 * Cancel and two size labels. It hands every Rx subscription to addToDispList, with the handlers
 * written as the FSharpFunc subclasses further down. In region mode each drag goes through
 * DragFunc: pointsToCaptureRect turns the UI-unit corners into a whole-pixel Rect, updateDrag
 * redraws the outlines, cutout and strip while the mouse moves, and completeSelection stores the
 * rect in the shared currentRect and slides the buttons in. Save and Copy hand currentRect to
 * release through a delayed dispatch, while cancelCapture, guarded by the shared dragInProgress
 * and closing flags, hides the outlines and calls cancel.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Reactive.Subjects;
using EpicPenCommonUtils;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using static CrossPlatformUI;

namespace EpicPen
{
    public static partial class InkWindow {
    public static partial class CaptureSurface
	{
		/// <summary>
		/// Tag of the whole-screen capture mode, compared with BrushMode.Tag both to show the
		/// surface and to trigger the immediate release in createCaptureSurface.
		/// </summary>
		private const int ScreenshotBrushModeTag = ViewModel.BrushMode.Tags.ScreenCapture;

		/// <summary>
		/// Tag of the region capture mode; while it is current, screenshotOfRegion is true and
		/// ScreenshotModeFunc arms the drag grid.
		/// </summary>
		private const int ScreenshotRegionBrushModeTag = ViewModel.BrushMode.Tags.RegionCapture;

		/// <summary>
		/// How many red test bars AddDebugRectangleFunc draws in the capture canvas: none.
		/// </summary>
		private const int DebugRectangleCount = 0;

		/// <summary>
		/// The capture layer of one window, shown in the two capture modes while captureEnabled
		/// holds. In region mode a drag on the drag grid selects a region, which the cutout leaves
		/// undimmed and the Save, Copy and Cancel buttons act on; a click elsewhere on the layer
		/// cancels. Whole-screen mode releases at once, with no region, to be saved, in the main
		/// screen's window.
		/// </summary>
		public static Content<Keys, NativeBitmapImage> createCaptureSurface<Keys, NativeBitmapImage>(Window<Keys> window, Container<Keys, NativeBitmapImage> windowContainer, BehaviorSubject<ViewModel.BrushMode> brushMode, IObservable<bool> captureEnabled, FSharpFunc<Tuple<FSharpOption<EpicPen.InkWindow.Rect>, bool>, Unit> release, FSharpFunc<Unit, Unit> cancel, FSharpFunc<Window<Keys>, Tuple<CutoutController, Container<Keys, NativeBitmapImage>, Content<Keys, NativeBitmapImage>>> createCutout, Images.ImageProvider<NativeBitmapImage> images, BehaviorSubject<ViewModel.Lang> lang, ViewModel.OSType osType, FSharpFunc<IDisposable, Unit> addToDispList)
		{
			// createCutout supplies the dimming layer: Item1 controls its colour and its inner
			// hole, Item2 is its container, sized along with the rest by ResizeContainersFunc, and
			// Item3 is the content placed first in the surface grid.
			Tuple<CutoutController, Container<Keys, NativeBitmapImage>, Content<Keys, NativeBitmapImage>> cutout = createCutout.Invoke(window);
			CutoutController cutoutController = cutout.Item1;
			Container<Keys, NativeBitmapImage> cutoutContainer = cutout.Item2;
			// Half-transparent black dims the surface.
			cutoutController.color.OnNext(new Color(128, 0, 0, 0));
			// Every part of the surface is a named container, so it can be looked up again by name
			// in the built tree, as getChildren does for captureCanvas.
			var captureSurfaceContainer = namedContainer<Keys, NativeBitmapImage>("captureSurface");
			var captureGrid = namedContainer<Keys, NativeBitmapImage>("captureGrid");
			var captureGridInner = namedContainer<Keys, NativeBitmapImage>("captureGridInner");
			var capturePath = namedContainer<Keys, NativeBitmapImage>("capturePath");
			var captureCanvas = namedContainer<Keys, NativeBitmapImage>("captureCanvas");
			// The drag observable is attached to this grid; its hit-testing is switched on by
			// ScreenshotModeFunc on entering region mode and off by DragFunc when a drag ends.
			var captureDragGrid = namedContainer<Keys, NativeBitmapImage>("captureDragGrid");
			captureDragGrid.background.OnNext(new FSharpOption<Color>(Colors.transparent));
			var captureButtonsGrid = namedContainer<Keys, NativeBitmapImage>("captureButtonsGrid");
			var captureButtonsRevealGrid = namedContainer<Keys, NativeBitmapImage>("captureButtonsRevealGrid");
			// The strip and the reveal grid inside it are both 90 by 30, which is room for the
			// three 30-wide buttons placed at left margins 0, 30 and 60.
			foreach (var strip in new[] { captureButtonsGrid, captureButtonsRevealGrid })
			{
				strip.width.OnNext(new FSharpOption<double>(90.0));
				strip.height.OnNext(new FSharpOption<double>(30.0));
			}
			// The strip stays hidden until updateDrag shows it on the first moving drag event;
			// ScreenshotModeFunc hides it again each time region mode is entered.
			captureButtonsGrid.visible.OnNext(false);
			TextBlock captureDimensionsTopTextBlock = createTextBlock(10.0, Colors.white);
			TextBlock captureDimensionsBottomTextBlock = createTextBlock(10.0, Colors.white);
			// Both labels later get the same width-and-height text; only this second one is set to
			// bottom alignment.
			captureDimensionsBottomTextBlock.verticalAlignment.OnNext(VerticalTextAlignment.Bottom);
			var dimensionsTop = namedContainer<Keys, NativeBitmapImage>("captureDimensionsTopTextBlock");
			var dimensionsBottom = namedContainer<Keys, NativeBitmapImage>("captureDimensionsBottomTextBlock");
			// The size labels are kept out of hit-testing, so they take no part in the mouse
			// handling of the strip.
			dimensionsTop.hitTestVisible.OnNext(false);
			dimensionsBottom.hitTestVisible.OnNext(false);

			// A white outline and a black one a pixel further out show on any background.
			var pathChildren = new BehaviorSubject<Content<Keys, NativeBitmapImage>[]>(new Content<Keys, NativeBitmapImage>[0]);
			// Creates a hidden stroke with position and size subjects both starting at zeroPoint,
			// adds the rectangle to the path canvas and returns (stroke, (position, size), outer).
			// Every loop over selectionRectangles in this class walks tuples of this shape.
			Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool> outline(Color color, bool outer)
			{
				StrokeProperties stroke = createStrokeProperties();
				stroke.visible.OnNext(false);
				stroke.color.OnNext(color);
				var points = Tuple.Create(new BehaviorSubject<Point>(zeroPoint), new BehaviorSubject<Point>(zeroPoint));
				addChild(pathChildren, Content<Keys, NativeBitmapImage>.NewContentShape(Shape.NewRectangle(stroke, points)));
				return Tuple.Create(stroke, points, outer);
			}
			// The white outline comes first with outer false and the black one second with outer
			// true, which gives it an expand of 1 in updateSelectionRectangle.
			var selectionRectangles = ListModule.OfArray(new[] { outline(Colors.white, false), outline(Colors.black, true) });

			// Gates the drag stream through RectDragableFunc. ScreenshotModeFunc sets it true on
			// entering region mode, and completeSelection sets it false once a selection is
			// finished.
			var rectDragable = new BehaviorSubject<bool>(false);
			// The last finished selection in pixels, None until one is made. The Save and Copy
			// handlers read it through releaseCapture when the delayed release runs, not at the
			// click.
			var currentRect = new FSharpRef<FSharpOption<EpicPen.InkWindow.Rect>>(null);
			// Set by updateDrag on each moving drag event and cleared 10 ms after a drag ends;
			// while it is set, cancelCapture returns without doing anything.
			var dragInProgress = new FSharpRef<bool>(false);
			// Makes cancelCapture act once: cancelCapture sets it, and only DragFunc's handling of
			// a new drag start clears it.
			var closing = new FSharpRef<bool>(false);
			// Whether the current brush mode is region capture; it is written by the brushMode
			// subscription below and read by ScreenshotModeFunc.
			var screenshotOfRegion = new BehaviorSubject<bool>(false);
			// pointsToCaptureRect bound to this window, so it can be passed to completeSelection
			// as a function of the two corners.
			var pointsToCaptureRect = new PointsToCaptureRectFunc<Keys>(window);

			// Children of the reveal grid; the three button calls below add Save, Copy and Cancel
			// in that order.
			var revealChildren = new BehaviorSubject<Content<Keys, NativeBitmapImage>[]>(new Content<Keys, NativeBitmapImage>[0]);
			// Builds a 30 by 30 button at the given left margin. Its fill and stroke images follow
			// hover and press through addButtonImages, its tooltip is the English tip run through
			// localizedText with an empty hot-key string, and click runs on mouse-up over the
			// button.
			void button(string name, double left, FSharpFunc<Color, BitmapImage<NativeBitmapImage>> fillImageOf, FSharpFunc<Color, BitmapImage<NativeBitmapImage>> strokeImageOf, string tip, FSharpFunc<MouseArgs, Unit> click)
			{
				var b = namedContainer<Keys, NativeBitmapImage>(name);
				b.width.OnNext(new FSharpOption<double>(30.0));
				b.height.OnNext(new FSharpOption<double>(30.0));
				b.margin.OnNext(Tuple.Create(left, 0.0, 0.0, 0.0));
				var children = new BehaviorSubject<Content<Keys, NativeBitmapImage>[]>(new Content<Keys, NativeBitmapImage>[0]);
				addButtonImages(addToDispList, b, children, fillImageOf, Colors.white, new Color(255, 230, 230, 230), new Color(255, 200, 200, 200), strokeImageOf, new Color(255, 64, 64, 64), Colors.black, Colors.black);
				var content = Content<Keys, NativeBitmapImage>.NewGrid(b, children);
				b.tooltip.OnNext(new FSharpOption<Tuple<IObservable<Tuple<string, FSharpOption<string>>>, Content<Keys, NativeBitmapImage>>>(Tuple.Create(localizedText(lang, ListModule.OfArray(new[] { Tuple.Create(ViewModel.Lang.English, tip) }), ""), content)));
				// As with every subscription made here, the click subscription goes into the
				// disposal list.
				addToDispList.Invoke(Utils.robustSubscribe(click, b.mouseUp));
				addChild(revealChildren, content);
			}
			// Save and Copy differ only in the clipboard flag they pass on to release: false for
			// Save and true for Copy.
			button("captureSaveButton", 0.0, new FolderFillImageFunc<NativeBitmapImage>(images), new FolderStrokeImageFunc<NativeBitmapImage>(images), "Save", new SaveClickFunc<Keys>(release, window, selectionRectangles, currentRect));
			button("captureCopyButton", 30.0, new ClipboardFillImageFunc<NativeBitmapImage>(images), new ClipboardStrokeImageFunc<NativeBitmapImage>(images), "Copy", new CopyClickFunc<Keys>(release, window, selectionRectangles, currentRect));
			// The same cancelClick instance serves the Cancel button, mouse-up on captureGrid and,
			// wrapped, the cancel path of DragFunc, so all three share the dragInProgress and
			// closing guards.
			var cancelClick = new CancelClickFunc(cancel, selectionRectangles, dragInProgress, closing);
			button("captureCancelButton", 60.0, new CloseFillImageFunc<NativeBitmapImage>(images), new CloseStrokeImageFunc<NativeBitmapImage>(images), "Cancel", cancelClick);
			// A click on the layer outside the buttons cancels; the mouse-up that ends a drag on the
			// drag grid reaches it too, and cancelCapture lets that one pass.
			addToDispList.Invoke(Utils.robustSubscribe(cancelClick, captureGrid.mouseUp));

			// The surface nests, in order: the cutout content; captureGrid, holding
			// captureGridInner with the outline canvas, the empty captureCanvas and the drag grid;
			// and the button strip, holding the reveal grid and both size labels.
			var surface = grid(captureSurfaceContainer, cutout.Item3,
				grid(captureGrid, grid(captureGridInner, Content<Keys, NativeBitmapImage>.NewCanvas(capturePath, pathChildren), Content<Keys, NativeBitmapImage>.NewCanvas(captureCanvas, new BehaviorSubject<Content<Keys, NativeBitmapImage>[]>(new Content<Keys, NativeBitmapImage>[0])), grid(captureDragGrid))),
				grid(captureButtonsGrid, Content<Keys, NativeBitmapImage>.NewGrid(captureButtonsRevealGrid, revealChildren), Content<Keys, NativeBitmapImage>.NewTextBlock(dimensionsTop, captureDimensionsTopTextBlock), Content<Keys, NativeBitmapImage>.NewTextBlock(dimensionsBottom, captureDimensionsBottomTextBlock)));

			// A plain click on the drag grid cancels through the same once-only cancel as a click
			// elsewhere on the layer.
			var drags = global::FSharp.Control.Reactive.ObservableModule.filter(new RectDragableFunc(rectDragable), EpicPen.MouseUtils.getDragObservableCrossPlatform(captureDragGrid, new BehaviorSubject<bool>(false), new BehaviorSubject<bool>(false), !osType.IsWindows));
			// DragFunc gets cancel as a Unit function that calls cancelClick with null mouse
			// arguments; CancelClickFunc never reads its argument.
			addToDispList.Invoke(Utils.robustSubscribe(new DragFunc<Keys, NativeBitmapImage>(FSharpFunc<Unit, Unit>.FromConverter(unitVar => cancelClick.Invoke(null)), window, cutoutController, cutoutContainer, captureSurfaceContainer, captureDragGrid, captureButtonsGrid, captureButtonsRevealGrid, captureDimensionsTopTextBlock, captureDimensionsBottomTextBlock, selectionRectangles, rectDragable, currentRect, dragInProgress, closing, pointsToCaptureRect), drags));
			// DragFunc takes UI units; the drag in screen pixels goes only to the trace.
			addToDispList.Invoke(Utils.robustSubscribe(FSharpFunc<Tuple<Point, Point, EpicPen.MouseUtils.DragState>, Unit>.FromConverter(drag =>
			{
				// The invariant culture makes the numbers print with a decimal point whatever the
				// system locale.
				Utils.trace(string.Format(CultureInfo.InvariantCulture, "capture drag in pixels: ({0:F1}, {1:F1}) to ({2:F1}, {3:F1})", drag.Item1.X, drag.Item1.Y, drag.Item2.X, drag.Item2.Y));
				return null;
			}), global::FSharp.Control.Reactive.ObservableModule.map(new ScaleDragPointsFunc<Keys>(window), drags)));

			// screenshotOfRegion is set before ScreenshotModeFunc reads it for the same mode.
			addToDispList.Invoke(Utils.robustSubscribe(FSharpFunc<ViewModel.BrushMode, Unit>.FromConverter(mode =>
			{
				screenshotOfRegion.OnNext(mode.Tag == ScreenshotRegionBrushModeTag);
				return null;
			}), brushMode));
			// IsCaptureBrushModeFunc reduces each mode to whether it is one of the two capture
			// modes. map does not drop repeats, so ScreenshotModeFunc runs on every brush-mode
			// change, leaving capture included.
			addToDispList.Invoke(Utils.robustSubscribe(new ScreenshotModeFunc<Keys, NativeBitmapImage>(screenshotOfRegion, cutoutController, captureSurfaceContainer, captureDragGrid, captureButtonsGrid, captureButtonsRevealGrid, selectionRectangles, rectDragable, currentRect, pointsToCaptureRect), global::FSharp.Control.Reactive.ObservableModule.map(new IsCaptureBrushModeFunc(), brushMode)));
			// combineLatest waits until both sources have produced a value, then re-evaluates
			// visibility whenever either one changes.
			addToDispList.Invoke(Utils.robustSubscribe(new SurfaceVisibilityFunc<Keys, NativeBitmapImage>(captureSurfaceContainer), global::FSharp.Control.Reactive.ObservableModule.combineLatest(captureEnabled, brushMode)));
			// The whole screen goes with a fresh None, not with a region left from an earlier capture,
			// and from the main screen's window alone (its top-left is the origin), so it is taken once.
			addToDispList.Invoke(Utils.robustSubscribe(FSharpFunc<ViewModel.BrushMode, Unit>.FromConverter(mode =>
			{
				if (mode.Tag == ScreenshotBrushModeTag && window.left.Value == 0.0 && window.top.Value == 0.0)
					CaptureSurface.releaseCapture<Keys>(window, release, selectionRectangles, new FSharpRef<FSharpOption<EpicPen.InkWindow.Rect>>(null), false);
				return null;
			}), brushMode));

			// size drops unset (None) sides and unwraps the rest, so the resize below waits until
			// the window container has both a height and a width.
			IObservable<double> size(BehaviorSubject<FSharpOption<double>> side) => System.Reactive.Linq.Observable.Select(System.Reactive.Linq.Observable.Where(side, x => x != null), x => x.Value);
			// combineLatest yields (height, width) in that order, which ResizeContainersFunc
			// unpacks as Item1 for the height and Item2 for the width.
			addToDispList.Invoke(Utils.robustSubscribe(new ResizeContainersFunc<Keys, NativeBitmapImage>(cutoutContainer, captureSurfaceContainer, captureGrid, captureGridInner, capturePath, captureDragGrid, captureCanvas), global::FSharp.Control.Reactive.ObservableModule.combineLatest(size(windowContainer.height), size(windowContainer.width))));
			// Outline thickness follows uiScale from its current value onward, so it is set once
			// before any selection is drawn.
			addToDispList.Invoke(Utils.robustSubscribe(new ScaleSelectionRectanglesFunc(selectionRectangles), window.uiScale));
			// getChildren finds a named container in the built surface and extracts its children
			// subject; findNamed must find the name, since its result is read with Value.
			var getChildren = FSharpFunc<string, BehaviorSubject<Content<Keys, NativeBitmapImage>[]>>.FromConverter(name => unionField<BehaviorSubject<Content<Keys, NativeBitmapImage>[]>, Keys, NativeBitmapImage>(findNamed(name, surface).Value));
			// ListModule.Initialize with IdentityFunc yields the indices 0 to
			// DebugRectangleCount−1; with a count of 0 the list is empty and no bar is added.
			ListModule.Iterate(new AddDebugRectangleFunc<Keys, NativeBitmapImage>(window, getChildren), ListModule.Initialize(DebugRectangleCount, new IdentityFunc()));
			return surface;
		}

		internal static void updateSelectionRectangle<Keys>(Window<Keys> window, FSharpOption<EpicPen.InkWindow.Rect> captureRect, StrokeProperties s, 
			BehaviorSubject<Point> size, BehaviorSubject<Point> position, int expand, Unit unitVar)
		{
			// captureRect must be Some, since Value is read without a check;
			// applySelectionRectangle calls here only in that case.
			var rct = captureRect.Value;
			// The rect is in pixels; the outline is placed one pixel plus expand outside it and
			// converted back to UI units. Example: x 100, y 50, width 200, height 100 at scale 2
			// with expand 0 gives position (49.5, 24.5) and size (101, 51); with expand 1 it gives
			// (49, 24) and (102, 52).
			Point newPosition = new Point((rct.x - expand - 1) / window.uiScale.Value, (rct.y - expand - 1) / window.uiScale.Value);
			var newSize = new Point((rct.width + expand * 2 + 2) / window.uiScale.Value, (rct.height + expand * 2 + 2) / window.uiScale.Value);
			Utils.trace(string.Format(CultureInfo.InvariantCulture, "input rect: x,y: ({0}, {1}), width, height: ({2}, {3})", rct.x, rct.y, rct.width, rct.height));
			Utils.trace(string.Format(CultureInfo.InvariantCulture, "selectionRect: x,y: ({0:F6}, {1:F6}), width, height: ({2:F6}, {3:F6})", newPosition.X, newPosition.Y, newSize.X, newSize.Y));
            // position is pushed before size, so a subscriber that reads both sees the new corner before
            // the new size.
            position.OnNext(newPosition);
            size.OnNext(newSize);
			// The stroke is shown last, after its new position and size are in place.
			s.visible.OnNext(true);
        }

        /// <summary>
        /// Called by DragFunc at drag end with the two corners and the inside flag, and by
        /// ScreenshotModeFunc in whole-screen mode with no points. Either way it ends by closing
        /// the drag stream.
        /// </summary>
        internal static void completeSelection<Keys, NativeBitmapImage>(Container<Keys, NativeBitmapImage> captureButtonsRevealGrid, BehaviorSubject<bool> rectDragable, FSharpRef<FSharpOption<EpicPen.InkWindow.Rect>> currentRect, FSharpFunc<Tuple<Point, Point>, FSharpOption<EpicPen.InkWindow.Rect>> pointsToCaptureRect, bool shouldShowButtonsInsideRect, FSharpOption<Tuple<Point, Point>> points, Unit unitVar)
		{
			// OptionModule.Map runs pointsToCaptureRect only when points is Some, and wraps its
			// result, itself an option. So with points, currentRect takes that result even if it
			// is None, and with no points currentRect keeps its value and nothing is animated.
			var captureRect = OptionModule.Map<Tuple<Point, Point>, FSharpOption<EpicPen.InkWindow.Rect>>(pointsToCaptureRect, points);
			if (captureRect != null)
			{
				currentRect.contents = captureRect.Value;

				if (points != null)
				{
					var startAndEnd = points.Value;
					// The test picks the side the reveal grid slides in from, matching the offset
					// updateDrag left on it. A downward drag with buttons outside, or an upward
					// drag with them inside, goes from −46 to −16; the other two cases go from 46
					// to 16. 46 is the 30 button height plus 16.
					if (startAndEnd.Item1.Y < startAndEnd.Item2.Y == !shouldShowButtonsInsideRect)
					{
						// Slides the reveal grid's Top from −46 to −16 over 200 ms with an
						// exponential ease of 7.
						captureButtonsRevealGrid.animate.OnNext(FSharpList<Tuple<Container<Keys, NativeBitmapImage>, AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>>>.Cons(new Tuple<Container<Keys, NativeBitmapImage>, AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>>(captureButtonsRevealGrid, AnimationType.Top, new FSharpOption<double>(-30.0 - 16.0), -16.0, null, TimeSpan.FromMilliseconds(200.0), AnimationEase.NewExpodential(7.0), new Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>(null)), FSharpList<Tuple<Container<Keys, NativeBitmapImage>, AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>>>.Empty));
					}
					else
					{
						// Slides the reveal grid's Top from 46 to 16, with the same timing and
						// ease as the other branch.
						captureButtonsRevealGrid.animate.OnNext(FSharpList<Tuple<Container<Keys, NativeBitmapImage>, AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>>>.Cons(new Tuple<Container<Keys, NativeBitmapImage>, AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>>(captureButtonsRevealGrid, AnimationType.Top, new FSharpOption<double>(30.0 + 16.0), 16.0, null, TimeSpan.FromMilliseconds(200.0), AnimationEase.NewExpodential(7.0), new Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>(null)), FSharpList<Tuple<Container<Keys, NativeBitmapImage>, AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>>>.Empty));
					}
				}
			}
			// This runs whether or not a rect was produced, so whole-screen mode also leaves the
			// drag stream closed.
			rectDragable.OnNext(false);
		}

		/// <summary>
		/// Live feedback for one moving drag event. rect is the drag in UI units, captureRect is
		/// the same area in whole pixels (None under one pixel), and showInsideRect says whether
		/// the strip must go inside the rect for lack of room outside.
		/// </summary>
		internal static void updateDrag<Keys, NativeBitmapImage>(Window<Keys> window, CutoutController cutoutController, Container<Keys, NativeBitmapImage> cutoutContainer, Container<Keys, NativeBitmapImage> captureButtonsGrid, Container<Keys, NativeBitmapImage> captureButtonsRevealGrid, TextBlock captureDimensionsTopTextBlock, TextBlock captureDimensionsBottomTextBlock, FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles, FSharpRef<bool> dragInProgress, Point startPoint, Point dragPoint, FRect rect, FSharpOption<EpicPen.InkWindow.Rect> captureRect, bool showInsideRect, Unit unitVar)
		{
			// The drag is marked first, so cancelCapture ignores mouse-ups from here until
			// DragFunc clears the flag after the drag ends.
			dragInProgress.contents = true;

			// Each outline is redrawn around captureRect or, when it is None, hidden.
			var xs = selectionRectangles;
			while (xs.TailOrNull != null)
			{
				Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool> elem = xs.HeadOrDefault;
				CaptureSurface.applySelectionRectangle<Keys>(window, captureRect, elem.Item1, elem.Item2, elem.Item3);
				xs = xs.TailOrNull;
			}
			// The cutout hole follows the pixel rect divided back into UI units; when captureRect
			// is None the hole keeps its previous size.
			if (captureRect != null)
			{
				var rct = captureRect.Value;

				cutoutController.innerRectX.OnNext(rct.x / window.uiScale.Value);
				cutoutController.innerRectY.OnNext(rct.y / window.uiScale.Value);
				cutoutController.innerRectWidth.OnNext(rct.width / window.uiScale.Value);
				cutoutController.innerRectHeight.OnNext(rct.height / window.uiScale.Value);
			}


			// The cutout container is shown on every move event.
			cutoutContainer.visible.OnNext(true);

			// On a rightward drag, the strip is right-aligned so its right edge sits at the rect's
			// right edge. The 90 is the strip's width. A leftward or zero-width drag
			// aligns the strip to the rect's left edge.
			if (startPoint.X < dragPoint.X)  
			{
				// Example: rect.x 100 and width 300 give a left margin of 310, so the 90-wide
				// strip spans 310 to 400, and the labels are right-aligned to match.
				captureButtonsGrid.margin.OnNext(new Tuple<double, double, double, double>(rect.x + rect.width - 90.0, 0.0, 0.0, 0.0));
				captureDimensionsTopTextBlock.textAlignment.OnNext(TextAlignment.Right);
				captureDimensionsBottomTextBlock.textAlignment.OnNext(TextAlignment.Right);
			}  
			else
			{
				captureButtonsGrid.margin.OnNext(new Tuple<double, double, double, double>(rect.x, 0.0, 0.0, 0.0));
				captureDimensionsTopTextBlock.textAlignment.OnNext(TextAlignment.Left);
				captureDimensionsBottomTextBlock.textAlignment.OnNext(TextAlignment.Left);
			}

			// The reveal grid's offset is reset, then set from the drag direction, so that
			// completeSelection's slide starts where the grid already sits.
			captureButtonsRevealGrid.margin.OnNext(new Tuple<double, double, double, double>(0.0, 0.0, 0.0, 0.0));
			// Downward drag: the strip's top is the rect's bottom edge, pulled up by the strip's
			// own height when it must go inside. Example: y 200 and height 100 give a top of 300
			// outside and 270 inside. The reveal offset is 46 inside and −46 outside.
			if (startPoint.Y < dragPoint.Y)
			{
				captureButtonsRevealGrid.margin.OnNext(new Tuple<double, double, double, double>(0.0, (30.0 + 16.0) * (showInsideRect ? 1.0 : -1.0), 0.0, 0.0));

				// The left margin set just above is read back, so that only the top margin
				// changes.
				Tuple<double, double, double, double> margins = captureButtonsGrid.margin.Value;
				double leftInitial = margins.Item1; 
			    captureButtonsGrid.margin.OnNext(new Tuple<double, double, double, double>(leftInitial, rect.y + rect.height + (showInsideRect ? -captureButtonsGrid.height.Value.Value : 0.0), 0.0, 0.0));
			}
			else
			{
				// Upward drag: the strip's top is the rect's top edge when inside, or one strip
				// height above it when outside. The reveal offset is −46 inside and 46 outside.
				captureButtonsRevealGrid.margin.OnNext(new Tuple<double, double, double, double>(0.0, (30.0 + 16.0) * (showInsideRect ? -1.0 : 1.0), 0.0, 0.0));

				Tuple<double, double, double, double> margins = captureButtonsGrid.margin.Value;
				double leftInitial = margins.Item1;
			    captureButtonsGrid.margin.OnNext(new Tuple<double, double, double, double>(leftInitial, rect.y + (showInsideRect ? 0.0 : -captureButtonsGrid.height.Value.Value), 0.0, 0.0));
			}
			// The strip is visible on every move, but its hit-testing stays off from DragFunc's
			// drag start until the drag ends.
			captureButtonsGrid.visible.OnNext(true);

			// With no pixel rect both labels are emptied; otherwise both show the pixel width and
			// height, as in "300, 150".
			if (captureRect == null)
			{
				captureDimensionsTopTextBlock.text.OnNext("");
				captureDimensionsBottomTextBlock.text.OnNext("");
			}
			else
			{
			    var rct = captureRect.Value;
				captureDimensionsTopTextBlock.text.OnNext(string.Format(CultureInfo.InvariantCulture, "{0}, {1}", rct.width, rct.height));
				captureDimensionsBottomTextBlock.text.OnNext(string.Format(CultureInfo.InvariantCulture, "{0}, {1}", rct.width, rct.height));
			}
		}

		/// <summary>
		/// Converts two corner points in UI units to a whole-pixel Rect, or None when the result is
		/// under one pixel in width or height.
		/// </summary>
		internal static FSharpOption<EpicPen.InkWindow.Rect> pointsToCaptureRect<Keys>(Window<Keys> window, Tuple<Point, Point> points)
		{
			double scale = window.uiScale.Value;

			// pointsToFRect puts the corners in order, so a drag up or to the left gives the same
			// rect as the opposite drag.
			FRect selRect = CaptureSurface.pointsToFRect(points.Item1, points.Item2);

			FRect scaled = CaptureSurface.scaleRect(window.uiScale.Value).Invoke(selRect);
			// Example at scale 1: corners (60, 45) and (10, 20) give (10, 20, 50, 25), padded to
			// (10, 20, 51, 26); expandRect(−1) below then moves the top-left in by one pixel,
			// giving (11, 21, 50, 25).
			FRect padded = new FRect(scaled.x, scaled.y, scaled.width + 1.0 / scale, scaled.height + 1.0 / scale);

			Utils.trace(string.Format(CultureInfo.InvariantCulture, "pointsToCaptureRect: x: {0:F6}, width: {1:F6}", padded.x, padded.width));

			// frectToRect rounds with Math.Round, whose default sends halves to the even
			// neighbour: 99.5 becomes 100 and 50.5 becomes 50.
			EpicPen.InkWindow.Rect final = CaptureSurface.frectToRect(CaptureSurface.expandRect(-1.0).Invoke(padded));

			// A click without movement has width 0, which becomes 0 + 1 − 1 = 0 at scale 1 and 0.5
			// − 1 = −0.5 at scale 2, which rounds to 0; both return None.
			if (final.width < 1 || final.height < 1)
				return null;

			return new FSharpOption<EpicPen.InkWindow.Rect>(final);
		}

		/// <summary>
		/// Returns the expansion as a function object, so it can be applied to an FRect later, as
		/// pointsToCaptureRect does.
		/// </summary>
		internal static FSharpFunc<FRect, FRect> expandRect(double amount) => new ExpandRectFunc(amount);

		/// <summary>
		/// Same curried form for scaling; the scale is fixed when the function is made, not when it
		/// is applied.
		/// </summary>
		internal static FSharpFunc<FRect, FRect> scaleRect(double scale) => new ScaleRectFunc(scale);

		/// <summary>
		/// Both guards return without calling cancel: during a drag, and after an earlier cancel
		/// until a new drag start clears closing.
		/// </summary>
		internal static void cancelCapture(FSharpFunc<Unit, Unit> cancel, FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles, FSharpRef<bool> dragInProgress, FSharpRef<bool> closing, Unit unitVar0)
		{
			if (dragInProgress.contents)
				return;

			if (closing.contents)
				return;

			// closing is set before cancel runs, so a call that arrives while cancel is still
			// running also stops at the guard.
			closing.contents = true;
			var xs = selectionRectangles;
			while (xs.TailOrNull != null)
			{
				Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool> elem = xs.HeadOrDefault;
				StrokeProperties stroke = elem.Item1;
				stroke.visible.OnNext(false);
				xs = xs.TailOrNull;
			}

			// cancel runs last, after both outlines are hidden.
			cancel.Invoke(null);
		}

		/// <summary>
		/// Hands the selection to release on the window's dispatcher, after a task has slept 100
		/// ms. clipboard false comes from Save and from the whole-screen release, true from Copy.
		/// </summary>
		internal static void releaseCapture<Keys>(Window<Keys> window, FSharpFunc<Tuple<FSharpOption<EpicPen.InkWindow.Rect>, bool>, Unit> release, FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles, FSharpRef<FSharpOption<EpicPen.InkWindow.Rect>> currentRect, bool clipboard)
		{
			(new System.Threading.Tasks.Task(() =>
			{
				System.Threading.Thread.Sleep(100);
				window.dispatch.OnNext(FSharpFunc<Unit, Unit>.FromConverter(unitVar =>
				{
					// currentRect is read inside the dispatched action, so release receives the
					// value held at that moment, not at the click; None is passed on as it is.
					var rectOption = currentRect.contents;
					Utils.trace(string.Format("capture rect: {0}", rectOption == null ? "norect" : rectOption.Value.ToString()));
					release.Invoke(Tuple.Create(currentRect.contents, clipboard));
					// hide all selections, so that when user makes new selections, it will look at least sortof correct;
					var xs = selectionRectangles;
					while (xs.TailOrNull != null)
					{
						Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool> elem = xs.HeadOrDefault;
						StrokeProperties stroke = elem.Item1;
						stroke.visible.OnNext(false);
						xs = xs.TailOrNull;
					}
					return null;
				}));
			})).Start();
		}

		/// <summary>
		/// Hides every outline's stroke and leaves its geometry as it was; the next
		/// updateSelectionRectangle sets the position and size before showing it again.
		/// </summary>
		internal static void hideSelectionRectangles(FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles, Unit unitVar0)
		{
			var xs = selectionRectangles;
			while (xs.TailOrNull != null)
			{
				Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool> elem = xs.HeadOrDefault;
				StrokeProperties stroke = elem.Item1;
				stroke.visible.OnNext(false);
				xs = xs.TailOrNull;
			}
		}
	

		/// <summary>
		/// Builds all six images up front, a fill and a stroke for each of the normal, hover and
		/// pressed states. It then adds a 30 by 30 fill image and, after it, a 30 by 30 stroke
		/// image to buttonChildren.
		/// </summary>
		internal static void addButtonImages<Keys, NativeBitmapImage>(FSharpFunc<IDisposable, Unit> addToDispList, Container<Keys, NativeBitmapImage> button, BehaviorSubject<Content<Keys, NativeBitmapImage>[]> buttonChildren, FSharpFunc<Color, BitmapImage<NativeBitmapImage>> fillImageOf, Color normalFillColor, Color hoverFillColor, Color downFillColor, FSharpFunc<Color, BitmapImage<NativeBitmapImage>> strokeImageOf, Color normalStrokeColor, Color hoverStrokeColor, Color downStrokeColor)
		{
			var normalFillImage = fillImageOf.Invoke(normalFillColor);
			var hoverFillImage = fillImageOf.Invoke(hoverFillColor);
			var downFillImage = fillImageOf.Invoke(downFillColor);
			var normalStrokeImage = strokeImageOf.Invoke(normalStrokeColor);
			var hoverStrokeImage = strokeImageOf.Invoke(hoverStrokeColor);
			var downStrokeImage = strokeImageOf.Invoke(downStrokeColor);
			var fillContainer = CrossPlatformUI.createNewContainer<Keys, NativeBitmapImage>();
			fillContainer.width.OnNext(new FSharpOption<double>(30));
			fillContainer.height.OnNext(new FSharpOption<double>(30));
			var fillImage = new BehaviorSubject<FSharpOption<BitmapImage<NativeBitmapImage>>>(new FSharpOption<BitmapImage<NativeBitmapImage>>(normalFillImage));
			CrossPlatformUI.addChild<Keys, NativeBitmapImage>(buttonChildren, Content<Keys, NativeBitmapImage>.NewImage(fillContainer, fillImage));
			var strokeContainer = CrossPlatformUI.createNewContainer<Keys, NativeBitmapImage>();
			strokeContainer.width.OnNext(new FSharpOption<double>(30));
			strokeContainer.height.OnNext(new FSharpOption<double>(30));
			var strokeImage = new BehaviorSubject<FSharpOption<BitmapImage<NativeBitmapImage>>>(new FSharpOption<BitmapImage<NativeBitmapImage>>(normalStrokeImage));
			CrossPlatformUI.addChild<Keys, NativeBitmapImage>(buttonChildren, Content<Keys, NativeBitmapImage>.NewImage(strokeContainer, strokeImage));
			// On each button-state change both layers are switched together: Hover and Down pick
			// their own images, and any other state picks the normal ones.
			addToDispList.Invoke(Utils.robustSubscribe<UIUtils.ButtonState>(FSharpFunc<UIUtils.ButtonState, Unit>.FromConverter(state =>
			{
				if (state.Tag == UIUtils.ButtonState.Tags.Hover)
					fillImage.OnNext(new FSharpOption<BitmapImage<NativeBitmapImage>>(hoverFillImage));
				else if (state.Tag == UIUtils.ButtonState.Tags.Down)
					fillImage.OnNext(new FSharpOption<BitmapImage<NativeBitmapImage>>(downFillImage));
				else
					fillImage.OnNext(new FSharpOption<BitmapImage<NativeBitmapImage>>(normalFillImage));

				if (state.Tag == UIUtils.ButtonState.Tags.Hover)
					strokeImage.OnNext(new FSharpOption<BitmapImage<NativeBitmapImage>>(hoverStrokeImage));
				else if (state.Tag == UIUtils.ButtonState.Tags.Down)
					strokeImage.OnNext(new FSharpOption<BitmapImage<NativeBitmapImage>>(downStrokeImage));
				else
					strokeImage.OnNext(new FSharpOption<BitmapImage<NativeBitmapImage>>(normalStrokeImage));
				return null;
			}), UIUtils.UIElementToButtonsStateObv<Keys, NativeBitmapImage>(button)));
		}

		/// <summary>
		/// langMap turns the language subject into a stream of pickers, and each picker is applied
		/// to texts, so the tooltip text follows every change of lang.
		/// </summary>
		internal static IObservable<Tuple<string, FSharpOption<string>>> localizedText(BehaviorSubject<ViewModel.Lang> lang, FSharpList<Tuple<ViewModel.Lang, string>> texts, string hotKeyStr) =>
			global::FSharp.Control.Reactive.ObservableModule.map<FSharpFunc<FSharpList<Tuple<ViewModel.Lang, string>>, string>, Tuple<string, FSharpOption<string>>>(new LocalizedTextFunc(texts), UIUtils.langMap(lang));

        /// <summary>
        /// The rect spanned by two corner points, whichever way they lie.
        /// </summary>
        internal static FRect pointsToFRect(Point a, Point b) =>
            new FRect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

        /// <summary>
        /// Each field is rounded on its own, so the right edge can differ from the rounded true
        /// edge: x 10.5 and width 10.5 give 10 and 10, an edge at 20, while the true edge 21 rounds
        /// to 21.
        /// </summary>
        internal static EpicPen.InkWindow.Rect frectToRect(FRect r) =>
            new EpicPen.InkWindow.Rect((int)Math.Round(r.x), (int)Math.Round(r.y), (int)Math.Round(r.width), (int)Math.Round(r.height));

        /// <summary>
        /// UI units to scaled units, as scaleRect does for a rect.
        /// </summary>
        internal static Point scalePoint(double scale, Point p) => new Point(p.X * scale, p.Y * scale);

        /// <summary>
        /// Draws one selection outline around captureRect, or hides it when there is none. An
        /// outline whose flag is set lies one pixel further out.
        /// </summary>
        internal static void applySelectionRectangle<Keys>(Window<Keys> window, FSharpOption<EpicPen.InkWindow.Rect> captureRect, StrokeProperties stroke, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>> points, bool outer)
        {
            // points holds (position, size), the order outline builds, so Item2 goes in as size
            // and Item1 as position; outer gives an expand of 1 or 0.
            if (captureRect == null)
                stroke.visible.OnNext(false);
            else
                CaptureSurface.updateSelectionRectangle<Keys>(window, captureRect, stroke, points.Item2, points.Item1, outer ? 1 : 0, null);
        }

        /// <summary>
        /// Keeps an outline one pixel wide at every UI scale.
        /// </summary>
        internal static void scaleSelectionRectangle(double scale, StrokeProperties stroke, BehaviorSubject<Point> position, BehaviorSubject<Point> size, bool outer)
        {
            stroke.thickness.OnNext(1.0 / scale);
        }

        /// <summary>
        /// completeSelection with points and the inside flag taken in the order the DragFunc and
        /// ScreenshotModeFunc call sites use.
        /// </summary>
        internal static void completeSelectionWith<Keys, NativeBitmapImage>(Container<Keys, NativeBitmapImage> captureButtonsRevealGrid, BehaviorSubject<bool> rectDragable, FSharpRef<FSharpOption<EpicPen.InkWindow.Rect>> currentRect, FSharpFunc<Tuple<Point, Point>, FSharpOption<EpicPen.InkWindow.Rect>> pointsToCaptureRect, FSharpOption<Tuple<Point, Point>> points, bool shouldShowButtonsInsideRect) =>
            CaptureSurface.completeSelection<Keys, NativeBitmapImage>(captureButtonsRevealGrid, rectDragable, currentRect, pointsToCaptureRect, shouldShowButtonsInsideRect, points, null);

        /// <summary>
        /// The FRect order after x: y, width, then height.
        /// </summary>
        internal static int compareFields(FRect a, FRect b, Unit unitVar) => CaptureSurface.compareFieldsWith(LanguagePrimitives.GenericComparer, a, b, null);

        /// <summary>
        /// Returns the first non-zero comparison of y, width and height under comp through
        /// compareFloat, or 0 when all three tie; x has already been compared by the caller.
        /// </summary>
        internal static int compareFieldsWith(IComparer comp, FRect a, FRect b, Unit unitVar)
        {
            int result = compareFloat(comp, a._y, b._y);
            if (result != 0)
                return result;
            result = compareFloat(comp, a._width, b._width);
            return result != 0 ? result : compareFloat(comp, a._height, b._height);
        }

        /// <summary>
        /// NaN equals NaN here, matching the hash.
        /// </summary>
        internal static bool equalsFields(FRect a, FRect b, Unit unitVar) =>
            a._x.Equals(b._x) && a._y.Equals(b._y) && a._width.Equals(b._width) && a._height.Equals(b._height);

        /// <summary>
        /// An immutable rect of doubles, with x and y for the top-left corner plus width and
        /// height, used here in both UI units and pixels. Equality, hashing and ordering all use
        /// the four fields, and ordering takes them as x, y, width, height.
        /// </summary>
        [Serializable]
        public sealed class FRect : IEquatable<FRect>, IStructuralEquatable, IComparable<FRect>, IComparable, IStructuralComparable
		{
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			internal readonly double _x;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			internal readonly double _y;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			internal readonly double _width;

			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			internal readonly double _height;

			public double x => _x;

			public double y => _y;

			public double width => _width;

			public double height => _height;

			public FRect(double x, double y, double width, double height)
			{
				_x = x;

				_y = y;

				_width = width;

				_height = height;
			}

			/// <summary>
			/// Formats the rect with F#'s structured %A-style printing.
			/// </summary>
			public override string ToString()
			{
				return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<CaptureSurface.FRect, string>>(new PrintfFormat<FSharpFunc<CaptureSurface.FRect, string>, Unit, string, string, CaptureSurface.FRect>("%+A")).Invoke(this);
			}

			/// <summary>
			/// x decides first: less or greater returns at once, equal goes on to compareFields for
			/// y, width and height, and a NaN x, which fails all three tests, is settled by the
			/// generic comparer. Example: (1, 5, …) against (1, 3, …) ties on x and returns
			/// positive on y.
			/// </summary>
			public int CompareTo(CaptureSurface.FRect obj)
			{
				if (this != null)
				{
					if (obj != null)
					{
						IComparer genericComparer = LanguagePrimitives.GenericComparer;
						double left = _x;
						double right = obj._x;
						int result;
						if (left < right)
						{
							result = -1;
						}
						else if (left > right)
						{
							result = 1;
						}
						else if (left == right)
						{
							result = 0;
						}
						else
						{
							result = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(genericComparer, left, right);
						}
						if (result < 0)
						{
							return result;
						}
						if (result > 0)
						{
							return result;
						}

						return CaptureSurface.compareFields(this, obj, null);
					}

					// A null other sorts before this rect.
					return 1;
				}

				if (obj != null)
				{
					return -1;
				}

				return 0;
			}

			/// <summary>
			/// Casts obj to FRect, so a non-FRect argument throws InvalidCastException, while null
			/// goes through as a null FRect.
			/// </summary>
			public int CompareTo(object obj)
			{
				return CompareTo((CaptureSurface.FRect)obj);
			}

			/// <summary>
			/// Same order as CompareTo(FRect), with the supplied comparer used for the NaN fallback
			/// on x and for the remaining fields.
			/// </summary>
			public int CompareTo(object obj, IComparer comp)
			{
				var other = (CaptureSurface.FRect)obj;

				if (this != null)
				{
					if (other != null)
					{
						double left = _x;
						double right = other._x;
						int result;
						if (left < right)
						{
							result = -1;
						}
						else if (left > right)
						{
							result = 1;
						}
						else if (left == right)
						{
							result = 0;
						}
						else
						{
							result = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comp, left, right);
						}
						if (result < 0)
						{
							return result;
						}
						if (result > 0)
						{
							return result;
						}

						return CaptureSurface.compareFieldsWith(comp, this, other, null);
					}

					return 1;
				}

				if (other != null)
				{
					return -1;
				}

				return 0;
			}

			/// <summary>
			/// Folds the field hashes in the order height, width, y, x. Each step adds the field's
			/// hash and the running hash shifted left by 6 and right by 2 to a fixed constant.
			/// </summary>
			public int GetHashCode(IEqualityComparer comp)
			{
				if (this != null)
				{
					int hash = 0;

					hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, _height) + ((hash << 6) + (hash >> 2)));

					hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, _width) + ((hash << 6) + (hash >> 2)));

					hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, _y) + ((hash << 6) + (hash >> 2)));

					hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, _x) + ((hash << 6) + (hash >> 2)));

					return hash;
				}

				return 0;
			}

			public override int GetHashCode()
			{
				// Hashes with the F# generic equality comparer.
				return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
			}

			/// <summary>
			/// Compares the four fields with ==, so a NaN field never matches; any object that is
			/// not an FRect gives false.
			/// </summary>
			public bool Equals(object obj, IEqualityComparer comp)
			{
				if (this != null)
				{
					var other = obj as CaptureSurface.FRect;

					return other != null && (_x == other._x && _y == other._y && _width == other._width && _height == other._height);
				}

				return obj == null;
			}

			/// <summary>
			/// Delegates to equalsFields, which compares each field with Double.Equals.
			/// </summary>
			public bool Equals(CaptureSurface.FRect obj)
			{
				if (this != null)
				{
					return obj != null && CaptureSurface.equalsFields(this, obj, null);
				}

				return obj == null;
			}

			/// <summary>
			/// Any object that is not an FRect, null included, gives false; otherwise Equals(FRect)
			/// decides.
			/// </summary>
			public sealed override bool Equals(object obj)
			{
				var other = obj as CaptureSurface.FRect;

				return other != null && Equals(other);
			}
		}

		/// <summary>
		/// Keeps the surface, its grids and canvases, the drag grid and the cutout at the window
		/// container's size, all getting the same width and height.
		/// </summary>
		internal sealed class ResizeContainersFunc<Keys, NativeBitmapImage> : FSharpFunc<Tuple<double, double>, Unit>
		{
			private readonly Container<Keys, NativeBitmapImage> cutoutContainer;
			private readonly Container<Keys, NativeBitmapImage> captureSurfaceContainer;
			private readonly Container<Keys, NativeBitmapImage> captureGrid;
			private readonly Container<Keys, NativeBitmapImage> captureGridInner;
			private readonly Container<Keys, NativeBitmapImage> capturePath;
			private readonly Container<Keys, NativeBitmapImage> captureDragGrid;
			private readonly Container<Keys, NativeBitmapImage> captureCanvas;

			internal ResizeContainersFunc(Container<Keys, NativeBitmapImage> cutoutContainer, Container<Keys, NativeBitmapImage> captureSurfaceContainer, Container<Keys, NativeBitmapImage> captureGrid, Container<Keys, NativeBitmapImage> captureGridInner, Container<Keys, NativeBitmapImage> capturePath, Container<Keys, NativeBitmapImage> captureDragGrid, Container<Keys, NativeBitmapImage> captureCanvas)
			{
				this.cutoutContainer = cutoutContainer;
				this.captureSurfaceContainer = captureSurfaceContainer;
				this.captureGrid = captureGrid;
				this.captureGridInner = captureGridInner;
				this.capturePath = capturePath;
				this.captureDragGrid = captureDragGrid;
				this.captureCanvas = captureCanvas;
			}

			public override Unit Invoke(Tuple<double, double> size)
			{
				// Item1 is the height and Item2 the width, following the combineLatest order in
				// createCaptureSurface.
				double height = size.Item1;
				double width = size.Item2;
				captureSurfaceContainer.width.OnNext(new FSharpOption<double>(width));
				captureGrid.width.OnNext(new FSharpOption<double>(width));
				captureGridInner.width.OnNext(new FSharpOption<double>(width));
				capturePath.width.OnNext(new FSharpOption<double>(width));
				captureCanvas.width.OnNext(new FSharpOption<double>(width));
				captureDragGrid.width.OnNext(new FSharpOption<double>(width));
				cutoutContainer.width.OnNext(new FSharpOption<double>(width));
				captureSurfaceContainer.height.OnNext(new FSharpOption<double>(height));
				captureGrid.height.OnNext(new FSharpOption<double>(height));
				captureGridInner.height.OnNext(new FSharpOption<double>(height));
				capturePath.height.OnNext(new FSharpOption<double>(height));
				captureCanvas.height.OnNext(new FSharpOption<double>(height));
				captureDragGrid.height.OnNext(new FSharpOption<double>(height));
				cutoutContainer.height.OnNext(new FSharpOption<double>(height));
				return null;
			}
		}

		/// <summary>
		/// On each uiScale value, passes every outline's stroke, position, size and flag on to
		/// scaleSelectionRectangle.
		/// </summary>
		internal sealed class ScaleSelectionRectanglesFunc : FSharpFunc<double, Unit>
		{
			private readonly FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles;

			internal ScaleSelectionRectanglesFunc(FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles)
			{
				this.selectionRectangles = selectionRectangles;
			}

			public override Unit Invoke(double scale)
			{
				var xs = selectionRectangles;
				while (xs.TailOrNull != null)
				{
					Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool> elem = xs.HeadOrDefault;
					var points = elem.Item2;
					CaptureSurface.scaleSelectionRectangle(scale, elem.Item1, points.Item1, points.Item2, elem.Item3);
					xs = xs.TailOrNull;
				}
				return null;
			}
		}

		/// <summary>
		/// Adds one red debug bar to captureCanvas for index i: 3 pixels wide and 300 tall, at x =
		/// 4·i pixels. Each value is divided by the current scale to get UI units and is updated
		/// whenever uiScale changes.
		/// </summary>
		internal sealed class AddDebugRectangleFunc<Keys, NativeBitmapImage> : FSharpFunc<int, Unit>
		{
			private readonly Window<Keys> window;
			private readonly FSharpFunc<string, BehaviorSubject<Content<Keys, NativeBitmapImage>[]>> captureSurfaceGetChildren;

			internal AddDebugRectangleFunc(Window<Keys> window, FSharpFunc<string, BehaviorSubject<Content<Keys, NativeBitmapImage>[]>> captureSurfaceGetChildren)
			{
				this.window = window;
				this.captureSurfaceGetChildren = captureSurfaceGetChildren;
			}

			public override Unit Invoke(int i)
			{
				StrokeProperties stroke = CrossPlatformUI.createStrokeProperties();
				stroke.visible.OnNext(true);
				stroke.color.OnNext(CrossPlatformUI.Colors.red);
				var position = new BehaviorSubject<Point>(CrossPlatformUI.zeroPoint);
				var size = new BehaviorSubject<Point>(CrossPlatformUI.zeroPoint);
				Utils.robustSubscribe<double>(FSharpFunc<double, Unit>.FromConverter(scale =>
				{
					stroke.thickness.OnNext(1.0 / scale);
					position.OnNext(new Point(i * 4.0 / scale, 0.0));
					size.OnNext(new Point(3.0 / scale, 300.0 / scale));
					return null;
				}), window.uiScale);
				Content<Keys, NativeBitmapImage> shape = Content<Keys, NativeBitmapImage>.NewContentShape(Shape.NewRectangle(stroke, new Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>(position, size)));
				// getChildren is called with the canvas name, so captureCanvas must exist in the
				// surface tree.
				CrossPlatformUI.addChild<Keys, NativeBitmapImage>(captureSurfaceGetChildren.Invoke("captureCanvas"), shape);
				return null;
			}
		}

		/// <summary>
		/// The initializer for ListModule.Initialize in createCaptureSurface, giving each index
		/// itself.
		/// </summary>
		internal sealed class IdentityFunc : FSharpFunc<int, int>
		{
			internal IdentityFunc()
			{
			}

			public override int Invoke(int x)
			{
				return x;
			}
		}

		/// <summary>
		/// Maps a colour to the coloured folder fill image of the Save button; the five classes
		/// below do the same for its stroke and for the clipboard and close images of Copy and
		/// Cancel.
		/// </summary>
		internal sealed class FolderFillImageFunc<NativeBitmapImage> : FSharpFunc<Color, BitmapImage<NativeBitmapImage>>
		{
			private readonly Images.ImageProvider<NativeBitmapImage> images;

			internal FolderFillImageFunc(Images.ImageProvider<NativeBitmapImage> images)
			{
				this.images = images;
			}

			public override BitmapImage<NativeBitmapImage> Invoke(Color color)
			{
				return images.coloredImage(color, "screenshot_folder_fill");
			}
		}

		/// <summary>
		/// Stroke layer of the Save button's folder image.
		/// </summary>
		internal sealed class FolderStrokeImageFunc<NativeBitmapImage> : FSharpFunc<Color, BitmapImage<NativeBitmapImage>>
		{
			private readonly Images.ImageProvider<NativeBitmapImage> images;

			internal FolderStrokeImageFunc(Images.ImageProvider<NativeBitmapImage> images)
			{
				this.images = images;
			}

			public override BitmapImage<NativeBitmapImage> Invoke(Color color)
			{
				return images.coloredImage(color, "screenshot_folder_stroke");
			}
		}

		/// <summary>
		/// Fill layer of the Copy button's clipboard image.
		/// </summary>
		internal sealed class ClipboardFillImageFunc<NativeBitmapImage> : FSharpFunc<Color, BitmapImage<NativeBitmapImage>>
		{
			private readonly Images.ImageProvider<NativeBitmapImage> images;

			internal ClipboardFillImageFunc(Images.ImageProvider<NativeBitmapImage> images)
			{
				this.images = images;
			}

			public override BitmapImage<NativeBitmapImage> Invoke(Color color)
			{
				return images.coloredImage(color, "screenshot_clipboard_fill");
			}
		}

		/// <summary>
		/// Stroke layer of the Copy button's clipboard image.
		/// </summary>
		internal sealed class ClipboardStrokeImageFunc<NativeBitmapImage> : FSharpFunc<Color, BitmapImage<NativeBitmapImage>>
		{
			private readonly Images.ImageProvider<NativeBitmapImage> images;

			internal ClipboardStrokeImageFunc(Images.ImageProvider<NativeBitmapImage> images)
			{
				this.images = images;
			}

			public override BitmapImage<NativeBitmapImage> Invoke(Color color)
			{
				return images.coloredImage(color, "screenshot_clipboard_stroke");
			}
		}

		/// <summary>
		/// Fill layer of the Cancel button's close image.
		/// </summary>
		internal sealed class CloseFillImageFunc<NativeBitmapImage> : FSharpFunc<Color, BitmapImage<NativeBitmapImage>>
		{
			private readonly Images.ImageProvider<NativeBitmapImage> images;

			internal CloseFillImageFunc(Images.ImageProvider<NativeBitmapImage> images)
			{
				this.images = images;
			}

			public override BitmapImage<NativeBitmapImage> Invoke(Color color)
			{
				return images.coloredImage(color, "screenshot_close_fill");
			}
		}

		/// <summary>
		/// Stroke layer of the Cancel button's close image.
		/// </summary>
		internal sealed class CloseStrokeImageFunc<NativeBitmapImage> : FSharpFunc<Color, BitmapImage<NativeBitmapImage>>
		{
			private readonly Images.ImageProvider<NativeBitmapImage> images;

			internal CloseStrokeImageFunc(Images.ImageProvider<NativeBitmapImage> images)
			{
				this.images = images;
			}

			public override BitmapImage<NativeBitmapImage> Invoke(Color color)
			{
				return images.coloredImage(color, "screenshot_close_stroke");
			}
		}

		/// <summary>
		/// Mouse-up handler of Save: releases currentRect with clipboard false, without reading the
		/// mouse arguments.
		/// </summary>
		internal sealed class SaveClickFunc<Keys> : FSharpFunc<MouseArgs, Unit>
		{
			private readonly FSharpFunc<Tuple<FSharpOption<EpicPen.InkWindow.Rect>, bool>, Unit> release;
			private readonly Window<Keys> window;
			private readonly FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles;
			private readonly FSharpRef<FSharpOption<EpicPen.InkWindow.Rect>> currentRect;

			internal SaveClickFunc(FSharpFunc<Tuple<FSharpOption<EpicPen.InkWindow.Rect>, bool>, Unit> release, Window<Keys> window, FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles, FSharpRef<FSharpOption<EpicPen.InkWindow.Rect>> currentRect)
			{
				this.release = release;
				this.window = window;
				this.selectionRectangles = selectionRectangles;
				this.currentRect = currentRect;
			}

			public override Unit Invoke(MouseArgs args)
			{
				CaptureSurface.releaseCapture<Keys>(window, release, selectionRectangles, currentRect, false);
				return null;
			}
		}

		/// <summary>
		/// Mouse-up handler of Copy: releases currentRect with clipboard true, without reading the
		/// mouse arguments.
		/// </summary>
		internal sealed class CopyClickFunc<Keys> : FSharpFunc<MouseArgs, Unit>
		{
			private readonly FSharpFunc<Tuple<FSharpOption<EpicPen.InkWindow.Rect>, bool>, Unit> release;
			private readonly Window<Keys> window;
			private readonly FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles;
			private readonly FSharpRef<FSharpOption<EpicPen.InkWindow.Rect>> currentRect;

			internal CopyClickFunc(FSharpFunc<Tuple<FSharpOption<EpicPen.InkWindow.Rect>, bool>, Unit> release, Window<Keys> window, FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles, FSharpRef<FSharpOption<EpicPen.InkWindow.Rect>> currentRect)
			{
				this.release = release;
				this.window = window;
				this.selectionRectangles = selectionRectangles;
				this.currentRect = currentRect;
			}

			public override Unit Invoke(MouseArgs args)
			{
				CaptureSurface.releaseCapture<Keys>(window, release, selectionRectangles, currentRect, true);
				return null;
			}
		}

		/// <summary>
		/// Turns a mouse event into a call to cancelCapture. The single instance made in
		/// createCaptureSurface serves the Cancel button, mouse-up on captureGrid and DragFunc's
		/// cancel, all sharing one pair of flags.
		/// </summary>
		internal sealed class CancelClickFunc : FSharpFunc<MouseArgs, Unit>
		{
			private readonly FSharpFunc<Unit, Unit> cancel;
			private readonly FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles;
			private readonly FSharpRef<bool> dragInProgress;
			private readonly FSharpRef<bool> closing;

			internal CancelClickFunc(FSharpFunc<Unit, Unit> cancel, FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles, FSharpRef<bool> dragInProgress, FSharpRef<bool> closing)
			{
				this.cancel = cancel;
				this.selectionRectangles = selectionRectangles;
				this.dragInProgress = dragInProgress;
				this.closing = closing;
			}

			public override Unit Invoke(MouseArgs x)
			{
				CaptureSurface.cancelCapture(cancel, selectionRectangles, dragInProgress, closing, null);
				return null;
			}
		}

		/// <summary>
		/// Binds pointsToCaptureRect to one window, so it can be passed around as a function of the
		/// two corners.
		/// </summary>
		internal sealed class PointsToCaptureRectFunc<Keys> : FSharpFunc<Tuple<Point, Point>, FSharpOption<EpicPen.InkWindow.Rect>>
		{
			private readonly Window<Keys> window;

			internal PointsToCaptureRectFunc(Window<Keys> window)
			{
				this.window = window;
			}

			public override FSharpOption<EpicPen.InkWindow.Rect> Invoke(Tuple<Point, Point> points)
			{
				return CaptureSurface.pointsToCaptureRect<Keys>(window, points);
			}
		}

		/// <summary>
		/// The surface is visible only while capture is enabled and the brush mode is one of the
		/// two capture modes.
		/// </summary>
		internal sealed class SurfaceVisibilityFunc<Keys, NativeBitmapImage> : FSharpFunc<Tuple<bool, ViewModel.BrushMode>, Unit>
		{
			private readonly Container<Keys, NativeBitmapImage> captureSurfaceContainer;

			internal SurfaceVisibilityFunc(Container<Keys, NativeBitmapImage> captureSurfaceContainer)
			{
				this.captureSurfaceContainer = captureSurfaceContainer;
			}

			public override Unit Invoke(Tuple<bool, ViewModel.BrushMode> state)
			{
				bool enabled = state.Item1;
				ViewModel.BrushMode mode = state.Item2;
				captureSurfaceContainer.visible.OnNext(enabled && (mode.Tag == ScreenshotBrushModeTag || mode.Tag == ScreenshotRegionBrushModeTag));
				return null;
			}
		}

		/// <summary>
		/// Receives whether the current mode is a capture mode; screenshotOfRegion must already
		/// hold the region flag for the same mode, which the subscription order in
		/// createCaptureSurface ensures.
		/// </summary>
		internal sealed class ScreenshotModeFunc<Keys, NativeBitmapImage> : FSharpFunc<bool, Unit>
		{
			private readonly BehaviorSubject<bool> screenshotOfRegion;
			private readonly CutoutController cutoutController;
			private readonly Container<Keys, NativeBitmapImage> captureSurfaceContainer;
			private readonly Container<Keys, NativeBitmapImage> captureDragGrid;
			private readonly Container<Keys, NativeBitmapImage> captureButtonsGrid;
			private readonly Container<Keys, NativeBitmapImage> captureButtonsRevealGrid;
			private readonly FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles;
			private readonly BehaviorSubject<bool> rectDragable;
			private readonly FSharpRef<FSharpOption<EpicPen.InkWindow.Rect>> currentRect;
			private readonly FSharpFunc<Tuple<Point, Point>, FSharpOption<EpicPen.InkWindow.Rect>> pointsToCaptureRect;

			internal ScreenshotModeFunc(BehaviorSubject<bool> screenshotOfRegion, CutoutController cutoutController, Container<Keys, NativeBitmapImage> captureSurfaceContainer, Container<Keys, NativeBitmapImage> captureDragGrid, Container<Keys, NativeBitmapImage> captureButtonsGrid, Container<Keys, NativeBitmapImage> captureButtonsRevealGrid, FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles, BehaviorSubject<bool> rectDragable, FSharpRef<FSharpOption<EpicPen.InkWindow.Rect>> currentRect, FSharpFunc<Tuple<Point, Point>, FSharpOption<EpicPen.InkWindow.Rect>> pointsToCaptureRect)
			{
				this.screenshotOfRegion = screenshotOfRegion;
				this.cutoutController = cutoutController;
				this.captureSurfaceContainer = captureSurfaceContainer;
				this.captureDragGrid = captureDragGrid;
				this.captureButtonsGrid = captureButtonsGrid;
				this.captureButtonsRevealGrid = captureButtonsRevealGrid;
				this.selectionRectangles = selectionRectangles;
				this.rectDragable = rectDragable;
				this.currentRect = currentRect;
				this.pointsToCaptureRect = pointsToCaptureRect;
			}

			public override Unit Invoke(bool isScreenshotMode)
			{
				// Hit-testing of the whole surface follows capture mode, on in either capture mode
				// and off in any other.
				captureSurfaceContainer.hitTestVisible.OnNext(isScreenshotMode);
				// Entering region mode hides the old outlines, makes the drag grid clickable,
				// hides the strip, collapses the cutout hole to zero so the whole window is
				// dimmed, and opens the drag stream. Leaving capture while the flag is set changes
				// only hit-testing.
				if (screenshotOfRegion.Value)
				{
					if (isScreenshotMode)
					{
						CaptureSurface.hideSelectionRectangles(selectionRectangles, null);
						captureDragGrid.hitTestVisible.OnNext(true);
						captureButtonsGrid.visible.OnNext(false);
						cutoutController.innerRectHeight.OnNext(0.0);
						cutoutController.innerRectWidth.OnNext(0.0);
						cutoutController.innerRectX.OnNext(0.0);
						cutoutController.innerRectY.OnNext(0.0);
						rectDragable.OnNext(true);
					}
					return null;
				}
				// Whole-screen mode completes with no points, which leaves currentRect and the
				// reveal grid alone and closes the drag stream.
				if (isScreenshotMode)
				{
					CaptureSurface.completeSelectionWith<Keys, NativeBitmapImage>(captureButtonsRevealGrid, rectDragable, currentRect, pointsToCaptureRect, null, false);
				}
				return null;
			}
		}

		/// <summary>
		/// Mapped over brushMode to decide whether ScreenshotModeFunc treats the mode as a capture
		/// mode.
		/// </summary>
		internal sealed class IsCaptureBrushModeFunc : FSharpFunc<ViewModel.BrushMode, bool>
		{
			internal IsCaptureBrushModeFunc()
			{
			}

			public override bool Invoke(ViewModel.BrushMode mode)
			{
				return mode.Tag == ScreenshotBrushModeTag || mode.Tag == ScreenshotRegionBrushModeTag;
			}
		}

		/// <summary>
		/// Handles each (start, current, state) drag event from the drag grid in UI units. A drag
		/// start clears the previous selection, a drag end finalises the selection or cancels, and
		/// any other state goes to updateDrag.
		/// </summary>
		internal sealed class DragFunc<Keys, NativeBitmapImage> : FSharpFunc<Tuple<Point, Point, EpicPen.MouseUtils.DragState>, Unit>
		{
			private readonly FSharpFunc<Unit, Unit> cancel;
			private readonly Window<Keys> window;
			private readonly CutoutController cutoutController;
			private readonly Container<Keys, NativeBitmapImage> cutoutContainer;
			private readonly Container<Keys, NativeBitmapImage> captureSurfaceContainer;
			private readonly Container<Keys, NativeBitmapImage> captureDragGrid;
			private readonly Container<Keys, NativeBitmapImage> captureButtonsGrid;
			private readonly Container<Keys, NativeBitmapImage> captureButtonsRevealGrid;
			private readonly TextBlock captureDimensionsTopTextBlock;
			private readonly TextBlock captureDimensionsBottomTextBlock;
			private readonly FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles;
			private readonly BehaviorSubject<bool> rectDragable;
			private readonly FSharpRef<FSharpOption<EpicPen.InkWindow.Rect>> currentRect;
			private readonly FSharpRef<bool> dragInProgress;
			private readonly FSharpRef<bool> closing;
			private readonly FSharpFunc<Tuple<Point, Point>, FSharpOption<EpicPen.InkWindow.Rect>> pointsToCaptureRect;

			internal DragFunc(FSharpFunc<Unit, Unit> cancel, Window<Keys> window, CutoutController cutoutController, Container<Keys, NativeBitmapImage> cutoutContainer, Container<Keys, NativeBitmapImage> captureSurfaceContainer, Container<Keys, NativeBitmapImage> captureDragGrid, Container<Keys, NativeBitmapImage> captureButtonsGrid, Container<Keys, NativeBitmapImage> captureButtonsRevealGrid, TextBlock captureDimensionsTopTextBlock, TextBlock captureDimensionsBottomTextBlock, FSharpList<Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool>> selectionRectangles, BehaviorSubject<bool> rectDragable, FSharpRef<FSharpOption<EpicPen.InkWindow.Rect>> currentRect, FSharpRef<bool> dragInProgress, FSharpRef<bool> closing, FSharpFunc<Tuple<Point, Point>, FSharpOption<EpicPen.InkWindow.Rect>> pointsToCaptureRect)
			{
				this.cancel = cancel;
				this.window = window;
				this.cutoutController = cutoutController;
				this.cutoutContainer = cutoutContainer;
				this.captureSurfaceContainer = captureSurfaceContainer;
				this.captureDragGrid = captureDragGrid;
				this.captureButtonsGrid = captureButtonsGrid;
				this.captureButtonsRevealGrid = captureButtonsRevealGrid;
				this.captureDimensionsTopTextBlock = captureDimensionsTopTextBlock;
				this.captureDimensionsBottomTextBlock = captureDimensionsBottomTextBlock;
				this.selectionRectangles = selectionRectangles;
				this.rectDragable = rectDragable;
				this.currentRect = currentRect;
				this.dragInProgress = dragInProgress;
				this.closing = closing;
				this.pointsToCaptureRect = pointsToCaptureRect;
			}

			public override Unit Invoke(Tuple<Point, Point, EpicPen.MouseUtils.DragState> drag)
			{
				Point startPoint = drag.Item1;
				Point dragPoint = drag.Item2;
				EpicPen.MouseUtils.DragState state = drag.Item3;
				FRect rect = CaptureSurface.pointsToFRect(startPoint, dragPoint);
				// The pixel rect is computed for every state, but only the move branch uses this
				// value.
				FSharpOption<EpicPen.InkWindow.Rect> captureRect = CaptureSurface.pointsToCaptureRect<Keys>(window, new Tuple<Point, Point>(startPoint, dragPoint));
				bool showInsideRect;
				// Downward drag: inside when the rect's bottom plus 30 passes the surface height;
				// bottom 1060 in a 1080-high surface gives 1090 > 1080, so inside. Upward drag:
				// inside when the strip's height above the rect's top would go below 0.
				if (startPoint.Y < dragPoint.Y)
				{
					showInsideRect = rect.y + rect.height + 30.0 > captureSurfaceContainer.height.Value.Value;
				}
				else
				{
					showInsideRect = rect.y - captureButtonsGrid.height.Value.Value < 0.0;
				}

				if (state.Tag == EpicPen.MouseUtils.DragState.Tags.DragStart)
				{
					Utils.trace("CaptureSurface.DragState.Start");
					// A new drag re-arms cancelCapture and turns off the strip's hit-testing while
					// dragging; the old outlines stay hidden until the first move redraws them.
					closing.contents = false;
					captureButtonsGrid.hitTestVisible.OnNext(false);
					var xs = selectionRectangles;
					while (xs.TailOrNull != null)
					{
						Tuple<StrokeProperties, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>>, bool> elem = xs.HeadOrDefault;
						StrokeProperties stroke = elem.Item1;
						stroke.visible.OnNext(false);
						xs = xs.TailOrNull;
					}
					return null;
				}

				if (state.Tag == EpicPen.MouseUtils.DragState.Tags.DragEnd)
				{
					Utils.trace("CaptureSurface.DragState.End");
					// dragInProgress is cleared only after 10 ms and on the window's dispatcher,
					// so if the mouse-up that ends this drag also reaches captureGrid's handler,
					// it still finds the flag set.
					System.Threading.Tasks.Task.Delay(10).ContinueWith(task => window.dispatch.OnNext(FSharpFunc<Unit, Unit>.FromConverter(unitVar =>
					{
						dragInProgress.contents = false;
						return null;
					})));
					captureButtonsGrid.hitTestVisible.OnNext(true);
					// The drag grid stops taking hits; ScreenshotModeFunc switches it back on the
					// next time region mode is entered.
					captureDragGrid.hitTestVisible.OnNext(false);
					// The pixel rect is recomputed from the same corners; a release under one
					// pixel in width or height counts as a click and goes to cancel, subject to
					// cancelCapture's guards.
					if (CaptureSurface.pointsToCaptureRect<Keys>(window, new Tuple<Point, Point>(startPoint, dragPoint)) == null)
					{
						return cancel.Invoke(null);
					}
					var points = new Tuple<Point, Point>(startPoint, dragPoint);
					CaptureSurface.completeSelectionWith<Keys, NativeBitmapImage>(captureButtonsRevealGrid, rectDragable, currentRect, pointsToCaptureRect, new FSharpOption<Tuple<Point, Point>>(points), showInsideRect);
					return null;
				}

				// Any other state is a move.
				CaptureSurface.updateDrag<Keys, NativeBitmapImage>(window, cutoutController, cutoutContainer, captureButtonsGrid, captureButtonsRevealGrid, captureDimensionsTopTextBlock, captureDimensionsBottomTextBlock, selectionRectangles, dragInProgress, startPoint, dragPoint, rect, captureRect, showInsideRect, null);
				return null;
			}
		}

		/// <summary>
		/// Multiplies both corners by the current uiScale to get pixel coordinates and keeps the
		/// drag state; its output feeds only the trace.
		/// </summary>
		internal sealed class ScaleDragPointsFunc<Keys> : FSharpFunc<Tuple<Point, Point, EpicPen.MouseUtils.DragState>, Tuple<Point, Point, EpicPen.MouseUtils.DragState>>
		{
			private readonly Window<Keys> window;

			internal ScaleDragPointsFunc(Window<Keys> window)
			{
				this.window = window;
			}

			public override Tuple<Point, Point, EpicPen.MouseUtils.DragState> Invoke(Tuple<Point, Point, EpicPen.MouseUtils.DragState> drag)
			{
				double scale = window.uiScale.Value;
				return new Tuple<Point, Point, EpicPen.MouseUtils.DragState>(CaptureSurface.scalePoint(scale, drag.Item1), CaptureSurface.scalePoint(scale, drag.Item2), drag.Item3);
			}
		}

		/// <summary>
		/// The filter predicate ignores the event and returns rectDragable's current value.
		/// </summary>
		internal sealed class RectDragableFunc : FSharpFunc<Tuple<Point, Point, EpicPen.MouseUtils.DragState>, bool>
		{
			private readonly BehaviorSubject<bool> rectDragable;

			internal RectDragableFunc(BehaviorSubject<bool> rectDragable)
			{
				this.rectDragable = rectDragable;
			}

			public override bool Invoke(Tuple<Point, Point, EpicPen.MouseUtils.DragState> drag)
			{
				return rectDragable.Value;
			}
		}

		internal sealed partial class LocalizedTextFunc : FSharpFunc<FSharpFunc<FSharpList<Tuple<ViewModel.Lang, string>>, string>, Tuple<string, FSharpOption<string>>>
		{
			/// <summary>
			/// Pairs of language and text, handed whole to each picker from langMap.
			/// </summary>
			internal readonly FSharpList<Tuple<ViewModel.Lang, string>> texts;

			internal LocalizedTextFunc(FSharpList<Tuple<ViewModel.Lang, string>> texts)
			{
				this.texts = texts;
			}

			/// <summary>
			/// The hot-key text of localizedText is not handed to this closure, so the second
			/// item is always None.
			/// </summary>
			public override Tuple<string, FSharpOption<string>> Invoke(FSharpFunc<FSharpList<Tuple<ViewModel.Lang, string>>, string> pick)
			{
				return new Tuple<string, FSharpOption<string>>(pick.Invoke(texts), null);
			}
		}

		internal sealed partial class ScaleRectFunc : FSharpFunc<FRect, FRect>
		{
			/// <summary>
			/// Factor applied to all four fields. At scale 1.5 the UI rect (10, 20, 50, 25) becomes
			/// the pixel rect (15, 30, 75, 37.5).
			/// </summary>
			internal readonly double scale;

			internal ScaleRectFunc(double scale)
			{
				this.scale = scale;
			}

			public override FRect Invoke(FRect r)
			{
				return new FRect(r.x * scale, r.y * scale, r.width * scale, r.height * scale);
			}
		}

		internal sealed partial class ExpandRectFunc : FSharpFunc<FRect, FRect>
		{
			/// <summary>
			/// Pixels added to the top-left offset and to each side length; pointsToCaptureRect
			/// uses −1.
			/// </summary>
			internal readonly double amount;

			internal ExpandRectFunc(double amount)
			{
				this.amount = amount;
			}

			/// <summary>
			/// Moves the top-left corner out by amount and grows the size by the same amount, so
			/// the bottom-right corner stays where it is. A negative amount shrinks the rect.
			/// </summary>
			public override FRect Invoke(FRect r)
			{
				return new FRect(r.x - amount, r.y - amount, r.width + amount, r.height + amount);
			}
		}

    }
}
}
