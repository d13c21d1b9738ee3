namespace LightSnap.Models;

/// <summary>
/// The mark-up tools of the capture window's toolbar.
/// </summary>
public enum AnnotationType
{
    Rectangle,
    Ellipse,
    Arrow,
    FreeDraw,
    Text,
    Mosaic,
    Eraser
}
