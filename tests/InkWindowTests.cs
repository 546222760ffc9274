/*
 * Drives the reactive pieces of the ink window directly, with hand-built tools and containers, and
 * records what they push. The pieces are click-through, the whiteboard background, ink visibility
 * and mouse-wheel pen sizing. Each test changes subjects in order and then compares the recorded
 * values or the container properties.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Microsoft.FSharp.Core;
using Xunit;
using ViewModel;
using static CrossPlatformUI;
using static EpicPen.InkWindow;
using static EpicPen.Tests.Ui;

namespace EpicPen.Tests
{
    public class InkWindowTests
    {
        /// <summary>
        /// The screen is 0 at 800×600. The two unit callbacks append "up" and "down" to calls, so a
        /// test can read which size change ran and in what order.
        /// </summary>
        private static LoadInkWindowParams<int, object> Params(ToolsViewModel tools, BehaviorSubject<bool> wheelSizes, List<string> calls) =>
            new LoadInkWindowParams<int, object>(tools, 0, null, new ScreenInfo("screen", new Rect(0, 0, 800, 600)), null, wheelSizes,
                FSharpFunc<Unit, Unit>.FromConverter(_ => { calls.Add("up"); return null; }), FSharpFunc<Unit, Unit>.FromConverter(_ => { calls.Add("down"); return null; }),
                null, null, null, null, 1, OSType.MacOS, null);

        [Fact]
        public void ClicksPassThroughOnlyWithTheCursorOnVisibleInkWithoutBoardOrWhenTheInkIsHidden()
        {
            var tools = Tools(BrushMode.Pen);
            var window = Window<int>(1);
            var pushed = new List<bool>();
            window.clickThrough.Subscribe(pushed.Add);
            // The F# unit argument is passed as null, and the subscriptions are collected into a
            // list that is never disposed.
            new SubscribeClickThrough<int, object>(Params(tools, null, null), window, Into(new List<IDisposable>())).Invoke(null);

            tools.BrushMode.OnNext(BrushMode.Cursor);
            tools.WhiteboardMode.OnNext(WhiteboardMode.Whiteboard);
            tools.InkVisible.OnNext(false);
            tools.BrushMode.OnNext(BrushMode.Pen);

            // True shows up for the cursor over visible ink with no board and for hidden ink.
            // False shows up for the pen and while the board is shown.
            Assert.Equal(new[] { false, false, true, false, true }, pushed);
        }

        [Fact]
        public void TheBoardIsWhiteBlackOrHiddenAndAnotherScreensBoardHidesThisOne()
        {
            var board = createNewContainer<int, object>();
            // The lookup returns the board container only for the name "whiteboard".
            var apply = new ApplyWhiteboardMode<int, object>(Params(Tools(BrushMode.Pen), null, null), FSharpFunc<string, Container<int, object>>.FromConverter(name => name == "whiteboard" ? board : null));
            // Applies one (screen, mode) pair and reads back the board's background colour and
            // opacity.
            Tuple<CrossPlatformUI.Color, double> show(FSharpOption<int> screen, WhiteboardMode mode)
            {
                apply.Invoke(Tuple.Create(screen, mode));
                return Tuple.Create(board.background.Value.Value, board.opacity.Value);
            }

            // A None screen shows the board here. Screen 0 matches this window's screen and shows
            // a black board. Screen 1 is another screen's board and hides this one, as does Off.
            Assert.Equal(Tuple.Create(Colors.white, 1.0), show(null, WhiteboardMode.Whiteboard));
            Assert.Equal(Tuple.Create(Colors.black, 1.0), show(FSharpOption<int>.Some(0), WhiteboardMode.Blackboard));
            Assert.Equal(Tuple.Create(Colors.transparent, 0.0), show(FSharpOption<int>.Some(1), WhiteboardMode.Blackboard));
            Assert.Equal(Tuple.Create(Colors.transparent, 0.0), show(null, WhiteboardMode.Off));
        }

        [Fact]
        public void HidingInkHidesTheInkCanvasOnlyOrTheWholeWindow()
        {
            var window = createNewContainer<int, object>();
            var ink = createNewContainer<int, object>();
            var apply = new ApplyVisibility<int, object>(window, ink);
            Tuple<double, double> opacities(bool inkOnly, bool visible)
            {
                apply.Invoke(Tuple.Create(inkOnly, visible));
                return Tuple.Create(window.opacity.Value, ink.opacity.Value);
            }

            // Each call sets both opacities. In the second case the ink canvas goes back to 1 even
            // though the first case set it to 0, and only the window is hidden.
            Assert.Equal(Tuple.Create(1.0, 0.0), opacities(true, false));
            Assert.Equal(Tuple.Create(0.0, 1.0), opacities(false, false));
            Assert.Equal(Tuple.Create(1.0, 1.0), opacities(false, true));
        }

        [Fact]
        public void TheWheelEnlargesThePenDownwardShrinksItUpwardAndDoesNothingWhenSwitchedOff()
        {
            var calls = new List<string>();
            var wheelSizes = new BehaviorSubject<bool>(true);
            var surface = createNewContainer<int, object>();
            mouseWheelSubscription(Params(Tools(BrushMode.Pen), wheelSizes, calls), Into(new List<IDisposable>()), surface);

            // A negative (downward) delta runs the first callback, "up", and a positive delta runs
            // "down". Once wheelSizes is false, the -1 adds nothing.
            surface.mouseWheel.OnNext(-1);
            surface.mouseWheel.OnNext(2);
            wheelSizes.OnNext(false);
            surface.mouseWheel.OnNext(-1);

            Assert.Equal(new[] { "up", "down" }, calls);
        }
    }
}
