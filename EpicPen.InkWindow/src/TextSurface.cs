/*
 * Builds the text tool's layer. A click in text mode places a live text box, and typing fills it.
 * Losing window focus, or clicking elsewhere, commits that text as a fixed item on a separate
 * commit layer, where the eraser can hit-test and remove it. State lives in reactive subjects
 * wired together by subscriptions that are registered through addToDispList, plus a mutable list
 * of committed items paired with their UI elements, newest first. Each commit, erase or initial
 * load sends a full snapshot of the items to addNewUndoState, and each state arriving on
 * newUndoState rebuilds the commit layer from scratch.
 */
using static EpicPen.InkWindow;
using FSharp.Control.Reactive;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Subjects;

public static partial class TextSurface
{
	/// <summary>
	/// Maps a pen size to a scale factor exp(-0.9 + 0.67·n), where n comes from penSizeToNumber:
	/// Small gives about 0.79, Medium about 1.55, Large about 3.03, ExtraLarge about 5.93, and any
	/// other tag about 0.41. It is built once as an F# function value, so each caller shares the
	/// same instance.
	/// </summary>
	static readonly FSharpFunc<ViewModel.PenSize, double> sizeToNumFunc =
		FSharpFunc<ViewModel.PenSize, double>.FromConverter(x => Math.Exp(-0.9 + penSizeToNumber(x) * 0.67));

	/// <summary>
	/// Exposes the shared size-to-scale function; font sizes, caret sizes, the drag handle and the
	/// click offset all derive from it.
	/// </summary>
	public static FSharpFunc<ViewModel.PenSize, double> sizeToNum
	{
		get { return sizeToNumFunc; }
	}

	/// <summary>
	/// Wraps a C# Action as an F# function returning unit (null), so lambdas can be passed to
	/// robustSubscribe.
	/// </summary>
	static FSharpFunc<T, Unit> action<T>(Action<T> f) =>
		FSharpFunc<T, Unit>.FromConverter(x => { f(x); return null; });

	/// <summary>
	/// Wraps a C# Func as an F# function for the ObservableModule map and filter calls and the list
	/// helpers.
	/// </summary>
	static FSharpFunc<T, U> func<T, U>(Func<T, U> f) =>
		FSharpFunc<T, U>.FromConverter(x => f(x));

	/// <summary>
	/// Gives each pen size a step from 1 to 4, which sizeToNum feeds into its exponent.
	/// </summary>
	static double penSizeToNumber(ViewModel.PenSize penSize)
	{
		switch (penSize.Tag)
		{
			case ViewModel.PenSize.Tags.Small:			return 1.0;
			case ViewModel.PenSize.Tags.Medium:			return 2.0;
			case ViewModel.PenSize.Tags.Large:			return 3.0;
			case ViewModel.PenSize.Tags.ExtraLarge:		return 4.0;
			// Tags not listed here, such as VerySmall, fall to step 0, which still yields a
			// positive scale of about 0.41.
			default:									return 0.0;
		}
	}

	/// <summary>
	/// returns [left, top, right, bottom]
	/// </summary>
	public static Tuple<double, double, double, double> penSizeToMargin(ViewModel.PenSize penSize)
	{
		// -5 / 5.0 is -1, so left is 1 minus the scale; for Medium that is 1 - 1.55 ≈ -0.55.
		var left = (-5 / 5.0 * sizeToNum.Invoke(penSize)) - 1.0 + 2.0;
		// -45 / 5.0 * 1.0 is a fixed -9, independent of the pen size.
		var bottom = (-45 / 5.0 * 1.0);
		// -6 is kept for any tag not matched below, so those sizes get a second value of -9 - (-6)
		// = -3.
		var verticalOffset = -6.0;
		switch (penSize.Tag)
		{
			case ViewModel.PenSize.Tags.Small:			verticalOffset = -3.0; break;
			case ViewModel.PenSize.Tags.Medium:			verticalOffset = 5; break;
			case ViewModel.PenSize.Tags.Large:			verticalOffset = 20.0; break;
			case ViewModel.PenSize.Tags.ExtraLarge:		verticalOffset = 46.0; break;
			default:									break;
		}
		// The second element is -9 minus the size's offset: Small gives -6, Medium -14, Large -29
		// and ExtraLarge -55. The last two are always 0.
		return new Tuple<double, double, double, double>(left, (bottom - verticalOffset), 0, 0);
	}

	/// <summary>
	/// Turns a stored text item into a read-only text element. A caret-less box is set up with the
	/// item's colour, text, and font size scale × 30, and is placed by its container's margin at
	/// the item's position. The container is resized whenever the font size or the box's expected
	/// size changes. The subscription's disposable is not handed to any list here.
	/// </summary>
	public static CrossPlatformUI.Content<Keys, NativeBitmapImage> textItemToUIElement<Keys, NativeBitmapImage>(TextItem textItem)
	{
		var tb = CrossPlatformUI.createNewTextBox();
		tb.verticalAlignment.OnNext(CrossPlatformUI.VerticalTextAlignment.Top);
		var container = createNewContainerTB<Keys, NativeBitmapImage>();
		tb.caratVisible.OnNext(false);
		tb.color.OnNext(textItem.Color);
		container.margin.OnNext(Tuple.Create(textItem.Position.X, textItem.Position.Y, 0.0, 0.0));
		tb.fontSize.OnNext(sizeToNum.Invoke(textItem.Size) * 30.0);
		tb.fontWeight.OnNext(CrossPlatformUI.FontWeight.SemiBold);
		tb.fontFamily.OnNext("Segoe UI");
		tb.text.OnNext(textItem.Text);
		EpicPenCommonUtils.Utils.robustSubscribe(
			action<Tuple<double, Tuple<double, double>>>(tupledArg =>
			{
				// Width and height each get 20% of the font size added to the measured text size.
				// For example, a Medium font of about 46.6 adds about 9.3 to each.
				container.width.OnNext(FSharpOption<double>.Some(tupledArg.Item2.Item1 + (tupledArg.Item1 * 0.2)));
				container.height.OnNext(FSharpOption<double>.Some(tupledArg.Item2.Item2 + (tupledArg.Item1 * 0.2)));
			}),
			ObservableModule.combineLatest<double, Tuple<double, double>>(tb.fontSize, tb.expectedSize));
		return CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewTextBox(container, tb);
	}

	/// <summary>
	/// Runs the caret's blink as a chain of opacity animations. Each step is a (duration seconds,
	/// from, to) tuple taken from animData. When a step completes, the next step starts, and once
	/// the last step is done the chain restarts from anims. The chain stops at the next completion
	/// after the caret is hidden.
	/// </summary>
	static void animateCarat<Keys, NativeBitmapImage>(CrossPlatformUI.Container<Keys, NativeBitmapImage> carat, FSharpList<Tuple<double, double, double>> anims, FSharpList<Tuple<double, double, double>> animData)
	{
		// An F# list's tail is null only for the empty list, so this branch runs for any non-empty
		// step list.
		if (animData.TailOrNull != null)
		{
			var head = animData.HeadOrDefault;
			var rest = animData.TailOrNull;
			var duration = head.Item1;
			var fromOpacity = head.Item2;
			var toOpacity = head.Item3;
			var onCompleted = FSharpFunc<Unit, Unit>.FromConverter(_ =>
			{
				EpicPenCommonUtils.Utils.trace("animateCarat()");
				if (carat.visible.Value)
				{
					// With the two-step blink, after the fade-out the rest is [fade-in]. After the
					// fade-in the rest is empty, and its null tail selects anims to start over.
					animateCarat(carat, anims, rest.TailOrNull == null ? anims : rest);
				}
				return null;
			});
			var animation = new Tuple<CrossPlatformUI.Container<Keys, NativeBitmapImage>, CrossPlatformUI.AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, CrossPlatformUI.AnimationEase, Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>>
			(
				carat,
				CrossPlatformUI.AnimationType.Opacity,
				FSharpOption<double>.Some(fromOpacity),
				toOpacity,
				null,
				TimeSpan.FromSeconds(duration),
				CrossPlatformUI.AnimationEase.NewExpodential(7),
				new Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>(FSharpOption<FSharpFunc<Unit, Unit>>.Some(onCompleted))
			);
			// Sends one animation at a time. The completion callback is what chains the next step,
			// so nothing else drives the loop.
			carat.animate.OnNext(ListModule.Singleton(animation));
			return;
		}
		// An empty step list has nothing to animate and raises a match failure.
		throw new MatchFailureException("/Users/runner/work/1/s/EpicPenInkWindow/TextSurface.fs", 185, 22);
	}

	/// <summary>
	/// Guards the commit. If the live box holds the empty string, nothing is added and no undo
	/// state is pushed, so repeated focus losses with an empty box are harmless.
	/// </summary>
	static void liveTextBoxHasLostFocus<Keys, NativeBitmapImage>(
		BehaviorSubject<ViewModel.Color> penColor,
		FSharpFunc<TextItem[], Unit> addNewUndoState,
		FSharpRef<FSharpList<Tuple<TextItem, CrossPlatformUI.Content<Keys, NativeBitmapImage>>>> textItems,
		BehaviorSubject<ViewModel.PenSize> penSize,
		BehaviorSubject<double> liveTextGridVerticalOffset,
		CrossPlatformUI.TextBox liveTextTextBox,
		CrossPlatformUI.Container<Keys, NativeBitmapImage> liveTextGrid,
		BehaviorSubject<CrossPlatformUI.Content<Keys, NativeBitmapImage>[]> commitContents,
		Unit unitVar0)
	{
		if (string.Equals(liveTextTextBox.text.Value, ""))
		{
			return;
		}
		liveTextBoxHasLostFocusImpl<Keys, NativeBitmapImage>(penColor, addNewUndoState, textItems, penSize, liveTextGridVerticalOffset, liveTextTextBox, liveTextGrid, commitContents, null);
	}

	/// <summary>
	/// Commits the live text where it stands: the text box lies at (400, 400 - vertical offset)
	/// inside the live grid, so the item gets that point in surface coordinates, with the current
	/// pen size and colour. The box is then emptied and all items, newest first, become one undo
	/// state.
	/// </summary>
	static void liveTextBoxHasLostFocusImpl<Keys, NativeBitmapImage>(
		BehaviorSubject<ViewModel.Color> penColor,
		FSharpFunc<TextItem[], Unit> addNewUndoState,
		FSharpRef<FSharpList<Tuple<TextItem, CrossPlatformUI.Content<Keys, NativeBitmapImage>>>> textItems,
		BehaviorSubject<ViewModel.PenSize> penSize,
		BehaviorSubject<double> liveTextGridVerticalOffset,
		CrossPlatformUI.TextBox liveTextTextBox,
		CrossPlatformUI.Container<Keys, NativeBitmapImage> liveTextGrid,
		BehaviorSubject<CrossPlatformUI.Content<Keys, NativeBitmapImage>[]> commitContents,
		Unit unitVar0)
	{
		// The grid margin is read at commit time. Dragging and clicking both move the grid, so
		// this always reflects where the text currently shows.
		var gridMargin = liveTextGrid.margin.Value;
		var item = new TextItem(liveTextTextBox.text.Value, penSize.Value,
			new CrossPlatformUI.Point(gridMargin.Item1 + 400.0, gridMargin.Item2 + 400.0 - liveTextGridVerticalOffset.Value),
			ViewModel.Utils.VMColorToCPColor(penColor.Value));
		var element = textItemToUIElement<Keys, NativeBitmapImage>(item);
		CrossPlatformUI.addChild<Keys, NativeBitmapImage>(commitContents, element);
		// The new pair is prepended, which keeps the list newest first. The UI element is stored
		// alongside so the eraser can find the item from a hit-tested element.
		textItems.contents = FSharpList<Tuple<TextItem, CrossPlatformUI.Content<Keys, NativeBitmapImage>>>.Cons(new Tuple<TextItem, CrossPlatformUI.Content<Keys, NativeBitmapImage>>(item, element), textItems.contents);
		// Clearing the text feeds every text subscriber: the mirror block, liveTextItem, and the
		// drag handle, which hides once the text is empty.
		liveTextTextBox.text.OnNext("");
		// The undo stack receives the whole set of items, not just the new one, so each undo state
		// is self-contained.
		addNewUndoState.Invoke((
			from pair in textItems.contents
			select pair.Item1
		).ToArray());
	}

	/// <summary>
	/// The text box and text block containers.
	/// </summary>
	static CrossPlatformUI.Container<Keys, NativeBitmapImage> createNewContainerTB<Keys, NativeBitmapImage>() =>
		CrossPlatformUI.createNewContainerAlt<Keys, NativeBitmapImage>();

	/// <summary>
	/// The carat blinks while it is shown: half a second fading out, half a second fading in.
	/// </summary>
	static readonly FSharpList<Tuple<double, double, double>> caratBlink =
		ListModule.OfArray(new[] { Tuple.Create(0.5, 1.0, 0.0), Tuple.Create(0.5, 0.0, 1.0) });

	/// <summary>
	/// Showing the caret also starts its blink. Hiding it only sets the flag, and the running chain
	/// checks that flag when its current step ends.
	/// </summary>
	static void setTextCaratVisible<Keys, NativeBitmapImage>(CrossPlatformUI.Container<Keys, NativeBitmapImage> carat, bool visible)
	{
		carat.visible.OnNext(visible);
		if (visible)
		{
			animateCarat(carat, caratBlink, caratBlink);
		}
	}

	/// <summary>
	/// Builds a solid rectangle sized and coloured from the pen. It is not hit-testable, so it
	/// never intercepts the mouse. Both subscriptions are registered for disposal.
	/// </summary>
	static CrossPlatformUI.Container<Keys, NativeBitmapImage> createCarat<Keys, NativeBitmapImage>(
		BehaviorSubject<ViewModel.Color> penColor,
		FSharpFunc<IDisposable, Unit> addToDispList,
		BehaviorSubject<ViewModel.PenSize> penSize)
	{
		var rect = CrossPlatformUI.createNewContainerAlt<Keys, NativeBitmapImage>();
		rect.hitTestVisible.OnNext(false);
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<ViewModel.PenSize>(size =>
			{
				// Width is scale × 12 × 0.4 × 105/112. For Medium that is 1.55 × 4.5 ≈ 6.99.
				rect.width.OnNext(FSharpOption<double>.Some(sizeToNum.Invoke(size) * 12.0 * 0.4 * (105.0 / 112.0)));
				// Height is scale × 56 × 0.4 × 105/112 × 1.2. For Medium that is about 39.1,
				// roughly 5.6 times the width.
				rect.height.OnNext(FSharpOption<double>.Some(sizeToNum.Invoke(size) * 56.0 * 0.4 * (105.0 / 112.0) * 1.2));
			}),
			penSize));
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<ViewModel.Color>(col => rect.background.OnNext(FSharpOption<CrossPlatformUI.Color>.Some(ViewModel.Utils.VMColorToCPColor(col)))),
			penColor));
		return rect;
	}

	/// <summary>
	/// Assembles the text surface and returns three things: its root grid, a function that clears
	/// all committed text, and a function that lists the committed items newest first. The root
	/// holds a commit layer for fixed text and a preview container for the live box and cursor.
	/// Hit-testing switches between these two by brush mode, so the eraser works on the commit
	/// layer and the text tool on the preview.
	/// </summary>
	public static Tuple<CrossPlatformUI.Content<Keys, NativeBitmapImage>, FSharpFunc<Unit, Unit>, FSharpFunc<Unit, IEnumerable<TextItem>>> createTextSurface<Keys, NativeBitmapImage>(
		IEnumerable<TextItem> initialTextItems,
		BehaviorSubject<ViewModel.BrushMode> brushMode,
		BehaviorSubject<bool> windowHasFocus,
		ViewModel.ToolsViewModel viewModel,
		BehaviorSubject<bool> toolsTrackTheirOwnSize,
		BehaviorSubject<ViewModel.Color> penColor,
		IObservable<TextItem[]> newUndoState,
		FSharpFunc<TextItem[], Unit> addNewUndoState,
		IObservable<CrossPlatformUI.Point> eraseMousePos,
		CrossPlatformUI.Container<Keys, NativeBitmapImage> windowContainer,
		Images.ImageProvider<NativeBitmapImage> images,
		FSharpFunc<IDisposable, Unit> addToDispList)
	{

		// This is the preview container; its contents are held in resultContents.
		var container = CrossPlatformUI.createNewContainerAlt<Keys, NativeBitmapImage>();
		var resultContents = new BehaviorSubject<CrossPlatformUI.Content<Keys, NativeBitmapImage>[]>(new CrossPlatformUI.Content<Keys, NativeBitmapImage>[] { });
		container.name.OnNext(FSharpOption<string>.Some("previewCanvasContainer"));

		// The commit layer; commitContents is the array its children are rendered from, and every
		// commit, erase and undo rewrites it.
		var commitLayer = CrossPlatformUI.createNewContainerAlt<Keys, NativeBitmapImage>();
		var commitContents = new BehaviorSubject<CrossPlatformUI.Content<Keys, NativeBitmapImage>[]>(new CrossPlatformUI.Content<Keys, NativeBitmapImage>[] { });
		commitLayer.name.OnNext(FSharpOption<string>.Some("commitCanvasContainer"));

		// Committed items paired with their elements, newest first. It is shared by the commit,
		// erase, undo-restore and getter paths.
		var textItems = new FSharpRef<FSharpList<Tuple<TextItem, CrossPlatformUI.Content<Keys, NativeBitmapImage>>>>(FSharpList<Tuple<TextItem, CrossPlatformUI.Content<Keys, NativeBitmapImage>>>.Empty);

		// Events on these two subjects, like selection changes, make the text caret's position be
		// recomputed.
		var textBoxHasFocus = new System.Reactive.Subjects.Subject<object>();
		var penSizeDelayed = new System.Reactive.Subjects.Subject<ViewModel.PenSize>();

		// Tracks whether the mouse is over the preview container, to decide when to show the
		// follow-the-mouse cursor.
		var isMouseOnSurface = new BehaviorSubject<bool>(false);
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(action<CrossPlatformUI.MouseArgs>(args => isMouseOnSurface.OnNext(true)), container.mouseEnter));
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(action<CrossPlatformUI.MouseArgs>(args => isMouseOnSurface.OnNext(false)), container.mouseLeave));

		// Starts as Medium. The next value is TextSize when toolsTrackTheirOwnSize is true and
		// PenSize otherwise. Brush mode only takes part so that a mode change re-emits the current
		// choice; it never changes which size is picked.
		var penSize = new BehaviorSubject<ViewModel.PenSize>(ViewModel.PenSize.Medium);
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<ViewModel.PenSize>(size => penSize.OnNext(size)),
			ObservableModule.map(
				func<Tuple<bool, Tuple<ViewModel.BrushMode, Tuple<ViewModel.PenSize, ViewModel.PenSize>>>, ViewModel.PenSize>(x => x.Item1 ? x.Item2.Item2.Item2 : x.Item2.Item2.Item1),
				ObservableModule.combineLatest<bool, Tuple<ViewModel.BrushMode, Tuple<ViewModel.PenSize, ViewModel.PenSize>>>(
					toolsTrackTheirOwnSize,
					ObservableModule.combineLatest<ViewModel.BrushMode, Tuple<ViewModel.PenSize, ViewModel.PenSize>>(
						viewModel.BrushMode,
						ObservableModule.combineLatest<ViewModel.PenSize, ViewModel.PenSize>(viewModel.PenSize, viewModel.TextSize))))));

		// Two carets are built from the same pen state. cursorRect follows the mouse over the
		// surface, and textCarat sits inside the live box and blinks.
		var cursorRect = createCarat<Keys, NativeBitmapImage>(penColor, addToDispList, penSize);
		var textCarat = createCarat<Keys, NativeBitmapImage>(penColor, addToDispList, penSize);

		// Lifts the live text box by 20% of the caret line's height, so the typed text lines up
		// with the click point.
		var liveTextGridVerticalOffset = new BehaviorSubject<double>(0.0);

		var textBox = CrossPlatformUI.createNewTextBox();
		textBox.verticalAlignment.OnNext(CrossPlatformUI.VerticalTextAlignment.Top);
		var textBoxContainer = createNewContainerTB<Keys, NativeBitmapImage>();
		// The box sits at (400, 400) inside the live grid, and the grid is moved by -400, so the
		// box lands on the chosen surface point.
		textBoxContainer.margin.OnNext(Tuple.Create(400.0, 400.0, 0.0, 0.0));
		textBox.caratVisible.OnNext(false);
		textBox.fontFamily.OnNext("Segoe UI");
		textBox.fontWeight.OnNext(CrossPlatformUI.FontWeight.SemiBold);
		textBox.color.OnNext(CrossPlatformUI.Colors.black);
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<Tuple<double, Tuple<double, double>>>(tupledArg =>
			{
				textBoxContainer.width.OnNext(FSharpOption<double>.Some(tupledArg.Item2.Item1 + (tupledArg.Item1 * 0.2)));
				// Unlike committed items, the live box's height adds twice the font size rather
				// than 20%. With a Medium font of about 46.6 that is about 93 below the text.
				textBoxContainer.height.OnNext(FSharpOption<double>.Some(tupledArg.Item2.Item2 + (tupledArg.Item1 * 2.0)));
			}),
			ObservableModule.combineLatest<double, Tuple<double, double>>(textBox.fontSize, textBox.expectedSize)));
		// Mirrors the live text's text, size, position and colour, updating whenever any of these
		// changes.
		var liveTextItem = new FSharpRef<TextItem>(new TextItem("", ViewModel.PenSize.VerySmall, CrossPlatformUI.zeroPoint, CrossPlatformUI.Colors.black));

		var textBlock = CrossPlatformUI.createNewTextBox();
		textBlock.verticalAlignment.OnNext(CrossPlatformUI.VerticalTextAlignment.Top);
		// A caret-less copy of the live text that is not hit-testable; its text and font size
		// follow the live box.
		var textBlockContainer = createNewContainerTB<object, object>();
		textBlock.caratVisible.OnNext(false);
		textBlock.fontFamily.OnNext("Segoe UI");
		textBlock.fontWeight.OnNext(CrossPlatformUI.FontWeight.SemiBold);
		textBlockContainer.hitTestVisible.OnNext(false);

		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<string>(str =>
			{
				textBlock.text.OnNext(str);
				// TextItem is rebuilt with only the text replaced, so the other three fields keep
				// their latest values.
				liveTextItem.contents = new TextItem(str, liveTextItem.contents.Size, liveTextItem.contents.Position, liveTextItem.contents.Color);
			}),
			textBox.text));

		// The blinking caret shows only while the brush mode is Text and the window has focus, and
		// it hides as soon as either turns false.
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<bool>(showCarat =>
			{
				EpicPenCommonUtils.Utils.trace("TextSurface.setTextCaratVisible " + (showCarat ? "true" : "false"));
				setTextCaratVisible<Keys, NativeBitmapImage>(textCarat, showCarat);
			}),
			ObservableModule.map(
				func<Tuple<bool, bool>, bool>(x => x.Item2 && x.Item1),
				ObservableModule.combineLatest<bool, bool>(
					ObservableModule.map(func<ViewModel.BrushMode, bool>(bm => bm.Equals(ViewModel.BrushMode.Text)), brushMode),
					windowHasFocus))));

		// Places the text caret at the character where the selection starts, or at index 0 if
		// there is no selection. The recomputation is triggered by selection changes, delayed
		// pen-size changes and textBoxHasFocus. The seeded BehaviorSubject emits once at
		// subscription, so the caret is positioned immediately.
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<bool>(animate =>
			{
				var rect = textBox.getRectFromCharacterIndex.Value.Invoke(OptionModule.DefaultValue(Tuple.Create(0, 0), textBox.selection.Value).Item1);
				var left = rect.Item1;
				var top = rect.Item2;
				var height = rect.Item4;
				// An infinite left edge means no usable character rectangle, so the caret goes to
				// the box's origin with zero height, and the vertical offset becomes 0.
				if (double.IsInfinity(left))
				{
					left = 0.0;
					top = 0.0;
					height = 0.0;
				}
				EpicPenCommonUtils.Utils.trace("TextSurface.move text carat");
				// For example, a line height of 50 gives an offset of 10, and later placements
				// raise the box by that much.
				liveTextGridVerticalOffset.OnNext(height * 0.2);
				textCarat.margin.OnNext(Tuple.Create(left, top, 0.0, 0.0));
			}),
			System.Reactive.Linq.Observable.Merge(
				System.Reactive.Linq.Observable.Merge(
					System.Reactive.Linq.Observable.Merge(
						ObservableModule.map(func<FSharpOption<Tuple<int, int>>, bool>(_ => true), textBox.selection),
						ObservableModule.map(func<ViewModel.PenSize, bool>(_ => false), penSizeDelayed)),
					ObservableModule.map(func<object, bool>(_ => false), textBoxHasFocus)),
				new BehaviorSubject<bool>(false))));

		//the live text container which appears while typing, it has its own z-index because we want to add the committed text to canvasContainer separately
		var liveTextGrid = CrossPlatformUI.createNewContainerAlt<Keys, NativeBitmapImage>();
		// The live grid's children, added further down: the text box, the caret grid and the drag
		// handle.
		var liveTextGridContents = new BehaviorSubject<CrossPlatformUI.Content<Keys, NativeBitmapImage>[]>(new CrossPlatformUI.Content<Keys, NativeBitmapImage>[] { });
		liveTextGrid.name.OnNext(FSharpOption<string>.Some("liveTextGrid"));

		// This round handle lets the live text be dragged. Its 60 × 60 size is replaced as soon as
		// the pen-size subscription runs.
		var moveCircle = CrossPlatformUI.createNewContainerAlt<Keys, NativeBitmapImage>();
		moveCircle.width.OnNext(FSharpOption<double>.Some(60.0));
		moveCircle.height.OnNext(FSharpOption<double>.Some(60.0));

		// Dragging starts on a press on the handle. It ends on a release over the handle or over
		// the preview container.
		var isDragging = new BehaviorSubject<bool>(false);
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<bool>(dragging => isDragging.OnNext(dragging)),
			System.Reactive.Linq.Observable.Merge(
				System.Reactive.Linq.Observable.Merge(
					ObservableModule.map(func<CrossPlatformUI.MouseArgs, bool>(_ => true), moveCircle.mouseDown),
					ObservableModule.map(func<CrossPlatformUI.MouseArgs, bool>(_ => false), moveCircle.mouseUp)),
				ObservableModule.map(func<CrossPlatformUI.MouseArgs, bool>(_ => false), container.mouseUp))));

		// Moves the live grid while dragging. On press, the point is converted to surface
		// coordinates by adding the grid and handle margins, and the grid origin is saved. Each
		// move then shifts the grid by the distance moved. For example, origin (-100, -50), press
		// at (320, 370), mouse at (340, 360) gives (-80, -60).
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<Tuple<CrossPlatformUI.Point, Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point>>>(tupledArg =>
			{
				var mousePos = tupledArg.Item1;
				var mouseDownPos = tupledArg.Item2.Item1;
				var gridOrigin = tupledArg.Item2.Item2;
				var x = gridOrigin.X - (mouseDownPos.X - mousePos.X);
				var y = gridOrigin.Y - (mouseDownPos.Y - mousePos.Y);
				// The box is re-seated at (400, 400 - offset) so the latest vertical offset
				// applies while moving.
				textBoxContainer.margin.OnNext(Tuple.Create(400.0, 400.0 - liveTextGridVerticalOffset.Value, 0.0, 0.0));
				EpicPenCommonUtils.Utils.trace(string.Format(CultureInfo.InvariantCulture, "moveCircle.mouseDown-liveTextGrid.margin.OnNext ({0:F6}, {1:F6})", x - 400.0, y - 400.0));
				liveTextGrid.margin.OnNext(Tuple.Create(x, y, 0.0, 0.0));
				// The item's position is the grid margin plus 400, matching where the box sits
				// inside the grid.
				liveTextItem.contents = new TextItem(liveTextItem.contents.Text, liveTextItem.contents.Size, new CrossPlatformUI.Point(x + 400.0, y + 400.0), liveTextItem.contents.Color);
			}),
			ObservableModule.filter(
				func<Tuple<CrossPlatformUI.Point, Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point>>, bool>(_ => isDragging.Value),
				ObservableModule.combineLatest<CrossPlatformUI.Point, Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point>>(
					ObservableModule.map(func<CrossPlatformUI.MouseArgs, CrossPlatformUI.Point>(args => args.point), container.mouseMove),
					ObservableModule.map(
						func<CrossPlatformUI.MouseArgs, Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point>>(args =>
						{
							var gridMargin = liveTextGrid.margin.Value;
							var circleMargin = moveCircle.margin.Value;
							return new Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point>(
								new CrossPlatformUI.Point(args.point.X + gridMargin.Item1 + circleMargin.Item1, args.point.Y + gridMargin.Item2 + circleMargin.Item2),
								new CrossPlatformUI.Point(gridMargin.Item1, gridMargin.Item2));
						}),
						moveCircle.mouseDown)))));

		moveCircle.name.OnNext(FSharpOption<string>.Some("moveCircle"));
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(action<CrossPlatformUI.MouseArgs>(args => args.setHandled.Invoke(null)), moveCircle.mouseDown));
		// The handle shows only while the live box holds text.
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(action<string>(str => moveCircle.visible.OnNext(str.Length > 0)), textBox.text));
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<ViewModel.PenSize>(size =>
			{
				// The handle scale never drops below 3. Small and Medium use 3, while ExtraLarge
				// uses about 5.93.
				var multiplier = Math.Max(3, sizeToNum.Invoke(size));
				textBox.fontSize.OnNext(sizeToNum.Invoke(size) * 30);
				textBlock.fontSize.OnNext(sizeToNum.Invoke(size) * 30);
				// The diameter is scale × 12: 36 for Small and Medium, about 71.2 for ExtraLarge.
				moveCircle.width.OnNext(FSharpOption<double>.Some(multiplier * (60.0 / 5)));
				moveCircle.height.OnNext(FSharpOption<double>.Some(multiplier * (60.0 / 5)));
				// Offsetting by scale × 15 puts the handle up and left of the box at (400, 400).
				// For Medium it spans 355 to 391 on both axes.
				moveCircle.margin.OnNext(Tuple.Create(400 - (multiplier * (75.0 / 5)), 400 - (multiplier * (75.0 / 5)), 0.0, 0.0));
				liveTextItem.contents = new TextItem(liveTextItem.contents.Text, size, liveTextItem.contents.Position, liveTextItem.contents.Color);
				// This is emitted after the new font size is set, so the caret recomputation
				// measures the resized text.
				penSizeDelayed.OnNext(size);
			}),
			penSize));

		var moveCircleContents = new BehaviorSubject<CrossPlatformUI.Content<Keys, NativeBitmapImage>[]>(new CrossPlatformUI.Content<Keys, NativeBitmapImage>[] { });
		// The handle is drawn as an ellipse in the pen colour with a white cross image on top.
		// Both are sized to the handle, and the cross ignores hits so presses reach the handle.
		var moveCircleCircle = CrossPlatformUI.createNewContainer<Keys, NativeBitmapImage>();
		CrossPlatformUI.EpicPenUIImplementationUtils.bindContainerSize<Keys, NativeBitmapImage>(moveCircle, moveCircleCircle);
		CrossPlatformUI.addChild<Keys, NativeBitmapImage>(moveCircleContents, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewEllipse(moveCircleCircle));
		var moveCircleCross = CrossPlatformUI.createNewContainer<Keys, NativeBitmapImage>();
		CrossPlatformUI.EpicPenUIImplementationUtils.bindContainerSize<Keys, NativeBitmapImage>(moveCircle, moveCircleCross);
		moveCircleCross.hitTestVisible.OnNext(false);
		CrossPlatformUI.addChild<Keys, NativeBitmapImage>(moveCircleContents, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewImage(
			moveCircleCross,
			new BehaviorSubject<FSharpOption<CrossPlatformUI.BitmapImage<NativeBitmapImage>>>(FSharpOption<CrossPlatformUI.BitmapImage<NativeBitmapImage>>.Some(images.getSinglePixelNativeImage(CrossPlatformUI.Colors.white, "cross")))));
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<ViewModel.Color>(col =>
			{
				textBox.color.OnNext(ViewModel.Utils.VMColorToCPColor(col));
				moveCircleCircle.background.OnNext(FSharpOption<CrossPlatformUI.Color>.Some(ViewModel.Utils.VMColorToCPColor(col)));
				liveTextItem.contents = new TextItem(liveTextItem.contents.Text, liveTextItem.contents.Size, liveTextItem.contents.Position, ViewModel.Utils.VMColorToCPColor(col));
			}),
			penColor));

		// The caret grid shares the text box's (400, 400) offset and the live grid's size. The
		// caret's margin is the character rectangle measured in the box's own coordinates.
		var caratGrid = CrossPlatformUI.createNewContainerAlt<Keys, NativeBitmapImage>();
		var caratGridContents = new BehaviorSubject<CrossPlatformUI.Content<Keys, NativeBitmapImage>[]>(new CrossPlatformUI.Content<Keys, NativeBitmapImage>[] { });
		caratGrid.margin.OnNext(Tuple.Create(400.0, 400.0, 0.0, 0.0));
		CrossPlatformUI.addChild<Keys, NativeBitmapImage>(caratGridContents, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewRectangle(textCarat, new BehaviorSubject<double>(0)));

		// True while the mouse is over the live grid. The cursor rectangle hides there, so it
		// doesn't overlap the live box.
		var isMouseOverTextBox = new BehaviorSubject<bool>(false);
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(action<CrossPlatformUI.MouseArgs>(args => isMouseOverTextBox.OnNext(true)), liveTextGrid.mouseEnter));
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(action<CrossPlatformUI.MouseArgs>(args => isMouseOverTextBox.OnNext(false)), liveTextGrid.mouseLeave));
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(action<bool>(s => EpicPenCommonUtils.Utils.trace("isMouseOverTextBox: " + (s ? "true" : "false"))), isMouseOverTextBox));
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(action<bool>(s => EpicPenCommonUtils.Utils.trace("isMouseOnSurface: " + (s ? "true" : "false"))), isMouseOnSurface));
		// The mouse-following rectangle shows only in Text mode, with the mouse on the surface but
		// not over the live grid.
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<bool>(cursorVisible => cursorRect.visible.OnNext(cursorVisible)),
			ObservableModule.map(
				func<Tuple<bool, bool>, bool>(x => x.Item1 && x.Item2),
				ObservableModule.combineLatest<bool, bool>(
					ObservableModule.map(func<ViewModel.BrushMode, bool>(bm => bm.Equals(ViewModel.BrushMode.Text)), brushMode),
					ObservableModule.map(
						func<Tuple<bool, bool>, bool>(x => !x.Item1 && x.Item2),
						ObservableModule.combineLatest<bool, bool>(isMouseOverTextBox, isMouseOnSurface))))));

		CrossPlatformUI.EpicPenUIImplementationUtils.bindContainerSize<Keys, NativeBitmapImage>(liveTextGrid, caratGrid);
		CrossPlatformUI.addChild<Keys, NativeBitmapImage>(liveTextGridContents, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewTextBox(textBoxContainer, textBox));
		CrossPlatformUI.addChild<Keys, NativeBitmapImage>(liveTextGridContents, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewGrid(caratGrid, caratGridContents));
		CrossPlatformUI.addChild<Keys, NativeBitmapImage>(liveTextGridContents, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewGrid(moveCircle, moveCircleContents));

		// The live grid is 400 larger than the preview container on each axis to allow for its
		// -400 shift. For example, an 800 × 600 container gives a 1200 × 1000 grid. Unset sizes
		// are skipped.
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<Tuple<double, double>>(size =>
			{
				liveTextGrid.width.OnNext(FSharpOption<double>.Some(size.Item2 + 400));
				liveTextGrid.height.OnNext(FSharpOption<double>.Some(size.Item1 + 400));
			}),
			ObservableModule.combineLatest<double, double>(
				ObservableModule.map(func<FSharpOption<double>, double>(h => h.Value), ObservableModule.filter(func<FSharpOption<double>, bool>(h => h != null), container.height)),
				ObservableModule.map(func<FSharpOption<double>, double>(w => w.Value), ObservableModule.filter(func<FSharpOption<double>, bool>(w => w != null), container.width)))));

		CrossPlatformUI.addChild<Keys, NativeBitmapImage>(resultContents, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewGrid(liveTextGrid, liveTextGridContents));
		CrossPlatformUI.addChild<Keys, NativeBitmapImage>(resultContents, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewRectangle(cursorRect, new BehaviorSubject<double>(0)));

		// The I-beam cursor shows over the preview container; cursorRect tracks the same point.
		container.cursor.OnNext(FSharpOption<CrossPlatformUI.Cursor>.Some(CrossPlatformUI.Cursor.IBeam));
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<CrossPlatformUI.MouseArgs>(args => cursorRect.margin.OnNext(Tuple.Create(args.point.X, args.point.Y, 0.0, 0.0))),
			container.mouseMove));

		// Erases committed text. The point can come from the eraser feed, a press on the commit
		// layer, or a left-button drag across it. A hit in Eraser mode drops the element from the
		// rendered children and from textItems, then pushes a new undo state. A miss, or any other
		// mode, changes nothing.
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<CrossPlatformUI.Point>(pos =>
			{
				var hit = commitLayer.inputHitTest.Value.Invoke(pos);
				if (hit == null)
				{
					return;
				}
				var content = hit.Value;
				if (brushMode.Value.Equals(ViewModel.BrushMode.Eraser))
				{
					commitContents.OnNext(ArrayModule.Filter(
						func<CrossPlatformUI.Content<Keys, NativeBitmapImage>, bool>(x => !content.Equals(x, LanguagePrimitives.GenericEqualityComparer)),
						commitContents.Value));
					// Items are matched by their stored element, so only the hit item's entry is
					// removed, even if another item has identical text.
					textItems.contents = ListModule.Filter(
						func<Tuple<TextItem, CrossPlatformUI.Content<Keys, NativeBitmapImage>>, bool>(tup => !tup.Item2.Equals(content, LanguagePrimitives.GenericEqualityComparer)),
						textItems.contents);
					addNewUndoState.Invoke(
						ListModule.ToArray(
							ListModule.Map(
								func<Tuple<TextItem, CrossPlatformUI.Content<Keys, NativeBitmapImage>>, TextItem>(tup => tup.Item1),
								textItems.contents
							)));
				}
			}),
			System.Reactive.Linq.Observable.Merge(
				System.Reactive.Linq.Observable.Merge(
					eraseMousePos,
					ObservableModule.map(func<CrossPlatformUI.MouseArgs, CrossPlatformUI.Point>(args => args.point), commitLayer.mouseDown)),
				ObservableModule.map(
					func<CrossPlatformUI.MouseArgs, CrossPlatformUI.Point>(args => args.point),
					ObservableModule.filter(func<CrossPlatformUI.MouseArgs, bool>(args => args.leftButtonDown), commitLayer.mouseMove)))));

		// Each initial item is prepended, so the list ends up in reverse input order. For example,
		// [a, b] becomes [b, a], matching the newest-first order used for commits.
		foreach (var ti in initialTextItems)
		{
			var newControl = textItemToUIElement<Keys, NativeBitmapImage>(ti);
			CrossPlatformUI.addChild<Keys, NativeBitmapImage>(commitContents, newControl);
			textItems.contents = FSharpList<Tuple<TextItem, CrossPlatformUI.Content<Keys, NativeBitmapImage>>>.Cons(new Tuple<TextItem, CrossPlatformUI.Content<Keys, NativeBitmapImage>>(ti, newControl), textItems.contents);
		}
		// Pushes one undo state for the loaded items, even when there are none.
		addNewUndoState.Invoke((
			from item in textItems.contents
			select item.Item1
		).ToArray());

		// Losing window focus commits any non-empty live text.
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<bool>(x => liveTextBoxHasLostFocus<Keys, NativeBitmapImage>(penColor, addNewUndoState, textItems, penSize, liveTextGridVerticalOffset, textBox, liveTextGrid, commitContents, null)),
			ObservableModule.filter(func<bool, bool>(value => !value), windowHasFocus)));

		// In Text mode, a press on the surface first commits the current text, then moves the live
		// box to the press point and focuses it.
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<CrossPlatformUI.MouseArgs>(args =>
			{
				if (brushMode.Value.Equals(ViewModel.BrushMode.Text))
				{
					liveTextBoxHasLostFocus<Keys, NativeBitmapImage>(penColor, addNewUndoState, textItems, penSize, liveTextGridVerticalOffset, textBox, liveTextGrid, commitContents, null);
					// The horizontal point is nudged by scale - 2 (5 / 5.0 is 1). A Medium press
					// at (500, 300) gives x ≈ 499.55.
					var x = args.point.X + 5 / 5.0 * sizeToNum.Invoke(penSize.Value) - 2.0;
					var y = args.point.Y;
					textBoxContainer.margin.OnNext(Tuple.Create(400.0, 400.0 - liveTextGridVerticalOffset.Value, 0.0, 0.0));
					EpicPenCommonUtils.Utils.trace(string.Format(CultureInfo.InvariantCulture, "previewCanvasContainer.mouseDown-liveTextGrid.margin.OnNext ({0:F6}, {1:F6})", x - 400.0, y - 400.0));
					// Shifting by -400 cancels the box's (400, 400) seat. The Medium example gives
					// a margin of (99.55, -100).
					liveTextGrid.margin.OnNext(Tuple.Create(x - 400.0, y - 400.0, 0.0, 0.0));
					liveTextItem.contents = new TextItem(liveTextItem.contents.Text, liveTextItem.contents.Size, new CrossPlatformUI.Point(x, y), liveTextItem.contents.Color);
					textBox.focus.OnNext(null);
				}
			}),
			container.mouseDown));

		// A background value must be set
		container.background.OnNext(FSharpOption<CrossPlatformUI.Color>.Some(CrossPlatformUI.Colors.transparent));
		var textSurfaceGrid = CrossPlatformUI.createNewContainerAlt<Keys, NativeBitmapImage>();
		var result = new BehaviorSubject<CrossPlatformUI.Content<Keys, NativeBitmapImage>[]>(new CrossPlatformUI.Content<Keys, NativeBitmapImage>[] { });
		textSurfaceGrid.name.OnNext(FSharpOption<string>.Some("textSurfaceGrid"));
		// The surface grid takes the window's size once, at creation.
		textSurfaceGrid.width.OnNext(windowContainer.width.Value);
		textSurfaceGrid.height.OnNext(windowContainer.height.Value);
		// The commit layer is hit-testable only for the eraser, and the preview only for the text
		// tool, so each mode's input reaches its own layer.
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<bool>(enabled => commitLayer.hitTestVisible.OnNext(enabled)),
			ObservableModule.map(func<ViewModel.BrushMode, bool>(bm => bm.Equals(ViewModel.BrushMode.Eraser)), brushMode)));
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<bool>(enabled => container.hitTestVisible.OnNext(enabled)),
			ObservableModule.map(func<ViewModel.BrushMode, bool>(bm => bm.Equals(ViewModel.BrushMode.Text)), brushMode)));
		// Clears committed text and its elements without pushing an undo state.
		FSharpFunc<Unit, Unit> emptyTheTextSurface = FSharpFunc<Unit, Unit>.FromConverter(_unitVar0 =>
		{
			commitContents.OnNext(new CrossPlatformUI.Content<Keys, NativeBitmapImage>[] { });
			textItems.contents = FSharpList<Tuple<TextItem, CrossPlatformUI.Content<Keys, NativeBitmapImage>>>.Empty;
			return null;
		});
		// Lists the committed items newest first, as stored.
		FSharpFunc<Unit, IEnumerable<TextItem>> textAreaTextToArray = FSharpFunc<Unit, IEnumerable<TextItem>>.FromConverter(_ =>
		{
			return ListModule.Map(func<Tuple<TextItem, CrossPlatformUI.Content<Keys, NativeBitmapImage>>, TextItem>(x => x.Item1), textItems.contents);
		});
		// Restores an undo state by discarding all committed elements and building new ones in the
		// state's array order. Snapshots are taken newest first, so restoring keeps that order.
		addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe(
			action<TextItem[]>(textState =>
			{
				commitContents.OnNext(new CrossPlatformUI.Content<Keys, NativeBitmapImage>[] { });
				textItems.contents = FSharpList<Tuple<TextItem, CrossPlatformUI.Content<Keys, NativeBitmapImage>>>.Empty;
				var newTextItems = ListModule.OfSeq(
									from ti in textState
									select new Tuple<TextItem, CrossPlatformUI.Content<Keys, NativeBitmapImage>>(ti, textItemToUIElement<Keys, NativeBitmapImage>(ti)));
				foreach (var i in newTextItems)
				{
					CrossPlatformUI.addChild<Keys, NativeBitmapImage>(commitContents, i.Item2);
				}
				textItems.contents = newTextItems;
			}),
			newUndoState));
		// Both the commit layer and the preview container follow the surface grid's size.
		CrossPlatformUI.EpicPenUIImplementationUtils.bindContainerSize<Keys, NativeBitmapImage>(textSurfaceGrid, commitLayer);
		CrossPlatformUI.EpicPenUIImplementationUtils.bindContainerSize<Keys, NativeBitmapImage>(textSurfaceGrid, container);
		CrossPlatformUI.addChild<Keys, NativeBitmapImage>(result, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewGrid(commitLayer, commitContents));
		CrossPlatformUI.addChild<Keys, NativeBitmapImage>(result, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewGrid(container, resultContents));
		// Returns the root grid holding both layers, the clear function and the item getter.
		return new Tuple<CrossPlatformUI.Content<Keys, NativeBitmapImage>, FSharpFunc<Unit, Unit>, FSharpFunc<Unit, IEnumerable<TextItem>>>(
			CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewGrid(textSurfaceGrid, result),
			emptyTheTextSurface,
			textAreaTextToArray);
	}
}
