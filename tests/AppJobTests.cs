using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace EpicPen.Tests
{
    /// <summary>Each job of the app, run from its start (Main) with input lines for the stand-in's devices.</summary>
    public class AppJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each Fact, so every test gets a fresh home and its
        /// Pictures folder holds only that test's files, which the Single checks on png files rely
        /// on.
        /// </summary>
        private readonly string home = Directory.CreateTempSubdirectory("home").FullName;

        /// <summary>
        /// Starts EpicPen.dll from the test output folder and returns everything it printed.
        /// Without a screens layout, the tests expect a single 1920x1080 screen at 0,0.
        /// </summary>
        private (string output, string errors) App(string input, string screens = null)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "EpicPen.dll")}\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            // Keeps saved pictures out of the real home folder and in one place the tests can
            // list.
            start.Environment["HOME"] = home;
            // The layout is a comma-separated list of WxH+X+Y screens;
            // "1920x1080+0+0,1280x1024+1920+0" gives the two frames checked in the first test.
            start.Environment["MACSTANDIN_SCREENS"] = screens;
            using var process = Process.Start(start);
            // Both output streams are read asynchronously before any input is written, so a full
            // stdout or stderr pipe cannot stall the child while the test is still writing or
            // waiting.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            // "a; b" becomes "a\nb\n"; the trailing newline ends the last command line too.
            process.StandardInput.Write(input.Replace("; ", "\n") + "\n");
            // Closing input marks the end of the script; the app must then exit on its own within
            // 60 seconds and with code 0.
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(60_000));
            Assert.Equal(0, process.ExitCode);
            return (output.Result, errors.Result);
        }

        /// <summary>The screen printouts of a run.</summary>
        private string[] Screens(string input, string screens = null) =>
            Regex.Matches(App(input, screens).output, @"^screen\n(.*?)^end$", RegexOptions.Multiline | RegexOptions.Singleline).Select(m => m.Groups[1].Value).ToArray();

        /// <summary>
        /// Takes the text between "draw " and " alpha" on the line after each InkStrokeView line,
        /// e.g. "stroke-lines x2 #FF0000FF width 8". Only that first draw line counts, so each
        /// stroke view yields one entry.
        /// </summary>
        private static string[] Strokes(string screen) => Regex.Matches(screen, @"InkStrokeView.*\n\s+draw (.*) alpha").Select(m => m.Groups[1].Value).ToArray();

        /// <summary>
        /// The first line of a printout is the first screen's window line, which holds its mouse,
        /// key and alpha flags.
        /// </summary>
        private static string Window(string screen) => screen.Split('\n')[0];

        private const string Pen = "key ctrl+cmd+p; ";
        /// <summary>
        /// Three points, so the stroke is printed as two segments ("x2").
        /// </summary>
        private const string Stroke = "down 100 100; drag 150 120; drag 200 150; up 200 150; ";
        /// <summary>
        /// Chooses the text tool, clicks at 300,300 to place the text, types it, then clicks at
        /// 600,600 to commit it.
        /// </summary>
        private const string Text = "key ctrl+cmd+t; down 300 300; up 300 300; type hello; down 600 600; up 600 600; ";

        [Fact]
        public void StartShowsAClickThroughOverlayOnEveryScreenAndAStatusBarItem()
        {
            // One screen request over two screens gives a single printout that lists both
            // overlays.
            var screen = Screens("screen", "1920x1080+0+0,1280x1024+1920+0").Single();
            Assert.Contains("window \"Epic Pen Content Surface: Screen 1\" frame 0,0 1920x1080 level 25 ignores-mouse yes", screen);
            Assert.Contains("window \"Epic Pen Content Surface: Screen 2\" frame 1920,0 1280x1024 level 25 ignores-mouse yes", screen);
            Assert.Contains("statusbar \"EpicPen\"", screen);
        }

        [Fact]
        public void ThePenDrawsAStrokeWhoseWidthFollowsTheTabletPressure()
        {
            // The second stroke has only two points, so it prints as one segment. With pressures
            // 0.2 and 0.9 its width is 4.4, while the first stroke, drawn without pressure, keeps
            // width 8.
            var screen = Screens(Pen + Stroke + "down 100 300 0.2; drag 200 300 0.9; up 200 300; screen").Single();
            Assert.Equal(new[] { "stroke-lines x2 #FF0000FF width 8", "stroke-lines x1 #FF0000FF width 4.4" }, Strokes(screen));
        }

        [Fact]
        public void TheHighlighterDrawsAtHalfOpacity()
        {
            var screen = Screens("key ctrl+cmd+h; " + Stroke + "screen").Single();
            Assert.Contains("InkStrokeView frame 0,0 1920x1080 opacity 0.5\n", screen);
            Assert.Single(Strokes(screen));
        }

        [Fact]
        public void TheEraserRemovesTheStrokesAndTextsItCrosses()
        {
            // The first eraser drag runs down x 150 from y 80 to 160 and crosses the stroke
            // through 150,120. The second runs along y 320 from x 290 to 350, past the text placed
            // at 300,300. The stroke along y 400 is never crossed, so it is the only thing left.
            var screens = Screens(Pen + Stroke + "down 100 400; drag 200 400; up 200 400; " + Text + "screen; key ctrl+cmd+e; " +
                "down 150 80; drag 150 110; drag 150 130; drag 150 160; up 150 160; down 290 320; drag 320 320; drag 350 320; up 350 320; screen");
            Assert.Equal(2, Strokes(screens[0]).Length);
            Assert.Contains("text \"hello\"", screens[0]);
            Assert.Equal(new[] { "stroke-lines x1 #FF0000FF width 8" }, Strokes(screens[1]));
            Assert.DoesNotContain("text \"hello\"", screens[1]);
        }

        [Fact]
        public void LinesAndArrowsBecomeStrokes()
        {
            var screen = Screens("key ctrl+cmd+l; down 100 100; drag 200 200; up 200 200; key ctrl+cmd+a; down 300 100; drag 400 100; up 400 100; screen").Single();
            // A line prints as one segment and an arrow as five.
            Assert.Equal(new[] { "stroke-lines x1 #FF0000FF width 4", "stroke-lines x5 #FF0000FF width 4" }, Strokes(screen));
            // The arrow's box starts above y 100 and is 30-odd high, so the shape reaches beyond
            // the flat drag. The regex leaves the last digits free.
            Assert.Matches(@"draw stroke-lines x5 .* box 300,8\d\.?\d* 100x3\d", screen);
        }

        [Fact]
        public void RectanglesAndEllipsesBecomeStrokes()
        {
            // A rectangle prints as 4 segments and an ellipse as 64, each boxed by its drag:
            // 100,400 to 200,450 gives 100x50.
            var screen = Screens("key ctrl+cmd+r; down 100 400; drag 200 450; up 200 450; key ctrl+cmd+o; down 400 400; drag 500 500; up 500 500; screen").Single();
            Assert.Contains("draw stroke-lines x4 #FF0000FF width 4 alpha 1 box 100,400 100x50", screen);
            Assert.Contains("draw stroke-lines x64 #FF0000FF width 4 alpha 1 box 400,400 100x100", screen);
        }

        [Fact]
        public void TextIsPlacedTypedAndCommittedWhereItWasPlaced()
        {
            var screens = Screens("key ctrl+cmd+t; down 300 300; up 300 300; type hello; screen; down 600 600; up 600 600; screen");
            Assert.Contains("text \"hello\"", screens[0]);
            // After committing, the text sits at x 299.55 rather than exactly at the 300,300
            // click.
            Assert.Matches(@"EPBareView frame 299.55,300 .*\n\s+EPTextView .* text ""hello""", screens[1]);
        }

        [Fact]
        public void UndoTakesBackTheNewestShapeStrokeOrTextAndDoesNothingWithNothingToUndo()
        {
            // The first undo comes before anything is drawn and must do nothing. After the text, a
            // rectangle and a pen stroke, each further undo removes the newest item: first the
            // stroke, then the rectangle, then the text.
            var screens = Screens("key ctrl+cmd+z; screen; " + Text + "key ctrl+cmd+r; down 100 400; drag 200 450; up 200 450; " + Pen + Stroke +
                "key ctrl+cmd+z; screen; key ctrl+cmd+z; screen; key ctrl+cmd+z; screen");
            Assert.Empty(Strokes(screens[0]));
            Assert.Equal(new[] { "stroke-lines x4 #FF0000FF width 4" }, Strokes(screens[1]));
            Assert.Contains("text \"hello\"", screens[2]);
            Assert.Empty(Strokes(screens[2]));
            Assert.DoesNotContain("text \"hello\"", screens[3]);
        }

        [Fact]
        public void ClearAllRemovesStrokesAndTexts()
        {
            var screen = Screens(Pen + Stroke + Text + "key ctrl+cmd+x; screen").Single();
            Assert.Empty(Strokes(screen));
            Assert.DoesNotContain("text \"hello\"", screen);
        }

        [Fact]
        public void TheBoardsCoverTheScreenInWhiteOrBlackAndTakeClicks()
        {
            // The second black-board key turns the board off again, which the third printout
            // checks.
            var screens = Screens("key ctrl+cmd+w; screen; key ctrl+cmd+b; screen; key ctrl+cmd+b; screen");
            Assert.Contains("ignores-mouse no", Window(screens[0]));
            Assert.Contains("      EPBareView frame 0,0 1920x1080 bg #FFFFFFFF\n", screens[0]);
            Assert.Contains("      EPBareView frame 0,0 1920x1080 bg #000000FF\n", screens[1]);
            // With the board off, its view stays in place but is fully transparent, and the window
            // lets clicks through again.
            Assert.Contains("      EPBareView frame 0,0 1920x1080 alpha 0 bg #FFFFFF00\n", screens[2]);
            Assert.Contains("ignores-mouse yes", Window(screens[2]));
        }

        [Fact]
        public void HidingTheInkHidesTheWindowUntilItIsShownAgain()
        {
            // The same key toggles hiding, and the stroke survives a hide and show.
            var screens = Screens(Pen + Stroke + "key ctrl+cmd+v; screen; key ctrl+cmd+v; screen");
            Assert.EndsWith("ignores-mouse yes key yes alpha 0", Window(screens[0]));
            Assert.EndsWith("ignores-mouse no key yes", Window(screens[1]));
            Assert.Single(Strokes(screens[1]));
        }

        [Fact]
        public void InCursorModeClicksPassThroughAndDrawNothing()
        {
            var screens = Screens(Pen + "key ctrl+cmd+c; " + Stroke + "screen");
            Assert.Contains("ignores-mouse yes", Window(screens[0]));
            Assert.Empty(Strokes(screens[0]));
        }

        [Fact]
        public void ARegionCaptureDimsAroundTheRegionAndItsButtonsCopySaveOrCancel()
        {
            // The wait leaves time for the buttons to appear after the drag.
            const string region = "key ctrl+cmd+g; down 100 100; drag 200 200; drag 300 250; up 300 250; wait 400; ";
            // The three clicks at y 257, just under the region, hit different buttons. The stderr
            // lines and the single png show one copy, one save and one click that captures
            // nothing.
            var (output, errors) = App(region + "screen; down 255 257; up 255 257; wait 300; " + region + "down 225 257; up 225 257; wait 300; " + region + "down 285 257; up 285 257; wait 300; screen");
            // The screen is dimmed with a half-transparent black fill, and the region is then
            // cleared out of it. Its capture rectangle starts at 101,101 for a drag from 100,100.
            Assert.Contains("draw fill-rect x1 #00000080 alpha 1 box 0,0 1920x1080\n          draw clear-rect x1 alpha 1 box 101,101 200x150", output);
            Assert.Contains("EPBareView frame 0,0 54x30\n            EPTextView frame 0,0 48x12 text \"200, 150\"", output);
            Assert.Equal(new[] { "screen captured 200x150 at 101,101", "pasteboard: image 200x150", "screen captured 200x150 at 101,101" },
                errors.Split('\n').Where(l => l.StartsWith("screen") || l.StartsWith("pasteboard")));
            Assert.Single(Directory.GetFiles(Path.Combine(home, "Pictures"), "*.png"));
            // After the last click no cutout view remains in the final printout.
            Assert.DoesNotContain("CutoutView", output.Substring(output.LastIndexOf("\nscreen\n")));
        }

        [Fact]
        public void AWholeScreenCaptureIsSavedAsAPicture()
        {
            // With two screens, the whole-screen capture covers only the first screen, 1920x1080
            // at 0,0. The stroke drawn afterwards shows that the pen works again.
            var (output, errors) = App(Pen + "key ctrl+cmd+s; wait 300; " + Stroke + "screen", "1920x1080+0+0,1280x1024+1920+0");
            Assert.Equal(new[] { "screen captured 1920x1080 at 0,0" }, errors.Split('\n').Where(l => l.StartsWith("screen captured")));
            var png = Directory.GetFiles(Path.Combine(home, "Pictures"), "*.png").Single();
            Assert.Equal(new[] { "saved " + png }, errors.Split('\n').Where(l => l.StartsWith("saved")));
            // A PNG file starts with byte 0x89 followed by "PNG".
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
            Assert.Equal(new[] { "stroke-lines x2 #FF0000FF width 8" }, Strokes(output));
        }

        [Fact]
        public void FadingInkFadesAStrokeOutAndRemovesIt()
        {
            // After 3.5 seconds the faded stroke is gone, not just transparent.
            var screens = Screens("key ctrl+cmd+f; " + Pen + Stroke + "screen; wait 3500; screen");
            Assert.Contains("InkStrokeView frame 0,0 1920x1080 animations fade", screens[0]);
            Assert.Empty(Strokes(screens[1]));
        }

        [Fact]
        public void TheMouseWheelChangesThePenSize()
        {
            // Wheel -1 over the canvas takes the size from 8 to 16, and two +1 steps take it from
            // 16 to 4.
            var screen = Screens(Pen + "move 300 300; wheel -1; " + Stroke + "wheel 1; wheel 1; down 100 300; drag 200 300; up 200 300; screen").Single();
            Assert.Equal(new[] { "stroke-lines x2 #FF0000FF width 16", "stroke-lines x1 #FF0000FF width 4" }, Strokes(screen));
        }

        [Fact]
        public void EachDrawingToolShowsItsCursorOnTheCanvas()
        {
            // Moving to x 2000, off the first screen, and back makes each new tool's cursor show
            // again. Each cursor is 30x30 with its hotspot in the middle, 15,15.
            var errors = App(Pen + "move 300 300; wait 400; key ctrl+cmd+h; move 2000 300; move 310 310; wait 400; key ctrl+cmd+e; move 2000 300; move 330 330; wait 400").errors;
            Assert.Equal(new[] { "cursor: image 30x30 #000000FF #FFFFFFCC hotspot 15,15", "cursor: image 30x30 #FFFF0080 #00000000 hotspot 15,15", "cursor: image 30x30 #FF0000CC #FFFFFF66 hotspot 15,15" },
                errors.Split('\n').Where(l => l.StartsWith("cursor")));
        }

        [Fact]
        public void TheStatusBarItemAndTheDockIconSwitchBetweenCursorAndTheLastTool()
        {
            // The status bar item goes from cursor to the last tool, the pen at start, so the
            // window takes clicks. After the highlighter is picked, the dock icon's reopen goes
            // back to cursor. The status bar then brings back the highlighter, shown by its 0.5
            // opacity.
            var screens = Screens("statusbar; screen; key ctrl+cmd+h; reopen; screen; statusbar; " + Stroke + "screen");
            Assert.Contains("ignores-mouse no", Window(screens[0]));
            Assert.Contains("ignores-mouse yes", Window(screens[1]));
            Assert.Contains("InkStrokeView frame 0,0 1920x1080 opacity 0.5\n", screens[2]);
        }
    }
}
