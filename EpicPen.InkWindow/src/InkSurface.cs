/*
 * Builds a standard ink surface by asking the supplied factory for a canvas, its container and a
 * displayable control, then wiring the tools view model to that canvas through subscriptions whose
 * disposables all go to addToDispList. Brush mode drives hit testing, cursor, edit mode and the
 * highlighter flag, while colour and the chosen pen or highlighter size drive the canvas pen
 * settings. Mouse-up on the container signals a completed pen stroke. The result holds the
 * control, the container and an InkSurfaceController bundling stroke access, a pen size subject
 * and an observable that fires when strokes are collected, erased or replaced.
 */
using System;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using EpicPen.InkCanvas;
using static EpicPen.InkWindow;
using static CrossPlatformUI;
using ViewModel;
using EpicPenCommonUtils;
using FSharp.Control.Reactive;
using Color = CrossPlatformUI.Color;
using Utils = EpicPenCommonUtils.Utils;

public static class InkSurface
{
    /// <summary>
    /// The window container's width and height must already hold values, because both are read with
    /// .Value.Value before the canvas exists.
    /// </summary>
    public static Tuple<Content<Keys, NativeBitmapImage>, Container<Keys, NativeBitmapImage>, InkSurfaceController> createInkSurfaceStandard<Keys, NativeBitmapImage>(
            ToolsViewModel toolsViewModel,
            BehaviorSubject<double> uiScale,
            Stroke[] initialInkStrokes,
            BehaviorSubject<bool> toolsTrackTheirOwnSize,
            Window<Keys> window,
            Container<Keys, NativeBitmapImage> windowContainer,
            FSharpFunc<Tuple<Window<Keys>, BehaviorSubject<ViewModel.Color>, BehaviorSubject<double>, double, double>, Tuple<StandardInkCanvas, Container<Keys, NativeBitmapImage>, Content<Keys, NativeBitmapImage>>> createWPFInkCanvas,
            FSharpFunc<IDisposable, Unit> addToDispList)
    {
        // The factory receives the window, the current colour subject, the UI scale and the
        // starting width and height, in that order.
        var tuple = createWPFInkCanvas.Invoke(new Tuple<Window<Keys>, BehaviorSubject<ViewModel.Color>, BehaviorSubject<double>, double, double>(
            window, toolsViewModel.CurrentColor, uiScale, windowContainer.width.Value.Value, windowContainer.height.Value.Value));
        // The factory's tuple order is canvas, container, control, which is the reverse of how the
        // three are returned below.
        var inkCanvasControl = tuple.Item3;
        var inkCanvasStandardContainer = tuple.Item2;
        var inkCanvasStandard = tuple.Item1;

        // Initial strokes are deferred until the container reports loaded, and are set again on
        // every further loaded emission.
        addToDispList.Invoke(Utils.robustSubscribe(
            FSharpFunc<Unit, Unit>.FromConverter(_ => inkCanvasStandard.SetStrokes.Invoke(initialInkStrokes)),
            inkCanvasStandardContainer.loaded
        ));

        addToDispList.Invoke(Utils.robustSubscribe(
            FSharpFunc<BrushMode, Unit>.FromConverter(
                brushMode =>
                {
                    // Only pen, highlighter and eraser make the container hit-test visible; every
                    // other brush mode turns hit testing off.
                    inkCanvasStandardContainer.hitTestVisible.OnNext(
                        brushMode.Tag == BrushMode.Tags.Pen
                        || brushMode.Tag == BrushMode.Tags.Highlighter
                        || brushMode.Tag == BrushMode.Tags.Eraser);
                    // Null stands for the F# unit value that the converter must return.
                    return null;
                }),
            toolsViewModel.BrushMode
        ));

        // Callers pass bare points, and each one becomes a StrokePoint with its second value fixed
        // at 0.5, so three points give three stroke points all carrying 0.5.
        FSharpFunc<Tuple<CrossPlatformUI.Point[], Color, double, bool>, Unit> addStroke =
            FSharpFunc<Tuple<CrossPlatformUI.Point[], Color, double, bool>, Unit>.FromConverter(
            tupledArg =>
            {
                var points = tupledArg.Item1;
                var color = tupledArg.Item2;
                var size = tupledArg.Item3;
                var isHighlighter = tupledArg.Item4;
                // A null array throws before any stroke is built, while an empty array still
                // yields a stroke with no points.
                if (points == null) throw new ArgumentNullException("array");

                var strokePoints = new StrokePoint[points.Length];

                for (var i = 0; i < strokePoints.Length; i++)
                {
                    strokePoints[i] = new StrokePoint(points[i], 0.5);
                }

                return inkCanvasStandard.AddStroke.Invoke(new Stroke(strokePoints, size, color, isHighlighter));
            });

        // combineLatest emits only after all four sources have produced a value, then again on any
        // change. The highlighter size is used only when tools track their own size and the mode
        // is Highlighter: true with Highlighter picks highlighterSize, false with Highlighter
        // picks penSize, and eraser or other modes always get penSize.
        addToDispList.Invoke(
            Utils.subscribeOnThread(
                FSharpFunc<Tuple<bool, Tuple<BrushMode, Tuple<PenSize, PenSize>>>, Unit>.FromConverter(
                tupledArg =>
                {
                    var trackOwnSize = tupledArg.Item1;
                    var brushMode = tupledArg.Item2.Item1;
                    var highlighterSize = tupledArg.Item2.Item2.Item1;
                    var penSize = tupledArg.Item2.Item2.Item2;

                    // penSizeToFloat turns the chosen PenSize into the numeric size the canvas
                    // takes.
                    return inkCanvasStandard.SetPenSize.Invoke(
                        EpicPen.Core.penSizeToFloat.Invoke(trackOwnSize && brushMode.Tag == BrushMode.Tags.Highlighter
                                                              ? highlighterSize
                                                              : penSize)
                    );
                }),
                ObservableModule.combineLatest(toolsTrackTheirOwnSize, ObservableModule.combineLatest(toolsViewModel.BrushMode, ObservableModule.combineLatest(toolsViewModel.HighlighterSize, toolsViewModel.PenSize)))
            )
        );

        // Each colour change is converted from the view-model colour type to the cross-platform
        // colour before reaching the canvas.
        addToDispList.Invoke(
            Utils.subscribeOnThread(
                FSharpFunc<ViewModel.Color, Unit>.FromConverter(color => inkCanvasStandard.SetColor.Invoke(ViewModel.Utils.VMColorToCPColor(color))),
                toolsViewModel.CurrentColor
            )
        );

        addToDispList.Invoke(
            Utils.subscribeOnThread(
                FSharpFunc<BrushMode, Unit>.FromConverter(
                brushMode =>
                {
                    // Each mode sets cursor, edit mode and highlighter flag together, so switching
                    // modes never leaves one of them from the previous mode. The eraser works on
                    // whole strokes, and any unlisted mode switches inking off.
                    switch (brushMode.Tag)
                    {
                        case BrushMode.Tags.Pen:
                            inkCanvasStandard.SetCursor.Invoke(InkCursor.Pencil);
                            inkCanvasStandard.SetEditMode.Invoke(StandardInkCanvasEditMode.Ink);
                            return inkCanvasStandard.SetHighlighter.Invoke(false);
                        case BrushMode.Tags.Highlighter:
                            inkCanvasStandard.SetCursor.Invoke(InkCursor.Highlighter);
                            inkCanvasStandard.SetEditMode.Invoke(StandardInkCanvasEditMode.Ink);
                            return inkCanvasStandard.SetHighlighter.Invoke(true);
                        case BrushMode.Tags.Eraser:
                            inkCanvasStandard.SetCursor.Invoke(InkCursor.Eraser);
                            inkCanvasStandard.SetEditMode.Invoke(StandardInkCanvasEditMode.EraseByStroke);
                            return inkCanvasStandard.SetHighlighter.Invoke(false);
                        default:
                            inkCanvasStandard.SetCursor.Invoke(InkCursor.None);
                            inkCanvasStandard.SetEditMode.Invoke(StandardInkCanvasEditMode.None);
                            return inkCanvasStandard.SetHighlighter.Invoke(false);
                    }
                }),
                toolsViewModel.BrushMode
            )
        );

        // Captured once so the mouse-up handler pushes into the same subject each time.
        var penStrokeCompleted = toolsViewModel.PenStrokeCompleted;

        addToDispList.Invoke(
            Utils.robustSubscribe(
                FSharpFunc<MouseArgs, Unit>.FromConverter(x =>
                {
                    // Any mouse-up on the container counts as a completed stroke, whatever the
                    // brush mode.
                    penStrokeCompleted.OnNext(null);
                    return null;
                }),
                inkCanvasStandardContainer.mouseUp
            )
        );

        BehaviorSubject<double> currentPenSize = new BehaviorSubject<double>(1.0);

        // Every value pushed into currentPenSize overrides the canvas pen size, and BehaviorSubject
        // replays its 1.0 seed at once, so the canvas starts at size 1.0 until the tool settings
        // subscription emits again. An emit from either source wins over the other.
        addToDispList.Invoke(ObservableModule.subscribe(
            FSharpFunc<double, Unit>.FromConverter(size => inkCanvasStandard.SetPenSize.Invoke(size)), currentPenSize));

        // The three canvas events that change the stroke set are collected into one F# list for
        // merging.
        FSharpList<IObservable<Unit>> list = FSharpList<IObservable<Unit>>.Cons(inkCanvasStandard.StrokeCollected, FSharpList<IObservable<Unit>>.Cons(inkCanvasStandard.StrokeErased, FSharpList<IObservable<Unit>>.Cons(inkCanvasStandard.StrokesReplaced, FSharpList<IObservable<Unit>>.Empty)));

        // The merged stream emits once for each collected, erased or replaced event. The same
        // observable is both traced here and handed to the controller, so each subscriber gets its
        // own subscription to the three sources.
        IObservable<Unit> newUndoState = Observable.Merge(list);

        // Logs each change to the stroke set.
        addToDispList.Invoke(Utils.robustSubscribe(FSharpFunc<Unit, Unit>.FromConverter(_ => { Utils.trace("InkSurfaceStandard.newUndoState"); return null; }), newUndoState));

        // Stroke get and set are passed straight through from the canvas, and addStroke wraps the
        // canvas's AddStroke.
        return new Tuple<Content<Keys, NativeBitmapImage>, Container<Keys, NativeBitmapImage>, InkSurfaceController>(inkCanvasControl, inkCanvasStandardContainer
            , new InkSurfaceController(
                addStroke,
                inkCanvasStandard.GetStrokes,
                inkCanvasStandard.SetStrokes,
                new BehaviorSubject<Color>(Colors.black),
                currentPenSize,
                newUndoState));
    }

    /// <summary>
    /// Holds the surface's operations and subjects, all assigned once in the constructor and
    /// exposed read-only.
    /// </summary>
    [Serializable]
    public sealed class InkSurfaceController
    {
        public FSharpFunc<Tuple<CrossPlatformUI.Point[], Color, double, bool>, Unit> addStroke { get; }
        public FSharpFunc<Unit, EpicPen.InkCanvas.Stroke[]> getCurrentStrokes { get; }
        public FSharpFunc<EpicPen.InkCanvas.Stroke[], Unit> setCurrentStrokes { get; }
        public BehaviorSubject<Color> currentPenColor { get; }
        public BehaviorSubject<double> currentPenSize { get; }
        public IObservable<Unit> newUndoState { get; }

        public InkSurfaceController(FSharpFunc<Tuple<CrossPlatformUI.Point[], Color, double, bool>, Unit> addStroke, FSharpFunc<Unit, EpicPen.InkCanvas.Stroke[]> getCurrentStrokes, FSharpFunc<EpicPen.InkCanvas.Stroke[], Unit> setCurrentStrokes, BehaviorSubject<Color> currentPenColor, BehaviorSubject<double> currentPenSize, IObservable<Unit> newUndoState)
        {
            this.addStroke = addStroke;
            this.getCurrentStrokes = getCurrentStrokes;
            this.setCurrentStrokes = setCurrentStrokes;
            this.currentPenColor = currentPenColor;
            this.currentPenSize = currentPenSize;
            this.newUndoState = newUndoState;
        }

        public override string ToString()
        {
            // Uses F#'s "%+A" structured printing, so the text shows the record's members rather
            // than the type name.
            return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<InkSurfaceController, string>, Unit, string, string, InkSurfaceController>("%+A")).Invoke(this);
        }
    }
}
