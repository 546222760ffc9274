/*
 * Turns pointer drags on a transparent canvas into shapes. While a drag runs, it moves one of five
 * hidden preview strokes: a line, two arrow-head lines, an ellipse and a rectangle. When the drag
 * ends, it builds a DrawnShape and hands it, with a colour and a thickness, to the newShape
 * callback. createShapesSurface wires this up: it creates the strokes and the point subjects they
 * are bound to, subscribes colour and thickness updaters, works out the active pen size, and
 * chains the drag stream through DragPreviewer into ShapeCommitter. showPreview and commitShape
 * share arrowHeadPoints, so the previewed and committed arrow heads come from one formula.
 */
using System;
using Microsoft.FSharp.Core;

[CompilationMapping(SourceConstructFlags.Module)]
public static partial class ShapesSurface
{
  [Serializable]
  [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public abstract class DrawnShape : IEquatable<DrawnShape>, System.Collections.IStructuralEquatable, IComparable<DrawnShape>, IComparable, System.Collections.IStructuralComparable
  {
    /// <summary>
    /// Case number fixed at construction; CompareTo subtracts two of these to order shapes of
    /// different cases.
    /// </summary>
    internal readonly int _tag;
    internal DrawnShape(int _tag)
    {
      this._tag = _tag;
    }
    /// <summary>
    /// commitShape passes the drag start as item1 and the drag end as item2.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    public static DrawnShape NewLine(CrossPlatformUI.Point item1, CrossPlatformUI.Point item2)
    {
      return new DrawnShape.Line(item1, item2);
    }
    /// <summary>
    /// Each Is* property is just a tag test; the comparison, equality and hash helpers use them to
    /// pick the case before their unchecked casts.
    /// </summary>
    public bool IsLine
    {
      get
      {
        return this.Tag == 0;
      }
    }
    /// <summary>
    /// commitShape passes the smallest-x, smallest-y corner and a width and height that are never
    /// negative, because it builds them from Math.Min and Math.Max.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
    public static DrawnShape NewRectangle(CrossPlatformUI.Point item1, double item2, double item3)
    {
      return new DrawnShape.Rectangle(item1, item2, item3);
    }
    public bool IsRectangle
    {
      get
      {
        return this.Tag == 1;
      }
    }
    /// <summary>
    /// commitShape passes the centre, then the half-width and half-height, both non-negative
    /// because it takes Math.Abs.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
    public static DrawnShape NewEllipse(CrossPlatformUI.Point item1, double item2, double item3)
    {
      return new DrawnShape.Ellipse(item1, item2, item3);
    }
    public bool IsEllipse
    {
      get
      {
        return this.Tag == 2;
      }
    }
    /// <summary>
    /// commitShape passes the tail, the tip and then the two barb points from arrowHeadPoints, in
    /// that order.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
    public static DrawnShape NewArrow(CrossPlatformUI.Point item1, CrossPlatformUI.Point item2, CrossPlatformUI.Point item3, CrossPlatformUI.Point item4)
    {
      return new DrawnShape.Arrow(item1, item2, item3, item4);
    }
    public bool IsArrow
    {
      get
      {
        return this.Tag == 3;
      }
    }
    /// <summary>
    /// Public read of _tag; the cross-case order that CompareTo produces follows these numbers.
    /// </summary>
    public int Tag
    {
      get
      {
        return this._tag;
      }
    }
    /// <summary>
    /// Text used by the DebuggerDisplay attributes on the type and on every case, produced by the
    /// F# %A structural printer.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal object __DebugDisplay()
    {
      return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<DrawnShape, string>>(new PrintfFormat<FSharpFunc<DrawnShape, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
    }
    /// <summary>
    /// Uses the same %A structural printer as the debugger display, so the text names the case and
    /// lists its fields.
    /// </summary>
    public override string ToString()
    {
      return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<DrawnShape, string>>(new PrintfFormat<FSharpFunc<DrawnShape, string>, Unit, string, string, DrawnShape>("%+A")).Invoke(this);
    }
    /// <summary>
    /// Orders first by case and then field by field within a case. Different cases compare by tag
    /// difference, so a Line (0) against an Arrow (3) gives -3; callers should test only the sign.
    /// Same-case pairs go to the per-case helpers with the generic comparer, and Line is compared
    /// inline. A null argument gives 1, so null sorts before any shape.
    /// </summary>
    public int CompareTo(DrawnShape obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          int thisTag = this._tag;
          int thatTag = obj._tag;
          if (thisTag == thatTag)
          {
            // The tags are equal here, so testing this alone chooses the case for both operands,
            // and the helpers cast both without checking.
            if (this.IsRectangle)
              return ShapesSurface.compareRectangles(this, obj, null);
            if (this.IsEllipse)
              return ShapesSurface.compareEllipses(this, obj, null);
            if (this.IsArrow)
              return ShapesSurface.compareArrows(this, obj, null);
            // Only Line is left once the other three cases are excluded. The start points decide,
            // and the end points are compared only when the starts tie.
            DrawnShape.Line line1 = (DrawnShape.Line) this;
            DrawnShape.Line line2 = (DrawnShape.Line) obj;
            int num1 = line1.item1.CompareTo(line2.item1, LanguagePrimitives.GenericComparer);
            if (num1 != 0)
              return num1;
            else
              return line1.item2.CompareTo(line2.item2, LanguagePrimitives.GenericComparer);
          }
          else
            return thisTag - thatTag;
        }
        else
          return 1;
      }
      if (obj != null)
        return -1;
      else
        return 0;
    }
    /// <summary>
    /// The cast has no type check, so a non-null argument that is not a DrawnShape throws
    /// InvalidCastException, while null reaches the typed overload and yields 1.
    /// </summary>
    public int CompareTo(object obj)
    {
      return this.CompareTo((ShapesSurface.DrawnShape) obj);
    }
    /// <summary>
    /// Same ordering as CompareTo(DrawnShape), but every field comparison uses the supplied
    /// comparer; the cross-case order by tag does not depend on comp.
    /// </summary>
    public int CompareTo(object obj, System.Collections.IComparer comp)
    {
      ShapesSurface.DrawnShape that = (ShapesSurface.DrawnShape) obj;
      if (this != null)
      {
        if (that != null)
        {
          int tag1 = this._tag;
          int tag2 = that._tag;
          if (tag1 == tag2)
          {
            if (this.IsRectangle)
              return ShapesSurface.compareRectanglesWith(comp, this, that, null);
            if (this.IsEllipse)
              return ShapesSurface.compareEllipsesWith(comp, this, that, null);
            if (this.IsArrow)
              return ShapesSurface.compareArrowsWith(comp, this, that, null);
            // Line needs no helper; its two points are compared with comp directly, start point
            // first.
            DrawnShape.Line line1 = (DrawnShape.Line) this;
            DrawnShape.Line line2 = (DrawnShape.Line) that;
            int num1 = line1.item1.CompareTo(line2.item1, comp);
            if (num1 != 0)
              return num1;
            else
              return line1.item2.CompareTo(line2.item2, comp);
          }
          else
            return tag1 - tag2;
        }
        else
          return 1;
      }
      if (that != null)
        return -1;
      else
        return 0;
    }
    /// <summary>
    /// Hash with a caller-chosen comparer; hashShape mixes the tag with every field.
    /// </summary>
    public int GetHashCode(System.Collections.IEqualityComparer comp)
    {
      if (this != null)
        return ShapesSurface.hashShape(comp, this, null);
      else
        return 0;
    }
    /// <summary>
    /// Uses the library's generic equality comparer through GetHashCode(IEqualityComparer), so
    /// plain hashing and structural hashing both go through hashShape.
    /// </summary>
    public sealed override int GetHashCode()
    {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }
    /// <summary>
    /// Structural equality with a supplied comparer: a non-DrawnShape or a different case is false
    /// at once; otherwise equalsWith compares the fields through comp.
    /// </summary>
    public bool Equals(object obj, System.Collections.IEqualityComparer comp)
    {
      if (this != null)
      {
        // as yields null for any other type, and that null is then treated as a mismatch.
        ShapesSurface.DrawnShape drawnShape = obj as ShapesSurface.DrawnShape;
        if (drawnShape != null)
        {
          int tag1 = this._tag;
          int tag2 = drawnShape._tag;
          if (tag1 == tag2)
            return ShapesSurface.equalsWith(this, drawnShape, comp, null);
          else
            return false;
        }
        else
          return false;
      }
      else
        return obj == null;
    }
    /// <summary>
    /// Equal only when the tags match and equalsShape finds every field equal. In equalsShape, NaN
    /// doubles count as equal to each other, so two Rectangles with the same corner and NaN widths
    /// and equal heights compare equal here.
    /// </summary>
    public bool Equals(ShapesSurface.DrawnShape obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          int thisTag = this._tag;
          int thatTag = obj._tag;
          if (thisTag == thatTag)
            return ShapesSurface.equalsShape(this, obj, null);
          else
            return false;
        }
        else
          return false;
      }
      else
        return obj == null;
    }
    /// <summary>
    /// Any non-DrawnShape, including null, gives false; anything else goes to the typed overload,
    /// so both overloads share one rule.
    /// </summary>
    public sealed override bool Equals(object obj)
    {
      ShapesSurface.DrawnShape drawnShape = obj as ShapesSurface.DrawnShape;
      if (drawnShape != null)
        return this.Equals(drawnShape);
      else
        return false;
    }
    /// <summary>
    /// Line case (tag 0): the two end points of a straight stroke.
    /// </summary>
    [System.Diagnostics.DebuggerTypeProxy(typeof (ShapesSurface.DrawnShape.LineDebugView))]
    [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
    [System.Runtime.CompilerServices.SpecialName]
    [Serializable]
    public class Line : ShapesSurface.DrawnShape
    {
      internal readonly CrossPlatformUI.Point item1;
      internal readonly CrossPlatformUI.Point item2;
      internal Line(CrossPlatformUI.Point item1, CrossPlatformUI.Point item2)
        : base(0)
      {
        this.item1 = item1;
        this.item2 = item2;
      }
      [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
      public CrossPlatformUI.Point Item1
      {
        get
        {
          return this.item1;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
      public CrossPlatformUI.Point Item2
      {
        get
        {
          return this.item2;
        }
      }
    }
    /// <summary>
    /// Rectangle case (tag 1). As commitShape builds it, item1 is the corner with the smallest x
    /// and y, and item2 and item3 are the width and height.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    [System.Diagnostics.DebuggerTypeProxy(typeof (ShapesSurface.DrawnShape.RectangleDebugView))]
    [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
    [Serializable]
    public class Rectangle : ShapesSurface.DrawnShape
    {
      internal readonly CrossPlatformUI.Point item1;
      internal readonly double item2;
      internal readonly double item3;
      internal Rectangle(CrossPlatformUI.Point item1, double item2, double item3)
        : base(1)
      {
        this.item1 = item1;
        this.item2 = item2;
        this.item3 = item3;
      }
      [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
      public CrossPlatformUI.Point Item1
      {
        get
        {
          return this.item1;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
      public double Item2
      {
        get
        {
          return this.item2;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 1, 2)]
      public double Item3
      {
        get
        {
          return this.item3;
        }
      }
    }
    /// <summary>
    /// Ellipse case (tag 2). As commitShape builds it, item1 is the centre, and item2 and item3 are
    /// the horizontal and vertical radii.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    [System.Diagnostics.DebuggerTypeProxy(typeof (ShapesSurface.DrawnShape.EllipseDebugView))]
    [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
    [Serializable]
    public class Ellipse : ShapesSurface.DrawnShape
    {
      internal readonly CrossPlatformUI.Point item1;
      internal readonly double item2;
      internal readonly double item3;
      internal Ellipse(CrossPlatformUI.Point item1, double item2, double item3)
        : base(2)
      {
        this.item1 = item1;
        this.item2 = item2;
        this.item3 = item3;
      }
      [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
      public CrossPlatformUI.Point Item1
      {
        get
        {
          return this.item1;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 2, 1)]
      public double Item2
      {
        get
        {
          return this.item2;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 2, 2)]
      public double Item3
      {
        get
        {
          return this.item3;
        }
      }
    }
    /// <summary>
    /// Arrow case (tag 3): tail, tip and both barb end points. The head is stored ready to draw, so
    /// a consumer does not need the pen size to rebuild it.
    /// </summary>
    [System.Diagnostics.DebuggerTypeProxy(typeof (ShapesSurface.DrawnShape.ArrowDebugView))]
    [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
    [System.Runtime.CompilerServices.SpecialName]
    [Serializable]
    public class Arrow : ShapesSurface.DrawnShape
    {
      internal readonly CrossPlatformUI.Point item1;
      internal readonly CrossPlatformUI.Point item2;
      internal readonly CrossPlatformUI.Point item3;
      internal readonly CrossPlatformUI.Point item4;
      internal Arrow(CrossPlatformUI.Point item1, CrossPlatformUI.Point item2, CrossPlatformUI.Point item3, CrossPlatformUI.Point item4)
        : base(3)
      {
        this.item1 = item1;
        this.item2 = item2;
        this.item3 = item3;
        this.item4 = item4;
      }
      [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
      public CrossPlatformUI.Point Item1
      {
        get
        {
          return this.item1;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 3, 1)]
      public CrossPlatformUI.Point Item2
      {
        get
        {
          return this.item2;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 3, 2)]
      public CrossPlatformUI.Point Item3
      {
        get
        {
          return this.item3;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 3, 3)]
      public CrossPlatformUI.Point Item4
      {
        get
        {
          return this.item4;
        }
      }
    }
    /// <summary>
    /// Debugger proxy named by the Line case's DebuggerTypeProxy attribute; it shows the two points
    /// as properties instead of the raw object.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal class LineDebugView
    {
      /// <summary>
      /// Hidden from the debugger, so only the Item properties appear in the proxy view.
      /// </summary>
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      internal ShapesSurface.DrawnShape.Line _obj;
      public LineDebugView(ShapesSurface.DrawnShape.Line obj)
      {
        this._obj = obj;
      }
      [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
      public CrossPlatformUI.Point Item1
      {
        get
        {
          return this._obj.item1;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
      public CrossPlatformUI.Point Item2
      {
        get
        {
          return this._obj.item2;
        }
      }
    }
    /// <summary>
    /// Proxy for Rectangle; the corner, width and height show as Item1 to Item3 through the wrapped
    /// case's fields.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal class RectangleDebugView
    {
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      internal ShapesSurface.DrawnShape.Rectangle _obj;
      public RectangleDebugView(ShapesSurface.DrawnShape.Rectangle obj)
      {
        this._obj = obj;
      }
      [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
      public CrossPlatformUI.Point Item1
      {
        get
        {
          return this._obj.item1;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
      public double Item2
      {
        get
        {
          return this._obj.item2;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 1, 2)]
      public double Item3
      {
        get
        {
          return this._obj.item3;
        }
      }
    }
    /// <summary>
    /// Proxy for Ellipse; the centre and the two radii show as Item1 to Item3.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal class EllipseDebugView
    {
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      internal ShapesSurface.DrawnShape.Ellipse _obj;
      public EllipseDebugView(ShapesSurface.DrawnShape.Ellipse obj)
      {
        this._obj = obj;
      }
      [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
      public CrossPlatformUI.Point Item1
      {
        get
        {
          return this._obj.item1;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 2, 1)]
      public double Item2
      {
        get
        {
          return this._obj.item2;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 2, 2)]
      public double Item3
      {
        get
        {
          return this._obj.item3;
        }
      }
    }
    /// <summary>
    /// Proxy for Arrow; the tail, tip and both barb points show as Item1 to Item4.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal class ArrowDebugView
    {
      [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
      internal ShapesSurface.DrawnShape.Arrow _obj;
      public ArrowDebugView(ShapesSurface.DrawnShape.Arrow obj)
      {
        this._obj = obj;
      }
      [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
      public CrossPlatformUI.Point Item1
      {
        get
        {
          return this._obj.item1;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 3, 1)]
      public CrossPlatformUI.Point Item2
      {
        get
        {
          return this._obj.item2;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 3, 2)]
      public CrossPlatformUI.Point Item3
      {
        get
        {
          return this._obj.item3;
        }
      }
      [CompilationMapping(SourceConstructFlags.Field, 3, 3)]
      public CrossPlatformUI.Point Item4
      {
        get
        {
          return this._obj.item4;
        }
      }
    }
  }

  /// <summary>
  /// Lexicographic order over the four points: tail, tip, first barb, second barb. Each later point
  /// is compared only when all earlier ones tie. Both arguments must already be Arrow cases,
  /// because the casts are unchecked.
  /// </summary>
  internal static int compareArrows(ShapesSurface.DrawnShape shape, ShapesSurface.DrawnShape obj, Unit unitVar)
  {
    ShapesSurface.DrawnShape.Arrow arrow1 = (ShapesSurface.DrawnShape.Arrow) shape;
    ShapesSurface.DrawnShape.Arrow arrow2 = (ShapesSurface.DrawnShape.Arrow) obj;
    int num1 = arrow1.item1.CompareTo(arrow2.item1, LanguagePrimitives.GenericComparer);
    if (num1 != 0)
      return num1;
    int num2 = arrow1.item2.CompareTo(arrow2.item2, LanguagePrimitives.GenericComparer);
    if (num2 != 0)
      return num2;
    int num3 = arrow1.item3.CompareTo(arrow2.item3, LanguagePrimitives.GenericComparer);
    if (num3 != 0)
      return num3;
    return arrow1.item4.CompareTo(arrow2.item4, LanguagePrimitives.GenericComparer);
  }

  /// <summary>
  /// Orders by centre, then half-width, then half-height. The doubles are tested with &lt;, &gt;
  /// and == first; the generic comparer is reached only when none of these hold, which happens only
  /// when at least one value is NaN.
  /// </summary>
  internal static int compareEllipses(ShapesSurface.DrawnShape shape, ShapesSurface.DrawnShape obj, Unit unitVar)
  {
    ShapesSurface.DrawnShape.Ellipse ellipse1 = (ShapesSurface.DrawnShape.Ellipse) shape;
    ShapesSurface.DrawnShape.Ellipse ellipse2 = (ShapesSurface.DrawnShape.Ellipse) obj;
    int num1 = ellipse1.item1.CompareTo(ellipse2.item1, LanguagePrimitives.GenericComparer);
    if (num1 != 0)
      return num1;
    // This comparer is read only in the NaN fallback below; ordinary numbers are settled by the
    // direct tests.
    System.Collections.IComparer comparer = LanguagePrimitives.GenericComparer;
    double num2 = ellipse1.item2;
    double num3 = ellipse2.item2;
    int num4;
    // Example: half-widths 3.0 and 5.0 give -1 here, and the half-heights are never looked at.
    if (num2 < num3)
      num4 = -1;
    else if (num2 > num3)
      num4 = 1;
    else if (num2 == num3)
      num4 = 0;
    else
      num4 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comparer, num2, num3);
    if (num4 != 0)
      return num4;
    comparer = LanguagePrimitives.GenericComparer;
    num2 = ellipse1.item3;
    num3 = ellipse2.item3;
    if (num2 < num3)
      return -1;
    if (num2 > num3)
      return 1;
    if (num2 == num3)
      return 0;
    return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comparer, num2, num3);
  }

  /// <summary>
  /// Same scheme as compareEllipses: corner point, then width, then height, with the generic
  /// comparer used only when a NaN blocks the direct tests.
  /// </summary>
  internal static int compareRectangles(ShapesSurface.DrawnShape shape, ShapesSurface.DrawnShape obj, Unit unitVar)
  {
    ShapesSurface.DrawnShape.Rectangle rectangle1 = (ShapesSurface.DrawnShape.Rectangle) shape;
    ShapesSurface.DrawnShape.Rectangle rectangle2 = (ShapesSurface.DrawnShape.Rectangle) obj;
    int num1 = rectangle1.item1.CompareTo(rectangle2.item1, LanguagePrimitives.GenericComparer);
    if (num1 != 0)
      return num1;
    System.Collections.IComparer comparer = LanguagePrimitives.GenericComparer;
    double num2 = rectangle1.item2;
    double num3 = rectangle2.item2;
    int num4;
    if (num2 < num3)
      num4 = -1;
    else if (num2 > num3)
      num4 = 1;
    else if (num2 == num3)
      num4 = 0;
    else
      num4 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comparer, num2, num3);
    if (num4 != 0)
      return num4;
    comparer = LanguagePrimitives.GenericComparer;
    num2 = rectangle1.item3;
    num3 = rectangle2.item3;
    if (num2 < num3)
      return -1;
    if (num2 > num3)
      return 1;
    if (num2 == num3)
      return 0;
    return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comparer, num2, num3);
  }

  /// <summary>
  /// Like compareArrows, but the caller's comparer decides each of the four point comparisons.
  /// </summary>
  internal static int compareArrowsWith(System.Collections.IComparer comp, ShapesSurface.DrawnShape shape, ShapesSurface.DrawnShape obj, Unit unitVar)
  {
    ShapesSurface.DrawnShape.Arrow arrow1 = (ShapesSurface.DrawnShape.Arrow) shape;
    ShapesSurface.DrawnShape.Arrow arrow2 = (ShapesSurface.DrawnShape.Arrow) obj;
    int num1 = arrow1.item1.CompareTo(arrow2.item1, comp);
    if (num1 != 0)
      return num1;
    int num2 = arrow1.item2.CompareTo(arrow2.item2, comp);
    if (num2 != 0)
      return num2;
    int num3 = arrow1.item3.CompareTo(arrow2.item3, comp);
    if (num3 != 0)
      return num3;
    return arrow1.item4.CompareTo(arrow2.item4, comp);
  }

  /// <summary>
  /// Like compareEllipses, but comp is used for both the centre point and the NaN fallback on the
  /// radii.
  /// </summary>
  internal static int compareEllipsesWith(System.Collections.IComparer comp, ShapesSurface.DrawnShape shape, ShapesSurface.DrawnShape obj, Unit unitVar)
  {
    ShapesSurface.DrawnShape.Ellipse ellipse1 = (ShapesSurface.DrawnShape.Ellipse) shape;
    ShapesSurface.DrawnShape.Ellipse ellipse2 = (ShapesSurface.DrawnShape.Ellipse) obj;
    int num1 = ellipse1.item1.CompareTo(ellipse2.item1, comp);
    if (num1 != 0)
      return num1;
    double num2 = ellipse1.item2;
    double num3 = ellipse2.item2;
    int num4;
    if (num2 < num3)
      num4 = -1;
    else if (num2 > num3)
      num4 = 1;
    else if (num2 == num3)
      num4 = 0;
    else
      num4 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comp, num2, num3);
    if (num4 != 0)
      return num4;
    num2 = ellipse1.item3;
    num3 = ellipse2.item3;
    if (num2 < num3)
      return -1;
    if (num2 > num3)
      return 1;
    if (num2 == num3)
      return 0;
    return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comp, num2, num3);
  }

  /// <summary>
  /// Like compareRectangles, but comp is used for both the corner point and the NaN fallback on
  /// width and height.
  /// </summary>
  internal static int compareRectanglesWith(System.Collections.IComparer comp, ShapesSurface.DrawnShape shape, ShapesSurface.DrawnShape obj, Unit unitVar)
  {
    ShapesSurface.DrawnShape.Rectangle rectangle1 = (ShapesSurface.DrawnShape.Rectangle) shape;
    ShapesSurface.DrawnShape.Rectangle rectangle2 = (ShapesSurface.DrawnShape.Rectangle) obj;
    int num1 = rectangle1.item1.CompareTo(rectangle2.item1, comp);
    if (num1 != 0)
      return num1;
    double num2 = rectangle1.item2;
    double num3 = rectangle2.item2;
    int num4;
    if (num2 < num3)
      num4 = -1;
    else if (num2 > num3)
      num4 = 1;
    else if (num2 == num3)
      num4 = 0;
    else
      num4 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comp, num2, num3);
    if (num4 != 0)
      return num4;
    num2 = rectangle1.item3;
    num3 = rectangle2.item3;
    if (num2 < num3)
      return -1;
    if (num2 > num3)
      return 1;
    if (num2 == num3)
      return 0;
    return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comp, num2, num3);
  }

  /// <summary>
  /// Starts from the case tag and folds each field in, last field first, as hash = K + (fieldHash +
  /// (hash &lt;&lt; 6) + (hash &gt;&gt; 2)), where K is the same fixed constant at every step.
  /// Seeding with the tag gives a Rectangle and an Ellipse with identical fields different starting
  /// values, 1 and 2.
  /// </summary>
  internal static int hashShape(System.Collections.IEqualityComparer comp, ShapesSurface.DrawnShape shape, Unit unitVar)
  {
    int hash;
    if (shape.IsRectangle)
    {
      ShapesSurface.DrawnShape.Rectangle rectangle = (ShapesSurface.DrawnShape.Rectangle) shape;
      hash = 1;
      // Worked step: with hash = 1, (1 << 6) + (1 >> 2) = 64 + 0, so this line yields K +
      // hash(item3) + 64, which then seeds the item2 step.
      hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, rectangle.item3) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, rectangle.item2) + ((hash << 6) + (hash >> 2)));
      // Point hashes go through the point's own GetHashCode(comp), so the caller's comparer also
      // reaches the nested fields.
      hash = -1640531527 + (rectangle.item1.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
    }
    else if (shape.IsEllipse)
    {
      ShapesSurface.DrawnShape.Ellipse ellipse = (ShapesSurface.DrawnShape.Ellipse) shape;
      hash = 2;
      hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, ellipse.item3) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, ellipse.item2) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (ellipse.item1.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
    }
    else if (shape.IsArrow)
    {
      ShapesSurface.DrawnShape.Arrow arrow = (ShapesSurface.DrawnShape.Arrow) shape;
      hash = 3;
      hash = -1640531527 + (arrow.item4.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (arrow.item3.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (arrow.item2.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (arrow.item1.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
    }
    else
    {
      // The final branch handles whatever is neither Rectangle, Ellipse nor Arrow. With four cases
      // that is exactly tag 0, Line, seeded with 0.
      ShapesSurface.DrawnShape.Line line = (ShapesSurface.DrawnShape.Line) shape;
      hash = 0;
      hash = -1640531527 + (line.item2.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (line.item1.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
    }
    return hash;
  }

  /// <summary>
  /// Field-by-field equality with a caller-supplied comparer. Equals calls it only after checking
  /// that the tags match, so the casts to one case hold. Points go through comp, but the doubles
  /// use plain ==, so here a NaN width or radius never equals anything.
  /// </summary>
  internal static bool equalsWith(ShapesSurface.DrawnShape shape, ShapesSurface.DrawnShape that, System.Collections.IEqualityComparer comp, Unit unitVar)
  {
    if (shape.IsRectangle)
    {
      ShapesSurface.DrawnShape.Rectangle rectangle1 = (ShapesSurface.DrawnShape.Rectangle) shape;
      ShapesSurface.DrawnShape.Rectangle rectangle2 = (ShapesSurface.DrawnShape.Rectangle) that;
      if (rectangle1.item1.Equals(rectangle2.item1, comp))
        return rectangle1.item2 == rectangle2.item2 && rectangle1.item3 == rectangle2.item3;
      return false;
    }
    if (shape.IsEllipse)
    {
      ShapesSurface.DrawnShape.Ellipse ellipse1 = (ShapesSurface.DrawnShape.Ellipse) shape;
      ShapesSurface.DrawnShape.Ellipse ellipse2 = (ShapesSurface.DrawnShape.Ellipse) that;
      if (ellipse1.item1.Equals(ellipse2.item1, comp))
        return ellipse1.item2 == ellipse2.item2 && ellipse1.item3 == ellipse2.item3;
      return false;
    }
    if (shape.IsArrow)
    {
      ShapesSurface.DrawnShape.Arrow arrow1 = (ShapesSurface.DrawnShape.Arrow) shape;
      ShapesSurface.DrawnShape.Arrow arrow2 = (ShapesSurface.DrawnShape.Arrow) that;
      return arrow1.item1.Equals(arrow2.item1, comp)
        && arrow1.item2.Equals(arrow2.item2, comp)
        && arrow1.item3.Equals(arrow2.item3, comp)
        && arrow1.item4.Equals(arrow2.item4, comp);
    }
    ShapesSurface.DrawnShape.Line line1 = (ShapesSurface.DrawnShape.Line) shape;
    ShapesSurface.DrawnShape.Line line2 = (ShapesSurface.DrawnShape.Line) that;
    if (line1.item1.Equals(line2.item1, comp))
      return line1.item2.Equals(line2.item2, comp);
    else
      return false;
  }

  /// <summary>
  /// Equality behind Equals(DrawnShape) and, through it, Equals(object). Points use their own
  /// Equals. A pair of doubles counts as equal when == holds or when both are NaN; x != x is true
  /// only for NaN.
  /// </summary>
  internal static bool equalsShape(ShapesSurface.DrawnShape shape, ShapesSurface.DrawnShape obj, Unit unitVar)
  {
    if (shape.IsRectangle)
    {
      ShapesSurface.DrawnShape.Rectangle rectangle1 = (ShapesSurface.DrawnShape.Rectangle) shape;
      ShapesSurface.DrawnShape.Rectangle rectangle2 = (ShapesSurface.DrawnShape.Rectangle) obj;
      if (!rectangle1.item1.Equals(rectangle2.item1))
        return false;
      double num1 = rectangle1.item2;
      double num2 = rectangle2.item2;
      // Example: NaN and NaN pass because both self-inequality tests are true, while 2.0 and NaN
      // fail both tests and return false.
      if (!(num1 == num2 || (num1 != num1 && num2 != num2)))
        return false;
      double num3 = rectangle1.item3;
      double num4 = rectangle2.item3;
      return num3 == num4 || (num3 != num3 && num4 != num4);
    }
    if (shape.IsEllipse)
    {
      ShapesSurface.DrawnShape.Ellipse ellipse1 = (ShapesSurface.DrawnShape.Ellipse) shape;
      ShapesSurface.DrawnShape.Ellipse ellipse2 = (ShapesSurface.DrawnShape.Ellipse) obj;
      if (!ellipse1.item1.Equals(ellipse2.item1))
        return false;
      double num1 = ellipse1.item2;
      double num2 = ellipse2.item2;
      if (!(num1 == num2 || (num1 != num1 && num2 != num2)))
        return false;
      double num3 = ellipse1.item3;
      double num4 = ellipse2.item3;
      return num3 == num4 || (num3 != num3 && num4 != num4);
    }
    if (shape.IsArrow)
    {
      ShapesSurface.DrawnShape.Arrow arrow1 = (ShapesSurface.DrawnShape.Arrow) shape;
      ShapesSurface.DrawnShape.Arrow arrow2 = (ShapesSurface.DrawnShape.Arrow) obj;
      return arrow1.item1.Equals(arrow2.item1)
        && arrow1.item2.Equals(arrow2.item2)
        && arrow1.item3.Equals(arrow2.item3)
        && arrow1.item4.Equals(arrow2.item4);
    }
    ShapesSurface.DrawnShape.Line line1 = (ShapesSurface.DrawnShape.Line) shape;
    ShapesSurface.DrawnShape.Line line2 = (ShapesSurface.DrawnShape.Line) obj;
    if (line1.item1.Equals(line2.item1))
      return line1.item2.Equals(line2.item2);
    else
      return false;
  }

  /// <summary>
  /// Returns the rotation as an F# function value, so arrowHeadPoints can apply it with Invoke. The
  /// angle is in radians, and a positive angle turns the x axis toward the y axis.
  /// </summary>
  internal static FSharpFunc<CrossPlatformUI.Point, CrossPlatformUI.Point> rotateBy(double angle)
  {
    return new ShapesSurface.PointRotator(angle);
  }

  /// <summary>
  /// The two barb ends of an arrow head at tip: the direction back to start, turned by +30° and
  /// -30°, with a length that grows with the pen width. A zero-length arrow folds both barbs onto
  /// the tip.
  /// </summary>
  internal static Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point> arrowHeadPoints(CrossPlatformUI.Point start, CrossPlatformUI.Point tip, ViewModel.PenSize penSize)
  {
    // Vector from the tip back to the tail; the barbs are built from it so that they point back
    // along the shaft.
    double dx = start.X - tip.X;
    double dy = start.Y - tip.Y;
    double length = Math.Sqrt(dx * dx + dy * dy);
    // Scales the back vector to a head length of penSizeToFloat(penSize) * 3 + 10, whatever the
    // arrow's own length. Example: a pen size that maps to 2.0 gives a 16-unit head, so a 100-unit
    // arrow gets scale 0.16. Scale is 0 when length is 0, which avoids a division by zero.
    double scale = length > 0.0 ? (EpicPen.Core.penSizeToFloat.Invoke(penSize) * 3.0 + 10.0) / length : 0.0;
    CrossPlatformUI.Point back = new CrossPlatformUI.Point(dx * scale, dy * scale);
    // Worked example: tail (0,0), tip (100,0) and a 16-unit head give back = (-16,0). Turning by
    // +π/6 gives about (-13.86,-8), so barb1 ≈ (86.14,-8) and barb2 ≈ (86.14,8) once the tip is
    // added.
    CrossPlatformUI.Point barb1 = ShapesSurface.rotateBy(Math.PI / 6.0).Invoke(back);
    CrossPlatformUI.Point barb2 = ShapesSurface.rotateBy(-Math.PI / 6.0).Invoke(back);
    return new Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point>(new CrossPlatformUI.Point(tip.X + barb1.X, tip.Y + barb1.Y), new CrossPlatformUI.Point(tip.X + barb2.X, tip.Y + barb2.Y));
  }

  /// <summary>
  /// Updates the preview for one drag sample by pushing values into the subjects that the canvas
  /// children are bound to. It only ever makes strokes visible; hiding is left to commitShape. Only
  /// the branch for the given mode runs, and a mode that is none of the four shapes changes
  /// nothing.
  /// </summary>
  internal static void showPreview(ViewModel.PenSize penSize, CrossPlatformUI.Point startPoint, CrossPlatformUI.Point dragPoint, ViewModel.BrushMode brushMode, double lineThickness, CrossPlatformUI.StrokeProperties lineStroke, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> lineStart, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> lineEnd, CrossPlatformUI.StrokeProperties ellipseStroke, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> ellipsePosition, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> ellipseSize, CrossPlatformUI.StrokeProperties rectangleStroke, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> rectanglePosition, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> rectangleSize, CrossPlatformUI.StrokeProperties arrowHeadStroke1, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadStart1, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadEnd1, CrossPlatformUI.StrokeProperties arrowHeadStroke2, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadStart2, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadEnd2, Unit unitVar)
  {
    if (brushMode.IsLine)
    {
      lineStroke.visible.OnNext(true);
      lineStart.OnNext(startPoint);
      lineEnd.OnNext(dragPoint);
    }
    else if (brushMode.IsEllipse)
    {
      ellipseStroke.visible.OnNext(true);
      // Size and position are widened by the stroke thickness. Example: start (10,20), drag (50,5)
      // and thickness 4 give size (44,19) and position (8,3), so the box grows by half the
      // thickness on every side.
      ellipseSize.OnNext(new CrossPlatformUI.Point(Math.Abs(startPoint.X - dragPoint.X) + lineThickness, Math.Abs(startPoint.Y - dragPoint.Y) + lineThickness));
      ellipsePosition.OnNext(new CrossPlatformUI.Point(Math.Min(startPoint.X, dragPoint.X) - lineThickness / 2.0, Math.Min(startPoint.Y, dragPoint.Y) - lineThickness / 2.0));
    }
    else if (brushMode.IsRectangle)
    {
      rectangleStroke.visible.OnNext(true);
      // Same geometry as the ellipse preview, with size pushed before position.
      rectangleSize.OnNext(new CrossPlatformUI.Point(Math.Abs(startPoint.X - dragPoint.X) + lineThickness, Math.Abs(startPoint.Y - dragPoint.Y) + lineThickness));
      rectanglePosition.OnNext(new CrossPlatformUI.Point(Math.Min(startPoint.X, dragPoint.X) - lineThickness / 2.0, Math.Min(startPoint.Y, dragPoint.Y) - lineThickness / 2.0));
    }
    else if (brushMode.IsArrow)
    {
      // An arrow reuses the line preview for its shaft, so lineStart and lineEnd get the same
      // values as in Line mode, and two head strokes are shown on top.
      lineStroke.visible.OnNext(true);
      arrowHeadStroke1.visible.OnNext(true);
      arrowHeadStroke2.visible.OnNext(true);
      lineStart.OnNext(startPoint);
      lineEnd.OnNext(dragPoint);
      // arrowHeadPoints gets the pen size as well as both points, so the head geometry can change with pen
      // size. The same call is made in commitShape.
      Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point> tuple = ShapesSurface.arrowHeadPoints(startPoint, dragPoint, penSize);
      CrossPlatformUI.Point headPoint2 = tuple.Item2;
      CrossPlatformUI.Point headPoint1 = tuple.Item1;
      // Both head strokes start at the drag point and end at one of the two points from arrowHeadPoints.
      arrowHeadStart1.OnNext(dragPoint);
      arrowHeadEnd1.OnNext(headPoint1);
      arrowHeadStart2.OnNext(dragPoint);
      arrowHeadEnd2.OnNext(headPoint2);
    }
  }

  /// <summary>
  /// Builds the final DrawnShape for a finished drag, sends it to newShape, then hides all five
  /// preview strokes whatever the mode. The mode is read from brushMode.Value at this moment, not
  /// taken from the drag tuple, so the subject's current value decides the case.
  /// </summary>
  internal static void commitShape(FSharpFunc<Tuple<ShapesSurface.DrawnShape, CrossPlatformUI.Color, double, bool>, Unit> newShape, System.Reactive.Subjects.BehaviorSubject<ViewModel.Color> color, System.Reactive.Subjects.BehaviorSubject<ViewModel.BrushMode> brushMode, CrossPlatformUI.Point startPoint, ViewModel.PenSize penSize, CrossPlatformUI.Point dragPoint, CrossPlatformUI.StrokeProperties lineStroke, CrossPlatformUI.StrokeProperties ellipseStroke, CrossPlatformUI.StrokeProperties rectangleStroke, CrossPlatformUI.StrokeProperties arrowHeadStroke1, CrossPlatformUI.StrokeProperties arrowHeadStroke2, Unit unitVar)
  {
    ViewModel.BrushMode mode = brushMode.Value;
    ShapesSurface.DrawnShape drawnShape;
    if (mode.IsEllipse)
    {
      // The ellipse is stored as a centre plus radii. Example: start (10,20) and drag (50,5) give
      // centre (30,12.5) with radii 20 and 7.5.
      drawnShape = ShapesSurface.DrawnShape.NewEllipse(new CrossPlatformUI.Point((startPoint.X + dragPoint.X) / 2.0, (startPoint.Y + dragPoint.Y) / 2.0), Math.Abs((startPoint.X - dragPoint.X) / 2.0), Math.Abs((startPoint.Y - dragPoint.Y) / 2.0));
    }
    else if (mode.IsRectangle)
    {
      // Normalises the two corners so that a drag in any direction gives the smallest-x,
      // smallest-y corner and a non-negative size. Example: start (50,20) and drag (10,5) give
      // corner (10,5), width 40 and height 15.
      CrossPlatformUI.Point point1 = new CrossPlatformUI.Point(Math.Min(startPoint.X, dragPoint.X), Math.Min(startPoint.Y, dragPoint.Y));
      CrossPlatformUI.Point point2 = new CrossPlatformUI.Point(Math.Max(startPoint.X, dragPoint.X), Math.Max(startPoint.Y, dragPoint.Y));
      drawnShape = ShapesSurface.DrawnShape.NewRectangle(point1, point2.X - point1.X, point2.Y - point1.Y);
    }
    else if (mode.IsArrow)
    {
      // The arrow stores its tail, tip and the two head points from arrowHeadPoints, which gets the same inputs
      // as the preview. The committed head therefore matches what was last shown.
      Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point> tuple = ShapesSurface.arrowHeadPoints(startPoint, dragPoint, penSize);
      drawnShape = ShapesSurface.DrawnShape.NewArrow(startPoint, dragPoint, tuple.Item1, tuple.Item2);
    }
    else
    {
      // Line mode, and any other mode, falls through to a Line from the start point to the drag
      // point.
      drawnShape = ShapesSurface.DrawnShape.NewLine(startPoint, dragPoint);
    }
    // Alpha is set to byte.MaxValue, so the committed shape is opaque whatever the view model
    // colour holds.
    ViewModel.Color penColor = color.Value;
    CrossPlatformUI.Color shapeColor = new CrossPlatformUI.Color(byte.MaxValue, penColor.Red, penColor.Green, penColor.Blue);
    // The tuple carries the shape, its colour, the thickness penSizeToFloat gives for the pen size
    // forwarded with this drag sample, and the constant false.
    newShape.Invoke(new Tuple<ShapesSurface.DrawnShape, CrossPlatformUI.Color, double, bool>(drawnShape, shapeColor, EpicPen.Core.penSizeToFloat.Invoke(penSize), false));
    // Every stroke is hidden, not only the one for the current mode, so an arrow's shaft and both
    // head strokes disappear together. The point subjects keep their last values.
    lineStroke.visible.OnNext(false);
    arrowHeadStroke1.visible.OnNext(false);
    arrowHeadStroke2.visible.OnNext(false);
    ellipseStroke.visible.OnNext(false);
    rectangleStroke.visible.OnNext(false);
  }

  /// <summary>
  /// Reads the case name of a union value through F# reflection; ShapeCommitter uses it to put the
  /// drag state's case name into its trace line.
  /// </summary>
  internal static string unionCaseName<T>(T x)
  {
    return Microsoft.FSharp.Reflection.FSharpValue.GetUnionFields(x, typeof (T), null).Item1.Name;
  }

  /// <summary>
  /// Returns a Canvas content whose children are the five preview shapes. Every subscription made
  /// here is handed to addToDispList, which is the only handle the caller gets on them. The strokes
  /// start hidden and their point subjects start at zeroPoint, so nothing shows until a drag pushes
  /// values.
  /// </summary>
  public static CrossPlatformUI.Content<Keys, NativeBitmapImage> createShapesSurface<Keys, NativeBitmapImage>(System.Reactive.Subjects.BehaviorSubject<ViewModel.BrushMode> brushMode, System.Reactive.Subjects.BehaviorSubject<ViewModel.Color> color, ViewModel.ToolsViewModel viewModel, System.Reactive.Subjects.BehaviorSubject<bool> toolsTrackTheirOwnSize, FSharpFunc<Tuple<ShapesSurface.DrawnShape, CrossPlatformUI.Color, double, bool>, Unit> newShape, System.Reactive.Subjects.BehaviorSubject<bool> isShiftDown, System.Reactive.Subjects.BehaviorSubject<double> uiScale, ViewModel.OSType osType, FSharpFunc<IDisposable, Unit> addToDispList)
  {
    CrossPlatformUI.Container<Keys, NativeBitmapImage> canvasContainer = CrossPlatformUI.createNewContainer<Keys, NativeBitmapImage>();
    canvasContainer.name.OnNext(FSharpOption<string>.Some("ShapesSurfaceCanvas"));
    canvasContainer.background.OnNext(FSharpOption<CrossPlatformUI.Color>.Some(CrossPlatformUI.Colors.transparent));
    // The preview shapes are collected in this subject by addChild below; an empty array is its
    // starting value.
    System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Content<Keys, NativeBitmapImage>[]> canvasChildren = new System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Content<Keys, NativeBitmapImage>[]>(new CrossPlatformUI.Content<Keys, NativeBitmapImage>[0]);
    // ShapesModeHandler runs on each brush mode, so the canvas's hit-test flag follows the
    // selected mode from the first value on.
    addToDispList.Invoke(brushMode.Subscribe(new System.Action<ViewModel.BrushMode>(new ShapesSurface.ShapesModeHandler<Keys, NativeBitmapImage>(canvasContainer).Invoke)));
    CrossPlatformUI.StrokeProperties lineStroke = CrossPlatformUI.createStrokeProperties();
    // Each preview stroke is hidden right after it is created; showPreview is the only place that
    // shows them.
    lineStroke.visible.OnNext(false);
    // The point subjects keep the last preview values between drags, because commitShape hides the
    // strokes but does not reset these subjects.
    System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> lineStart = new System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>(CrossPlatformUI.zeroPoint);
    System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> lineEnd = new System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>(CrossPlatformUI.zeroPoint);
    CrossPlatformUI.StrokeProperties ellipseStroke = CrossPlatformUI.createStrokeProperties();
    ellipseStroke.visible.OnNext(false);
    System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> ellipsePosition = new System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>(CrossPlatformUI.zeroPoint);
    System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> ellipseSize = new System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>(CrossPlatformUI.zeroPoint);
    CrossPlatformUI.StrokeProperties rectangleStroke = CrossPlatformUI.createStrokeProperties();
    rectangleStroke.visible.OnNext(false);
    System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> rectanglePosition = new System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>(CrossPlatformUI.zeroPoint);
    System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> rectangleSize = new System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>(CrossPlatformUI.zeroPoint);
    CrossPlatformUI.StrokeProperties arrowHeadStroke1 = CrossPlatformUI.createStrokeProperties();
    arrowHeadStroke1.visible.OnNext(false);
    System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadStart1 = new System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>(CrossPlatformUI.zeroPoint);
    System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadEnd1 = new System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>(CrossPlatformUI.zeroPoint);
    CrossPlatformUI.StrokeProperties arrowHeadStroke2 = CrossPlatformUI.createStrokeProperties();
    arrowHeadStroke2.visible.OnNext(false);
    System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadStart2 = new System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>(CrossPlatformUI.zeroPoint);
    System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadEnd2 = new System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>(CrossPlatformUI.zeroPoint);
    // Colour changes recolour all five preview strokes at once through ColorUpdater.
    addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe<ViewModel.Color>(new ShapesSurface.ColorUpdater(lineStroke, ellipseStroke, rectangleStroke, arrowHeadStroke1, arrowHeadStroke2), color));
    // Stateless selector; one instance serves the whole activePenSize stream.
    ShapesSurface.ActivePenSizeSelector penSizeSelector = new ShapesSurface.ActivePenSizeSelector();
    // The per-tool sizes are nested pairwise with combineLatest into one tuple (pen, rectangle,
    // ellipse, arrow, line), which ActivePenSizeSelector unpacks in that order. combineLatest
    // emits nothing until each source has produced a value, so no size reaches the strokes before
    // every size observable has emitted once.
    IObservable<Tuple<ViewModel.PenSize, ViewModel.PenSize>> arrowAndLineSizes = FSharp.Control.Reactive.ObservableModule.combineLatest<ViewModel.PenSize, ViewModel.PenSize>(viewModel.ArrowSize, viewModel.LineSize);
    IObservable<Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, ViewModel.PenSize>>> ellipseAndOtherSizes = FSharp.Control.Reactive.ObservableModule.combineLatest<ViewModel.PenSize, Tuple<ViewModel.PenSize, ViewModel.PenSize>>(viewModel.EllipseSize, arrowAndLineSizes);
    IObservable<Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, ViewModel.PenSize>>>> rectangleAndOtherSizes = FSharp.Control.Reactive.ObservableModule.combineLatest<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, ViewModel.PenSize>>>(viewModel.RectangleSize, ellipseAndOtherSizes);
    IObservable<Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, ViewModel.PenSize>>>>> allSizes = FSharp.Control.Reactive.ObservableModule.combineLatest<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, ViewModel.PenSize>>>>(viewModel.PenSize, rectangleAndOtherSizes);
    IObservable<Tuple<ViewModel.BrushMode, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, ViewModel.PenSize>>>>>> modeAndSizes = FSharp.Control.Reactive.ObservableModule.combineLatest<ViewModel.BrushMode, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, ViewModel.PenSize>>>>>(viewModel.BrushMode, allSizes);
    // Adds toolsTrackTheirOwnSize and the view model's brush mode, then maps the whole tuple to
    // the one pen size in effect; both the thickness updater and the drag pipeline read this
    // stream.
    IObservable<ViewModel.PenSize> activePenSize = FSharp.Control.Reactive.ObservableModule.map<Tuple<bool, Tuple<ViewModel.BrushMode, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, ViewModel.PenSize>>>>>>, ViewModel.PenSize>(penSizeSelector, FSharp.Control.Reactive.ObservableModule.combineLatest<bool, Tuple<ViewModel.BrushMode, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, ViewModel.PenSize>>>>>>(toolsTrackTheirOwnSize, modeAndSizes));
    // Any emission from either uiScale or activePenSize re-applies the stroke thickness.
    addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe<Tuple<double, ViewModel.PenSize>>(new ShapesSurface.ThicknessUpdater(lineStroke, ellipseStroke, rectangleStroke, arrowHeadStroke1, arrowHeadStroke2), FSharp.Control.Reactive.ObservableModule.combineLatest<double, ViewModel.PenSize>(uiScale, activePenSize)));
    // Line and Arrow modes are flagged true for the drag observable; every other mode maps to
    // false.
    IObservable<bool> isLineOrArrowMode = FSharp.Control.Reactive.ObservableModule.map<ViewModel.BrushMode, bool>(new ShapesSurface.LineOrArrowMode(), brushMode);
    // Mouse-down positions on the canvas are only traced here.
    addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe<CrossPlatformUI.MouseArgs>(new ShapesSurface.MouseDownTracer(), canvasContainer.mouseDown));
    // The pipeline stages are built once and shared by the single subscription below; the state
    // they change lives in the strokes and subjects passed to them.
    ShapesSurface.ShapeCommitter shapeCommitter = new ShapesSurface.ShapeCommitter(brushMode, color, newShape, lineStroke, ellipseStroke, rectangleStroke, arrowHeadStroke1, arrowHeadStroke2);
    ShapesSurface.DragStateKey dragStateKey = new ShapesSurface.DragStateKey();
    ShapesSurface.DragPreviewer dragPreviewer = new ShapesSurface.DragPreviewer(lineStroke, lineStart, lineEnd, ellipseStroke, ellipsePosition, ellipseSize, rectangleStroke, rectanglePosition, rectangleSize, arrowHeadStroke1, arrowHeadStart1, arrowHeadEnd1, arrowHeadStroke2, arrowHeadStart2, arrowHeadEnd2);
    // The last argument is true on every OS except Windows.
    IObservable<Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState>> dragObservable = EpicPen.MouseUtils.getDragObservableCrossPlatform<Keys, NativeBitmapImage>(canvasContainer, isShiftDown, isLineOrArrowMode, !osType.IsWindows);
    // Each drag sample is joined with the current brush mode and active pen size, run through
    // DragPreviewer, filtered by drag state, then given to ShapeCommitter. The preview runs before
    // the filter, so it follows every move. combineLatest re-emits the last sample whenever the
    // mode or pen size changes. Without distinctUntilChangedKey, a repeated DragEnd would commit
    // the same shape a second time.
    addToDispList.Invoke(EpicPenCommonUtils.Utils.robustSubscribe<Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState, ViewModel.PenSize>>(shapeCommitter, FSharp.Control.Reactive.ObservableModule.distinctUntilChangedKey<Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState, ViewModel.PenSize>, EpicPen.MouseUtils.DragState>(dragStateKey, FSharp.Control.Reactive.ObservableModule.map<Tuple<ViewModel.PenSize, Tuple<ViewModel.BrushMode, Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState>>>, Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState, ViewModel.PenSize>>(dragPreviewer, FSharp.Control.Reactive.ObservableModule.combineLatest<ViewModel.PenSize, Tuple<ViewModel.BrushMode, Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState>>>(activePenSize, FSharp.Control.Reactive.ObservableModule.combineLatest<ViewModel.BrushMode, Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState>>(brushMode, dragObservable))))));
    // Children are added in the order line, both arrow heads, ellipse, rectangle, and each is
    // bound to the subjects that showPreview writes.
    CrossPlatformUI.addChild<Keys, NativeBitmapImage>(canvasChildren, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewContentShape(CrossPlatformUI.Shape.NewLine(lineStroke, new Tuple<System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>>(lineStart, lineEnd))));
    CrossPlatformUI.addChild<Keys, NativeBitmapImage>(canvasChildren, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewContentShape(CrossPlatformUI.Shape.NewLine(arrowHeadStroke1, new Tuple<System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>>(arrowHeadStart1, arrowHeadEnd1))));
    CrossPlatformUI.addChild<Keys, NativeBitmapImage>(canvasChildren, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewContentShape(CrossPlatformUI.Shape.NewLine(arrowHeadStroke2, new Tuple<System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>>(arrowHeadStart2, arrowHeadEnd2))));
    CrossPlatformUI.addChild<Keys, NativeBitmapImage>(canvasChildren, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewContentShape(CrossPlatformUI.Shape.NewEllipse(ellipseStroke, new Tuple<System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>>(ellipsePosition, ellipseSize))));
    CrossPlatformUI.addChild<Keys, NativeBitmapImage>(canvasChildren, CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewContentShape(CrossPlatformUI.Shape.NewRectangle(rectangleStroke, new Tuple<System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point>>(rectanglePosition, rectangleSize))));
    return CrossPlatformUI.Content<Keys, NativeBitmapImage>.NewCanvas(canvasContainer, canvasChildren);
  }

  /// <summary>
  /// Subscribed to brushMode in createShapesSurface; it holds the canvas container whose hit-test
  /// flag it sets.
  /// </summary>
  [System.Runtime.CompilerServices.SpecialName]
  [Serializable]
  [CompilationMapping(SourceConstructFlags.Closure)]
  internal sealed class ShapesModeHandler<Keys, NativeBitmapImage>
  {
    /// <summary>
    /// The container that createShapesSurface later wraps in the returned Canvas.
    /// </summary>
    public CrossPlatformUI.Container<Keys, NativeBitmapImage> canvasContainer;
    public ShapesModeHandler(CrossPlatformUI.Container<Keys, NativeBitmapImage> canvasContainer)
    {
      this.canvasContainer = canvasContainer;
    }
    internal void Invoke(ViewModel.BrushMode mode)
    {
      // Traces every mode it receives, including modes that switch the canvas off.
      EpicPenCommonUtils.Utils.trace(PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("shapes mode: %s")).Invoke(mode.ToString()));
      // hitTestVisible is true only for Line, Ellipse, Rectangle or Arrow; any other mode sets it
      // false.
      this.canvasContainer.hitTestVisible.OnNext(mode.IsLine || mode.IsEllipse || mode.IsRectangle || mode.IsArrow);
    }
  }

  /// <summary>
  /// Subscribed through robustSubscribe to the colour subject; it keeps the five preview strokes
  /// that it recolours on each value.
  /// </summary>
  [Serializable]
  internal sealed class ColorUpdater : FSharpFunc<ViewModel.Color, Unit>
  {
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties lineStroke;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties ellipseStroke;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties rectangleStroke;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties arrowHeadStroke1;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties arrowHeadStroke2;
    internal ColorUpdater(CrossPlatformUI.StrokeProperties lineStroke, CrossPlatformUI.StrokeProperties ellipseStroke, CrossPlatformUI.StrokeProperties rectangleStroke, CrossPlatformUI.StrokeProperties arrowHeadStroke1, CrossPlatformUI.StrokeProperties arrowHeadStroke2)
    {
      this.lineStroke = lineStroke;
      this.ellipseStroke = ellipseStroke;
      this.rectangleStroke = rectangleStroke;
      this.arrowHeadStroke1 = arrowHeadStroke1;
      this.arrowHeadStroke2 = arrowHeadStroke2;
    }
    /// <summary>
    /// VMColorToCPColor turns the view model colour into a platform colour once, and that one value goes to all
    /// five strokes.
    /// </summary>
    public override Unit Invoke(ViewModel.Color color)
    {
      CrossPlatformUI.Color strokeColor = ViewModel.Utils.VMColorToCPColor(color);
      this.lineStroke.color.OnNext(strokeColor);
      this.arrowHeadStroke1.color.OnNext(strokeColor);
      this.arrowHeadStroke2.color.OnNext(strokeColor);
      this.ellipseStroke.color.OnNext(strokeColor);
      this.rectangleStroke.color.OnNext(strokeColor);
      return null;
    }
  }

  /// <summary>
  /// Picks the pen size used for thickness and for drags. With toolsTrackTheirOwnSize false, every
  /// mode uses the shared PenSize. With it true, Ellipse, Rectangle and Arrow use their own sizes,
  /// and Line, or any non-shape mode, uses LineSize.
  /// </summary>
  [Serializable]
  internal sealed class ActivePenSizeSelector : FSharpFunc<Tuple<bool, Tuple<ViewModel.BrushMode, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, ViewModel.PenSize>>>>>>, ViewModel.PenSize>
  {
    internal ActivePenSizeSelector()
    {
    }
    public override ViewModel.PenSize Invoke(Tuple<bool, Tuple<ViewModel.BrushMode, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, ViewModel.PenSize>>>>>> tupledArg)
    {
      bool toolsTrackTheirOwnSize = tupledArg.Item1;
      Tuple<ViewModel.BrushMode, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, Tuple<ViewModel.PenSize, ViewModel.PenSize>>>>> tuple = tupledArg.Item2;
      ViewModel.BrushMode brushMode = tuple.Item1;
      // Unpacks the nested tuple built in createShapesSurface: pen size first, then rectangle,
      // ellipse, arrow and line size, in the order combineLatest nested them.
      ViewModel.PenSize penSize = tuple.Item2.Item1;
      ViewModel.PenSize rectangleSize = tuple.Item2.Item2.Item1;
      ViewModel.PenSize ellipseSize = tuple.Item2.Item2.Item2.Item1;
      ViewModel.PenSize arrowSize = tuple.Item2.Item2.Item2.Item2.Item1;
      ViewModel.PenSize lineSize = tuple.Item2.Item2.Item2.Item2.Item2;
      // With per-tool sizes off, the brush mode is never looked at.
      if (!toolsTrackTheirOwnSize)
        return penSize;
      if (brushMode.IsEllipse)
        return ellipseSize;
      if (brushMode.IsRectangle)
        return rectangleSize;
      if (brushMode.IsArrow)
        return arrowSize;
      return lineSize;
    }
  }

  /// <summary>
  /// Converts the active pen size with penSizeToFloat and pushes the result to all five preview
  /// strokes. The preview thickness therefore matches the value commitShape reports for the same
  /// pen size.
  /// </summary>
  [Serializable]
  internal sealed class ThicknessUpdater : FSharpFunc<Tuple<double, ViewModel.PenSize>, Unit>
  {
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties lineStroke;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties ellipseStroke;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties rectangleStroke;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties arrowHeadStroke1;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties arrowHeadStroke2;
    internal ThicknessUpdater(CrossPlatformUI.StrokeProperties lineStroke, CrossPlatformUI.StrokeProperties ellipseStroke, CrossPlatformUI.StrokeProperties rectangleStroke, CrossPlatformUI.StrokeProperties arrowHeadStroke1, CrossPlatformUI.StrokeProperties arrowHeadStroke2)
    {
      this.lineStroke = lineStroke;
      this.ellipseStroke = ellipseStroke;
      this.rectangleStroke = rectangleStroke;
      this.arrowHeadStroke1 = arrowHeadStroke1;
      this.arrowHeadStroke2 = arrowHeadStroke2;
    }
    public override Unit Invoke(Tuple<double, ViewModel.PenSize> tupledArg)
    {
      ViewModel.PenSize penSize = tupledArg.Item2;
      double thickness = EpicPen.Core.penSizeToFloat.Invoke(penSize);
      this.lineStroke.thickness.OnNext(thickness);
      this.arrowHeadStroke1.thickness.OnNext(thickness);
      this.arrowHeadStroke2.thickness.OnNext(thickness);
      this.ellipseStroke.thickness.OnNext(thickness);
      this.rectangleStroke.thickness.OnNext(thickness);
      return null;
    }
  }

  /// <summary>
  /// True only for Line and Arrow; it is mapped over brushMode and the result is passed to the drag
  /// observable.
  /// </summary>
  [Serializable]
  internal sealed class LineOrArrowMode : FSharpFunc<ViewModel.BrushMode, bool>
  {
    internal LineOrArrowMode()
    {
    }
    public override bool Invoke(ViewModel.BrushMode mode)
    {
      return mode.IsLine || mode.IsArrow;
    }
  }

  /// <summary>
  /// Writes each canvas mouse-down point to the trace log and changes no state.
  /// </summary>
  [Serializable]
  internal sealed class MouseDownTracer : FSharpFunc<CrossPlatformUI.MouseArgs, Unit>
  {
    internal MouseDownTracer()
    {
    }
    public override Unit Invoke(CrossPlatformUI.MouseArgs args)
    {
      EpicPenCommonUtils.Utils.trace(PrintfModule.PrintFormatToStringThen<string>(new PrintfFormat<string, Unit, string, string, Tuple<double, double>>("canvasContainer.mouseDown (%P(), %P())", new object[2]
      {
        args.point.X,
        args.point.Y
      }, null)));
      return null;
    }
  }

  /// <summary>
  /// Last stage of the drag pipeline. It traces every sample that gets past the drag-state filter
  /// and commits a shape only on DragEnd; DragPreviewer has already drawn the other states. It
  /// holds the strokes so commitShape can hide them.
  /// </summary>
  [Serializable]
  internal sealed class ShapeCommitter : FSharpFunc<Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState, ViewModel.PenSize>, Unit>
  {
    public System.Reactive.Subjects.BehaviorSubject<ViewModel.BrushMode> brushMode;
    public System.Reactive.Subjects.BehaviorSubject<ViewModel.Color> color;
    public FSharpFunc<Tuple<ShapesSurface.DrawnShape, CrossPlatformUI.Color, double, bool>, Unit> newShape;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties lineStroke;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties ellipseStroke;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties rectangleStroke;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties arrowHeadStroke1;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties arrowHeadStroke2;
    internal ShapeCommitter(System.Reactive.Subjects.BehaviorSubject<ViewModel.BrushMode> brushMode, System.Reactive.Subjects.BehaviorSubject<ViewModel.Color> color, FSharpFunc<Tuple<ShapesSurface.DrawnShape, CrossPlatformUI.Color, double, bool>, Unit> newShape, CrossPlatformUI.StrokeProperties lineStroke, CrossPlatformUI.StrokeProperties ellipseStroke, CrossPlatformUI.StrokeProperties rectangleStroke, CrossPlatformUI.StrokeProperties arrowHeadStroke1, CrossPlatformUI.StrokeProperties arrowHeadStroke2)
    {
      this.brushMode = brushMode;
      this.color = color;
      this.newShape = newShape;
      this.lineStroke = lineStroke;
      this.ellipseStroke = ellipseStroke;
      this.rectangleStroke = rectangleStroke;
      this.arrowHeadStroke1 = arrowHeadStroke1;
      this.arrowHeadStroke2 = arrowHeadStroke2;
    }
    public override Unit Invoke(Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState, ViewModel.PenSize> tupledArg)
    {
      CrossPlatformUI.Point startPoint = tupledArg.Item1;
      CrossPlatformUI.Point dragPoint = tupledArg.Item2;
      EpicPen.MouseUtils.DragState dragState = tupledArg.Item3;
      ViewModel.PenSize penSize = tupledArg.Item4;
      // Logs the drag state's case name and the drag point's coordinates.
      EpicPenCommonUtils.Utils.trace(PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<double, FSharpFunc<double, string>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<double, FSharpFunc<double, string>>>, Unit, string, string, Tuple<string, double, double>>("mode change - mode: %s dragpoint: %f,%f")).Invoke(ShapesSurface.unionCaseName<EpicPen.MouseUtils.DragState>(dragState)).Invoke(dragPoint.X).Invoke(dragPoint.Y));
      // The upstream filter passes only changes of drag state, so a DragEnd arrives once per
      // transition into that state, and each finished drag commits one shape.
      if (dragState.IsDragEnd)
        ShapesSurface.commitShape(this.newShape, this.color, this.brushMode, startPoint, penSize, dragPoint, this.lineStroke, this.ellipseStroke, this.rectangleStroke, this.arrowHeadStroke1, this.arrowHeadStroke2, null);
      return null;
    }
  }

  /// <summary>
  /// Key selector for distinctUntilChangedKey: consecutive tuples count as the same when their drag
  /// states are equal, whatever their points or pen size.
  /// </summary>
  [Serializable]
  internal sealed class DragStateKey : FSharpFunc<Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState, ViewModel.PenSize>, EpicPen.MouseUtils.DragState>
  {
    internal DragStateKey()
    {
    }
    public override EpicPen.MouseUtils.DragState Invoke(Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState, ViewModel.PenSize> tupledArg)
    {
      return tupledArg.Item3;
    }
  }

  /// <summary>
  /// Middle stage of the drag pipeline. It runs for every sample, before the drag-state filter, so
  /// the preview follows each pointer move. It draws through showPreview for every state except
  /// DragEnd and returns start, drag point, state and pen size as one flat tuple for
  /// ShapeCommitter.
  /// </summary>
  [Serializable]
  internal sealed class DragPreviewer : FSharpFunc<Tuple<ViewModel.PenSize, Tuple<ViewModel.BrushMode, Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState>>>, Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState, ViewModel.PenSize>>
  {
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties lineStroke;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> lineStart;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> lineEnd;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties ellipseStroke;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> ellipsePosition;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> ellipseSize;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties rectangleStroke;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> rectanglePosition;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> rectangleSize;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties arrowHeadStroke1;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadStart1;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadEnd1;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public CrossPlatformUI.StrokeProperties arrowHeadStroke2;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadStart2;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    public System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadEnd2;
    internal DragPreviewer(CrossPlatformUI.StrokeProperties lineStroke, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> lineStart, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> lineEnd, CrossPlatformUI.StrokeProperties ellipseStroke, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> ellipsePosition, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> ellipseSize, CrossPlatformUI.StrokeProperties rectangleStroke, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> rectanglePosition, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> rectangleSize, CrossPlatformUI.StrokeProperties arrowHeadStroke1, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadStart1, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadEnd1, CrossPlatformUI.StrokeProperties arrowHeadStroke2, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadStart2, System.Reactive.Subjects.BehaviorSubject<CrossPlatformUI.Point> arrowHeadEnd2)
    {
      this.lineStroke = lineStroke;
      this.lineStart = lineStart;
      this.lineEnd = lineEnd;
      this.ellipseStroke = ellipseStroke;
      this.ellipsePosition = ellipsePosition;
      this.ellipseSize = ellipseSize;
      this.rectangleStroke = rectangleStroke;
      this.rectanglePosition = rectanglePosition;
      this.rectangleSize = rectangleSize;
      this.arrowHeadStroke1 = arrowHeadStroke1;
      this.arrowHeadStart1 = arrowHeadStart1;
      this.arrowHeadEnd1 = arrowHeadEnd1;
      this.arrowHeadStroke2 = arrowHeadStroke2;
      this.arrowHeadStart2 = arrowHeadStart2;
      this.arrowHeadEnd2 = arrowHeadEnd2;
    }
    public override Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState, ViewModel.PenSize> Invoke(Tuple<ViewModel.PenSize, Tuple<ViewModel.BrushMode, Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState>>> tupledArg)
    {
      ViewModel.PenSize penSize = tupledArg.Item1;
      Tuple<ViewModel.BrushMode, Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState>> modeAndDrag = tupledArg.Item2;
      // The drag tuple from getDragObservableCrossPlatform holds the start point, the current
      // point and the state, in that order.
      CrossPlatformUI.Point startPoint = modeAndDrag.Item2.Item1;
      EpicPen.MouseUtils.DragState dragState = modeAndDrag.Item2.Item3;
      CrossPlatformUI.Point dragPoint = modeAndDrag.Item2.Item2;
      ViewModel.BrushMode brushMode = modeAndDrag.Item1;
      // Thickness comes from the same pen size that is forwarded, so the preview widening and the
      // committed thickness agree.
      double lineThickness = EpicPen.Core.penSizeToFloat.Invoke(penSize);
      // On DragEnd the preview is left as it is; commitShape, reached through ShapeCommitter, then
      // hides it.
      if (!dragState.IsDragEnd)
        ShapesSurface.showPreview(penSize, startPoint, dragPoint, brushMode, lineThickness, this.lineStroke, this.lineStart, this.lineEnd, this.ellipseStroke, this.ellipsePosition, this.ellipseSize, this.rectangleStroke, this.rectanglePosition, this.rectangleSize, this.arrowHeadStroke1, this.arrowHeadStart1, this.arrowHeadEnd1, this.arrowHeadStroke2, this.arrowHeadStart2, this.arrowHeadEnd2, null);
      return new Tuple<CrossPlatformUI.Point, CrossPlatformUI.Point, EpicPen.MouseUtils.DragState, ViewModel.PenSize>(startPoint, dragPoint, dragState, penSize);
    }
  }

  /// <summary>
  /// Rotates a point about the origin by angle radians with the standard 2-D rotation matrix.
  /// Example: (1,0) turned by π/2 gives approximately (0,1). The sine and cosine are recomputed on
  /// every call.
  /// </summary>
  [Serializable]
  internal sealed class PointRotator : FSharpFunc<CrossPlatformUI.Point, CrossPlatformUI.Point>
  {
    public double angle;
    internal PointRotator(double angle)
    {
      this.angle = angle;
    }
    public override CrossPlatformUI.Point Invoke(CrossPlatformUI.Point p)
    {
      double sin = Math.Sin(this.angle);
      double cos = Math.Cos(this.angle);
      // Example: angle π/6 and p = (-16,0) give cos ≈ 0.866 and sin = 0.5, so the result is about
      // (-13.86,-8).
      return new CrossPlatformUI.Point(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos);
    }
  }
}
