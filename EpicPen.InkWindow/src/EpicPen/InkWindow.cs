/*
 * Builds one screen's overlay ink window as a tree of reactive UI content and defines the small
 * function objects that its subscriptions call. loadInkWindow creates the window and a root grid
 * that holds only the whiteboard layer at first. It then appends the text, ink, shapes, capture
 * and border-marker layers in one push. Named containers are found later by a depth-first search
 * over union fields. Every subscription's IDisposable is prepended to one shared list, which the
 * returned DisposeAll disposes. Ink and text changes become undo states through the caller's
 * addNewUndoState, and a shared undoInProgress flag stops stroke restores and clears from
 * recording states of their own.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using System.Collections;
using EpicPen;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ViewModel;
using static CrossPlatformUI;
using FSharp.Control.Reactive;
using static InkSurface;
using EpicPenCommonUtils;
using static ShapesSurface;
using Microsoft.FSharp.Reflection;
using System.Globalization;
using Microsoft.FSharp.Collections;
using Color = CrossPlatformUI.Color;
using Utils = EpicPenCommonUtils.Utils;

namespace EpicPen
{
  public static partial class InkWindow 
  {
    /// <summary>
    /// Subscribes MouseWheelSizeChange to the wheel deltas of elem and passes the subscription to
    /// addToDispList, so disposing the window also ends it.
    /// </summary>
    internal static void mouseWheelSubscription<Keys, NativeBitmapImage>(LoadInkWindowParams<Keys, NativeBitmapImage> pars, FSharpFunc<IDisposable, Unit> addToDispList, Container<Keys, NativeBitmapImage> elem) 
    {
      addToDispList.Invoke(Utils.robustSubscribe<double>(new InkWindow.MouseWheelSizeChange<Keys, NativeBitmapImage>(pars), elem.mouseWheel));
    }
    /// <summary>
    /// Reads the case name of an F# union value by reflection, for trace text. The case's fields
    /// are ignored, so a brush mode in its Cursor case gives "Cursor" whatever it carries.
    /// </summary>
    internal static string CleanedUpName<T>(T x) 
    {
      return FSharpValue.GetUnionFields(x, typeof(T), null).Item1.Name;
    }

    /// <summary>
    /// The text of the named element, which must be a TextBlock.
    /// </summary>
    internal static TextBlock getTextBlock<Keys, NativeBitmapImage>(FSharpFunc<string, Content<Keys, NativeBitmapImage>> getContent, string name)
    {
      // The hard cast throws InvalidCastException when the named element is another kind of
      // content. Item2 is the TextBlock stored beside the element's container.
      return ((Content<Keys, NativeBitmapImage>.TextBlock)getContent.Invoke(name)).Item2;
    }

    /// <summary>
    /// Maps a point of the unit circle onto the ellipse with centre origin and the given radii.
    /// </summary>
    internal static Point scaleCirclePoint(double height, double width, Point origin, Point p)
    {
      // Each axis is scaled separately. For example, unit point (0,1) with origin (10,20), width 5
      // and height 3 gives (10, 20 + 1*3) = (10,23).
      return new Point(origin.X + p.X * width, origin.Y + p.Y * height);
    }

    /// <summary>
    /// The element under content whose container is named name, searched depth first through
    /// the child lists; None when there is none.
    /// </summary>
    internal static FSharpOption<Content<Keys, NativeBitmapImage>> findNamed<Keys, NativeBitmapImage>(string name, Content<Keys, NativeBitmapImage> content)
    {
      // Reads all fields of the element's current union case. Below, only fields that are
      // BehaviorSubjects of one child or of a child array are searched.
      object[] fields = FSharpValue.GetUnionFields(content, typeof(Content<Keys, NativeBitmapImage>), null).Item2;
      Container<Keys, NativeBitmapImage> container = unionField<Container<Keys, NativeBitmapImage>, Keys, NativeBitmapImage>(content);
      // name is a subject holding an option, and F# None is represented as null, so both null
      // checks are needed; an unnamed container never matches.
      if (container != null && container.name.Value != null && container.name.Value.Value == name)
      {
        return FSharpOption<Content<Keys, NativeBitmapImage>>.Some(content);
      }
      foreach (object field in fields)
      {
        // Reads the current value of each child subject, so the search sees the tree as it stands
        // at call time, including layers appended after construction. Fields of any other type
        // give no children.
        Content<Keys, NativeBitmapImage>[] children = field is BehaviorSubject<Content<Keys, NativeBitmapImage>[]> many ? many.Value : field is BehaviorSubject<Content<Keys, NativeBitmapImage>> one ? new[] { one.Value } : new Content<Keys, NativeBitmapImage>[0];
        foreach (Content<Keys, NativeBitmapImage> child in children)
        {
          FSharpOption<Content<Keys, NativeBitmapImage>> found = findNamed(name, child);
          // None is null, so any non-null result is a hit, and the search stops at the first match
          // in field order and child order.
          if (found != null)
          {
            return found;
          }
        }
      }
      // null is the F# None result for a branch with no match.
      return null;
    }

    /// <summary>
    /// The first field of the element that is a T (its container, its child list), or null.
    /// </summary>
    internal static T unionField<T, Keys, NativeBitmapImage>(Content<Keys, NativeBitmapImage> content) where T : class =>
      (T)Array.Find(FSharpValue.GetUnionFields(content, typeof(Content<Keys, NativeBitmapImage>), null).Item2, field => field is T);

    /// <summary>
    /// Creates a fresh container and pushes Some name into its name subject; findNamed matches on
    /// exactly this value.
    /// </summary>
    internal static Container<Keys, NativeBitmapImage> namedContainer<Keys, NativeBitmapImage>(string name)
    {
      Container<Keys, NativeBitmapImage> container = createNewContainer<Keys, NativeBitmapImage>();
      container.name.OnNext(FSharpOption<string>.Some(name));
      return container;
    }

    /// <summary>
    /// The child array is wrapped in a new BehaviorSubject seeded with children, which findNamed
    /// reads through its Value.
    /// </summary>
    internal static Content<Keys, NativeBitmapImage> grid<Keys, NativeBitmapImage>(Container<Keys, NativeBitmapImage> container, params Content<Keys, NativeBitmapImage>[] children) =>
      Content<Keys, NativeBitmapImage>.NewGrid(container, new BehaviorSubject<Content<Keys, NativeBitmapImage>[]>(children));

    /// <summary>
    /// Starts with empty text, semi-bold Segoe UI, left and top alignment, a (0,0) tuple, false and
    /// a None option. Only the size and colour vary, and the text is filled in later through its
    /// text subject, as UpdateTitle does for the title.
    /// </summary>
    internal static TextBlock createTextBlock(double fontSize, Color color) =>
      new TextBlock(new BehaviorSubject<string>(""), new BehaviorSubject<double>(fontSize), new BehaviorSubject<FontWeight>(FontWeight.SemiBold), new BehaviorSubject<string>("Segoe UI"),
        new BehaviorSubject<Color>(color), new BehaviorSubject<TextAlignment>(TextAlignment.Left), new BehaviorSubject<VerticalTextAlignment>(VerticalTextAlignment.Top),
        new BehaviorSubject<Tuple<double, double>>(Tuple.Create(0.0, 0.0)), new BehaviorSubject<bool>(false), new BehaviorSubject<FSharpOption<double>>(null));

    /// <summary>
    /// The unit circle as 65 points, the last closing it; AddShapeStroke scales it to an ellipse.
    /// </summary>
    internal static readonly Point[] circlePoints = ArrayModule.Initialize(65, FSharpFunc<int, Point>.FromConverter(i => new Point(Math.Cos(i * Math.PI / 32.0), Math.Sin(i * Math.PI / 32.0))));

    /// <summary>
    /// Builds the overlay window of one screen. Its layers, from the bottom: the whiteboard, the
    /// text, the ink, the shapes, the capture surface and the border markers with the title (hidden
    /// once loaded). The text lies under the ink, which hands it the eraser's points; the layers
    /// above the ink take hits only in their own modes.
    /// </summary>
    public static LoadedInkWindow<Keys, NativeBitmapImage> loadInkWindow<Keys, NativeBitmapImage>(LoadInkWindowParams<Keys, NativeBitmapImage> pars)
    {
      // A mutable reference to an immutable F# list. AddToDispList replaces its contents and
      // DisposeAll reads them, so both must hold this same reference.
      FSharpRef<FSharpList<IDisposable>> dispList = new FSharpRef<FSharpList<IDisposable>>(FSharpList<IDisposable>.Empty);
      FSharpFunc<IDisposable, Unit> addToDispList = new AddToDispList(dispList);
      ToolsViewModel viewModel = pars.viewModel;
      Rect bounds = pars.screenInfo.bounds;
      // Every tool uses the pen size, so the wheel and the size keys change them all.
      BehaviorSubject<bool> toolsTrackTheirOwnSize = new BehaviorSubject<bool>(false);
      // The initial position is the screen bounds divided by uiScale; for example, x 1920 at scale
      // 1.5 gives 1280. The left and top subjects near the end take the raw bounds instead, and
      // UpdateTitle pushes those raw values again after load.
      Window<Keys> window = new Window<Keys>(pars.keyHandler, pars.keyHandler, new System.Reactive.Subjects.Subject<FSharpFunc<Point, Point>>(),
        new BehaviorSubject<Tuple<Point, FSharpOption<string>>>(Tuple.Create(new Point(bounds.x / pars.uiScale, bounds.y / pars.uiScale), FSharpOption<string>.Some(pars.screenInfo.freindlyName))),
        new BehaviorSubject<double>(pars.uiScale), new System.Reactive.Subjects.Subject<FSharpFunc<Unit, Unit>>(), new System.Reactive.Subjects.Subject<Unit>(), new System.Reactive.Subjects.Subject<Unit>(), new System.Reactive.Subjects.Subject<Unit>(), new System.Reactive.Subjects.Subject<Unit>(), new System.Reactive.Subjects.Subject<Unit>(),
        new BehaviorSubject<bool>(false), new BehaviorSubject<TopMostMode>(TopMostMode.Status), new BehaviorSubject<Style>(Style.Borderless), new BehaviorSubject<string>(""),
        new System.Reactive.Subjects.Subject<FSharpOption<Tuple<double, double, double, double, string>>>(), new BehaviorSubject<bool>(false), new BehaviorSubject<bool>(false),
        new BehaviorSubject<double>(bounds.x), new BehaviorSubject<double>(bounds.y), new System.Reactive.Subjects.Subject<Unit>());
      Container<Keys, NativeBitmapImage> windowContainer = createNewContainer<Keys, NativeBitmapImage>();
      // The window container is transparent, so only the layers inside it draw.
      windowContainer.background.OnNext(FSharpOption<Color>.Some(Colors.transparent));
      // ApplySize is invoked once here and not subscribed. It pushes uiScale and divides the pixel
      // bounds by it to size the container.
      new ApplySize<Keys, NativeBitmapImage>(windowContainer, window).Invoke(Tuple.Create((double)bounds.height, Tuple.Create((double)bounds.width, pars.uiScale)));

      Container<Keys, NativeBitmapImage> root = namedContainer<Keys, NativeBitmapImage>("inkWindowGrid");
      // The layer list starts with only the whiteboard, so the whiteboard-mode subscription below
      // can find its container before the other layers exist.
      BehaviorSubject<Content<Keys, NativeBitmapImage>[]> layers = new BehaviorSubject<Content<Keys, NativeBitmapImage>[]>(new[] { grid(namedContainer<Keys, NativeBitmapImage>("whiteboard")) });
      Content<Keys, NativeBitmapImage> content = Content<Keys, NativeBitmapImage>.NewWindow(windowContainer, new BehaviorSubject<Content<Keys, NativeBitmapImage>>(Content<Keys, NativeBitmapImage>.NewGrid(root, layers)), window);
      // Each lookup searches the whole window tree again, so it sees layers added later. Value on
      // a None result throws, so a name must exist by the time it is looked up.
      FSharpFunc<string, Content<Keys, NativeBitmapImage>> getContent = FSharpFunc<string, Content<Keys, NativeBitmapImage>>.FromConverter(name => findNamed(name, content).Value);
      FSharpFunc<string, Container<Keys, NativeBitmapImage>> getContainer = FSharpFunc<string, Container<Keys, NativeBitmapImage>>.FromConverter(name => unionField<Container<Keys, NativeBitmapImage>, Keys, NativeBitmapImage>(getContent.Invoke(name)));
      // Every whiteboard mode is paired with a None screen index, so ApplyWhiteboardMode applies
      // it to this window whatever pars.index is. Because the source is replayed on subscribe, the
      // current mode is applied at once.
      addToDispList.Invoke(Utils.robustSubscribe(new ApplyWhiteboardMode<Keys, NativeBitmapImage>(pars, getContainer), ObservableModule.map(FSharpFunc<WhiteboardMode, Tuple<FSharpOption<int>, WhiteboardMode>>.FromConverter(mode => Tuple.Create((FSharpOption<int>)null, mode)), viewModel.WhiteboardMode)));

      // Creates the ink layer with no strokes. Item2 is its container and Item3 the controller
      // used below to get, set and add strokes and to hear of changes.
      Tuple<Content<Keys, NativeBitmapImage>, Container<Keys, NativeBitmapImage>, InkSurfaceController> ink = createInkSurfaceStandard(viewModel, window.uiScale, new InkCanvas.Stroke[0], toolsTrackTheirOwnSize, window, windowContainer, pars.createInkCanvas, addToDispList);
      Container<Keys, NativeBitmapImage> inkCanvasContainer = ink.Item2;
      InkSurfaceController inkCanvasController = ink.Item3;
      // Shared by OnStrokesChanged, RestoreUndoState and ClearAll. It is raised only while
      // setCurrentStrokes replaces the strokes for a restore or a clear.
      FSharpRef<bool> undoInProgress = new FSharpRef<bool>(false);
      FSharpFunc<InkCanvas.Stroke[], Unit> newInkUndoState = new NewStrokeUndoState(pars.addNewUndoState);
      // Collected, erased and replaced strokes (the replacement on load too) each record the
      // strokes as one undo state; restores and clears are not recorded.
      addToDispList.Invoke(Utils.robustSubscribe(new OnStrokesChanged(undoInProgress, newInkUndoState, inkCanvasController), inkCanvasController.newUndoState));

      // The eraser's points on the ink canvas, from mouse drags and pressed stylus moves, erase
      // the texts beneath.
      System.Reactive.Subjects.Subject<TextItem[]> newTextUndoState = new System.Reactive.Subjects.Subject<TextItem[]>();
      // Drag positions leave out the drag-end event, and Item2 of each drag tuple is its current
      // point. Stylus moves count only while the left button is down. The last drag argument is
      // true on every OS except Windows.
      IObservable<Point> eraseMousePos = Observable.Merge(
        ObservableModule.map(FSharpFunc<Tuple<Point, Point, MouseUtils.DragState>, Point>.FromConverter(drag => drag.Item2), ObservableModule.filter(new NotDragEnd(), MouseUtils.getDragObservableCrossPlatform(inkCanvasContainer, new BehaviorSubject<bool>(false), Observable.Return(false), !pars.osType.IsWindows))),
        ObservableModule.map(new MousePoint(), ObservableModule.filter(new LeftButtonDown(), inkCanvasContainer.stylusMove)));
      // The text layer starts empty. RestoreUndoState feeds restored texts into it through
      // newTextUndoState, and NewTextUndoState records its changes. Item2 is the clear function
      // that ClearAll calls.
      Tuple<Content<Keys, NativeBitmapImage>, FSharpFunc<Unit, Unit>, FSharpFunc<Unit, IEnumerable<TextItem>>> text = TextSurface.createTextSurface(new TextItem[0], viewModel.BrushMode, window.active, viewModel, toolsTrackTheirOwnSize, viewModel.CurrentColor, newTextUndoState, new NewTextUndoState<Keys, NativeBitmapImage>(pars), eraseMousePos, windowContainer, pars.images, addToDispList);

      // Each finished shape goes through AddShapeStroke, which adds it to the ink canvas as an
      // ordinary stroke and records an undo state, so shapes undo with the ink.
      Content<Keys, NativeBitmapImage> shapes = createShapesSurface<Keys, NativeBitmapImage>(viewModel.BrushMode, viewModel.CurrentColor, viewModel, toolsTrackTheirOwnSize, new AddShapeStroke(newInkUndoState, inkCanvasController, circlePoints), pars.isShiftDown, window.uiScale, pars.osType, addToDispList);

      // Both refs start at the current mode. BrushMode is a BehaviorSubject, so the subscription
      // receives that same mode at once, and previous and current stay equal until the first real
      // change.
      FSharpRef<BrushMode> previousBrushMode = new FSharpRef<BrushMode>(viewModel.BrushMode.Value);
      addToDispList.Invoke(Utils.robustSubscribe(new TrackBrushMode(previousBrushMode, new FSharpRef<BrushMode>(viewModel.BrushMode.Value)), viewModel.BrushMode));
      // ReleaseCapture and RestoreBrushMode read previousBrushMode when they run. That is how they
      // return to the mode that was active before a capture mode was chosen.
      Content<Keys, NativeBitmapImage> capture = CaptureSurface.createCaptureSurface(window, windowContainer, viewModel.BrushMode, ObservableModule.map(new IsCaptureMode(), viewModel.BrushMode),
        new ReleaseCapture<Keys, NativeBitmapImage>(pars, window, previousBrushMode), new RestoreBrushMode<Keys, NativeBitmapImage>(pars, previousBrushMode), pars.createCutout, pars.images, new BehaviorSubject<Lang>(Lang.English), pars.osType, addToDispList);

      // The title text block sits inside the border-markers grid and is named so that UpdateTitle
      // can find it. OnLoaded hides the grid by name.
      Content<Keys, NativeBitmapImage> borderMarkers = grid(namedContainer<Keys, NativeBitmapImage>("BorderMarkersGrid"), Content<Keys, NativeBitmapImage>.NewTextBlock(namedContainer<Keys, NativeBitmapImage>("titleTextBlock"), createTextBlock(12.0, Colors.white)));
      // Appending in this order stacks text under ink under shapes, with capture and the markers
      // on top. The whiteboard stays first, at the bottom.
      layers.OnNext(ArrayModule.Append(layers.Value, new[] { text.Item1, ink.Item1, shapes, capture, borderMarkers }));

      // Invoked at once with unit to set up the click-through subscription.
      new SubscribeClickThrough<Keys, NativeBitmapImage>(pars, window, addToDispList).Invoke(null);
      // Hidden ink hides the whole window.
      addToDispList.Invoke(Utils.robustSubscribe(new ApplyVisibility<Keys, NativeBitmapImage>(windowContainer, inkCanvasContainer), ObservableModule.map(FSharpFunc<bool, Tuple<bool, bool>>.FromConverter(visible => Tuple.Create(false, visible)), viewModel.InkVisible)));
      mouseWheelSubscription(pars, addToDispList, root);
      // Title, markers and topmost are handled only once the window container reports loaded. The
      // subscription made then is added to the same disposal list.
      addToDispList.Invoke(Utils.robustSubscribe(new OnLoaded<Keys, NativeBitmapImage>(window, getContent, getContainer, window.uiScale, addToDispList, pars.screenInfo), windowContainer.loaded));
      // The returned functions share the undo flag, the ink controller and the disposal list built
      // above. Its DisposeAll ends subscriptions registered both here and after load.
      return new LoadedInkWindow<Keys, NativeBitmapImage>(content, window, new ClearAll(undoInProgress, inkCanvasController, text.Item2), new RestoreUndoState(undoInProgress, newTextUndoState, inkCanvasController),
        new CloseWindow<Keys>(window), new Dispatch<Keys>(window), new StrokesAsSequence(inkCanvasController.getCurrentStrokes), new UpdateTopMost<Keys>(window), new DisposeAll(dispList));
    }

    /// <summary>
    /// Disposes the registered subscriptions, newest first, because AddToDispList adds each one at
    /// the head. The list itself is not emptied.
    /// </summary>
    internal sealed class DisposeAll : FSharpFunc<Unit, Unit>
    {
      public FSharpRef<FSharpList<IDisposable>> dispList;
      internal DisposeAll(FSharpRef<FSharpList<IDisposable>> dispList)
      {
        this.dispList = dispList;
      }
      public override Unit Invoke(Unit unitVar)
      {
        Utils.trace("InkWindow dispose()");
        foreach (IDisposable disposable in dispList.contents)
        {
          disposable.Dispose();
        }
        return null;
      }
    }

    /// <summary>
    /// Prepends each disposable to the shared list. The new list goes into the ref, so DisposeAll,
    /// which holds the same ref, sees it.
    /// </summary>
    internal sealed class AddToDispList : FSharpFunc<IDisposable, Unit>
    {
      public FSharpRef<FSharpList<IDisposable>> dispList;
      internal AddToDispList(FSharpRef<FSharpList<IDisposable>> dispList)
      {
        this.dispList = dispList;
      }
      public override Unit Invoke(IDisposable disposable)
      {
        dispList.contents = FSharpList<IDisposable>.Cons(disposable, dispList.contents);
        return null;
      }
    }

    /// <summary>
    /// Wraps a stroke snapshot in the stroke case of UndoState and passes it to the caller's undo
    /// store.
    /// </summary>
    internal sealed class NewStrokeUndoState : FSharpFunc<InkCanvas.Stroke[], Unit>
    {
      public FSharpFunc<UndoState, Unit> addNewUndoState;
      internal NewStrokeUndoState(FSharpFunc<UndoState, Unit> addNewUndoState)
      {
        this.addNewUndoState = addNewUndoState;
      }
      public override Unit Invoke(InkCanvas.Stroke[] strokes)
      {
        return addNewUndoState.Invoke(UndoState.NewStroke(strokes));
      }
    }

    /// <summary>
    /// Takes (height, (width, scale)) in pixels and stores the size divided by scale. For example,
    /// 1080 high and 1920 wide at scale 1.5 gives 720 by 1280. The scale is pushed before the
    /// sizes.
    /// </summary>
    internal sealed class ApplySize<Keys, NativeBitmapImage> : FSharpFunc<Tuple<double, Tuple<double, double>>, Unit>
    {
      public Container<Keys, NativeBitmapImage> windowContainer;
      public Window<Keys> window;
      internal ApplySize(Container<Keys, NativeBitmapImage> windowContainer, Window<Keys> window)
      {
        this.windowContainer = windowContainer;
        this.window = window;
      }
      public override Unit Invoke(Tuple<double, Tuple<double, double>> tupledArg)
      {
        double height = tupledArg.Item1;
        double width = tupledArg.Item2.Item1;
        double scale = tupledArg.Item2.Item2;
        window.uiScale.OnNext(scale);
        windowContainer.width.OnNext(FSharpOption<double>.Some(width / scale));
        windowContainer.height.OnNext(FSharpOption<double>.Some(height / scale));
        return null;
      }
    }

    /// <summary>
    /// Runs for each uiScale value. It sets the window title and the on-screen label, showing the
    /// scale to two decimals (1.5 shows 1.50), then moves the window back to the screen's raw
    /// bounds. A null friendly name shows as empty, and the label's carriage return puts the scale
    /// on its own line.
    /// </summary>
    internal sealed class UpdateTitle<Keys, NativeBitmapImage> : FSharpFunc<double, Unit>
    {
      public Window<Keys> window;
      public FSharpFunc<string, Content<Keys, NativeBitmapImage>> getContent;
      public ScreenInfo screenInfo;
      internal UpdateTitle(Window<Keys> window, FSharpFunc<string, Content<Keys, NativeBitmapImage>> getContent, ScreenInfo screenInfo)
      {
        this.window = window;
        this.getContent = getContent;
        this.screenInfo = screenInfo;
      }
      public override Unit Invoke(double uiScale)
      {
        string name = screenInfo.freindlyName;
        window.title.OnNext(string.Format(CultureInfo.InvariantCulture, "Epic Pen Content Surface: {0}", name != null ? name : ""));
        getTextBlock<Keys, NativeBitmapImage>(getContent, "titleTextBlock").text.OnNext(string.Format(CultureInfo.InvariantCulture, "Device Name: {0}\rUI Scale: {1:F2}", screenInfo.freindlyName, uiScale));
        window.left.OnNext(screenInfo.bounds.x);
        window.top.OnNext(screenInfo.bounds.y);
        return null;
      }
    }

    /// <summary>
    /// Runs when the window container loads: it requests a topmost update, hides the border markers
    /// together with their title, and registers the title updater.
    /// </summary>
    internal sealed class OnLoaded<Keys, NativeBitmapImage> : FSharpFunc<Unit, Unit>
    {
      public Window<Keys> window;
      public FSharpFunc<string, Content<Keys, NativeBitmapImage>> getContent;
      public FSharpFunc<string, Container<Keys, NativeBitmapImage>> getContainer;
      public BehaviorSubject<double> uiScale;
      public FSharpFunc<IDisposable, Unit> addToDispList;
      public ScreenInfo screenInfo;
      internal OnLoaded(Window<Keys> window, FSharpFunc<string, Content<Keys, NativeBitmapImage>> getContent, FSharpFunc<string, Container<Keys, NativeBitmapImage>> getContainer, BehaviorSubject<double> uiScale, FSharpFunc<IDisposable, Unit> addToDispList, ScreenInfo screenInfo)
      {
        this.window = window;
        this.getContent = getContent;
        this.getContainer = getContainer;
        this.uiScale = uiScale;
        this.addToDispList = addToDispList;
        this.screenInfo = screenInfo;
      }
      public override Unit Invoke(Unit unitVar)
      {
        window.updateTopMost.OnNext(null);
        getContainer.Invoke("BorderMarkersGrid").visible.OnNext(false);
        // uiScale is a BehaviorSubject, so the title is written at once with the current scale and
        // again on each later change.
        return addToDispList.Invoke(Utils.subscribeOnThread<double>(new UpdateTitle<Keys, NativeBitmapImage>(window, getContent, screenInfo), uiScale));
      }
    }

    /// <summary>
    /// Forwards each value to the observer. Here it carries click-through states into the window.
    /// </summary>
    internal sealed class PushTo<T> : FSharpFunc<T, Unit>
    {
      public IObserver<T> target;
      internal PushTo(IObserver<T> target)
      {
        this.target = target;
      }
      public override Unit Invoke(T value)
      {
        target.OnNext(value);
        return null;
      }
    }

    /// <summary>
    /// Identity function that logs each click-through value after duplicates are dropped.
    /// </summary>
    internal sealed class TraceClickThrough : FSharpFunc<bool, bool>
    {
      internal TraceClickThrough()
      {
      }
      public override bool Invoke(bool clickThrough)
      {
        Utils.trace("CLICK THROUGH distinct: " + (clickThrough ? "true" : "false"));
        return clickThrough;
      }
    }

    /// <summary>
    /// Decides from (inkVisible, (whiteboardMode, brushMode)) whether clicks pass through the
    /// window, tracing its inputs and result.
    /// </summary>
    internal sealed class ClickThroughFromState : FSharpFunc<Tuple<bool, Tuple<WhiteboardMode, BrushMode>>, bool>
    {
      internal ClickThroughFromState()
      {
      }
      public override bool Invoke(Tuple<bool, Tuple<WhiteboardMode, BrushMode>> tupledArg)
      {
        bool inkVisible = tupledArg.Item1;
        WhiteboardMode whiteboardMode = tupledArg.Item2.Item1;
        BrushMode brushMode = tupledArg.Item2.Item2;
        Utils.trace(string.Format("CLICK THROUGH: brush mode: {0} whiteboardMode: {1} inkVisible: {2} ", CleanedUpName<BrushMode>(brushMode), CleanedUpName<WhiteboardMode>(whiteboardMode), inkVisible ? "true" : "false"));
        // Hidden ink always passes clicks through. Visible ink passes them through only with the
        // cursor tool and the whiteboard off, so visible ink with any other brush mode, or with
        // any board shown, gives false.
        bool clickThrough = inkVisible ? (brushMode.IsCursor && whiteboardMode.IsOff) : true;
        Utils.trace("CLICK THROUGH: " + (clickThrough ? "true" : "false"));
        return clickThrough;
      }
    }

    internal sealed class SubscribeClickThrough<Keys, NativeBitmapImage> : FSharpFunc<Unit, Unit>
    {
      public LoadInkWindowParams<Keys, NativeBitmapImage> pars;
      public Window<Keys> window;
      public FSharpFunc<IDisposable, Unit> addToDispList;
      internal SubscribeClickThrough(LoadInkWindowParams<Keys, NativeBitmapImage> pars, Window<Keys> window, FSharpFunc<IDisposable, Unit> addToDispList)
      {
        this.pars = pars;
        this.window = window;
        this.addToDispList = addToDispList;
      }
      public override Unit Invoke(Unit unitVar)
      {
        // combineLatest emits only after each source has a value, then again on any change.
        IObservable<Tuple<WhiteboardMode, BrushMode>> modes = ObservableModule.combineLatest<WhiteboardMode, BrushMode>(pars.viewModel.WhiteboardMode, pars.viewModel.BrushMode);
        IObservable<bool> clickThrough = ObservableModule.map<Tuple<bool, Tuple<WhiteboardMode, BrushMode>>, bool>(new ClickThroughFromState(), ObservableModule.combineLatest<bool, Tuple<WhiteboardMode, BrushMode>>(pars.viewModel.InkVisible, modes));
        // DistinctUntilChanged stops repeated states from reaching the window, so only real
        // switches are traced and pushed.
        IObservable<bool> distinct = ObservableModule.map<bool, bool>(new TraceClickThrough(), Observable.DistinctUntilChanged(clickThrough));
        return addToDispList.Invoke(Utils.subscribeOnThread<bool>(new PushTo<bool>(window.clickThrough), distinct));
      }
    }

    /// <summary>
    /// Colours the whiteboard layer: white or black for those modes, transparent otherwise, with
    /// opacity 0 only in Off.
    /// </summary>
    internal sealed class ApplyWhiteboardMode<Keys, NativeBitmapImage> : FSharpFunc<Tuple<FSharpOption<int>, WhiteboardMode>, Unit>
    {
      public LoadInkWindowParams<Keys, NativeBitmapImage> pars;
      public FSharpFunc<string, Container<Keys, NativeBitmapImage>> getContainer;
      internal ApplyWhiteboardMode(LoadInkWindowParams<Keys, NativeBitmapImage> pars, FSharpFunc<string, Container<Keys, NativeBitmapImage>> getContainer)
      {
        this.pars = pars;
        this.getContainer = getContainer;
      }
      public override Unit Invoke(Tuple<FSharpOption<int>, WhiteboardMode> tupledArg)
      {
        FSharpOption<int> screenIndex = tupledArg.Item1;
        // A screen index naming another screen turns this window's board off, and a None index
        // applies the mode here. For example, Some 1 on the window with index 0 gives Off.
        WhiteboardMode mode = (screenIndex != null && screenIndex.Value != pars.index) ? WhiteboardMode.Off : tupledArg.Item2;
        Color background;
        if (mode.IsWhiteboard)
        {
          background = Colors.white;
        }
        else if (mode.IsBlackboard)
        {
          background = Colors.black;
        }
        else
        {
          background = Colors.transparent;
        }
        // The container is looked up by name on each call.
        getContainer.Invoke("whiteboard").background.OnNext(FSharpOption<Color>.Some(background));
        getContainer.Invoke("whiteboard").opacity.OnNext(mode.IsOff ? 0d : 1d);
        return null;
      }
    }

    /// <summary>
    /// On each stroke-change notice, records the current strokes as an undo state, except while
    /// undoInProgress is set.
    /// </summary>
    internal sealed class OnStrokesChanged : FSharpFunc<Unit, Unit>
    {
      public FSharpRef<bool> undoInProgress;
      public FSharpFunc<InkCanvas.Stroke[], Unit> newInkUndoState;
      public InkSurfaceController inkCanvasController;
      internal OnStrokesChanged(FSharpRef<bool> undoInProgress, FSharpFunc<InkCanvas.Stroke[], Unit> newInkUndoState, InkSurfaceController inkCanvasController)
      {
        this.undoInProgress = undoInProgress;
        this.newInkUndoState = newInkUndoState;
        this.inkCanvasController = inkCanvasController;
      }
      public override Unit Invoke(Unit unitVar)
      {
        if (undoInProgress.contents)
        {
          return null;
        }
        Utils.trace("strokes were changed");
        return newInkUndoState.Invoke(inkCanvasController.getCurrentStrokes.Invoke(null));
      }
    }

    internal sealed class RestoreUndoState : FSharpFunc<Tuple<InkCanvas.Stroke[], TextItem[]>, Unit>
    {
      public FSharpRef<bool> undoInProgress;
      public System.Reactive.Subjects.Subject<TextItem[]> newTextUndoState;
      public InkSurfaceController inkCanvasController;
      internal RestoreUndoState(FSharpRef<bool> undoInProgress, System.Reactive.Subjects.Subject<TextItem[]> newTextUndoState, InkSurfaceController inkCanvasController)
      {
        this.undoInProgress = undoInProgress;
        this.newTextUndoState = newTextUndoState;
        this.inkCanvasController = inkCanvasController;
      }
      /// <summary>
      /// Restores a (strokes, texts) undo state. The strokes are set with undoInProgress raised, so
      /// OnStrokesChanged records nothing, and then the texts go to the text layer through
      /// newTextUndoState.
      /// </summary>
      public override Unit Invoke(Tuple<InkCanvas.Stroke[], TextItem[]> tupledArg)
      {
        undoInProgress.contents = true;
        inkCanvasController.setCurrentStrokes.Invoke(tupledArg.Item1);
        undoInProgress.contents = false;
        newTextUndoState.OnNext(tupledArg.Item2);
        return null;
      }
    }

    /// <summary>
    /// Picks the point out of mouse arguments for the eraser stream.
    /// </summary>
    internal sealed class MousePoint : FSharpFunc<MouseArgs, Point>
    {
      internal MousePoint()
      {
      }
      public override Point Invoke(MouseArgs args)
      {
        return args.point;
      }
    }

    /// <summary>
    /// Lets stylus moves through only while the left button is down.
    /// </summary>
    internal sealed class LeftButtonDown : FSharpFunc<MouseArgs, bool>
    {
      internal LeftButtonDown()
      {
      }
      public override bool Invoke(MouseArgs args)
      {
        return args.leftButtonDown;
      }
    }

    /// <summary>
    /// Wraps a text snapshot in the text case of UndoState for the caller's undo store.
    /// </summary>
    internal sealed class NewTextUndoState<Keys, NativeBitmapImage> : FSharpFunc<TextItem[], Unit>
    {
      public LoadInkWindowParams<Keys, NativeBitmapImage> pars;
      internal NewTextUndoState(LoadInkWindowParams<Keys, NativeBitmapImage> pars)
      {
        this.pars = pars;
      }
      public override Unit Invoke(TextItem[] texts)
      {
        return pars.addNewUndoState.Invoke(UndoState.NewText(texts));
      }
    }

    /// <summary>
    /// Turns a drawn shape into one ink stroke with the given colour, thickness and highlighter
    /// flag, then records the strokes after the add as an undo state.
    /// </summary>
    internal sealed class AddShapeStroke : FSharpFunc<Tuple<DrawnShape, Color, double, bool>, Unit>
    {
      public FSharpFunc<InkCanvas.Stroke[], Unit> newInkUndoState;
      public InkSurfaceController inkCanvasController;
      public Point[] circlePoints;
      internal AddShapeStroke(FSharpFunc<InkCanvas.Stroke[], Unit> newInkUndoState, InkSurfaceController inkCanvasController, Point[] circlePoints)
      {
        this.newInkUndoState = newInkUndoState;
        this.inkCanvasController = inkCanvasController;
        this.circlePoints = circlePoints;
      }
      public override Unit Invoke(Tuple<DrawnShape, Color, double, bool> tupledArg)
      {
        DrawnShape shape = tupledArg.Item1;
        Color color = tupledArg.Item2;
        double thickness = tupledArg.Item3;
        bool isHighlighter = tupledArg.Item4;
        Point[] points;
        if (shape.IsRectangle)
        {
          DrawnShape.Rectangle rectangle = (DrawnShape.Rectangle)shape;
          Point origin = rectangle.Item1;
          double width = rectangle.Item2;
          double height = rectangle.Item3;
          // Five points go round the corners and repeat the origin to close the outline. For
          // example, origin (0,0), width 4 and height 2 give (0,0), (4,0), (4,2), (0,2), (0,0).
          points = new Point[] { origin, new Point(origin.X + width, origin.Y), new Point(origin.X + width, origin.Y + height), new Point(origin.X, origin.Y + height), origin };
        }
        else if (shape.IsEllipse)
        {
          DrawnShape.Ellipse ellipse = (DrawnShape.Ellipse)shape;
          Point origin = ellipse.Item1;
          double width = ellipse.Item2;
          double height = ellipse.Item3;
          // Each of the 65 circle points is mapped with width and height as radii, giving a closed
          // 65-point outline around origin.
          points = Array.ConvertAll(circlePoints, p => scaleCirclePoint(height, width, origin, p));
        }
        else if (shape.IsArrow)
        {
          DrawnShape.Arrow arrow = (DrawnShape.Arrow)shape;
          Point start = arrow.Item1;
          Point end = arrow.Item2;
          // One polyline: the shaft runs from start to end, out to Item3 and back to end, then out
          // to Item4, so both head lines meet at the tip within a single stroke.
          points = new Point[] { start, end, end, arrow.Item3, end, arrow.Item4 };
        }
        else
        {
          DrawnShape.Line line = (DrawnShape.Line)shape;
          // Any other case is cast to Line; a case of another kind would throw
          // InvalidCastException.
          points = new Point[] { line.Item1, line.Item2 };
        }
        inkCanvasController.addStroke.Invoke(new Tuple<Point[], Color, double, bool>(points, color, thickness, isHighlighter));
        // The snapshot is taken after the add, so the undo state includes the new shape.
        return newInkUndoState.Invoke(inkCanvasController.getCurrentStrokes.Invoke(null));
      }
    }

    /// <summary>
    /// Keeps the last two brush modes: each push moves current into previous. For example, Cursor
    /// then RegionCapture leaves previous as Cursor.
    /// </summary>
    internal sealed class TrackBrushMode : FSharpFunc<BrushMode, Unit>
    {
      public FSharpRef<BrushMode> previousBrushMode;
      public FSharpRef<BrushMode> curBrushMode;
      internal TrackBrushMode(FSharpRef<BrushMode> previousBrushMode, FSharpRef<BrushMode> curBrushMode)
      {
        this.previousBrushMode = previousBrushMode;
        this.curBrushMode = curBrushMode;
      }
      public override Unit Invoke(BrushMode brushMode)
      {
        previousBrushMode.contents = curBrushMode.contents;
        curBrushMode.contents = brushMode;
        return null;
      }
    }

    /// <summary>
    /// Ends a capture. It restores the mode held before the capture, then asks the caller to take
    /// the screenshot with the region, if there is one, tagged with this window's screen, and with
    /// the clipboard flag.
    /// </summary>
    internal sealed class ReleaseCapture<Keys, NativeBitmapImage> : FSharpFunc<Tuple<FSharpOption<Rect>, bool>, Unit>
    {
      public LoadInkWindowParams<Keys, NativeBitmapImage> pars;
      public Window<Keys> window;
      public FSharpRef<BrushMode> previousBrushMode;
      internal ReleaseCapture(LoadInkWindowParams<Keys, NativeBitmapImage> pars, Window<Keys> window, FSharpRef<BrushMode> previousBrushMode)
      {
        this.pars = pars;
        this.window = window;
        this.previousBrushMode = previousBrushMode;
      }
      public override Unit Invoke(Tuple<FSharpOption<Rect>, bool> tupledArg)
      {
        FSharpOption<Rect> region = tupledArg.Item1;
        bool clipboard = tupledArg.Item2;
        // A previous mode of ScreenCapture falls back to Cursor, so a release does not return to
        // ScreenCapture.
        BrushMode restored = previousBrushMode.contents.IsScreenCapture ? BrushMode.Cursor : previousBrushMode.contents;
        pars.viewModel.BrushMode.OnNext(restored);
        Utils.trace(string.Format(CultureInfo.InvariantCulture, "Capture release: win.x: {0} win.y: {1}", (int)window.left.Value, (int)window.top.Value));
        // A None region stays None when passed on; a chosen region is paired with this screen's
        // info.
        FSharpOption<Tuple<Rect, ScreenInfo>> regionOnScreen = region == null ? null : FSharpOption<Tuple<Rect, ScreenInfo>>.Some(new Tuple<Rect, ScreenInfo>(region.Value, pars.screenInfo));
        return pars.takeScreenshot.Invoke(new Tuple<FSharpOption<Tuple<Rect, ScreenInfo>>, bool>(regionOnScreen, clipboard));
      }
    }

    /// <summary>
    /// Sets the brush mode back to the one held before the latest change. Unlike ReleaseCapture, it
    /// has no fallback to Cursor.
    /// </summary>
    internal sealed class RestoreBrushMode<Keys, NativeBitmapImage> : FSharpFunc<Unit, Unit>
    {
      public LoadInkWindowParams<Keys, NativeBitmapImage> pars;
      public FSharpRef<BrushMode> previousBrushMode;
      internal RestoreBrushMode(LoadInkWindowParams<Keys, NativeBitmapImage> pars, FSharpRef<BrushMode> previousBrushMode)
      {
        this.pars = pars;
        this.previousBrushMode = previousBrushMode;
      }
      public override Unit Invoke(Unit unitVar)
      {
        pars.viewModel.BrushMode.OnNext(previousBrushMode.contents);
        return null;
      }
    }

    /// <summary>
    /// When the first flag is set, only the ink container fades and the window stays opaque;
    /// otherwise the whole window fades and the ink container is reset to opaque. Each call sets
    /// both opacities, so no older value is left behind.
    /// </summary>
    internal sealed class ApplyVisibility<Keys, NativeBitmapImage> : FSharpFunc<Tuple<bool, bool>, Unit>
    {
      public Container<Keys, NativeBitmapImage> windowContainer;
      public Container<Keys, NativeBitmapImage> inkCanvasContainer;
      internal ApplyVisibility(Container<Keys, NativeBitmapImage> windowContainer, Container<Keys, NativeBitmapImage> inkCanvasContainer)
      {
        this.windowContainer = windowContainer;
        this.inkCanvasContainer = inkCanvasContainer;
      }
      public override Unit Invoke(Tuple<bool, bool> tupledArg)
      {
        bool inkCanvasOnly = tupledArg.Item1;
        bool visible = tupledArg.Item2;
        if (inkCanvasOnly)
        {
          windowContainer.opacity.OnNext(1d);
          inkCanvasContainer.opacity.OnNext(visible ? 1d : 0d);
          return null;
        }
        windowContainer.opacity.OnNext(visible ? 1d : 0d);
        inkCanvasContainer.opacity.OnNext(1d);
        return null;
      }
    }

    /// <summary>
    /// True for both capture modes. It is mapped over BrushMode and passed to the capture surface
    /// as its mode flag.
    /// </summary>
    internal sealed class IsCaptureMode : FSharpFunc<BrushMode, bool>
    {
      internal IsCaptureMode()
      {
      }
      public override bool Invoke(BrushMode brushMode)
      {
        return brushMode.IsScreenCapture || brushMode.IsRegionCapture;
      }
    }

    /// <summary>
    /// Pushes unit to the window's updateTopMost subject, as OnLoaded also does.
    /// </summary>
    internal sealed class UpdateTopMost<Keys> : FSharpFunc<Unit, Unit>
    {
      public Window<Keys> window;
      internal UpdateTopMost(Window<Keys> window)
      {
        this.window = window;
      }
      public override Unit Invoke(Unit unitVar)
      {
        window.updateTopMost.OnNext(null);
        return null;
      }
    }

    internal sealed class CloseWindow<Keys> : FSharpFunc<Unit, Unit>
    {
      public Window<Keys> window;
      internal CloseWindow(Window<Keys> window)
      {
        this.window = window;
      }
      /// <summary>
      /// Any exception from the close push is rethrown wrapped with a message, keeping the original
      /// as the inner exception.
      /// </summary>
      public override Unit Invoke(Unit unitVar)
      {
        try
        {
          window.close.OnNext(null);
          return null;
        }
        catch (Exception e)
        {
          throw new Exception("Error occured when trying to close Ink Window", e);
        }
      }
    }

    /// <summary>
    /// Hands the function to the window's dispatch subject; its subscriber decides where and when
    /// the function runs.
    /// </summary>
    internal sealed class Dispatch<Keys> : FSharpFunc<FSharpFunc<Unit, Unit>, Unit>
    {
      public Window<Keys> window;
      internal Dispatch(Window<Keys> window)
      {
        this.window = window;
      }
      public override Unit Invoke(FSharpFunc<Unit, Unit> f)
      {
        window.dispatch.OnNext(f);
        return null;
      }
    }

    /// <summary>
    /// Reads a fresh stroke array on each call and exposes it as an F# seq.
    /// </summary>
    internal sealed class StrokesAsSequence : FSharpFunc<Unit, IEnumerable<InkCanvas.Stroke>>
    {
      public FSharpFunc<Unit, InkCanvas.Stroke[]> getStrokes;
      internal StrokesAsSequence(FSharpFunc<Unit, InkCanvas.Stroke[]> getStrokes)
      {
        this.getStrokes = getStrokes;
      }
      public override IEnumerable<InkCanvas.Stroke> Invoke(Unit x)
      {
        return ArrayModule.ToSeq<InkCanvas.Stroke>(getStrokes.Invoke(x));
      }
    }

    internal sealed class ClearAll : FSharpFunc<bool, Unit>
    {
      public FSharpRef<bool> undoInProgress;
      public InkSurfaceController inkCanvasController;
      public FSharpFunc<Unit, Unit> clearText;
      internal ClearAll(FSharpRef<bool> undoInProgress, InkSurfaceController inkCanvasController, FSharpFunc<Unit, Unit> clearText)
      {
        this.undoInProgress = undoInProgress;
        this.inkCanvasController = inkCanvasController;
        this.clearText = clearText;
      }
      /// <summary>
      /// Clears the texts, then empties the strokes with undoInProgress raised, so the stroke
      /// change records no undo state.
      /// </summary>
      public override Unit Invoke(bool lastScreen)
      {
        clearText.Invoke(null);
        undoInProgress.contents = true;
        inkCanvasController.setCurrentStrokes.Invoke(new InkCanvas.Stroke[0]);
        undoInProgress.contents = false;
        return null;
      }
    }

    /// <summary>
    /// Passes every drag event except the end, so the eraser's last point is the final move.
    /// </summary>
    internal sealed class NotDragEnd : FSharpFunc<Tuple<Point, Point, MouseUtils.DragState>, bool>
    {
      internal NotDragEnd()
      {
      }
      public override bool Invoke(Tuple<Point, Point, MouseUtils.DragState> tupledArg)
      {
        return !tupledArg.Item3.IsDragEnd;
      }
    }

    internal sealed class MouseWheelSizeChange<Keys, NativeBitmapImage> : FSharpFunc<double, Unit>
    {
      public LoadInkWindowParams<Keys, NativeBitmapImage> pars;
      internal MouseWheelSizeChange(LoadInkWindowParams<Keys, NativeBitmapImage> pars)
      {
        this.pars = pars;
      }
      /// <summary>
      /// When the setting allows, a negative delta calls penSizeUp and any other delta, zero
      /// included, calls penSizeDown. For example, -120 raises the size and 120 lowers it. With the
      /// setting off, the wheel does nothing here.
      /// </summary>
      public override Unit Invoke(double delta)
      {
        if (pars.mouseWheelChangesSize.Value)
        {
          if (delta < 0d)
          {
            return pars.penSizeUp.Invoke(null);
          }
          return pars.penSizeDown.Invoke(null);
        }
        return null;
      }
    }
  }
}
