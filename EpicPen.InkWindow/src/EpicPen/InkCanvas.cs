/*
 * Defines the immutable ink data. A Stroke holds its ordered StrokePoints along with a thickness,
 * a colour and a highlighter flag, and each StrokePoint pairs a position with its own pressure
 * factor. Both types are serializable, and the points array is stored exactly as given.
 */
using System;

namespace EpicPen.InkCanvas
{
  [Serializable]
  public sealed class StrokePoint
  {
    public CrossPlatformUI.Point point { get; }
    public double pressureFactor { get; }
    public StrokePoint(CrossPlatformUI.Point point, double pressureFactor)
    {
      this.point = point;
      this.pressureFactor = pressureFactor;
    }
  }

  [Serializable]
  public sealed class Stroke
  {
    public StrokePoint[] points { get; }
    public double thickness { get; }
    public CrossPlatformUI.Color color { get; }
    public bool isHighlighter { get; }
    public Stroke(StrokePoint[] points, double thickness, CrossPlatformUI.Color color, bool isHighlighter)
    {
      this.points = points;
      this.thickness = thickness;
      this.color = color;
      this.isHighlighter = isHighlighter;
    }
  }
}
