using System.Windows;
using System.Windows.Media;

namespace LightSnap.Models;

/// <summary>
/// One mark on the capture, in window coordinates. A class on purpose: the capture window shares
/// one instance between its draw list and its undo and redo stacks, and a frame move tells them
/// apart by reference.
/// </summary>
public class Annotation
{
    public AnnotationType Type { get; set; }
    public Color Color { get; set; }
    public double Thickness { get; set; }
    public Rect Bounds { get; set; }
    /// <summary>An arrow's start and end, or a freehand stroke.</summary>
    public List<Point>? Points { get; set; }
    public string? Text { get; set; }
    public double FontSize { get; set; }
    public int MosaicCellSize { get; set; }
}
