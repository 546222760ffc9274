/*
 * Shared builders for the surface tests. They create mouse arguments and a four-event drag, tools
 * with fixed colours and sizes, a window whose subjects are all fresh, and a callback that
 * collects what it receives into a list.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Microsoft.FSharp.Core;
using ViewModel;
using static CrossPlatformUI;

namespace EpicPen.Tests
{
    /// <summary>What the surfaces are built from in the tests: pointer events, settings and a window.</summary>
    internal static class Ui
    {
        /// <summary>
        /// The left-button flag defaults to pressed, and the other fields are null.
        /// </summary>
        internal static MouseArgs Mouse(double x, double y, bool left = true) => new MouseArgs(new Point(x, y), null, left, null);

        /// <summary>
        /// Sends a press, a move to the midpoint, a move to the end and a release with the left
        /// button up, so surfaces see a move both during and at the end of the drag.
        /// </summary>
        internal static void Drag(Container<int, object> c, double x1, double y1, double x2, double y2)
        {
            c.mouseDown.OnNext(Mouse(x1, y1));
            c.mouseMove.OnNext(Mouse((x1 + x2) / 2, (y1 + y2) / 2));
            c.mouseMove.OnNext(Mouse(x2, y2));
            c.mouseUp.OnNext(Mouse(x2, y2, false));
        }

        /// <summary>
        /// The colour is 10, 20, 30, all seven pen sizes are Medium, and the whiteboard is off.
        /// </summary>
        internal static ToolsViewModel Tools(BrushMode mode)
        {
            BehaviorSubject<PenSize> medium() => new BehaviorSubject<PenSize>(PenSize.Medium);
            return new ToolsViewModel(new BehaviorSubject<ViewModel.Color>(new ViewModel.Color(10, 20, 30)), new BehaviorSubject<BrushMode>(mode),
                medium(), medium(), medium(), medium(), medium(), medium(), medium(), new Subject<Unit>(),
                new BehaviorSubject<WhiteboardMode>(WhiteboardMode.Off), new BehaviorSubject<bool>(true));
        }

        /// <summary>
        /// Only the UI scale varies. Every other subject is new for each window, so tests do not
        /// share state.
        /// </summary>
        internal static Window<K> Window<K>(double uiScale) => new Window<K>(null, null, new Subject<FSharpFunc<Point, Point>>(), new Subject<Tuple<Point, FSharpOption<string>>>(),
            new BehaviorSubject<double>(uiScale), new Subject<FSharpFunc<Unit, Unit>>(), new Subject<Unit>(), new Subject<Unit>(), new Subject<Unit>(), new Subject<Unit>(), new Subject<Unit>(),
            new BehaviorSubject<bool>(false), new BehaviorSubject<TopMostMode>(TopMostMode.Status), new BehaviorSubject<Style>(Style.Borderless), new BehaviorSubject<string>(""),
            new Subject<FSharpOption<Tuple<double, double, double, double, string>>>(), new BehaviorSubject<bool>(true), new BehaviorSubject<bool>(false),
            new BehaviorSubject<double>(0), new BehaviorSubject<double>(0), new Subject<Unit>());

        /// <summary>
        /// Wraps a list as an F# callback that appends each value and returns null as F# unit.
        /// </summary>
        internal static FSharpFunc<T, Unit> Into<T>(List<T> list) => FSharpFunc<T, Unit>.FromConverter(x => { list.Add(x); return null; });
    }
}
