/*
 * Declares the records and closed types that pass between the app and each per-screen ink window.
 * LoadInkWindowParams carries what a window is given: the shared ToolsViewModel, its screen, the
 * native factories and the callbacks. LoadedInkWindow carries what it hands back. The native
 * factories return a StandardInkCanvas and a CutoutController. Callers drive both through function
 * fields, BehaviorSubjects and observables rather than methods, so all behaviour belongs to
 * whoever fills those fields. Undo snapshots go out through addNewUndoState as UndoState values
 * and come back through restoreUndoState, and every type sets its get-only properties once in its
 * constructor.
 */
using System;
using System.Reactive.Subjects;
using Microsoft.FSharp.Core;

namespace EpicPen
{
  public static partial class InkWindow
  {
    /// <summary>
    /// Dims the surface with color except for the inner rectangle, in UI units.
    /// </summary>
    [Serializable]
    public sealed class CutoutController
    {
      /// <summary>
      /// Each setting is a BehaviorSubject, so a subscriber gets the current value at once and then
      /// every later OnNext. Callers change the cutout by pushing values into these subjects rather
      /// than by replacing them.
      /// </summary>
      public BehaviorSubject<CrossPlatformUI.Color> color { get; }
      /// <summary>
      /// The four inner-rectangle values are separate subjects, so moving the rectangle takes
      /// several OnNext calls. A subscriber combining them can see an in-between state, such as the
      /// new X with the old Y.
      /// </summary>
      public BehaviorSubject<double> innerRectX { get; }
      public BehaviorSubject<double> innerRectY { get; }
      public BehaviorSubject<double> innerRectWidth { get; }
      public BehaviorSubject<double> innerRectHeight { get; }
      /// <summary>
      /// Invoked with Unit to release what the factory set up. The controller itself keeps no flag
      /// recording that this has happened.
      /// </summary>
      public FSharpFunc<Unit, Unit> dispose { get; }
      public CutoutController(BehaviorSubject<CrossPlatformUI.Color> color, BehaviorSubject<double> innerRectX, BehaviorSubject<double> innerRectY, BehaviorSubject<double> innerRectWidth, BehaviorSubject<double> innerRectHeight, FSharpFunc<Unit, Unit> dispose)
      {
        this.color = color;
        this.innerRectX = innerRectX;
        this.innerRectY = innerRectY;
        this.innerRectWidth = innerRectWidth;
        this.innerRectHeight = innerRectHeight;
        this.dispose = dispose;
      }
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class StandardInkCanvasEditMode
    {
      /// <summary>
      /// These constants equal the integers given to the static instances below (Ink 0,
      /// EraseByStroke 1, None 2). Code that switches on Tag must use them.
      /// </summary>
      public static class Tags
      {
        public const int Ink = 0;
        public const int EraseByStroke = 1;
        public const int None = 2;
      }
      /// <summary>
      /// The constructor is private, so the three static instances are the only values. Comparing
      /// by reference therefore gives the same answer as comparing Tag.
      /// </summary>
      private StandardInkCanvasEditMode(int tag) { Tag = tag; }
      public int Tag { get; }
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static StandardInkCanvasEditMode Ink { get; } = new StandardInkCanvasEditMode(0);
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static StandardInkCanvasEditMode EraseByStroke { get; } = new StandardInkCanvasEditMode(1);
      [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static StandardInkCanvasEditMode None { get; } = new StandardInkCanvasEditMode(2);
      public bool IsInk => Tag == Tags.Ink;
      /// <summary>
      /// Only Ink and EraseByStroke have Is helpers; None is matched with Tag == Tags.None.
      /// </summary>
      public bool IsEraseByStroke => Tag == Tags.EraseByStroke;
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class InkCursor
    {
      /// <summary>
      /// Same pattern as the edit mode, with four fixed cases numbered Pencil 0 through None 3.
      /// </summary>
      public static class Tags
      {
        public const int Pencil = 0;
        public const int Highlighter = 1;
        public const int Eraser = 2;
        public const int None = 3;
      }
      /// <summary>
      /// The private constructor limits the values to the four static instances, so reference
      /// equality and Tag equality agree.
      /// </summary>
      private InkCursor(int tag) { Tag = tag; }
      public int Tag { get; }
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static InkCursor Pencil { get; } = new InkCursor(0);
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static InkCursor Highlighter { get; } = new InkCursor(1);
      [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static InkCursor Eraser { get; } = new InkCursor(2);
      [CompilationMapping(SourceConstructFlags.UnionCase, 3)] public static InkCursor None { get; } = new InkCursor(3);
      public bool IsPencil => Tag == Tags.Pencil;
      public bool IsHighlighter => Tag == Tags.Highlighter;
      public bool IsEraser => Tag == Tags.Eraser;
    }

    /// <summary>
    /// The native ink canvas: setters the surface calls and the events it raises. StrokesReplaced
    /// fires when SetStrokes replaces the strokes.
    /// </summary>
    [Serializable]
    public sealed class StandardInkCanvas
    {
      /// <summary>
      /// Every member is a function or stream supplied by the native factory. The surface drives
      /// the canvas by invoking these, passing Unit to the ones that take no argument.
      /// </summary>
      public FSharpFunc<InkCursor, Unit> SetCursor { get; }
      public FSharpFunc<InkCanvas.Stroke[], Unit> SetStrokes { get; }
      public FSharpFunc<CrossPlatformUI.Color, Unit> SetColor { get; }
      public FSharpFunc<double, Unit> SetPenSize { get; }
      public FSharpFunc<StandardInkCanvasEditMode, Unit> SetEditMode { get; }
      public FSharpFunc<bool, Unit> SetHighlighter { get; }
      public FSharpFunc<InkCanvas.Stroke, Unit> AddStroke { get; }
      /// <summary>
      /// The stroke and both TimeSpans travel as one tuple, so callers build a Tuple&lt;Stroke,
      /// TimeSpan, TimeSpan&gt; before invoking.
      /// </summary>
      public FSharpFunc<Tuple<InkCanvas.Stroke, TimeSpan, TimeSpan>, Unit> AddFadingStroke { get; }
      public FSharpFunc<Unit, Unit> ClearFadingStrokes { get; }
      /// <summary>
      /// Returns an array of the current strokes. Pairing it with SetStrokes lets a caller read the
      /// full set, change it and write it back.
      /// </summary>
      public FSharpFunc<Unit, InkCanvas.Stroke[]> GetStrokes { get; }
      /// <summary>
      /// All three event streams carry only Unit, so a subscriber learns that the strokes changed
      /// and must call GetStrokes to find out what they are now.
      /// </summary>
      public IObservable<Unit> StrokeCollected { get; }
      public IObservable<Unit> StrokeErased { get; }
      public IObservable<Unit> StrokesReplaced { get; }
      public FSharpFunc<Unit, Unit> DisposeAll { get; }
      public StandardInkCanvas(FSharpFunc<InkCursor, Unit> setCursor, FSharpFunc<InkCanvas.Stroke[], Unit> setStrokes, FSharpFunc<CrossPlatformUI.Color, Unit> setColor, FSharpFunc<double, Unit> setPenSize, FSharpFunc<StandardInkCanvasEditMode, Unit> setEditMode, FSharpFunc<bool, Unit> setHighlighter, FSharpFunc<InkCanvas.Stroke, Unit> addStroke, FSharpFunc<Tuple<InkCanvas.Stroke, TimeSpan, TimeSpan>, Unit> addFadingStroke, FSharpFunc<Unit, Unit> clearFadingStrokes, FSharpFunc<Unit, InkCanvas.Stroke[]> getStrokes, IObservable<Unit> strokeCollected, IObservable<Unit> strokeErased, IObservable<Unit> strokesReplaced, FSharpFunc<Unit, Unit> disposeAll)
      {
        SetCursor = setCursor;
        SetStrokes = setStrokes;
        SetColor = setColor;
        SetPenSize = setPenSize;
        SetEditMode = setEditMode;
        SetHighlighter = setHighlighter;
        AddStroke = addStroke;
        AddFadingStroke = addFadingStroke;
        ClearFadingStrokes = clearFadingStrokes;
        GetStrokes = getStrokes;
        StrokeCollected = strokeCollected;
        StrokeErased = strokeErased;
        StrokesReplaced = strokesReplaced;
        DisposeAll = disposeAll;
      }
    }

    /// <summary>
    /// An integer rectangle in screen pixels.
    /// </summary>
    [Serializable]
    public sealed class Rect
    {
      public int x { get; }
      public int y { get; }
      public int width { get; }
      public int height { get; }
      /// <summary>
      /// Values are stored as given, with no check on sign or size, so a negative width or height
      /// is kept unchanged.
      /// </summary>
      public Rect(int x, int y, int width, int height)
      {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
      }
      /// <summary>
      /// Doubled braces are literal in string.Format, so Rect(10, 20, 300, 200) prints as { x = 10;
      /// y = 20; width = 300; height = 200 }.
      /// </summary>
      public override string ToString() => string.Format("{{ x = {0}; y = {1}; width = {2}; height = {3} }}", x, y, width, height);
    }

    [Serializable]
    public sealed class ScreenInfo
    {
      /// <summary>
      /// Pairs a display name with the screen's pixel bounds; the name is kept under this spelling
      /// throughout.
      /// </summary>
      public string freindlyName { get; }
      public Rect bounds { get; }
      public ScreenInfo(string freindlyName, Rect bounds)
      {
        this.freindlyName = freindlyName;
        this.bounds = bounds;
      }
    }

    /// <summary>
    /// A committed text: its position is in surface coordinates.
    /// </summary>
    [Serializable]
    public sealed class TextItem
    {
      public string Text { get; }
      /// <summary>
      /// Size holds a PenSize case rather than a number, so it records the chosen step (for example
      /// Medium, tag 2) and not a measured height.
      /// </summary>
      public ViewModel.PenSize Size { get; }
      public CrossPlatformUI.Point Position { get; }
      public CrossPlatformUI.Color Color { get; }
      public TextItem(string text, ViewModel.PenSize size, CrossPlatformUI.Point position, CrossPlatformUI.Color color)
      {
        Text = text;
        Size = size;
        Position = position;
        Color = color;
      }
    }

    /// <summary>
    /// One step of the undo history: all strokes, or all texts, after a change.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract class UndoState
    {
      public static class Tags
      {
        public const int Stroke = 0;
        public const int Text = 1;
      }
      /// <summary>
      /// Tag is 0 for the Stroke case and 1 for Text, set by each subclass's base call. Callers may
      /// test either Tag or the runtime type.
      /// </summary>
      internal UndoState(int tag) { Tag = tag; }
      public int Tag { get; }
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static UndoState NewStroke(InkCanvas.Stroke[] item) => new Stroke(item);
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static UndoState NewText(TextItem[] item) => new Text(item);
      [Serializable]
      public class Stroke : UndoState
      {
        internal Stroke(InkCanvas.Stroke[] item) : base(0) { Item = item; }
        /// <summary>
        /// Item is the full list after the change, not a delta. If two strokes exist and a third is
        /// drawn, the step holds all three.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 0, 0)] public InkCanvas.Stroke[] Item { get; }
      }
      [Serializable]
      public class Text : UndoState
      {
        internal Text(TextItem[] item) : base(1) { Item = item; }
        [CompilationMapping(SourceConstructFlags.Field, 1, 0)] public TextItem[] Item { get; }
      }
    }

    /// <summary>
    /// What one ink window needs from the app. takeScreenshot gets the region with its screen
    /// (None for the whole screen) and whether to copy to the clipboard. uiScale is the screen's
    /// pixels per UI unit (screenInfo.bounds are pixels); createInkCanvas and createCutout are the
    /// native factories; keyHandler gets the window's key downs and ups.
    /// </summary>
    [Serializable]
    public sealed class LoadInkWindowParams<K, I>
    {
      public ViewModel.ToolsViewModel viewModel { get; }
      public int index { get; }
      /// <summary>
      /// Takes one UndoState per call and returns Unit, so the window hands off each step and gets
      /// nothing back.
      /// </summary>
      public FSharpFunc<UndoState, Unit> addNewUndoState { get; }
      public ScreenInfo screenInfo { get; }
      /// <summary>
      /// The argument is a tuple of an optional (Rect, ScreenInfo) pair and a bool. For example,
      /// (None, true) asks for the whole screen and copies it to the clipboard, while Some(rect,
      /// screenInfo) limits the capture to rect.
      /// </summary>
      public FSharpFunc<Tuple<FSharpOption<Tuple<Rect, ScreenInfo>>, bool>, Unit> takeScreenshot { get; }
      /// <summary>
      /// mouseWheelChangesSize and isShiftDown are BehaviorSubjects, so a window can read .Value at
      /// any moment as well as subscribe to changes.
      /// </summary>
      public BehaviorSubject<bool> mouseWheelChangesSize { get; }
      /// <summary>
      /// penSizeUp and penSizeDown take no argument; the step size and its limits belong to whoever
      /// supplies them.
      /// </summary>
      public FSharpFunc<Unit, Unit> penSizeUp { get; }
      public FSharpFunc<Unit, Unit> penSizeDown { get; }
      /// <summary>
      /// Gets one tuple of the window, the colour and size subjects and two doubles, and returns
      /// the canvas with its container and content. The subjects are passed whole, so the canvas
      /// can follow later OnNext calls.
      /// </summary>
      public FSharpFunc<Tuple<CrossPlatformUI.Window<K>, BehaviorSubject<ViewModel.Color>, BehaviorSubject<double>, double, double>, Tuple<StandardInkCanvas, CrossPlatformUI.Container<K, I>, CrossPlatformUI.Content<K, I>>> createInkCanvas { get; }
      /// <summary>
      /// Needs only the window, and returns the controller, container and content in the same order
      /// as createInkCanvas.
      /// </summary>
      public FSharpFunc<CrossPlatformUI.Window<K>, Tuple<CutoutController, CrossPlatformUI.Container<K, I>, CrossPlatformUI.Content<K, I>>> createCutout { get; }
      public Images.ImageProvider<I> images { get; }
      /// <summary>
      /// Receives one tuple per key event: two bools, a K array and a K.
      /// </summary>
      public FSharpFunc<Tuple<bool, bool, K[], K>, Unit> keyHandler { get; }
      /// <summary>
      /// Converts between UI units and screenInfo pixels. Dividing a pixel length by uiScale gives
      /// UI units, so a 2880-pixel-wide screen at 2.0 is 1440 units wide.
      /// </summary>
      public double uiScale { get; }
      public ViewModel.OSType osType { get; }
      public BehaviorSubject<bool> isShiftDown { get; }
      public LoadInkWindowParams(ViewModel.ToolsViewModel viewModel, int index, FSharpFunc<UndoState, Unit> addNewUndoState, ScreenInfo screenInfo, FSharpFunc<Tuple<FSharpOption<Tuple<Rect, ScreenInfo>>, bool>, Unit> takeScreenshot, BehaviorSubject<bool> mouseWheelChangesSize, FSharpFunc<Unit, Unit> penSizeUp, FSharpFunc<Unit, Unit> penSizeDown, FSharpFunc<Tuple<CrossPlatformUI.Window<K>, BehaviorSubject<ViewModel.Color>, BehaviorSubject<double>, double, double>, Tuple<StandardInkCanvas, CrossPlatformUI.Container<K, I>, CrossPlatformUI.Content<K, I>>> createInkCanvas, FSharpFunc<CrossPlatformUI.Window<K>, Tuple<CutoutController, CrossPlatformUI.Container<K, I>, CrossPlatformUI.Content<K, I>>> createCutout, Images.ImageProvider<I> images, FSharpFunc<Tuple<bool, bool, K[], K>, Unit> keyHandler, double uiScale, ViewModel.OSType osType, BehaviorSubject<bool> isShiftDown)
      {
        this.viewModel = viewModel;
        this.index = index;
        this.addNewUndoState = addNewUndoState;
        this.screenInfo = screenInfo;
        this.takeScreenshot = takeScreenshot;
        this.mouseWheelChangesSize = mouseWheelChangesSize;
        this.penSizeUp = penSizeUp;
        this.penSizeDown = penSizeDown;
        this.createInkCanvas = createInkCanvas;
        this.createCutout = createCutout;
        this.images = images;
        this.keyHandler = keyHandler;
        this.uiScale = uiScale;
        this.osType = osType;
        this.isShiftDown = isShiftDown;
      }
    }

    /// <summary>
    /// One loaded ink window: content is its Content.Window, to render and show through window;
    /// clearAll takes whether it is the last screen; restoreUndoState takes the strokes and texts.
    /// </summary>
    [Serializable]
    public sealed class LoadedInkWindow<K, I>
    {
      public CrossPlatformUI.Content<K, I> content { get; }
      public CrossPlatformUI.Window<K> window { get; }
      public FSharpFunc<bool, Unit> clearAll { get; }
      /// <summary>
      /// Takes the strokes and texts together as one tuple, so restoring a stroke step still needs
      /// the current texts, and restoring a text step still needs the current strokes.
      /// </summary>
      public FSharpFunc<Tuple<InkCanvas.Stroke[], TextItem[]>, Unit> restoreUndoState { get; }
      public FSharpFunc<Unit, Unit> close { get; }
      /// <summary>
      /// Receives work as a Unit-to-Unit function value, so callers wrap each action in an
      /// FSharpFunc before handing it over.
      /// </summary>
      public FSharpFunc<FSharpFunc<Unit, Unit>, Unit> dispatch { get; }
      /// <summary>
      /// Returns an IEnumerable rather than an array, so a caller that enumerates it twice or keeps
      /// it should copy it first, for example with ToArray.
      /// </summary>
      public FSharpFunc<Unit, System.Collections.Generic.IEnumerable<InkCanvas.Stroke>> strokes { get; }
      public FSharpFunc<Unit, Unit> updateTopMost { get; }
      public FSharpFunc<Unit, Unit> dispose { get; }
      public LoadedInkWindow(CrossPlatformUI.Content<K, I> content, CrossPlatformUI.Window<K> window, FSharpFunc<bool, Unit> clearAll, FSharpFunc<Tuple<InkCanvas.Stroke[], TextItem[]>, Unit> restoreUndoState, FSharpFunc<Unit, Unit> close, FSharpFunc<FSharpFunc<Unit, Unit>, Unit> dispatch, FSharpFunc<Unit, System.Collections.Generic.IEnumerable<InkCanvas.Stroke>> strokes, FSharpFunc<Unit, Unit> updateTopMost, FSharpFunc<Unit, Unit> dispose)
      {
        this.content = content;
        this.window = window;
        this.clearAll = clearAll;
        this.restoreUndoState = restoreUndoState;
        this.close = close;
        this.dispatch = dispatch;
        this.strokes = strokes;
        this.updateTopMost = updateTopMost;
        this.dispose = dispose;
      }
    }
  }
}
