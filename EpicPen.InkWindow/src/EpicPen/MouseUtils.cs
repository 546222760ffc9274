using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.FSharp.Core;
using static CrossPlatformUI;

namespace EpicPen
{
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class MouseUtils
  {
    [Serializable]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class DragState
    {
      public static class Tags
      {
        public const int DragStart = 0;
        public const int Dragging = 1;
        public const int DragEnd = 2;
      }
      private DragState(int tag) { Tag = tag; }
      public int Tag { get; }
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)] public static DragState DragStart { get; } = new DragState(0);
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)] public static DragState Dragging { get; } = new DragState(1);
      [CompilationMapping(SourceConstructFlags.UnionCase, 2)] public static DragState DragEnd { get; } = new DragState(2);
      public bool IsDragStart => Tag == Tags.DragStart;
      public bool IsDragging => Tag == Tags.Dragging;
      public bool IsDragEnd => Tag == Tags.DragEnd;
    }

    /// <summary>
    /// Snaps the direction anchor→p to the nearest multiple of 45°, keeping the distance.
    /// </summary>
    internal static Point constrainAngle(Point anchor, Point p)
    {
      double dx = p.X - anchor.X;
      double dy = p.Y - anchor.Y;
      double step = Math.PI / 4.0;
      double angle = Math.Round(Math.Atan2(dy, dx) / step) * step;
      double length = Math.Sqrt(dx * dx + dy * dy);
      return new Point(anchor.X + length * Math.Cos(angle), anchor.Y + length * Math.Sin(angle));
    }

    /// <summary>
    /// Drags on the container as (anchor, current, stylus samples, state): one DragStart when the
    /// left button goes down (current = anchor), Dragging for every move while it is held, and one
    /// DragEnd with the point where it is released. While Shift is held and constrain is true, the
    /// current point is snapped to 45° steps around the anchor. Points are in the container's
    /// coordinates. Each subscriber follows the drags on its own. notWindows is the callers'
    /// platform switch; this cross-platform version treats every platform alike.
    /// </summary>
    public static IObservable<Tuple<Point, Point, FSharpOption<StylusPoint[]>, DragState>> getDragObservableCrossPlatformWithStylus<K, I>(Container<K, I> container, BehaviorSubject<bool> isShiftDown, IObservable<bool> constrain, bool notWindows)
    {
      return Observable.Create<Tuple<Point, Point, FSharpOption<StylusPoint[]>, DragState>>(observer =>
      {
        bool constrainOn = false;
        FSharpOption<Point> anchor = null;
        Func<Point, Point> current = p => isShiftDown.Value && constrainOn ? constrainAngle(anchor.Value, p) : p;
        return new CompositeDisposable(
          constrain.Subscribe(on => constrainOn = on),
          container.mouseDown.Subscribe(args =>
          {
            if (!args.leftButtonDown)
              return;
            anchor = FSharpOption<Point>.Some(args.point);
            observer.OnNext(Tuple.Create(args.point, args.point, args.pressure, DragState.DragStart));
          }),
          container.mouseMove.Subscribe(args =>
          {
            if (anchor != null)
              observer.OnNext(Tuple.Create(anchor.Value, current(args.point), args.pressure, DragState.Dragging));
          }),
          container.mouseUp.Subscribe(args =>
          {
            if (anchor == null)
              return;
            Point end = current(args.point);
            Point start = anchor.Value;
            anchor = null;
            observer.OnNext(Tuple.Create(start, end, args.pressure, DragState.DragEnd));
          }));
      });
    }

    /// <summary>
    /// The drags of getDragObservableCrossPlatformWithStylus as (anchor, current, state).
    /// </summary>
    public static IObservable<Tuple<Point, Point, DragState>> getDragObservableCrossPlatform<K, I>(Container<K, I> container, BehaviorSubject<bool> isShiftDown, IObservable<bool> constrain, bool notWindows)
    {
      return getDragObservableCrossPlatformWithStylus(container, isShiftDown, constrain, notWindows).Select(drag => Tuple.Create(drag.Item1, drag.Item2, drag.Item4));
    }
  }
}
