/*
 * Describes a user interface as a tree of immutable records whose changing state lives in Rx
 * subjects, so code anywhere can push new values with OnNext and any bound party can subscribe.
 * Point and Color are plain values with structural equality and hashing. The union-like classes
 * (AnimationType, Shape, Content and the rest) carry an integer Tag that matches both their Tags
 * constants and their UnionCase index, and callers switch on it. The factory methods build records
 * with fresh subjects and default values, addChild grows a child array, and bindContainerSize
 * links the sizes of two containers. BehaviorSubject fields replay their latest value to a late
 * subscriber, but plain Subject fields deliver only to subscribers already attached, so those must
 * be subscribed before anything is pushed.
 */
using System;
using System.Collections;
using System.Reactive.Subjects;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

/// <summary>
/// The platform-neutral UI tree: records of reactive properties that a native renderer binds to.
/// K is the key type and I the native bitmap type of the platform.
/// </summary>
[CompilationMapping(SourceConstructFlags.Module)]
public static class CrossPlatformUI
{
  /// <summary>
  /// The three-way float comparison of F# records: only a NaN leaves it to the comparer.
  /// </summary>
  internal static int compareFloat(IComparer comp, double a, double b)
  {
    // Ordered tests settle every pair of ordinary numbers, infinities included. For example,
    // compareFloat(c, 1.0, 2.0) returns -1 at the first test, and 0.0 against -0.0 returns 0
    // because == holds for them.
    if (a < b) return -1;
    if (a > b) return 1;
    if (a == b) return 0;
    return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comp, a, b);
  }

  /// <summary>
  /// An immutable 2-D coordinate. Ordering is by x first and then by y, and both the equality and
  /// the hash read x and y.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class Point : IEquatable<Point>, IStructuralEquatable, IComparable<Point>, IComparable, IStructuralComparable
  {
    /// <summary>
    /// The backing fields are readonly, so a Point never changes after construction and one
    /// instance such as zeroPoint can be handed to any number of users.
    /// </summary>
    internal readonly double x;
    internal readonly double y;
    public Point(double x, double y)
    {
      this.x = x;
      this.y = y;
    }
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public double X => x;
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public double Y => y;
    /// <summary>
    /// The typed overload passes the F# generic comparer, which, through compareFloat, only decides
    /// cases that involve NaN.
    /// </summary>
    public int CompareTo(Point obj) => CompareTo(obj, LanguagePrimitives.GenericComparer);
    /// <summary>
    /// A non-Point argument makes the cast throw InvalidCastException. A null argument passes the
    /// cast and reaches the null check in the overload below.
    /// </summary>
    public int CompareTo(object obj) => CompareTo((Point) obj);
    public int CompareTo(object obj, IComparer comp)
    {
      Point that = (Point) obj;
      // A null other sorts below any point: the cast lets null through, and returning 1 ranks this
      // instance higher.
      if (that == null)
        return 1;
      // Lexicographic order: y is only looked at when x ties. For example, (1, 5) against (1, 3)
      // has x equal, so the result comes from y and is 1.
      int result = compareFloat(comp, x, that.x);
      return result != 0 ? result : compareFloat(comp, y, that.y);
    }
    public int GetHashCode(IEqualityComparer comp)
    {
      // The hash starts at 0 and mixes y first, then x, through the same shift-and-add step.
      // Because each step folds in the previous value, swapping x and y generally changes the
      // hash, so (1, 2) and (2, 1) do not collide by symmetry.
      int hash = 0;
      hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, y) + ((hash << 6) + (hash >> 2)));
      return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, x) + ((hash << 6) + (hash >> 2)));
    }
    /// <summary>
    /// The parameterless overloads use the F# generic equality comparer, the same one that
    /// Equals(Point) agrees with.
    /// </summary>
    public override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    /// <summary>
    /// Uses ==, so a point holding NaN is not equal to itself here.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp) => obj is Point that && x == that.x && y == that.y;
    /// <summary>
    /// NaN equals NaN here, matching the hash.
    /// </summary>
    public bool Equals(Point obj) => obj != null && x.Equals(obj.x) && y.Equals(obj.y);
    /// <summary>
    /// Routing through Equals(Point) means dictionaries and List.Contains see NaN as equal to NaN.
    /// Only the IStructuralEquatable overload above uses the == rule.
    /// </summary>
    public override bool Equals(object obj) => obj is Point that && Equals(that);
  }

  /// <summary>
  /// An ARGB colour of byte channels; the constructor takes alpha first.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType)]
  public sealed class Color : IEquatable<Color>, IStructuralEquatable
  {
    /// <summary>
    /// The Field indices give the order A, R, G, B to F# reflection, which matches the constructor
    /// order.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    public byte A { get; }
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    public byte R { get; }
    [CompilationMapping(SourceConstructFlags.Field, 2)]
    public byte G { get; }
    [CompilationMapping(SourceConstructFlags.Field, 3)]
    public byte B { get; }
    /// <summary>
    /// Alpha comes first, so new Color(255, 255, 0, 0) is opaque red and not a colour with red
    /// channel 255 and zero alpha.
    /// </summary>
    public Color(byte a, byte r, byte g, byte b)
    {
      A = a;
      R = r;
      G = g;
      B = b;
    }
    /// <summary>
    /// Horner-style mixing in base 31 that ignores comp. For black (255, 0, 0, 0) it gives
    /// ((255*31+0)*31+0)*31+0 = 7,596,705. The largest possible value, for all channels at 255, is
    /// 7,849,920, so the int never overflows.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp) => ((A * 31 + R) * 31 + G) * 31 + B;
    public override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    public bool Equals(object obj, IEqualityComparer comp) => obj is Color that && Equals(that);
    /// <summary>
    /// Equality compares the four channels one by one, so two separately built colours with the
    /// same bytes are equal and hash alike.
    /// </summary>
    public bool Equals(Color obj) => obj != null && A == obj.A && R == obj.R && G == obj.G && B == obj.B;
    public override bool Equals(object obj) => obj is Color that && Equals(that);
  }

  /// <summary>
  /// Each named colour is built once when the type is initialised and then shared. transparent
  /// keeps white RGB channels with zero alpha, so only its alpha tells it apart from white.
  /// </summary>
  public static class Colors
  {
    public static Color black { get; } = new Color(255, 0, 0, 0);
    public static Color white { get; } = new Color(255, 255, 255, 255);
    public static Color transparent { get; } = new Color(0, 255, 255, 255);
    public static Color red { get; } = new Color(255, 255, 0, 0);
  }

  /// <summary>
  /// A shared origin (0, 0). Since Point is immutable, every caller can hold the same instance.
  /// </summary>
  public static Point zeroPoint { get; } = new Point(0.0, 0.0);

  /// <summary>
  /// One stylus sample: a position together with a pressure reading. The pressure value is stored
  /// as given, with no range check.
  /// </summary>
  [Serializable]
  public sealed class StylusPoint
  {
    public Point point { get; }
    public double pressure { get; }
    public StylusPoint(Point point, double pressure)
    {
      this.point = point;
      this.pressure = pressure;
    }
  }

  /// <summary>
  /// pressure holds stylus samples for tablet events and is None for the mouse. Invoking
  /// setHandled keeps the native view from passing the event on.
  /// </summary>
  [Serializable]
  public sealed class MouseArgs
  {
    /// <summary>
    /// Where the event happened, in whatever coordinate space the sender uses.
    /// </summary>
    public Point point { get; }
    public FSharpOption<StylusPoint[]> pressure { get; }
    public bool leftButtonDown { get; }
    public FSharpFunc<Unit, Unit> setHandled { get; }
    public MouseArgs(Point point, FSharpOption<StylusPoint[]> pressure, bool leftButtonDown, FSharpFunc<Unit, Unit> setHandled)
    {
      this.point = point;
      this.pressure = pressure;
      this.leftButtonDown = leftButtonDown;
      this.setHandled = setHandled;
    }
  }

  /// <summary>
  /// Each case is one shared instance created behind a private constructor, so reference equality
  /// and Tag both identify a case. The Tag value equals the Tags constant and the UnionCase index
  /// of that case.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class AnimationType
  {
    /// <summary>
    /// Integer constants for switching on Tag, for example case AnimationType.Tags.Zoom: when
    /// matching an instance's Tag.
    /// </summary>
    public static class Tags
    {
      public const int Opacity = 0;
      public const int Zoom = 1;
      public const int PositionX = 2;
      public const int ShapeX = 3;
      public const int Top = 4;
      public const int ShapeY = 5;
      public const int ShapeWidth = 6;
      public const int ShapeHeight = 7;
    }
    /// <summary>
    /// The private constructor keeps the eight static properties as the only instances of the type.
    /// </summary>
    private AnimationType(int tag) { Tag = tag; }
    public int Tag { get; }
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static AnimationType Opacity { get; } = new AnimationType(0);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static AnimationType Zoom { get; } = new AnimationType(1);
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static AnimationType PositionX { get; } = new AnimationType(2);
    [CompilationMapping(SourceConstructFlags.UnionCase, 3)] public static AnimationType ShapeX { get; } = new AnimationType(3);
    [CompilationMapping(SourceConstructFlags.UnionCase, 4)] public static AnimationType Top { get; } = new AnimationType(4);
    [CompilationMapping(SourceConstructFlags.UnionCase, 5)] public static AnimationType ShapeY { get; } = new AnimationType(5);
    [CompilationMapping(SourceConstructFlags.UnionCase, 6)] public static AnimationType ShapeWidth { get; } = new AnimationType(6);
    [CompilationMapping(SourceConstructFlags.UnionCase, 7)] public static AnimationType ShapeHeight { get; } = new AnimationType(7);
    /// <summary>
    /// Each tester is a plain Tag comparison. Cases without a tester here can be matched with Tag
    /// and Tags.
    /// </summary>
    public bool IsOpacity => Tag == Tags.Opacity;
    public bool IsZoom => Tag == Tags.Zoom;
    public bool IsPositionX => Tag == Tags.PositionX;
    public bool IsShapeX => Tag == Tags.ShapeX;
    public bool IsShapeWidth => Tag == Tags.ShapeWidth;
    public bool IsShapeHeight => Tag == Tags.ShapeHeight;
  }

  /// <summary>
  /// Linear, or an exponential ease-out whose field is the exponent.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public class AnimationEase
  {
    /// <summary>
    /// Unlike the other unions this class is not sealed, because Expodential derives from it.
    /// </summary>
    public static class Tags
    {
      public const int Linear = 0;
      public const int Expodential = 1;
    }
    internal AnimationEase(int tag) { Tag = tag; }
    public int Tag { get; }
    /// <summary>
    /// Linear is a single shared instance, while each NewExpodential call creates a new object.
    /// Because no Equals override exists, compare eases by Tag and Item and not by reference.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static AnimationEase Linear { get; } = new AnimationEase(0);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
    public static AnimationEase NewExpodential(double item) => new Expodential(item);
    public bool IsLinear => Tag == Tags.Linear;
    [Serializable]
    public class Expodential : AnimationEase
    {
      /// <summary>
      /// The base(1) call ties this subclass to Tags.Expodential. The internal constructor keeps
      /// outside code on the NewExpodential factory.
      /// </summary>
      internal Expodential(double item) : base(1) { Item = item; }
      [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
      public double Item { get; }
    }
  }

  /// <summary>
  /// Three shared instances with a private constructor, compared by Tag or by reference.
  /// createNewTextBox defaults to SemiBold.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class FontWeight
  {
    public static class Tags
    {
      public const int Light = 0;
      public const int Bold = 1;
      public const int SemiBold = 2;
    }
    private FontWeight(int tag) { Tag = tag; }
    public int Tag { get; }
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static FontWeight Light { get; } = new FontWeight(0);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static FontWeight Bold { get; } = new FontWeight(1);
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static FontWeight SemiBold { get; } = new FontWeight(2);
  }

  /// <summary>
  /// Horizontal text placement with two shared cases. New text boxes start at Left.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class TextAlignment
  {
    public static class Tags
    {
      public const int Left = 0;
      public const int Right = 1;
    }
    private TextAlignment(int tag) { Tag = tag; }
    public int Tag { get; }
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static TextAlignment Left { get; } = new TextAlignment(0);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static TextAlignment Right { get; } = new TextAlignment(1);
  }

  /// <summary>
  /// Vertical text placement with three shared cases. New text boxes start at Top.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class VerticalTextAlignment
  {
    public static class Tags
    {
      public const int Top = 0;
      public const int Center = 1;
      public const int Bottom = 2;
    }
    private VerticalTextAlignment(int tag) { Tag = tag; }
    public int Tag { get; }
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static VerticalTextAlignment Top { get; } = new VerticalTextAlignment(0);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static VerticalTextAlignment Center { get; } = new VerticalTextAlignment(1);
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static VerticalTextAlignment Bottom { get; } = new VerticalTextAlignment(2);
  }

  /// <summary>
  /// The window level: Normal, above ordinary windows (Status), or above everything (ScreenSaver).
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class TopMostMode
  {
    /// <summary>
    /// The Tags order runs Normal 0, Status 1, ScreenSaver 2, so a numeric comparison of Tag
    /// follows the stacking order described above.
    /// </summary>
    public static class Tags
    {
      public const int Normal = 0;
      public const int Status = 1;
      public const int ScreenSaver = 2;
    }
    private TopMostMode(int tag) { Tag = tag; }
    public int Tag { get; }
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static TopMostMode Normal { get; } = new TopMostMode(0);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static TopMostMode Status { get; } = new TopMostMode(1);
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static TopMostMode ScreenSaver { get; } = new TopMostMode(2);
  }

  /// <summary>
  /// Standard is a titled window; Borderless is a transparent window without frame or shadow.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class Style
  {
    /// <summary>
    /// Standard is 0 and Borderless is 1. Window.style holds one of these two shared instances.
    /// </summary>
    public static class Tags
    {
      public const int Standard = 0;
      public const int Borderless = 1;
    }
    private Style(int tag) { Tag = tag; }
    public int Tag { get; }
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static Style Standard { get; } = new Style(0);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static Style Borderless { get; } = new Style(1);
  }

  /// <summary>
  /// A union with the single case IBeam. Container.cursor holds it as an option, which is None in a
  /// fresh container.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public sealed class Cursor
  {
    public static class Tags
    {
      public const int IBeam = 0;
    }
    private Cursor(int tag) { Tag = tag; }
    public int Tag { get; }
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static Cursor IBeam { get; } = new Cursor(0);
  }

  /// <summary>
  /// Every field replays its current value, so a renderer draws on subscription. An empty dash
  /// array leaves the dash pattern as it is.
  /// </summary>
  [Serializable]
  public sealed class StrokeProperties
  {
    /// <summary>
    /// Whether the stroke is drawn at all, starting true from createStrokeProperties.
    /// </summary>
    public BehaviorSubject<bool> visible { get; }
    public BehaviorSubject<double> thickness { get; }
    public BehaviorSubject<Color> color { get; }
    /// <summary>
    /// The dash lengths, as a whole array that is replaced on each OnNext.
    /// </summary>
    public BehaviorSubject<double[]> strokeDashArray { get; }
    /// <summary>
    /// The constructor stores the given subjects themselves, so two records built from the same
    /// subject update together whenever it emits.
    /// </summary>
    public StrokeProperties(BehaviorSubject<bool> visible, BehaviorSubject<double> thickness, BehaviorSubject<Color> color, BehaviorSubject<double[]> strokeDashArray)
    {
      this.visible = visible;
      this.thickness = thickness;
      this.color = color;
      this.strokeDashArray = strokeDashArray;
    }
  }

  /// <summary>
  /// Each call builds new subjects, so no two strokes share state. The defaults are visible,
  /// thickness 1.0, opaque black, and the empty dash array that leaves the pattern alone.
  /// </summary>
  public static StrokeProperties createStrokeProperties() =>
    new StrokeProperties(new BehaviorSubject<bool>(true), new BehaviorSubject<double>(1.0), new BehaviorSubject<Color>(Colors.black), new BehaviorSubject<double[]>(new double[0]));

  /// <summary>
  /// Item2 of Line is (start, end); of Rectangle and Ellipse it is (position, size).
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public abstract class Shape
  {
    public static class Tags
    {
      public const int Line = 0;
      public const int Rectangle = 1;
      public const int Ellipse = 2;
      public const int Polygon = 3;
    }
    internal Shape(int tag) { Tag = tag; }
    public int Tag { get; }
    /// <summary>
    /// Both points of the pair are separate subjects, so one end can move without re-emitting the
    /// other.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    public static Shape NewLine(StrokeProperties item1, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>> item2) => new Line(item1, item2);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
    public static Shape NewRectangle(StrokeProperties item1, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>> item2) => new Rectangle(item1, item2);
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
    public static Shape NewEllipse(StrokeProperties item1, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>> item2) => new Ellipse(item1, item2);
    /// <summary>
    /// A polygon has only a colour and a point array, with no StrokeProperties, so thickness and
    /// dashes do not apply to it.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
    public static Shape NewPolygon(BehaviorSubject<Color> item1, BehaviorSubject<Point[]> item2) => new Polygon(item1, item2);
    /// <summary>
    /// Only Ellipse has a tester. For the other cases, compare Tag with Shape.Tags.
    /// </summary>
    public bool IsEllipse => Tag == Tags.Ellipse;
    [Serializable]
    public class Line : Shape
    {
      /// <summary>
      /// The internal constructors force callers through the NewLine-style factories, which return
      /// the base type Shape.
      /// </summary>
      internal Line(StrokeProperties item1, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>> item2) : base(0) { Item1 = item1; Item2 = item2; }
      [CompilationMapping(SourceConstructFlags.Field, 0, 0)] public StrokeProperties Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 0, 1)] public Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>> Item2 { get; }
    }
    [Serializable]
    public class Rectangle : Shape
    {
      internal Rectangle(StrokeProperties item1, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>> item2) : base(1) { Item1 = item1; Item2 = item2; }
      [CompilationMapping(SourceConstructFlags.Field, 1, 0)] public StrokeProperties Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 1, 1)] public Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>> Item2 { get; }
    }
    [Serializable]
    public class Ellipse : Shape
    {
      internal Ellipse(StrokeProperties item1, Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>> item2) : base(2) { Item1 = item1; Item2 = item2; }
      [CompilationMapping(SourceConstructFlags.Field, 2, 0)] public StrokeProperties Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 2, 1)] public Tuple<BehaviorSubject<Point>, BehaviorSubject<Point>> Item2 { get; }
    }
    [Serializable]
    public class Polygon : Shape
    {
      /// <summary>
      /// Item2 replaces the whole vertex array on each emission.
      /// </summary>
      internal Polygon(BehaviorSubject<Color> item1, BehaviorSubject<Point[]> item2) : base(3) { Item1 = item1; Item2 = item2; }
      [CompilationMapping(SourceConstructFlags.Field, 3, 0)] public BehaviorSubject<Color> Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 3, 1)] public BehaviorSubject<Point[]> Item2 { get; }
    }
  }

  /// <summary>
  /// A read-only text element. All fields are subjects, so changing the text or style is an OnNext
  /// and never a new record.
  /// </summary>
  [Serializable]
  public sealed class TextBlock
  {
    public BehaviorSubject<string> text { get; }
    public BehaviorSubject<double> fontSize { get; }
    public BehaviorSubject<FontWeight> fontWeight { get; }
    public BehaviorSubject<string> fontFamily { get; }
    public BehaviorSubject<Color> color { get; }
    public BehaviorSubject<TextAlignment> textAlignment { get; }
    public BehaviorSubject<VerticalTextAlignment> verticalAlignment { get; }
    /// <summary>(width, height) of the laid-out text, written by the native side.</summary>
    public BehaviorSubject<Tuple<double, double>> expectedSize { get; }
    public BehaviorSubject<bool> wordWrap { get; }
    /// <summary>
    /// An F# option, where null stands for None.
    /// </summary>
    public BehaviorSubject<FSharpOption<double>> maxWidth { get; }
    public TextBlock(BehaviorSubject<string> text, BehaviorSubject<double> fontSize, BehaviorSubject<FontWeight> fontWeight, BehaviorSubject<string> fontFamily, BehaviorSubject<Color> color, BehaviorSubject<TextAlignment> textAlignment, BehaviorSubject<VerticalTextAlignment> verticalAlignment, BehaviorSubject<Tuple<double, double>> expectedSize, BehaviorSubject<bool> wordWrap, BehaviorSubject<FSharpOption<double>> maxWidth)
    {
      this.text = text;
      this.fontSize = fontSize;
      this.fontWeight = fontWeight;
      this.fontFamily = fontFamily;
      this.color = color;
      this.textAlignment = textAlignment;
      this.verticalAlignment = verticalAlignment;
      this.expectedSize = expectedSize;
      this.wordWrap = wordWrap;
      this.maxWidth = maxWidth;
    }
  }

  /// <summary>
  /// An editable TextBlock. getRectFromCharacterIndex gives (left, top, width, height) of a
  /// character; left is infinite when there is no such rectangle. selection starts at Item1.
  /// </summary>
  [Serializable]
  public sealed class TextBox
  {
    /// <summary>
    /// The first ten fields mirror TextBlock in the same order and types. The remaining fields add
    /// editing state.
    /// </summary>
    public BehaviorSubject<string> text { get; }
    public BehaviorSubject<double> fontSize { get; }
    public BehaviorSubject<FontWeight> fontWeight { get; }
    public BehaviorSubject<string> fontFamily { get; }
    public BehaviorSubject<Color> color { get; }
    public BehaviorSubject<TextAlignment> textAlignment { get; }
    public BehaviorSubject<VerticalTextAlignment> verticalAlignment { get; }
    public BehaviorSubject<Tuple<double, double>> expectedSize { get; }
    public BehaviorSubject<bool> wordWrap { get; }
    public BehaviorSubject<FSharpOption<double>> maxWidth { get; }
    /// <summary>
    /// createNewTextBox starts this false, with editable true.
    /// </summary>
    public BehaviorSubject<bool> caratVisible { get; }
    public BehaviorSubject<bool> editable { get; }
    /// <summary>
    /// A plain Subject: a focus request goes only to subscribers attached at that moment and is not
    /// replayed.
    /// </summary>
    public Subject<Unit> focus { get; }
    /// <summary>
    /// The function itself is the replayed value, so a reader takes Value and calls it with a
    /// character index.
    /// </summary>
    public BehaviorSubject<FSharpFunc<int, Tuple<double, double, double, double>>> getRectFromCharacterIndex { get; }
    /// <summary>
    /// None (null) while nothing is selected, which is how createNewTextBox starts.
    /// </summary>
    public BehaviorSubject<FSharpOption<Tuple<int, int>>> selection { get; }
    public TextBox(BehaviorSubject<string> text, BehaviorSubject<double> fontSize, BehaviorSubject<FontWeight> fontWeight, BehaviorSubject<string> fontFamily, BehaviorSubject<Color> color, BehaviorSubject<TextAlignment> textAlignment, BehaviorSubject<VerticalTextAlignment> verticalAlignment, BehaviorSubject<Tuple<double, double>> expectedSize, BehaviorSubject<bool> wordWrap, BehaviorSubject<FSharpOption<double>> maxWidth, BehaviorSubject<bool> caratVisible, BehaviorSubject<bool> editable, Subject<Unit> focus, BehaviorSubject<FSharpFunc<int, Tuple<double, double, double, double>>> getRectFromCharacterIndex, BehaviorSubject<FSharpOption<Tuple<int, int>>> selection)
    {
      this.text = text;
      this.fontSize = fontSize;
      this.fontWeight = fontWeight;
      this.fontFamily = fontFamily;
      this.color = color;
      this.textAlignment = textAlignment;
      this.verticalAlignment = verticalAlignment;
      this.expectedSize = expectedSize;
      this.wordWrap = wordWrap;
      this.maxWidth = maxWidth;
      this.caratVisible = caratVisible;
      this.editable = editable;
      this.focus = focus;
      this.getRectFromCharacterIndex = getRectFromCharacterIndex;
      this.selection = selection;
    }
  }

  /// <summary>
  /// Until the native side hands in its own, character rectangles are unknown (infinite left).
  /// </summary>
  public static TextBox createNewTextBox() =>
    new TextBox(new BehaviorSubject<string>(""), new BehaviorSubject<double>(12.0), new BehaviorSubject<FontWeight>(FontWeight.SemiBold), new BehaviorSubject<string>(""),
      new BehaviorSubject<Color>(Colors.black), new BehaviorSubject<TextAlignment>(TextAlignment.Left), new BehaviorSubject<VerticalTextAlignment>(VerticalTextAlignment.Top),
      new BehaviorSubject<Tuple<double, double>>(Tuple.Create(0.0, 0.0)), new BehaviorSubject<bool>(false), new BehaviorSubject<FSharpOption<double>>(null),
      new BehaviorSubject<bool>(false), new BehaviorSubject<bool>(true), new Subject<Unit>(),
      new BehaviorSubject<FSharpFunc<int, Tuple<double, double, double, double>>>(FSharpFunc<int, Tuple<double, double, double, double>>.FromConverter(_ => Tuple.Create(double.PositiveInfinity, 0.0, 0.0, 0.0))),
      new BehaviorSubject<FSharpOption<Tuple<int, int>>>(null));

  /// <summary>offset, extent and viewPort are reported by the native side.</summary>
  [Serializable]
  public sealed class ScrollViewer
  {
    /// <summary>
    /// All four are plain Subjects, so a subscriber that attaches after a report sees nothing until
    /// the next one.
    /// </summary>
    public Subject<Point> offset { get; }
    public Subject<Point> extent { get; }
    public Subject<Point> viewPort { get; }
    public Subject<double> scrollOffset { get; }
    public ScrollViewer(Subject<Point> offset, Subject<Point> extent, Subject<Point> viewPort, Subject<double> scrollOffset)
    {
      this.offset = offset;
      this.extent = extent;
      this.viewPort = viewPort;
      this.scrollOffset = scrollOffset;
    }
  }

  [Serializable]
  public sealed class Video
  {
    /// <summary>
    /// source and seekToAndPlay are typed as IObservable, so this record can only be subscribed to
    /// through them. mediaEnded is a Subject that can also be pushed into.
    /// </summary>
    public IObservable<FSharpOption<string>> source { get; }
    public IObservable<TimeSpan> seekToAndPlay { get; }
    public Subject<Unit> mediaEnded { get; }
    public Video(IObservable<FSharpOption<string>> source, IObservable<TimeSpan> seekToAndPlay, Subject<Unit> mediaEnded)
    {
      this.source = source;
      this.seekToAndPlay = seekToAndPlay;
      this.mediaEnded = mediaEnded;
    }
  }

  /// <summary>items are (title, key) pairs; value is the selected key.</summary>
  [Serializable]
  public sealed class ComboBox
  {
    /// <summary>
    /// A fresh F# list replaces the whole item set on each emission.
    /// </summary>
    public IObservable<FSharpList<Tuple<string, string>>> items { get; }
    public BehaviorSubject<FSharpOption<string>> value { get; }
    /// <summary>
    /// Whether the list is open, replayed to late subscribers like the other BehaviorSubject
    /// fields.
    /// </summary>
    public BehaviorSubject<bool> isDropDownOpen { get; }
    public ComboBox(IObservable<FSharpList<Tuple<string, string>>> items, BehaviorSubject<FSharpOption<string>> value, BehaviorSubject<bool> isDropDownOpen)
    {
      this.items = items;
      this.value = value;
      this.isDropDownOpen = isDropDownOpen;
    }
  }

  /// <summary>
  /// Wraps a bitmap of the platform type I, so the tree itself never depends on a concrete bitmap
  /// class.
  /// </summary>
  [Serializable]
  public sealed class BitmapImage<I>
  {
    public I bitmap { get; }
    public BitmapImage(I bitmap)
    {
      this.bitmap = bitmap;
    }
  }

  /// <summary>thickness is (left, top, right, bottom).</summary>
  [Serializable]
  public sealed class BorderConfig
  {
    /// <summary>
    /// color replays its latest value, while thickness is any observable of four-side widths.
    /// </summary>
    public BehaviorSubject<Color> color { get; }
    public IObservable<Tuple<double, double, double, double>> thickness { get; }
    public BorderConfig(BehaviorSubject<Color> color, IObservable<Tuple<double, double, double, double>> thickness)
    {
      this.color = color;
      this.thickness = thickness;
    }
  }

  /// <summary>
  /// The properties every element has. A width or height of None sizes the element to its
  /// parent; margin is (left, top, right, bottom). Each animate entry names its own target.
  /// </summary>
  [Serializable]
  public sealed class Container<K, I>
  {
    /// <summary>
    /// An F# option, where null is None. createNewContainer starts both width and height as None.
    /// </summary>
    public BehaviorSubject<FSharpOption<double>> width { get; }
    public BehaviorSubject<FSharpOption<double>> height { get; }
    /// <summary>
    /// Plain doubles with no option, starting at 0.0 in a fresh container.
    /// </summary>
    public BehaviorSubject<double> actualWidth { get; }
    public BehaviorSubject<double> actualHeight { get; }
    public BehaviorSubject<Tuple<double, double, double, double>> margin { get; }
    public BehaviorSubject<Tuple<double, double, double, double>> marginPrivate { get; }
    public BehaviorSubject<bool> visible { get; }
    public BehaviorSubject<bool> hitTestVisible { get; }
    public BehaviorSubject<double> opacity { get; }
    public BehaviorSubject<FSharpOption<Color>> background { get; }
    public BehaviorSubject<FSharpOption<string>> name { get; }
    /// <summary>
    /// A plain string fixed at construction, so unlike the subject fields it cannot change later.
    /// createNewContainer sets it to the empty string.
    /// </summary>
    public string tag { get; }
    public BehaviorSubject<FSharpOption<Cursor>> cursor { get; }
    /// <summary>
    /// None by default. When set, it pairs an observable of (string, optional string) values with
    /// the content to show.
    /// </summary>
    public BehaviorSubject<FSharpOption<Tuple<IObservable<Tuple<string, FSharpOption<string>>>, Content<K, I>>>> tooltip { get; }
    /// <summary>
    /// dispose and loaded are plain Subjects, so their signals reach only subscribers already
    /// attached.
    /// </summary>
    public Subject<Unit> dispose { get; }
    public Subject<Unit> loaded { get; }
    /// <summary>
    /// The lookup is stored as a replaceable function. Callers read Value and invoke it, and the
    /// default returns None (null).
    /// </summary>
    public BehaviorSubject<FSharpFunc<Unit, FSharpOption<object>>> getNativeContainer { get; }
    /// <summary>
    /// Same pattern as getNativeContainer: the current function maps a point to an optional hit
    /// node, and by default always returns None.
    /// </summary>
    public BehaviorSubject<FSharpFunc<Point, FSharpOption<Content<K, I>>>> inputHitTest { get; }
    /// <summary>
    /// Each entry has eight items: the target container, the AnimationType, an optional double, a
    /// double, an optional TimeSpan, a TimeSpan, the ease and an optional callback. The callback
    /// sits inside a one-item Tuple because System.Tuple holds at most seven items directly and
    /// puts the eighth in its TRest slot.
    /// </summary>
    public Subject<FSharpList<Tuple<Container<K, I>, AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>>>> animate { get; }
    /// <summary>
    /// The pointer events are plain Subjects, not replayed. Each MouseArgs carries its own
    /// setHandled callback.
    /// </summary>
    public Subject<MouseArgs> mouseDown { get; }
    public Subject<MouseArgs> mouseUp { get; }
    public Subject<MouseArgs> mouseEnter { get; }
    public Subject<MouseArgs> mouseLeave { get; }
    public Subject<MouseArgs> mouseMove { get; }
    public Subject<MouseArgs> stylusMove { get; }
    /// <summary>
    /// The wheel delivers only a double amount, with no MouseArgs.
    /// </summary>
    public Subject<double> mouseWheel { get; }
    /// <summary>
    /// Like the other records, the constructor stores the given subject references, so sharing a
    /// subject between two containers links those properties.
    /// </summary>
    public Container(BehaviorSubject<FSharpOption<double>> width, BehaviorSubject<FSharpOption<double>> height, BehaviorSubject<double> actualWidth, BehaviorSubject<double> actualHeight, BehaviorSubject<Tuple<double, double, double, double>> margin, BehaviorSubject<Tuple<double, double, double, double>> marginPrivate, BehaviorSubject<bool> visible, BehaviorSubject<bool> hitTestVisible, BehaviorSubject<double> opacity, BehaviorSubject<FSharpOption<Color>> background, BehaviorSubject<FSharpOption<string>> name, string tag, BehaviorSubject<FSharpOption<Cursor>> cursor, BehaviorSubject<FSharpOption<Tuple<IObservable<Tuple<string, FSharpOption<string>>>, Content<K, I>>>> tooltip, Subject<Unit> dispose, Subject<Unit> loaded, BehaviorSubject<FSharpFunc<Unit, FSharpOption<object>>> getNativeContainer, BehaviorSubject<FSharpFunc<Point, FSharpOption<Content<K, I>>>> inputHitTest, Subject<FSharpList<Tuple<Container<K, I>, AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>>>> animate, Subject<MouseArgs> mouseDown, Subject<MouseArgs> mouseUp, Subject<MouseArgs> mouseEnter, Subject<MouseArgs> mouseLeave, Subject<MouseArgs> mouseMove, Subject<MouseArgs> stylusMove, Subject<double> mouseWheel)
    {
      this.width = width;
      this.height = height;
      this.actualWidth = actualWidth;
      this.actualHeight = actualHeight;
      this.margin = margin;
      this.marginPrivate = marginPrivate;
      this.visible = visible;
      this.hitTestVisible = hitTestVisible;
      this.opacity = opacity;
      this.background = background;
      this.name = name;
      this.tag = tag;
      this.cursor = cursor;
      this.tooltip = tooltip;
      this.dispose = dispose;
      this.loaded = loaded;
      this.getNativeContainer = getNativeContainer;
      this.inputHitTest = inputHitTest;
      this.animate = animate;
      this.mouseDown = mouseDown;
      this.mouseUp = mouseUp;
      this.mouseEnter = mouseEnter;
      this.mouseLeave = mouseLeave;
      this.mouseMove = mouseMove;
      this.stylusMove = stylusMove;
      this.mouseWheel = mouseWheel;
    }
  }

  /// <summary>
  /// A fresh element: sized to its parent, no margin, visible, hit-testable, opaque, no
  /// background; it finds no native element and hits nothing until a renderer binds it.
  /// </summary>
  public static Container<K, I> createNewContainer<K, I>() =>
    new Container<K, I>(new BehaviorSubject<FSharpOption<double>>(null), new BehaviorSubject<FSharpOption<double>>(null), new BehaviorSubject<double>(0.0), new BehaviorSubject<double>(0.0),
      new BehaviorSubject<Tuple<double, double, double, double>>(Tuple.Create(0.0, 0.0, 0.0, 0.0)), new BehaviorSubject<Tuple<double, double, double, double>>(Tuple.Create(0.0, 0.0, 0.0, 0.0)),
      new BehaviorSubject<bool>(true), new BehaviorSubject<bool>(true), new BehaviorSubject<double>(1.0), new BehaviorSubject<FSharpOption<Color>>(null),
      new BehaviorSubject<FSharpOption<string>>(null), "", new BehaviorSubject<FSharpOption<Cursor>>(null),
      new BehaviorSubject<FSharpOption<Tuple<IObservable<Tuple<string, FSharpOption<string>>>, Content<K, I>>>>(null), new Subject<Unit>(), new Subject<Unit>(),
      new BehaviorSubject<FSharpFunc<Unit, FSharpOption<object>>>(FSharpFunc<Unit, FSharpOption<object>>.FromConverter(_ => null)),
      new BehaviorSubject<FSharpFunc<Point, FSharpOption<Content<K, I>>>>(FSharpFunc<Point, FSharpOption<Content<K, I>>>.FromConverter(_ => null)),
      new Subject<FSharpList<Tuple<Container<K, I>, AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, Tuple<FSharpOption<FSharpFunc<Unit, Unit>>>>>>(),
      new Subject<MouseArgs>(), new Subject<MouseArgs>(), new Subject<MouseArgs>(), new Subject<MouseArgs>(), new Subject<MouseArgs>(), new Subject<MouseArgs>(), new Subject<double>());

  /// <summary>
  /// Builds the same defaults as createNewContainer, with fresh subjects on every call.
  /// </summary>
  public static Container<K, I> createNewContainerAlt<K, I>() => createNewContainer<K, I>();

  /// <summary>
  /// Appends the child, so later children lie above earlier ones.
  /// </summary>
  public static void addChild<K, I>(BehaviorSubject<Content<K, I>[]> children, Content<K, I> child) =>
    children.OnNext(ArrayModule.Append(children.Value, new Content<K, I>[] { child }));

  /// <summary>
  /// The top-level window. keyDown and keyUp take (isDown, isModifierChange, modifiers, key);
  /// topLeft is the window origin with the id of its screen; screenEdgeDist is (left, right,
  /// bottom, top, screen id).
  /// </summary>
  [Serializable]
  public sealed class Window<K>
  {
    /// <summary>
    /// keyDown and keyUp are plain functions and not subjects, so they are fixed when the Window is
    /// constructed.
    /// </summary>
    public FSharpFunc<Tuple<bool, bool, K[], K>, Unit> keyDown { get; }
    public FSharpFunc<Tuple<bool, bool, K[], K>, Unit> keyUp { get; }
    /// <summary>
    /// Carries conversion functions. A subscriber keeps the latest one and applies it to screen
    /// points.
    /// </summary>
    public Subject<FSharpFunc<Point, Point>> screenSpaceToWindowSpace { get; }
    public IObservable<Tuple<Point, FSharpOption<string>>> topLeft { get; }
    public BehaviorSubject<double> uiScale { get; }
    /// <summary>
    /// Carries callbacks as values. Whoever subscribes decides where and when each one runs.
    /// </summary>
    public Subject<FSharpFunc<Unit, Unit>> dispatch { get; }
    /// <summary>
    /// show and close are plain Subjects, so a request sent before anyone subscribes is lost.
    /// </summary>
    public Subject<Unit> show { get; }
    public Subject<Unit> close { get; }
    public Subject<Unit> closed { get; }
    public Subject<Unit> didMove { get; }
    public Subject<Unit> didUnfocusWindow { get; }
    /// <summary>
    /// The BehaviorSubject fields replay their latest value, so a window bound late still gets the
    /// current click-through, level, style and title.
    /// </summary>
    public BehaviorSubject<bool> clickThrough { get; }
    public BehaviorSubject<TopMostMode> topMostMode { get; }
    public BehaviorSubject<Style> style { get; }
    public BehaviorSubject<string> title { get; }
    /// <summary>
    /// None (null) in the option, or a five-part tuple as listed above.
    /// </summary>
    public Subject<FSharpOption<Tuple<double, double, double, double, string>>> screenEdgeDist { get; }
    public BehaviorSubject<bool> active { get; }
    public BehaviorSubject<bool> dontSetClickThroughOSX { get; }
    /// <summary>
    /// left and top are replayed doubles, separate from the topLeft observable.
    /// </summary>
    public BehaviorSubject<double> left { get; }
    public BehaviorSubject<double> top { get; }
    public Subject<Unit> updateTopMost { get; }
    public Window(FSharpFunc<Tuple<bool, bool, K[], K>, Unit> keyDown, FSharpFunc<Tuple<bool, bool, K[], K>, Unit> keyUp, Subject<FSharpFunc<Point, Point>> screenSpaceToWindowSpace, IObservable<Tuple<Point, FSharpOption<string>>> topLeft, BehaviorSubject<double> uiScale, Subject<FSharpFunc<Unit, Unit>> dispatch, Subject<Unit> show, Subject<Unit> close, Subject<Unit> closed, Subject<Unit> didMove, Subject<Unit> didUnfocusWindow, BehaviorSubject<bool> clickThrough, BehaviorSubject<TopMostMode> topMostMode, BehaviorSubject<Style> style, BehaviorSubject<string> title, Subject<FSharpOption<Tuple<double, double, double, double, string>>> screenEdgeDist, BehaviorSubject<bool> active, BehaviorSubject<bool> dontSetClickThroughOSX, BehaviorSubject<double> left, BehaviorSubject<double> top, Subject<Unit> updateTopMost)
    {
      this.keyDown = keyDown;
      this.keyUp = keyUp;
      this.screenSpaceToWindowSpace = screenSpaceToWindowSpace;
      this.topLeft = topLeft;
      this.uiScale = uiScale;
      this.dispatch = dispatch;
      this.show = show;
      this.close = close;
      this.closed = closed;
      this.didMove = didMove;
      this.didUnfocusWindow = didUnfocusWindow;
      this.clickThrough = clickThrough;
      this.topMostMode = topMostMode;
      this.style = style;
      this.title = title;
      this.screenEdgeDist = screenEdgeDist;
      this.active = active;
      this.dontSetClickThroughOSX = dontSetClickThroughOSX;
      this.left = left;
      this.top = top;
      this.updateTopMost = updateTopMost;
    }
  }

  /// <summary>
  /// A node of the UI tree. Child lists are replaced whole on each emission; the single-child
  /// cases (ScrollViewer, Border, Window) show the latest child. A ContentShape is drawn only
  /// inside a Canvas, and its subject carries animations of the shape.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public abstract class Content<K, I> : IEquatable<Content<K, I>>, IStructuralEquatable
  {
    /// <summary>
    /// The constants match both the UnionCase indices and each subclass's base(n), so switching on
    /// Tag selects the subclass to cast to.
    /// </summary>
    public static class Tags
    {
      public const int Canvas = 0;
      public const int Grid = 1;
      public const int ScrollViewer = 2;
      public const int Border = 3;
      public const int TextBlock = 4;
      public const int TextBox = 5;
      public const int ComboBox = 6;
      public const int Image = 7;
      public const int Video = 8;
      public const int Ellipse = 9;
      public const int Rectangle = 10;
      public const int ContentShape = 11;
      public const int WPFElement = 12;
      public const int Window = 13;
    }
    internal Content(int tag) { Tag = tag; }
    public int Tag { get; }

    /// <summary>
    /// Takes any observable of arrays. A BehaviorSubject grown with addChild fits here and replays
    /// the current children.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    public static Content<K, I> NewCanvas(Container<K, I> item1, IObservable<Content<K, I>[]> item2) => new Canvas(item1, item2);
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
    public static Content<K, I> NewGrid(Container<K, I> item1, IObservable<Content<K, I>[]> item2) => new Grid(item1, item2);
    /// <summary>
    /// The record is written as CrossPlatformUI.ScrollViewer because, inside Content, the bare name
    /// means the nested Content.ScrollViewer class.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
    public static Content<K, I> NewScrollViewer(Container<K, I> item1, IObservable<Content<K, I>> item2, CrossPlatformUI.ScrollViewer item3) => new ScrollViewer(item1, item2, item3);
    [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
    public static Content<K, I> NewBorder(Container<K, I> item1, IObservable<Content<K, I>> item2, BorderConfig item3) => new Border(item1, item2, item3);
    [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
    public static Content<K, I> NewTextBlock(Container<K, I> item1, CrossPlatformUI.TextBlock item2) => new TextBlock(item1, item2);
    [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
    public static Content<K, I> NewTextBox(Container<K, I> item1, CrossPlatformUI.TextBox item2) => new TextBox(item1, item2);
    [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
    public static Content<K, I> NewComboBox(Container<K, I> item1, CrossPlatformUI.ComboBox item2) => new ComboBox(item1, item2);
    [CompilationMapping(SourceConstructFlags.UnionCase, 7)]
    public static Content<K, I> NewImage(Container<K, I> item1, IObservable<FSharpOption<BitmapImage<I>>> item2) => new Image(item1, item2);
    [CompilationMapping(SourceConstructFlags.UnionCase, 8)]
    public static Content<K, I> NewVideo(Container<K, I> item1, CrossPlatformUI.Video item2) => new Video(item1, item2);
    /// <summary>
    /// An ellipse node has only a container and no extra fields.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 9)]
    public static Content<K, I> NewEllipse(Container<K, I> item) => new Ellipse(item);
    /// <summary>
    /// The second field is an observable of doubles, passed through unchanged.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 10)]
    public static Content<K, I> NewRectangle(Container<K, I> item1, IObservable<double> item2) => new Rectangle(item1, item2);
    /// <summary>
    /// Gives the shape its own, fresh animation subject.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 11)]
    public static Content<K, I> NewContentShape(Shape item1) =>
      new ContentShape(item1, new Subject<Tuple<AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, FSharpOption<FSharpFunc<Unit, Unit>>>>());
    /// <summary>
    /// Item is an untyped object, so equality and use depend entirely on what the caller stores.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 12)]
    public static Content<K, I> NewWPFElement(object item) => new WPFElement(item);
    [CompilationMapping(SourceConstructFlags.UnionCase, 13)]
    public static Content<K, I> NewWindow(Container<K, I> item1, IObservable<Content<K, I>> item2, CrossPlatformUI.Window<K> item3) => new Window(item1, item2, item3);

    /// <summary>
    /// Same case and equal fields; the fields are subjects and native objects, so in effect this
    /// is the same node.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp)
    {
      // The pattern match rejects null and other types. The Tag check makes both nodes the same
      // subclass, so the two field arrays below have equal length.
      if (!(obj is Content<K, I> that) || that.Tag != Tag)
        return false;
      // F# reflection returns the case's field values in the order of their Field indices, for
      // example Item1 and then Item2 for a Canvas.
      object[] fields = Microsoft.FSharp.Reflection.FSharpValue.GetUnionFields(this, typeof(Content<K, I>), null).Item2;
      object[] thatFields = Microsoft.FSharp.Reflection.FSharpValue.GetUnionFields(that, typeof(Content<K, I>), null).Item2;
      // The fields are compared pairwise, and the first mismatch ends the loop with false.
      for (int i = 0; i < fields.Length; i++)
      {
        if (!comp.Equals(fields[i], thatFields[i]))
          return false;
      }
      return true;
    }
    /// <summary>
    /// Both typed and object equality funnel into the comparer overload with the generic equality
    /// comparer.
    /// </summary>
    public bool Equals(Content<K, I> obj) => Equals(obj, LanguagePrimitives.GenericEqualityComparer);
    public override bool Equals(object obj) => Equals(obj, LanguagePrimitives.GenericEqualityComparer);
    /// <summary>
    /// Equal nodes always share a Tag, so this hash is consistent with Equals. However, every node
    /// of one case gets the same hash, for example 0 for every Canvas, so in a hash set they share
    /// a bucket and lookups fall back to Equals.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp) => Tag;
    public override int GetHashCode() => Tag;

    /// <summary>
    /// Children arrive as whole arrays from Item2.
    /// </summary>
    [Serializable]
    public class Canvas : Content<K, I>
    {
      internal Canvas(Container<K, I> item1, IObservable<Content<K, I>[]> item2) : base(0) { Item1 = item1; Item2 = item2; }
      [CompilationMapping(SourceConstructFlags.Field, 0, 0)] public Container<K, I> Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 0, 1)] public IObservable<Content<K, I>[]> Item2 { get; }
    }
    [Serializable]
    public class Grid : Content<K, I>
    {
      internal Grid(Container<K, I> item1, IObservable<Content<K, I>[]> item2) : base(1) { Item1 = item1; Item2 = item2; }
      [CompilationMapping(SourceConstructFlags.Field, 1, 0)] public Container<K, I> Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 1, 1)] public IObservable<Content<K, I>[]> Item2 { get; }
    }
    /// <summary>
    /// A single-child case: Item2 emits the child to show, and Item3 holds the scroll reports.
    /// </summary>
    [Serializable]
    public class ScrollViewer : Content<K, I>
    {
      internal ScrollViewer(Container<K, I> item1, IObservable<Content<K, I>> item2, CrossPlatformUI.ScrollViewer item3) : base(2) { Item1 = item1; Item2 = item2; Item3 = item3; }
      [CompilationMapping(SourceConstructFlags.Field, 2, 0)] public Container<K, I> Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 2, 1)] public IObservable<Content<K, I>> Item2 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 2, 2)] public CrossPlatformUI.ScrollViewer Item3 { get; }
    }
    /// <summary>
    /// Item3 holds the border colour and side thicknesses.
    /// </summary>
    [Serializable]
    public class Border : Content<K, I>
    {
      internal Border(Container<K, I> item1, IObservable<Content<K, I>> item2, BorderConfig item3) : base(3) { Item1 = item1; Item2 = item2; Item3 = item3; }
      [CompilationMapping(SourceConstructFlags.Field, 3, 0)] public Container<K, I> Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 3, 1)] public IObservable<Content<K, I>> Item2 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 3, 2)] public BorderConfig Item3 { get; }
    }
    [Serializable]
    public class TextBlock : Content<K, I>
    {
      internal TextBlock(Container<K, I> item1, CrossPlatformUI.TextBlock item2) : base(4) { Item1 = item1; Item2 = item2; }
      [CompilationMapping(SourceConstructFlags.Field, 4, 0)] public Container<K, I> Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 4, 1)] public CrossPlatformUI.TextBlock Item2 { get; }
    }
    [Serializable]
    public class TextBox : Content<K, I>
    {
      internal TextBox(Container<K, I> item1, CrossPlatformUI.TextBox item2) : base(5) { Item1 = item1; Item2 = item2; }
      [CompilationMapping(SourceConstructFlags.Field, 5, 0)] public Container<K, I> Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 5, 1)] public CrossPlatformUI.TextBox Item2 { get; }
    }
    [Serializable]
    public class ComboBox : Content<K, I>
    {
      internal ComboBox(Container<K, I> item1, CrossPlatformUI.ComboBox item2) : base(6) { Item1 = item1; Item2 = item2; }
      [CompilationMapping(SourceConstructFlags.Field, 6, 0)] public Container<K, I> Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 6, 1)] public CrossPlatformUI.ComboBox Item2 { get; }
    }
    /// <summary>
    /// Item2 emits an optional bitmap, and None (null) means there is no image.
    /// </summary>
    [Serializable]
    public class Image : Content<K, I>
    {
      internal Image(Container<K, I> item1, IObservable<FSharpOption<BitmapImage<I>>> item2) : base(7) { Item1 = item1; Item2 = item2; }
      [CompilationMapping(SourceConstructFlags.Field, 7, 0)] public Container<K, I> Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 7, 1)] public IObservable<FSharpOption<BitmapImage<I>>> Item2 { get; }
    }
    [Serializable]
    public class Video : Content<K, I>
    {
      internal Video(Container<K, I> item1, CrossPlatformUI.Video item2) : base(8) { Item1 = item1; Item2 = item2; }
      [CompilationMapping(SourceConstructFlags.Field, 8, 0)] public Container<K, I> Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 8, 1)] public CrossPlatformUI.Video Item2 { get; }
    }
    [Serializable]
    public class Ellipse : Content<K, I>
    {
      internal Ellipse(Container<K, I> item) : base(9) { Item = item; }
      [CompilationMapping(SourceConstructFlags.Field, 9, 0)] public Container<K, I> Item { get; }
    }
    [Serializable]
    public class Rectangle : Content<K, I>
    {
      internal Rectangle(Container<K, I> item1, IObservable<double> item2) : base(10) { Item1 = item1; Item2 = item2; }
      [CompilationMapping(SourceConstructFlags.Field, 10, 0)] public Container<K, I> Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 10, 1)] public IObservable<double> Item2 { get; }
    }
    /// <summary>
    /// Item2 is the subject created by NewContentShape. Its tuple is the seven-item animation entry
    /// with no container, since the target is the shape itself.
    /// </summary>
    [Serializable]
    public class ContentShape : Content<K, I>
    {
      internal ContentShape(Shape item1, Subject<Tuple<AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, FSharpOption<FSharpFunc<Unit, Unit>>>> item2) : base(11) { Item1 = item1; Item2 = item2; }
      [CompilationMapping(SourceConstructFlags.Field, 11, 0)] public Shape Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 11, 1)] public Subject<Tuple<AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, FSharpOption<FSharpFunc<Unit, Unit>>>> Item2 { get; }
    }
    /// <summary>
    /// Item is stored as a plain object.
    /// </summary>
    [Serializable]
    public class WPFElement : Content<K, I>
    {
      internal WPFElement(object item) : base(12) { Item = item; }
      [CompilationMapping(SourceConstructFlags.Field, 12, 0)] public object Item { get; }
    }
    /// <summary>
    /// Item3 holds the Window record, qualified because the nested class shares its name.
    /// </summary>
    [Serializable]
    public class Window : Content<K, I>
    {
      internal Window(Container<K, I> item1, IObservable<Content<K, I>> item2, CrossPlatformUI.Window<K> item3) : base(13) { Item1 = item1; Item2 = item2; Item3 = item3; }
      [CompilationMapping(SourceConstructFlags.Field, 13, 0)] public Container<K, I> Item1 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 13, 1)] public IObservable<Content<K, I>> Item2 { get; }
      [CompilationMapping(SourceConstructFlags.Field, 13, 2)] public CrossPlatformUI.Window<K> Item3 { get; }
    }
  }

  /// <summary>
  /// Helpers that wire existing containers together without creating new ones.
  /// </summary>
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class EpicPenUIImplementationUtils
  {
    /// <summary>
    /// Keeps target's width and height equal to source's.
    /// </summary>
    public static void bindContainerSize<K, I>(Container<K, I> source, Container<K, I> target)
    {
      // A BehaviorSubject replays on subscribe, so target.width takes source's current width at
      // once and then every later one. For example, source Some 200 gives target Some 200 straight
      // away. The link is one-way, and the returned subscriptions are not kept, so nothing here
      // undoes it.
      source.width.Subscribe(target.width.OnNext);
      // Height is linked the same way. actualWidth and actualHeight are not linked.
      source.height.Subscribe(target.height.OnNext);
    }
  }
}
