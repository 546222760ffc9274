/*
 * Checks that text typed on the text surface is committed when focus is lost or on the next click.
 * Each commit adds one undo state, and an empty box commits nothing. Layer 0 of the surface holds
 * the committed text and layer 1 is the typing grid with its text box. The test clicks the typing
 * layer, sets the box's text and toggles focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Microsoft.FSharp.Core;
using Xunit;
using ViewModel;
using static CrossPlatformUI;
using static EpicPen.InkWindow;
using static EpicPen.Tests.Ui;

namespace EpicPen.Tests
{
    public class TextSurfaceTests
    {
        /// <summary>
        /// Reads the current child array of a Grid content.
        /// </summary>
        private static Content<int, object>[] Children(Content<int, object> grid) =>
            ((BehaviorSubject<Content<int, object>[]>) ((Content<int, object>.Grid) grid).Item2).Value;

        [Fact]
        public void TypedTextIsCommittedOnFocusLossAndOnTheNextClickWithOneUndoStateEachAndAnEmptyBoxCommitsNothing()
        {
            var undoStates = new List<TextItem[]>();
            var focus = new BehaviorSubject<bool>(true);
            var window = createNewContainer<int, object>();
            window.width.OnNext(FSharpOption<double>.Some(800));
            window.height.OnNext(FSharpOption<double>.Some(600));
            var surface = TextSurface.createTextSurface<int, object>(new TextItem[0], new BehaviorSubject<BrushMode>(BrushMode.Text), focus, Tools(BrushMode.Text),
                new BehaviorSubject<bool>(false), new BehaviorSubject<ViewModel.Color>(new ViewModel.Color(10, 20, 30)), new Subject<TextItem[]>(), Into(undoStates),
                new Subject<Point>(), window, new Images.ImageProvider<object>(FSharpFunc<Tuple<CrossPlatformUI.Color, string>, object>.FromConverter(x => x)), Into(new List<IDisposable>()));
            var layers = Children(surface.Item1);
            var typing = (Content<int, object>.Grid) layers[1];
            var textBox = ((Content<int, object>.TextBox) Children(Children(typing)[0])[0]).Item2;
            // Reads the surface's current items through its third item.
            string[] texts() => surface.Item3.Invoke(null).Select(t => t.Text).ToArray();

            typing.Item1.mouseDown.OnNext(Mouse(100, 200));
            textBox.text.OnNext("hello");
            focus.OnNext(false);

            // The state recorded for the commit is the second one, and it holds only the "hello"
            // item.
            Assert.Equal(2, undoStates.Count);
            var hello = Assert.Single(undoStates[1]);
            // For a click at (100, 200) the item's x is 100 plus sizeToNum(Medium) minus 2, and
            // its y stays 200.
            Assert.Equal(("hello", PenSize.Medium, 100 + TextSurface.sizeToNum.Invoke(PenSize.Medium) - 2.0, 200.0), (hello.Text, hello.Size, hello.Position.X, hello.Position.Y));
            Assert.Equal((255, 10, 20, 30), (hello.Color.A, hello.Color.R, hello.Color.G, hello.Color.B));
            // The box is emptied after a commit, and one child is added to the committed layer.
            Assert.Equal("", textBox.text.Value);
            Assert.Single(Children(layers[0]));

            focus.OnNext(true);
            typing.Item1.mouseDown.OnNext(Mouse(300, 300));
            textBox.text.OnNext("world");
            // The click at (50, 50) commits "world" before it opens a new box.
            typing.Item1.mouseDown.OnNext(Mouse(50, 50));

            Assert.Equal(3, undoStates.Count);
            // The newest item comes first.
            Assert.Equal(new[] { "world", "hello" }, undoStates[2].Select(t => t.Text));
            Assert.Equal(new[] { "world", "hello" }, texts());

            typing.Item1.mouseDown.OnNext(Mouse(60, 60));
            focus.OnNext(false);
            // An empty box adds no undo state and no child.
            Assert.Equal(3, undoStates.Count);
            Assert.Equal(2, Children(layers[0]).Length);
        }
    }
}
