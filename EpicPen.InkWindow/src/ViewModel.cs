/*
 * Holds the tool state that the ink windows read. ToolsViewModel gathers subjects for colour,
 * tool, per-tool sizes, whiteboard mode and ink visibility, so each window can subscribe once and
 * see both the current value and later changes. The small closed types (BrushMode, PenSize,
 * WhiteboardMode, FadingInkMode, Lang and OSType) each offer a fixed set of static instances told
 * apart by an integer Tag. Utils turns a pen Color into a CrossPlatformUI.Color.
 */
using System;
using System.Reactive.Subjects;
using Microsoft.FSharp.Core;

namespace ViewModel
{
  /// <summary>
  /// The current tool. The two capture modes have the fixed tags 9 (whole screen) and 10 (region).
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class BrushMode
  {
    /// <summary>
    /// Tags run from 0 to 10 in declaration order and equal the integer given to each static
    /// instance. Code that switches on Tag must use these constants.
    /// </summary>
    public static class Tags
    {
      public const int Cursor = 0;
      public const int Pen = 1;
      public const int Highlighter = 2;
      public const int Eraser = 3;
      public const int Line = 4;
      public const int Arrow = 5;
      public const int Rectangle = 6;
      public const int Ellipse = 7;
      public const int Text = 8;
      public const int ScreenCapture = 9;
      public const int RegionCapture = 10;
    }
    /// <summary>
    /// The constructor is private, so the eleven static instances are the only values, and
    /// reference comparison matches Tag comparison.
    /// </summary>
    private BrushMode(int tag) { Tag = tag; }
    public int Tag { get; }
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static BrushMode Cursor { get; } = new BrushMode(0);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static BrushMode Pen { get; } = new BrushMode(1);
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static BrushMode Highlighter { get; } = new BrushMode(2);
    [CompilationMapping(SourceConstructFlags.UnionCase, 3)] public static BrushMode Eraser { get; } = new BrushMode(3);
    [CompilationMapping(SourceConstructFlags.UnionCase, 4)] public static BrushMode Line { get; } = new BrushMode(4);
    [CompilationMapping(SourceConstructFlags.UnionCase, 5)] public static BrushMode Arrow { get; } = new BrushMode(5);
    [CompilationMapping(SourceConstructFlags.UnionCase, 6)] public static BrushMode Rectangle { get; } = new BrushMode(6);
    [CompilationMapping(SourceConstructFlags.UnionCase, 7)] public static BrushMode Ellipse { get; } = new BrushMode(7);
    [CompilationMapping(SourceConstructFlags.UnionCase, 8)] public static BrushMode Text { get; } = new BrushMode(8);
    [CompilationMapping(SourceConstructFlags.UnionCase, 9)] public static BrushMode ScreenCapture { get; } = new BrushMode(9);
    [CompilationMapping(SourceConstructFlags.UnionCase, 10)] public static BrushMode RegionCapture { get; } = new BrushMode(10);
    public bool IsCursor => Tag == Tags.Cursor;
    public bool IsPen => Tag == Tags.Pen;
    public bool IsHighlighter => Tag == Tags.Highlighter;
    public bool IsEraser => Tag == Tags.Eraser;
    public bool IsLine => Tag == Tags.Line;
    public bool IsArrow => Tag == Tags.Arrow;
    public bool IsRectangle => Tag == Tags.Rectangle;
    public bool IsEllipse => Tag == Tags.Ellipse;
    public bool IsScreenCapture => Tag == Tags.ScreenCapture;
    public bool IsRegionCapture => Tag == Tags.RegionCapture;
    public override string ToString()
    {
      // Builds a new PrintfFormat with the FSharp.Core %+A specifier on each call and applies it
      // to this value, so the text follows that printer's rules for this type.
      return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<BrushMode, string>, Unit, string, string, BrushMode>("%+A")).Invoke(this);
    }
  }

  /// <summary>
  /// Sizes in increasing order.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class PenSize
  {
    /// <summary>
    /// Tag orders the sizes, so comparing Tags compares sizes: Small (1) is less than Large (3).
    /// One step up from Medium (2) is Large (3), and the range ends at VerySmall (0) and ExtraLarge
    /// (4).
    /// </summary>
    public static class Tags
    {
      public const int VerySmall = 0;
      public const int Small = 1;
      public const int Medium = 2;
      public const int Large = 3;
      public const int ExtraLarge = 4;
    }
    /// <summary>
    /// The private constructor leaves the five static instances as the only values.
    /// </summary>
    private PenSize(int tag) { Tag = tag; }
    public int Tag { get; }
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static PenSize VerySmall { get; } = new PenSize(0);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static PenSize Small { get; } = new PenSize(1);
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static PenSize Medium { get; } = new PenSize(2);
    [CompilationMapping(SourceConstructFlags.UnionCase, 3)] public static PenSize Large { get; } = new PenSize(3);
    [CompilationMapping(SourceConstructFlags.UnionCase, 4)] public static PenSize ExtraLarge { get; } = new PenSize(4);
  }

  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class WhiteboardMode
  {
    /// <summary>
    /// Off is 0, so an Off check can use IsOff or Tag == Tags.Off interchangeably.
    /// </summary>
    public static class Tags
    {
      public const int Off = 0;
      public const int Whiteboard = 1;
      public const int Blackboard = 2;
    }
    /// <summary>
    /// Only the three static instances exist, so reference and Tag comparisons agree.
    /// </summary>
    private WhiteboardMode(int tag) { Tag = tag; }
    public int Tag { get; }
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static WhiteboardMode Off { get; } = new WhiteboardMode(0);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static WhiteboardMode Whiteboard { get; } = new WhiteboardMode(1);
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static WhiteboardMode Blackboard { get; } = new WhiteboardMode(2);
    public bool IsOff => Tag == Tags.Off;
    public bool IsWhiteboard => Tag == Tags.Whiteboard;
    public bool IsBlackboard => Tag == Tags.Blackboard;
  }

  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class FadingInkMode
  {
    /// <summary>
    /// Two cases, Off 0 and On 1, matched through Tag since there are no Is helpers.
    /// </summary>
    public static class Tags
    {
      public const int Off = 0;
      public const int On = 1;
    }
    private FadingInkMode(int tag) { Tag = tag; }
    public int Tag { get; }
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static FadingInkMode Off { get; } = new FadingInkMode(0);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static FadingInkMode On { get; } = new FadingInkMode(1);
  }

  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class Lang
  {
    /// <summary>
    /// A single case, so every Lang value has Tag 0 and is the English instance.
    /// </summary>
    public static class Tags
    {
      public const int English = 0;
    }
    private Lang(int tag) { Tag = tag; }
    public int Tag { get; }
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static Lang English { get; } = new Lang(0);
  }

  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class OSType
  {
    public static class Tags
    {
      public const int Windows = 0;
      public const int MacOS = 1;
    }
    private OSType(int tag) { Tag = tag; }
    public int Tag { get; }
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static OSType Windows { get; } = new OSType(0);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static OSType MacOS { get; } = new OSType(1);
    /// <summary>
    /// Only two instances exist, so any value for which IsWindows is false has Tag 1 and is MacOS.
    /// </summary>
    public bool IsWindows => Tag == Tags.Windows;
  }

  /// <summary>
  /// A pen colour; pen colours are always opaque.
  /// </summary>
  [Serializable]
  public sealed class Color
  {
    /// <summary>
    /// Three bytes, each limited to 0 through 255 by the type, with no fourth component.
    /// VMColorToCPColor adds the fourth byte when converting.
    /// </summary>
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
    public Color(byte red, byte green, byte blue)
    {
      Red = red;
      Green = green;
      Blue = blue;
    }
  }

  /// <summary>
  /// The tool settings every window follows.
  /// </summary>
  [Serializable]
  public sealed class ToolsViewModel
  {
    /// <summary>
    /// Every setting except PenStrokeCompleted is a BehaviorSubject. A subscriber that arrives
    /// after a change still receives the latest value first.
    /// </summary>
    public BehaviorSubject<Color> CurrentColor { get; }
    public BehaviorSubject<BrushMode> BrushMode { get; }
    /// <summary>
    /// Sizes are kept per tool in separate subjects, so an OnNext to one, for example LineSize,
    /// leaves PenSize and the other sizes unchanged.
    /// </summary>
    public BehaviorSubject<PenSize> PenSize { get; }
    public BehaviorSubject<PenSize> HighlighterSize { get; }
    public BehaviorSubject<PenSize> LineSize { get; }
    public BehaviorSubject<PenSize> ArrowSize { get; }
    public BehaviorSubject<PenSize> EllipseSize { get; }
    public BehaviorSubject<PenSize> RectangleSize { get; }
    public BehaviorSubject<PenSize> TextSize { get; }
    /// <summary>
    /// A plain Subject carrying Unit replays nothing, so only subscribers present at the moment of
    /// OnNext are told.
    /// </summary>
    public Subject<Unit> PenStrokeCompleted { get; }
    public BehaviorSubject<WhiteboardMode> WhiteboardMode { get; }
    public BehaviorSubject<bool> InkVisible { get; }
    public ToolsViewModel(BehaviorSubject<Color> currentColor, BehaviorSubject<BrushMode> brushMode, BehaviorSubject<PenSize> penSize, BehaviorSubject<PenSize> highlighterSize, BehaviorSubject<PenSize> lineSize, BehaviorSubject<PenSize> arrowSize, BehaviorSubject<PenSize> ellipseSize, BehaviorSubject<PenSize> rectangleSize, BehaviorSubject<PenSize> textSize, Subject<Unit> penStrokeCompleted, BehaviorSubject<WhiteboardMode> whiteboardMode, BehaviorSubject<bool> inkVisible)
    {
      CurrentColor = currentColor;
      BrushMode = brushMode;
      PenSize = penSize;
      HighlighterSize = highlighterSize;
      LineSize = lineSize;
      ArrowSize = arrowSize;
      EllipseSize = ellipseSize;
      RectangleSize = rectangleSize;
      TextSize = textSize;
      PenStrokeCompleted = penStrokeCompleted;
      WhiteboardMode = whiteboardMode;
      InkVisible = inkVisible;
    }
  }

  [CompilationMapping(SourceConstructFlags.Module)]
  public static class Utils
  {
    /// <summary>
    /// Color(10, 20, 30) becomes CrossPlatformUI.Color(255, 10, 20, 30). byte.MaxValue goes first,
    /// then red, green and blue in that order.
    /// </summary>
    public static CrossPlatformUI.Color VMColorToCPColor(Color color) => new CrossPlatformUI.Color(byte.MaxValue, color.Red, color.Green, color.Blue);
  }
}
