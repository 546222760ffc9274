/*
 * Pushes mouse events into a bare container's subjects and records what the MouseUtils drag
 * observables emit: the anchor point, the current point and the drag state. A press starts a drag
 * at its own point, each move with the button held emits Dragging, and the release emits DragEnd.
 * Moves without the button held, and releases outside a drag, emit nothing. Shift snapping of the
 * angle applies only when both the shift and constrain flags are on.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Microsoft.FSharp.Core;
using Xunit;
using static CrossPlatformUI;
using static EpicPen.Tests.Ui;
using DragState = EpicPen.MouseUtils.DragState;

namespace EpicPen.Tests
{
    public class DragTests
    {
        /// <summary>
        /// Subscribes before any event is pushed, so the press is recorded too.
        /// </summary>
        private static List<Tuple<Point, Point, DragState>> Record(Container<int, object> c, bool shift, bool constrain)
        {
            var drags = new List<Tuple<Point, Point, DragState>>();
            MouseUtils.getDragObservableCrossPlatform(c, new BehaviorSubject<bool>(shift), new BehaviorSubject<bool>(constrain), true).Subscribe(drags.Add);
            return drags;
        }

        private static void AssertDrag(Tuple<Point, Point, DragState> drag, double ax, double ay, double x, double y, DragState state)
        {
            // The current point is rounded to six places because snapped points come from square
            // roots.
            Assert.Equal((ax, ay, x, y, state), (drag.Item1.X, drag.Item1.Y, Math.Round(drag.Item2.X, 6), Math.Round(drag.Item2.Y, 6), drag.Item3));
        }

        [Fact]
        public void APressStartsAtTheAnchorEveryHeldMoveDragsAndTheReleaseEndsWithTheLastPoint()
        {
            var c = createNewContainer<int, object>();
            var drags = Record(c, false, false);
            var stylus = new List<Tuple<Point, Point, FSharpOption<StylusPoint[]>, DragState>>();
            MouseUtils.getDragObservableCrossPlatformWithStylus(c, new BehaviorSubject<bool>(false), new BehaviorSubject<bool>(false), true).Subscribe(stylus.Add);
            var pen = new[] { new StylusPoint(new Point(20, 15), 0.3) };

            // A move before the press, without the button held, starts nothing.
            c.mouseMove.OnNext(Mouse(5, 5, false));
            c.mouseDown.OnNext(Mouse(10, 10));
            // A move carrying stylus points passes that same array on through the stylus variant;
            // Assert.Same checks that it is the same instance.
            c.mouseMove.OnNext(new MouseArgs(new Point(20, 15), FSharpOption<StylusPoint[]>.Some(pen), true, null));
            c.mouseMove.OnNext(Mouse(30, 20));
            c.mouseUp.OnNext(Mouse(32, 21, false));
            // Once the drag has ended, a free move and a second release add nothing, so both lists
            // stop at four.
            c.mouseMove.OnNext(Mouse(40, 40, false));
            c.mouseUp.OnNext(Mouse(40, 40, false));

            Assert.Equal(4, drags.Count);
            AssertDrag(drags[0], 10, 10, 10, 10, DragState.DragStart);
            AssertDrag(drags[1], 10, 10, 20, 15, DragState.Dragging);
            AssertDrag(drags[2], 10, 10, 30, 20, DragState.Dragging);
            AssertDrag(drags[3], 10, 10, 32, 21, DragState.DragEnd);
            Assert.Equal(4, stylus.Count);
            Assert.Same(pen, stylus[1].Item3.Value);
        }

        [Fact]
        public void AClickWithoutMovementStartsAndEndsAtTheSamePoint()
        {
            var c = createNewContainer<int, object>();
            var drags = Record(c, false, false);

            c.mouseDown.OnNext(Mouse(7, 8));
            c.mouseUp.OnNext(Mouse(7, 8, false));

            Assert.Equal(2, drags.Count);
            AssertDrag(drags[0], 7, 8, 7, 8, DragState.DragStart);
            AssertDrag(drags[1], 7, 8, 7, 8, DragState.DragEnd);
        }

        [Fact]
        public void ShiftSnapsTheAngleTo45DegreeStepsOnlyWhereTheModeAsksForIt()
        {
            var snapped = createNewContainer<int, object>();
            var drags = Record(snapped, true, true);
            snapped.mouseDown.OnNext(Mouse(0, 0));
            snapped.mouseMove.OnNext(Mouse(10, 1));
            snapped.mouseUp.OnNext(Mouse(4, 3, false));
            // Snapping keeps the drag's length and turns its angle to the nearest 45 degree step.
            // (10,1) is about 5.7 degrees, so it snaps flat to (√101, 0). (4,3), with length 5 at
            // about 36.9 degrees, snaps to 45 degrees, giving 5/√2 ≈ 3.536 on each axis.
            AssertDrag(drags[1], 0, 0, Math.Round(Math.Sqrt(101), 6), 0, DragState.Dragging);
            AssertDrag(drags[2], 0, 0, Math.Round(5 / Math.Sqrt(2), 6), Math.Round(5 / Math.Sqrt(2), 6), DragState.DragEnd);

            var free = createNewContainer<int, object>();
            var freeDrags = Record(free, true, false);
            free.mouseDown.OnNext(Mouse(0, 0));
            free.mouseUp.OnNext(Mouse(10, 1, false));
            // With constrain off, shift changes nothing and the release keeps (10,1).
            AssertDrag(freeDrags[1], 0, 0, 10, 1, DragState.DragEnd);
        }
    }
}
