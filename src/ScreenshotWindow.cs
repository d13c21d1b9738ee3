/*
 * Shows a transparent, topmost window over the whole virtual desktop, where the user drags out a
 * region and can then move it or resize it by its edges and handles. Confirming the region
 * switches _mode to Annotate. The window hides itself, captures that region into _cap, and lays
 * out a wrapping toolbar under or above it. In annotate mode, mouse input either drags the frame
 * together with every annotation, or builds Annotation objects kept in _annotations; the _undo and
 * _redo stacks share those same objects. Every annotate render, Confirm and Save calls Flat, which
 * redraws the annotations onto a copy of _cap in device pixels. Confirm copies that image to the
 * clipboard and Save writes it to a file; both keep a copy in ResultBitmap and close the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DrawingPoint = System.Drawing.PointF;
using Point = System.Windows.Point;
using LightSnap.Models;
using LightSnap.Services;
using Size = System.Windows.Size;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Pen = System.Windows.Media.Pen;
using ModifierKeys = System.Windows.Input.ModifierKeys;

namespace LightSnap;

public class ScreenshotWindow : Window
{
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint hObject);

    /// <summary>
    /// Every mouse handler and OnRender branch on this value; it only changes from Select to
    /// Annotate, inside EnterAnnotate.
    /// </summary>
    private Mode _mode = Mode.Select;
    /// <summary>
    /// _selectStart is the fixed anchor of a fresh selection drag and _selectEnd the latest pointer
    /// position.
    /// </summary>
    private Point _selectStart, _selectEnd;
    /// <summary>
    /// The selection in window units. Annotations are stored in the same space, and Flat maps them
    /// into capture pixels by subtracting this rect's origin and scaling by the DPI factors.
    /// </summary>
    private Rect _sr;
    private bool _selecting, _moving, _resizing;
    /// <summary>
    /// Pointer position at the previous move or resize event, so each MouseMove applies only the
    /// step since then.
    /// </summary>
    private Point _lastPoint;
    
    /// <summary>
    /// Width of the grab band on each side of a selection edge in HitTest, and also the minimum
    /// width and height HasSelection needs; a drag smaller than 8 by 8 does not count as a
    /// selection.
    /// </summary>
    private const double Ed = 8;
    private enum Dr { N, M, NS, SS, ES, WS, NES, NWS, SES, SWS }
    private enum Mode { Select, Annotate }
    /// <summary>
    /// Written by DrawSelectionActions during render and read by SelectMouseDown and
    /// SelectMouseMove for hit testing.
    /// </summary>
    private Rect _selectConfirm, _selectCancel;
    /// <summary>
    /// Set by HitTest on mouse down and read by ResizeSelection on every move, so the handle
    /// grabbed at the start governs the whole drag.
    /// </summary>
    private Dr _dragMode;
    /// <summary>
    /// Capture of the selection in device pixels, set in EnterAnnotate. It is never drawn on: Flat
    /// works on a copy and ApplyMosaic reads its colours from it.
    /// </summary>
    private Bitmap? _cap;
    /// <summary>
    /// Kept in drawing order: Flat paints from first to last, and Erase scans from the end so the
    /// topmost annotation goes first.
    /// </summary>
    private List<Entry> _annotations = new();
    /// <summary>
    /// _undo holds records of adds and erasures, and _redo holds records that were undone. The
    /// records are struct copies, but their Annotation is the same object as in _annotations.
    /// </summary>
    private Stack<Entry> _undo = new(), _redo = new();
    /// <summary>
    /// Ids come from this counter, so Undo and Redo can find an entry even after frame moves have
    /// replaced its Bounds and Points.
    /// </summary>
    private int _nextId;
    private int _enterGuard;
    private Color _color = Colors.Red;
    private double _thickness = 2;
    private bool _drawing;
    /// <summary>
    /// _d0 and _d1 are the start corner and current corner for rectangle, ellipse, mosaic and free
    /// draw; _a0 and _a1 hold the same points for the arrow. Both pairs are set together on press
    /// and move.
    /// </summary>
    private Point _d0, _d1, _a0, _a1;
    private List<Point> _freePoints = new();
    /// <summary>
    /// Annotate mode starts with frame moving on, so a drag inside the frame moves it until a
    /// drawing tool is picked.
    /// </summary>
    private bool _frameMoveTool = true;
    private bool _frameMoving;
    private Point _frameMoveOrigin;
    /// <summary>
    /// Rebuilt by LayoutToolbar whenever the frame is placed or moved. RenderToolbar draws these
    /// rects and AnnotateMouseDown hit tests against them.
    /// </summary>
    private Rect _toolbarRect;
    private List<ToolbarButton> _toolbarButtons = new();
    private AnnotationType _tool = AnnotationType.Rectangle;
    private AppSettings _cfg;
    /// <summary>
    /// Device pixels per window unit, read in EnterAnnotate. At a scale of 1.5, a selection 200
    /// units wide becomes a 300 pixel capture.
    /// </summary>
    private double _dpiX = 1, _dpiY = 1;
    /// <summary>
    /// Half the side of the square eraser area, which is 24 by 24 and centred on the pointer.
    /// </summary>
    private const int EraserRadius = 12;

    // At is the index an eraser took the entry from; null when the entry added it.
    private struct Entry { public Annotation Annotation; public int Id; public int? At; }
    /// <summary>
    /// One toolbar hit area, and K decides how RenderToolbar draws it and what AnnotateMouseDown
    /// does. 0 picks tool AT, 1 picks colour C and 7 picks thickness TH. 8 turns on frame moving, 2
    /// and 3 undo and redo, 4 saves, 5 confirms and 6 cancels. L is the label for tool and
    /// thickness buttons.
    /// </summary>
    private struct ToolbarButton {
        public Rect B; public int K; public string? L;
        public AnnotationType? AT; public Color? C; public double? TH;
    }
    /// <summary>
    /// Copied is set by Confirm after the clipboard copy succeeds, and Saved by Save after a file
    /// is written. After the window closes, the caller can tell from them which action took place.
    /// </summary>
    public bool Copied, Saved;
    /// <summary>
    /// A separate copy of the flattened image that outlives the disposed working bitmap; it stays
    /// null when the window closes through Escape, cancel or a failure.
    /// </summary>
    public Bitmap? ResultBitmap { get; private set; }

    public ScreenshotWindow(AppSettings c)
    {
        // The window spans the whole virtual screen, so a selection can cross monitors. Window
        // coordinates therefore start at VirtualScreenLeft and VirtualScreenTop, which
        // EnterAnnotate adds back to get screen coordinates.
        _cfg = c;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        // Each mouse event is routed by _mode, so the select handlers and the annotate handlers
        // never see each other's input.
        MouseLeftButtonDown += (_, e) => {
            var p = e.GetPosition(this);
            if (_mode == Mode.Annotate) AnnotateMouseDown(p);
            else SelectMouseDown(p, e.ClickCount);
        };
        MouseMove += (_, e) => {
            var p = e.GetPosition(this);
            if (_mode == Mode.Annotate) AnnotateMouseMove(p);
            else SelectMouseMove(p);
        };
        MouseLeftButtonUp += (_, e) => {
            var p = e.GetPosition(this);
            if (_mode == Mode.Annotate) AnnotateMouseUp(p);
            else SelectMouseUp(p);
        };
        // Escape leaves annotate mode through Cancel but simply closes in select mode. Enter
        // starts annotating only when HasSelection holds, and confirms when already annotating.
        // Ctrl+Z and Ctrl+Y need Control alone, because Modifiers is compared for equality.
        KeyDown += (_, e) => {
            if (e.Key == Key.Escape) { if (_mode == Mode.Annotate) Cancel(); else Close(); }
            else if (e.Key == Key.Enter && _mode == Mode.Annotate) Confirm();
            else if (e.Key == Key.Enter && _mode == Mode.Select && HasSelection) EnterAnnotate();
            else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control) Undo();
            else if (e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.Control) Redo();
        };
        // Activating on load gives the window keyboard focus, so Escape and Enter work before any
        // click.
        Loaded += (_, _) => Activate();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (_mode == Mode.Select) RenderSelect(dc); else RenderAnnotate(dc);
    }

    private void RenderSelect(DrawingContext dc)
    {
        // With no selection the whole window is dimmed; once a selection exists, the dim layer
        // gets a hole where the selection is.
        if (_sr.Width <= 0 || _sr.Height <= 0)
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), null,
                new Rect(0, 0, Width, Height));
            return;
        }
        var ovGeo = new RectangleGeometry(new Rect(0, 0, Width, Height));
        var selGeo = new RectangleGeometry(_sr);
        // Exclude subtracts the selection from the full window rect, so only the area around the
        // selection is dimmed and the selected screen shows through at full brightness.
        var comb = new CombinedGeometry(GeometryCombineMode.Exclude, ovGeo, selGeo);
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), null, comb);
        dc.DrawRectangle(null, new Pen(Brushes.DodgerBlue, 2), _sr);
        DrawSelectionHandles(dc);
        var info = TX($"{(int)_sr.Width}×{(int)_sr.Height}", 12);
        // The size label sits 22 units above the selection when its top is more than 24 from the
        // window top, and otherwise just below it. With _sr.Y at 10 it goes to _sr.Bottom + 4.
        double iy = _sr.Y > 24 ? _sr.Y - 22 : _sr.Bottom + 4;
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)), null,
            new Rect(_sr.X + 4, iy, info.Width + 12, 20));
        dc.DrawText(info, new Point(_sr.X + 10, iy + 2));
        DrawSelectionActions(dc);
    }

    /// <summary>
    /// Requires at least Ed on both sides, so a stray click never enables Enter or the action
    /// buttons.
    /// </summary>
    private bool HasSelection => _sr.Width >= Ed && _sr.Height >= Ed;

    /// <summary>
    /// Eight 7 by 7 squares: the four corners plus the midpoint of each side, matching the resize
    /// directions HitTest reports.
    /// </summary>
    private void DrawSelectionHandles(DrawingContext dc)
    {
        var fill = Brushes.White;
        var pen = new Pen(Brushes.DodgerBlue, 1.5);
        var pts = new[]
        {
            new Point(_sr.Left, _sr.Top),
            new Point(_sr.Left + _sr.Width / 2, _sr.Top),
            new Point(_sr.Right, _sr.Top),
            new Point(_sr.Left, _sr.Top + _sr.Height / 2),
            new Point(_sr.Right, _sr.Top + _sr.Height / 2),
            new Point(_sr.Left, _sr.Bottom),
            new Point(_sr.Left + _sr.Width / 2, _sr.Bottom),
            new Point(_sr.Right, _sr.Bottom)
        };
        foreach (var p in pts)
            dc.DrawRectangle(fill, pen, new Rect(p.X - 3.5, p.Y - 3.5, 7, 7));
    }

    /// <summary>
    /// The button pair is right-aligned under the selection and clamped inside the window. It flips
    /// above the selection when there is no room below. The stored rects drive hit testing in
    /// SelectMouseDown, so they are valid only after a render.
    /// </summary>
    private void DrawSelectionActions(DrawingContext dc)
    {
        double w = 132, h = 34, gap = 8;
        // The pair is 132 wide: a 72-wide confirm button, a 6 gap and a 54-wide cancel button. x
        // puts the pair's right side at the selection's right edge and then clamps it 4 from
        // either window side. With _sr.Right at 100 the raw value is -32, so x becomes 4.
        double x = Math.Max(4, Math.Min(Width - w - 4, _sr.Right - w));
        double y = _sr.Bottom + gap;
        // With Height 1080 and _sr.Bottom at 1050, y + h is 1092, which is past 1076, so the pair
        // moves to _sr.Top - 42.
        if (y + h > Height - 4)
            y = Math.Max(4, _sr.Top - h - gap);

        _selectConfirm = new Rect(x, y, 72, h);
        _selectCancel = new Rect(x + 78, y, 54, h);

        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(54, 132, 228)), null, _selectConfirm, 5, 5);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(55, 55, 68)), null, _selectCancel, 5, 5);
        var confirm = TX("确定", 12);
        var cancel = TX("取消", 12);
        dc.DrawText(confirm, new Point(_selectConfirm.X + (_selectConfirm.Width - confirm.Width) / 2, _selectConfirm.Y + 8));
        dc.DrawText(cancel, new Point(_selectCancel.X + (_selectCancel.Width - cancel.Width) / 2, _selectCancel.Y + 8));
    }

    private void RenderAnnotate(DrawingContext dc)
    {
        // Nothing is drawn before EnterAnnotate has stored a capture.
        if (_cap == null) return;
        try
        {
            // Each frame rebuilds the flattened bitmap, so the committed annotations on screen are
            // exactly what Confirm and Save produce. The bitmap is in capture pixels and is
            // stretched back into _sr. It is disposed once its pixels have been copied into the
            // frozen BitmapSource.
            var flat = Flat();
            var bmpSrc = ToBitmapSource(flat);
            bmpSrc.Freeze();
            flat.Dispose();
            dc.DrawImage(bmpSrc, new Rect(_sr.X, _sr.Y, _sr.Width, _sr.Height));
            dc.DrawRectangle(null, new Pen(Brushes.DodgerBlue, _frameMoveTool ? 3 : 2), _sr);
            if (_frameMoveTool)
            {
                DrawConfirmedFrameHandles(dc);
                var hint = TX("拖动截图可移动", 12);
                var hintRect = new Rect(_sr.X + 8, _sr.Y + 8, hint.Width + 16, 24);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(190, 35, 100, 190)), null, hintRect, 4, 4);
                dc.DrawText(hint, new Point(hintRect.X + 8, hintRect.Y + 3));
            }
            // The stroke in progress is drawn with WPF on top of the flattened image; it joins
            // _annotations only on mouse up.
            if (_drawing) RenderPreview(dc);
            RenderToolbar(dc);
        }
        catch (Exception ex)
        {
            // The failure is logged and the exception is not rethrown, so one bad frame does not
            // end the overlay.
            LogService.Error("RenderAnnotate render failed", ex, "RenderAnnotate");
        }
    }

    /// <summary>
    /// Draws only four corner squares, where selection mode has eight handles; in annotate mode the
    /// frame can be moved but not resized.
    /// </summary>
    private void DrawConfirmedFrameHandles(DrawingContext dc)
    {
        var pen = new Pen(Brushes.DodgerBlue, 1.5);
        var points = new[]
        {
            new Point(_sr.Left, _sr.Top),
            new Point(_sr.Right, _sr.Top),
            new Point(_sr.Left, _sr.Bottom),
            new Point(_sr.Right, _sr.Bottom)
        };
        foreach (var p in points)
            dc.DrawRectangle(Brushes.White, pen, new Rect(p.X - 4, p.Y - 4, 8, 8));
    }

    private void RenderPreview(DrawingContext dc)
    {
        // The preview uses the current colour and thickness in window units; DrawAnnotation later
        // redraws the committed shape with the thickness scaled by _dpiX.
        var pen = new Pen(new SolidColorBrush(_color), _thickness);
        switch (_tool)
        {
            case AnnotationType.Rectangle:
                // Nothing is shown until the drag exceeds 1 unit on both axes.
                if (Math.Abs(_d1.X - _d0.X) > 1 && Math.Abs(_d1.Y - _d0.Y) > 1)
                    dc.DrawRectangle(null, pen, new Rect(Math.Min(_d0.X, _d1.X), Math.Min(_d0.Y, _d1.Y), Math.Abs(_d1.X - _d0.X), Math.Abs(_d1.Y - _d0.Y)));
                break;
            case AnnotationType.Ellipse:
                if (Math.Abs(_d1.X - _d0.X) > 1 && Math.Abs(_d1.Y - _d0.Y) > 1)
                {
                    var r = new Rect(Math.Min(_d0.X, _d1.X), Math.Min(_d0.Y, _d1.Y), Math.Abs(_d1.X - _d0.X), Math.Abs(_d1.Y - _d0.Y));
                    dc.DrawEllipse(null, pen, new Point(r.X + r.Width / 2, r.Y + r.Height / 2), r.Width / 2, r.Height / 2);
                }
                break;
            case AnnotationType.Arrow:
                // The arrow preview appears once either axis exceeds 2 units, so a purely
                // horizontal or vertical arrow still shows.
                if (Math.Abs(_a1.X - _a0.X) > 2 || Math.Abs(_a1.Y - _a0.Y) > 2)
                { dc.DrawLine(pen, _a0, _a1); DrawArrowheadWpf(dc, pen, _a0, _a1); }
                break;
            case AnnotationType.FreeDraw:
                if (_freePoints.Count > 1)
                {
                    var geom = new StreamGeometry();
                    using (var ctx = geom.Open())
                    {
                        // The first point starts the figure and the rest form one polyline; the
                        // figure is neither filled nor closed, so the stroke does not join back to
                        // its start.
                        ctx.BeginFigure(_freePoints[0], false, false);
                        ctx.PolyLineTo(_freePoints.Skip(1).ToList(), true, false);
                    }
                    geom.Freeze();
                    dc.DrawGeometry(null, pen, geom);
                }
                break;
            case AnnotationType.Mosaic:
                if (Math.Abs(_d1.X - _d0.X) > 1 && Math.Abs(_d1.Y - _d0.Y) > 1)
                {
                    var r = new Rect(Math.Min(_d0.X, _d1.X), Math.Min(_d0.Y, _d1.Y), Math.Abs(_d1.X - _d0.X), Math.Abs(_d1.Y - _d0.Y));
                    // A mosaic is only previewed as a translucent grey box; the pixelation is
                    // computed by ApplyMosaic when flattening.
                    dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(80, 100, 100, 100)), new Pen(Brushes.Gray, 1), r);
                }
                break;
        }
    }

    private static void DrawArrowheadWpf(DrawingContext dc, Pen pen, Point from, Point to)
    {
        // The two back corners of the head lie 14 units behind the tip, 30 degrees (PI/6) to
        // either side of the shaft. For an arrow pointing right, a is 0, so p1 is the tip offset
        // by (-12.1, +7) and p2 by (-12.1, -7).
        double a = Math.Atan2(to.Y - from.Y, to.X - from.X); const double l = 14;
        var p1 = new Point(to.X - l * Math.Cos(a - Math.PI / 6), to.Y - l * Math.Sin(a - Math.PI / 6));
        var p2 = new Point(to.X - l * Math.Cos(a + Math.PI / 6), to.Y - l * Math.Sin(a + Math.PI / 6));
        var geom = new StreamGeometry();
        using (var ctx = geom.Open()) { ctx.BeginFigure(to, true, true); ctx.LineTo(p1, true, false); ctx.LineTo(p2, true, false); }
        geom.Freeze();
        // The head is filled with the pen's colour when the pen brush is a solid colour, and red
        // otherwise.
        dc.DrawGeometry(new SolidColorBrush(pen.Brush is SolidColorBrush sb ? sb.Color : Colors.Red), null, geom);
    }

    private void RenderToolbar(DrawingContext dc)
    {
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(40, 40, 56)), new Pen(new SolidColorBrush(Color.FromRgb(60, 60, 80)), 1), _toolbarRect, 6, 6);
        // A blue highlight marks the active tool, frame moving when it is on, and the thickness
        // button within 0.1 of _thickness. Save, confirm and cancel always have a coloured fill.
        foreach (var b in _toolbarButtons)
        {
            if (b.K == 0)
            {
                bool activeTool = b.AT != null && _tool == b.AT;
                if (activeTool)
                    dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(70, 130, 220)), null, b.B, 4, 4);
                var tt = TX(b.L ?? "?", 11);
                dc.DrawText(tt, new Point(b.B.X + (b.B.Width - tt.Width) / 2, b.B.Y + (b.B.Height - tt.Height) / 2));
            }
            else if (b.K == 8)
            {
                if (_frameMoveTool)
                    dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(70, 130, 220)), null, b.B, 4, 4);
                var tt = TX("移动", 11);
                dc.DrawText(tt, new Point(b.B.X + (b.B.Width - tt.Width) / 2, b.B.Y + (b.B.Height - tt.Height) / 2));
            }
            else if (b.K == 1)
            {
                // The selected colour swatch gets a white ring 2 wide; the others get a 0.5 ring.
                var cc = b.C ?? Colors.White; bool sel = _color == cc;
                dc.DrawEllipse(new SolidColorBrush(cc), new Pen(Brushes.White, sel ? 2 : .5), new Point(b.B.X + b.B.Width / 2, b.B.Y + b.B.Height / 2), 7, 7);
            }
            else if (b.K == 7)
            {
                // Thickness is matched with a 0.1 tolerance rather than exact equality.
                if (b.TH.HasValue && Math.Abs(_thickness - b.TH.Value) < 0.1)
                    dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(70, 130, 220)), null, b.B, 4, 4);
                var tt = TX(b.L ?? "?", 11);
                dc.DrawText(tt, new Point(b.B.X + (b.B.Width - tt.Width) / 2, b.B.Y + (b.B.Height - tt.Height) / 2));
            }
            else if (b.K == 2)
            { var tt = TX("↩", 11); dc.DrawText(tt, new Point(b.B.X + (b.B.Width - tt.Width) / 2, b.B.Y + (b.B.Height - tt.Height) / 2)); }
            else if (b.K == 3)
            { var tt = TX("↪", 11); dc.DrawText(tt, new Point(b.B.X + (b.B.Width - tt.Width) / 2, b.B.Y + (b.B.Height - tt.Height) / 2)); }
            else if (b.K == 4)
            {
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(70, 130, 220)), null, b.B, 4, 4);
                var tt = TX("保存", 11);
                dc.DrawText(tt, new Point(b.B.X + (b.B.Width - tt.Width) / 2, b.B.Y + (b.B.Height - tt.Height) / 2));
            }
            else if (b.K == 5)
            {
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(60, 180, 100)), null, b.B, 4, 4);
                var tt = TX("✓", 16);
                dc.DrawText(tt, new Point(b.B.X + (b.B.Width - tt.Width) / 2, b.B.Y + (b.B.Height - tt.Height) / 2));
            }
            else if (b.K == 6)
            {
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(200, 80, 80)), null, b.B, 4, 4);
                var tt = TX("✗", 16);
                dc.DrawText(tt, new Point(b.B.X + (b.B.Width - tt.Width) / 2, b.B.Y + (b.B.Height - tt.Height) / 2));
            }
        }
    }

    /// <summary>
    /// Builds white Segoe UI text of size z in the current culture, with pixelsPerDip fixed at 1.
    /// </summary>
    private static FormattedText TX(string s, double z) =>
        new(s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), z, Brushes.White, 1);

    private void EnterAnnotate()
    {
        // Lets only one EnterAnnotate run at a time: a second call returns at once, and finally
        // resets the flag, including after the early returns.
        if (Interlocked.CompareExchange(ref _enterGuard, 1, 0) != 0) return;
        try
        {
            _mode = Mode.Annotate;
            // The scale is read before the capture because the capture rect and every later
            // flatten convert window units to device pixels with it. With _sr.X at 100,
            // VirtualScreenLeft at 0 and a scale of 1.25, the capture starts at pixel 125; the int
            // casts drop fractions.
            var (dx, dy) = GetDpiScale();
            _dpiX = dx; _dpiY = dy;
            // ВАЖНО: ScreenshotWindow не должен попадать в GDI-захват,
            // иначе _cap будет чёрным и второй захват уже тоже будет черным.
            Visibility = Visibility.Hidden;
            // Invoking an empty action at Render priority lets pending rendering of the hidden
            // state run first, and the short sleep gives the screen time to update before the
            // region is grabbed.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            Thread.Sleep(35);

            // _cap используется только для превью и для завершающего сведения картинки в буфер.
            _cap = Services.ScreenshotService.CaptureRegion(new Rectangle(
                (int)((_sr.X + SystemParameters.VirtualScreenLeft) * _dpiX),
                (int)((_sr.Y + SystemParameters.VirtualScreenTop) * _dpiY),
                (int)(_sr.Width * _dpiX), (int)(_sr.Height * _dpiY)), _cfg.IncludeCursor);

            // The window comes back after the capture returns, even when the capture failed, so it
            // is visible before any Close.
            Visibility = Visibility.Visible;
            Activate();
            Cursor = Cursors.SizeAll;
            if (_cap == null) { LogService.Error("Capture returned null bitmap", null, "EnterAnnotate"); Close(); return; }
            // With CopyDirectly set, the capture goes straight to Confirm without showing the
            // toolbar, producing the same clipboard copy and ResultBitmap.
            if (_cfg.CopyDirectly) { Confirm(); return; }
            LayoutToolbar();
            // Redraws every frame while annotating; LeaveAnnotate removes the handler, and Confirm
            // and Cancel call it before closing.
            CompositionTarget.Rendering += OnFrame;
            InvalidateVisual();
        }
        catch (Exception e) { LogService.Error("EnterAnnotate", e, "EnterAnnotate"); try { Visibility = Visibility.Visible; } catch { } Close(); }
        finally { _enterGuard = 0; }
    }

    private void OnFrame(object? s, EventArgs e) { if (_mode == Mode.Annotate) InvalidateVisual(); }
    /// <summary>
    /// Removing a handler that was never added, as on the CopyDirectly path, has no effect.
    /// </summary>
    private void LeaveAnnotate() { CompositionTarget.Rendering -= OnFrame; }

    private void SelectMouseDown(Point p, int clickCount)
    {
        // The order matters: the two buttons and a double click inside the selection are checked
        // before any drag starts, so clicking a button never begins a new selection. HasSelection
        // guards the button tests, because their rects keep the values from the last render.
        if (HasSelection && _selectConfirm.Contains(p)) { EnterAnnotate(); return; }
        if (HasSelection && _selectCancel.Contains(p)) { Close(); return; }
        if (HasSelection && clickCount >= 2 && _sr.Contains(p)) { EnterAnnotate(); return; }
        // An existing selection is moved when grabbed inside and resized when grabbed within Ed of
        // an edge. A press anywhere else falls through and starts a new selection, which replaces
        // the old one.
        if (!_selecting && HasSelection)
        {
            _dragMode = HitTest(p);
            if (_dragMode == Dr.M) { _moving = true; _lastPoint = p; Cursor = Cursors.SizeAll; CaptureMouse(); return; }
            if (_dragMode != Dr.N) { _resizing = true; _lastPoint = p; UpdateSelectionCursor(_dragMode); CaptureMouse(); return; }
        }
        // Capturing the mouse routes every move and the release to this window until SelectMouseUp
        // releases it.
        _selecting = true; _selectStart = p; _sr = new Rect(p, new Size(0, 0)); CaptureMouse();
    }
    private void SelectMouseMove(Point p)
    {
        // While selecting, the rect is normalised from the anchor and the current point, so
        // dragging up or left works. While moving, the origin is clamped to keep the whole
        // selection inside the window: with Width 1920 and a selection 400 wide, X stays between 0
        // and 1520.
        if (_selecting) { _selectEnd = p; _sr = new Rect(Math.Min(_selectStart.X, _selectEnd.X), Math.Min(_selectStart.Y, _selectEnd.Y), Math.Abs(_selectEnd.X - _selectStart.X), Math.Abs(_selectEnd.Y - _selectStart.Y)); InvalidateVisual(); }
        else if (_moving) { double dx = p.X - _lastPoint.X; double dy = p.Y - _lastPoint.Y; _sr = new Rect(Math.Max(0, Math.Min(Width - _sr.Width, _sr.X + dx)), Math.Max(0, Math.Min(Height - _sr.Height, _sr.Y + dy)), _sr.Width, _sr.Height); _lastPoint = p; InvalidateVisual(); }
        else if (_resizing) { ResizeSelection(p); _lastPoint = p; InvalidateVisual(); }
        else if (HasSelection)
        {
            // Shows a hand cursor over the action buttons, and otherwise the cursor that HitTest
            // implies.
            if (_selectConfirm.Contains(p) || _selectCancel.Contains(p)) { Cursor = Cursors.Hand; }
            else { UpdateSelectionCursor(HitTest(p)); }
        }
        else Cursor = Cursors.Cross;
    }
    private void SelectMouseUp(Point p)
    {
        ReleaseMouseCapture();
        // A finished drag smaller than Ed on either side is reset to an empty rect, which
        // RenderSelect draws as a fully dimmed screen.
        if (_selecting) { _selecting = false; if (!HasSelection) _sr = new Rect(0, 0, 0, 0); InvalidateVisual(); }
        _moving = _resizing = false;
        if (HasSelection) UpdateSelectionCursor(HitTest(p));
        else Cursor = Cursors.Cross;
    }
    private void AnnotateMouseDown(Point p)
    {
        // A press on a toolbar button is consumed by that button, before any drawing logic runs.
        foreach (var b in _toolbarButtons)
            if (b.B.Contains(p))
            {
                if (b.K == 5) { Confirm(); return; }
                if (b.K == 6) { Cancel(); return; }
                if (b.K == 4) { Save(); return; }
                if (b.K == 2) { Undo(); return; }
                if (b.K == 3) { Redo(); return; }
                if (b.K == 8) { _frameMoveTool = true; Cursor = Cursors.SizeAll; InvalidateVisual(); return; }
                if (b.K == 0 && b.AT != null) { _frameMoveTool = false; _tool = b.AT.Value; Cursor = Cursors.Cross; InvalidateVisual(); return; }
                if (b.K == 1 && b.C != null) { _color = b.C.Value; InvalidateVisual(); return; }
                if (b.K == 7 && b.TH != null) { _thickness = b.TH.Value; InvalidateVisual(); return; }
                // A button whose kind or value has no matching action still consumes the press.
                return;
            }
        // Presses outside the frame that miss every button do nothing.
        if (!_sr.Contains(p)) return;
        // With frame moving on, a press inside the frame only starts a frame drag;
        // MoveConfirmedFrame applies the moves.
        if (_frameMoveTool)
        {
            _frameMoving = true;
            _frameMoveOrigin = p;
            Cursor = Cursors.SizeAll;
            CaptureMouse();
            return;
        }
        // The eraser and text tools act on the press itself and never set _drawing.
        if (_tool == AnnotationType.Eraser) { Erase(p); return; }
        if (_tool == AnnotationType.Text) { PlaceText(p); return; }
        // Both point pairs and the free draw list start at the press point. A click without
        // movement therefore yields zero extents, which AnnotateMouseUp rejects for every drawn
        // type except free draw.
        _drawing = true; _d0 = _d1 = p; _a0 = _a1 = p;
        _freePoints.Clear(); _freePoints.Add(p);
    }
    private void AnnotateMouseMove(Point p)
    {
        // A frame drag takes priority over every tool.
        if (_frameMoving) { MoveConfirmedFrame(p); return; }
        // The eraser acts on every move while the button is down, without a _drawing drag state.
        if (_tool == AnnotationType.Eraser && Mouse.LeftButton == MouseButtonState.Pressed) { Erase(p); return; }
        // With nothing in progress, only the cursor changes: a move cursor over the frame when
        // frame moving is on, and a crosshair otherwise.
        if (!_drawing)
        {
            Cursor = _frameMoveTool && _sr.Contains(p) ? Cursors.SizeAll : Cursors.Cross;
            return;
        }
        _d1 = p; _a1 = p;
        // Free draw keeps every move point; the other tools keep only the latest end point.
        if (_tool == AnnotationType.FreeDraw) _freePoints.Add(p);
        InvalidateVisual();
    }
    private void AnnotateMouseUp(Point p)
    {
        // Ends a frame drag without creating an annotation.
        if (_frameMoving)
        {
            _frameMoving = false;
            ReleaseMouseCapture();
            Cursor = _frameMoveTool && _sr.Contains(p) ? Cursors.SizeAll : Cursors.Cross;
            return;
        }
        // The eraser already acted on press and on moves, so the release has nothing to commit.
        if (_tool == AnnotationType.Eraser) return;
        if (!_drawing) return;
        _drawing = false;
        // Every shape gets a mosaic cell size of 10, whatever its type; only the mosaic drawing
        // reads it.
        var an = new Annotation { Type = _tool, Color = _color, Thickness = _thickness, MosaicCellSize = 10 };
        // The arrow keeps its endpoints in Points because Bounds is normalised and would lose
        // which end carries the head.
        if (_tool == AnnotationType.Arrow)
        { an.Points = new List<Point> { _a0, _a1 }; an.Bounds = new Rect(Math.Min(_a0.X, _a1.X), Math.Min(_a0.Y, _a1.Y), Math.Abs(_a1.X - _a0.X), Math.Abs(_a1.Y - _a0.Y)); }
        else
            an.Bounds = new Rect(Math.Min(_d0.X, _d1.X), Math.Min(_d0.Y, _d1.Y), Math.Abs(_d1.X - _d0.X), Math.Abs(_d1.Y - _d0.Y));
        if (_tool == AnnotationType.FreeDraw) an.Points = new List<Point>(_freePoints);
        // Rejects a click without a real drag: an arrow whose extents are both under 3, or a
        // rectangle, ellipse or mosaic under 2 on either axis. Free draw is never rejected here.
        if ((_tool == AnnotationType.Arrow && Math.Abs(an.Bounds.Width) < 3 && Math.Abs(an.Bounds.Height) < 3) ||
            ((_tool != AnnotationType.Arrow && _tool != AnnotationType.FreeDraw) && (an.Bounds.Width < 2 || an.Bounds.Height < 2))) return;
        // Both copies share the same Annotation and the same id; _nextId - 1 is the id just assigned.
        // A new action clears the redo history.
        _annotations.Add(new Entry { Annotation = an, Id = _nextId++ });
        _undo.Push(new Entry { Annotation = an, Id = _nextId - 1 });
        _redo.Clear();
        InvalidateVisual();
    }
    private void MoveConfirmedFrame(Point p)
    {
        // The frame moves by the step since the last event, clamped inside the window. Annotations
        // move by the clamped step, not the raw one, so they stay aligned with the frame. With
        // Width 1920, a frame 400 wide at X 1500 and a step of 100, newX 1600 clamps to 1520 and
        // everything shifts by 20.
        var newX = _sr.X + (p.X - _frameMoveOrigin.X);
        var newY = _sr.Y + (p.Y - _frameMoveOrigin.Y);
        var clampedX = Math.Max(0, Math.Min(Width - _sr.Width, newX));
        var clampedY = Math.Max(0, Math.Min(Height - _sr.Height, newY));
        var deltaX = clampedX - _sr.X;
        var deltaY = clampedY - _sr.Y;
        // The origin advances even when the clamp absorbs the whole step, so pushing against an
        // edge and coming back responds at once, with no built-up offset.
        _frameMoveOrigin = p;
        // Steps under 0.01 change nothing, so the toolbar layout and the redraw are skipped.
        if (Math.Abs(deltaX) < 0.01 && Math.Abs(deltaY) < 0.01) return;

        _sr = new Rect(clampedX, clampedY, _sr.Width, _sr.Height);
        // Annotation is shared by reference between the Entry copies in _annotations, _undo and
        // _redo, so one object can sit in several collections. The set makes sure each one is
        // shifted exactly once.
        var moved = new HashSet<Annotation>();
        foreach (var item in _annotations)
            if (moved.Add(item.Annotation)) TranslateAnnotation(item.Annotation, deltaX, deltaY);
        foreach (var item in _undo)
            if (moved.Add(item.Annotation)) TranslateAnnotation(item.Annotation, deltaX, deltaY);
        foreach (var item in _redo)
            if (moved.Add(item.Annotation)) TranslateAnnotation(item.Annotation, deltaX, deltaY);
        // The toolbar is laid out again so it follows the frame.
        LayoutToolbar();
        InvalidateVisual();
    }

    /// <summary>
    /// Replaces Bounds and Points with shifted copies on the shared Annotation object, so every
    /// Entry that refers to it sees the new position.
    /// </summary>
    private static void TranslateAnnotation(Annotation annotation, double dx, double dy)
    {
        annotation.Bounds = new Rect(annotation.Bounds.X + dx, annotation.Bounds.Y + dy, annotation.Bounds.Width, annotation.Bounds.Height);
        if (annotation.Points != null)
            annotation.Points = annotation.Points.Select(point => new Point(point.X + dx, point.Y + dy)).ToList();
    }
    private void Erase(Point p)
    {
        // An annotation is hit when its Bounds meet the 24 by 24 box. Text uses its fixed 200 by
        // 30 box, and free draw uses the rect between its first and last points.
        var er = new Rect(p.X - EraserRadius, p.Y - EraserRadius, EraserRadius * 2, EraserRadius * 2);
        // Scans from the end and stops at the first hit, so each call removes at most one
        // annotation, the topmost. The removal is pushed with its index in At, so Undo can
        // reinsert it at the same place in drawing order.
        for (int i = _annotations.Count - 1; i >= 0; i--)
            if (_annotations[i].Annotation.Bounds.IntersectsWith(er)) { var x = _annotations[i]; _annotations.RemoveAt(i); _undo.Push(new Entry { Annotation = x.Annotation, Id = x.Id, At = i }); _redo.Clear(); break; }
        InvalidateVisual();
    }
    /// <summary>
    /// Undo removes an added entry by id, not by value, so it finds the entry even after frame moves
    /// have replaced its Bounds and Points. An erased entry is put back where it was.
    /// </summary>
    private void Undo()
    {
        if (_undo.Count == 0) return;
        var x = _undo.Pop();
        // An erase record is undone by reinserting the entry at At; an add record is undone by
        // removing every entry with its id.
        if (x.At is int at) _annotations.Insert(at, new Entry { Annotation = x.Annotation, Id = x.Id });
        else _annotations.RemoveAll(a => a.Id == x.Id);
        // The record goes to _redo unchanged, keeping At, so Redo knows which way to replay it.
        _redo.Push(x);
        InvalidateVisual();
    }
    private void Redo()
    {
        if (_redo.Count == 0) return;
        var x = _redo.Pop();
        // An erase record removes the entry by id again; an add record appends it, placing it last
        // in drawing order.
        if (x.At != null) _annotations.RemoveAll(a => a.Id == x.Id);
        else _annotations.Add(x);
        _undo.Push(x);
        InvalidateVisual();
    }
    private void Confirm()
    {
        try
        {
            // Stops the per-frame redraw before the window closes.
            LeaveAnnotate();
            using var flat = Flat();
            // A failed clipboard copy is logged and leaves Copied false, but ResultBitmap is still
            // produced.
            try { System.Windows.Forms.Clipboard.SetImage(flat); Copied = true; }
            catch (Exception ex) { LogService.Info("Clipboard copy failed: " + ex.Message); }
            // ResultBitmap must be a copy because flat is disposed when the method returns; Close
            // then runs in finally whatever happened.
            ResultBitmap = new Bitmap(flat);
        }
        catch (Exception e) { LogService.Error("Confirm", e, "Confirm"); }
        finally { Close(); }
    }
    private void Cancel() { LeaveAnnotate(); Close(); }
    private void Save()
    {
        try
        {
            // The default file name carries the current time, and the dialog opens in the
            // configured save folder.
            using var d = new System.Windows.Forms.SaveFileDialog { Title = "保存截图", Filter = "PNG|*.png|JPG|*.jpg", DefaultExt = _cfg.SaveFormat, FileName = $"Screenshot_{DateTime.Now:yyyyMMdd_HHmmss}", InitialDirectory = _cfg.SavePath };
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                using var flat = Flat();
                // Only a .jpg extension, compared in lower case, writes JPEG; any other extension
                // writes PNG.
                var fmt = System.IO.Path.GetExtension(d.FileName).ToLower() == ".jpg" ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png;
                if (fmt == System.Drawing.Imaging.ImageFormat.Jpeg)
                {
                    // JPEG is written through the encoder found by its format id, with the quality
                    // taken from the settings.
                    var enc = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                    var ep = new System.Drawing.Imaging.EncoderParameters(1);
                    ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)_cfg.JpegQuality);
                    flat.Save(d.FileName, enc, ep);
                }
                else flat.Save(d.FileName, fmt);
                // Setting Saved lets the finally block leave annotate mode and close. A cancelled
                // dialog or a failed write leaves the window open for more editing.
                Saved = true;
                ResultBitmap = new Bitmap(flat);
            }
        }
        catch (Exception e) { LogService.Error("Save", e, "Save"); }
        finally { if (Saved) { LeaveAnnotate(); Close(); } }
    }
    private void PlaceText(Point pos)
    {
        // The dialog opens 10 units right of and below the click; adding Left and Top turns window
        // coordinates into screen coordinates. Setting Owner keeps it tied to this window.
        var w = new Window { Title = "输入文字", Width = 280, Height = 170, WindowStyle = WindowStyle.ToolWindow, Left = pos.X + Left + 10, Top = pos.Y + Top + 10, Topmost = true, Owner = this };
        var sp = new StackPanel { Margin = new Thickness(10) };
        var tb = new TextBox { Height = 50, AcceptsReturn = true };
        var ok = new Button { Content = "确定", Width = 60, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => { w.DialogResult = true; w.Close(); };
        sp.Children.Add(new Label { Content = "输入标注文字:" }); sp.Children.Add(tb); sp.Children.Add(ok); w.Content = sp;
        // ShowDialog returns true only through the confirm button. Closing the dialog any other
        // way, or entering only whitespace, adds nothing.
        if (w.ShowDialog() == true && !string.IsNullOrWhiteSpace(tb.Text))
        {
            // Text gets a fixed 200 by 30 Bounds at the click point, whatever its length. The
            // eraser and frame moves use that box, while DrawAnnotation sizes the dark backing to
            // the measured text.
            var an = new Annotation { Type = AnnotationType.Text, Text = tb.Text, Bounds = new Rect(pos.X, pos.Y, 200, 30), Color = _color, FontSize = 14 };
            _annotations.Add(new Entry { Annotation = an, Id = _nextId++ });
            _undo.Push(new Entry { Annotation = an, Id = _nextId - 1 });
            _redo.Clear();
            InvalidateVisual();
        }
    }
    /// <summary>
    /// Returns a new bitmap that the caller must dispose: a copy of _cap with annotations drawn in
    /// _annotations order, so later items cover earlier ones. Without a capture it returns a 1x1
    /// placeholder.
    /// </summary>
    private Bitmap Flat()
    {
        if (_cap == null) return new Bitmap(1, 1);
        // Working on a copy leaves _cap untouched, which ApplyMosaic relies on because it reads
        // its colours from _cap.
        var bm = new Bitmap(_cap);
        using var g = Graphics.FromImage(bm);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        foreach (var a in _annotations) DrawAnnotation(g, a.Annotation);
        return bm;
    }
    private void DrawAnnotation(Graphics g, Annotation a)
    {
        var col = System.Drawing.Color.FromArgb(a.Color.A, a.Color.R, a.Color.G, a.Color.B);
        // Thickness is in window units and is scaled into capture pixels by _dpiX; a stroke 2
        // units thick at a scale of 1.5 gives a pen 3 pixels wide.
        using var p = new System.Drawing.Pen(col, (float)(a.Thickness * _dpiX));
        if (a.Type == AnnotationType.Arrow)
        {
            // Arrows use their two stored points; when fewer are stored, the top-left and
            // bottom-right corners of Bounds are used.
            var s = a.Points != null && a.Points.Count >= 2 ? a.Points[0] : new Point(a.Bounds.X, a.Bounds.Y);
            var e = a.Points != null && a.Points.Count >= 2 ? a.Points[1] : new Point(a.Bounds.Right, a.Bounds.Bottom);
            // Each point is shifted by the frame origin and then scaled: with _sr.X at 100, a
            // point at X 150 and _dpiX at 1.5, it lands at pixel 75. The int casts drop fractions.
            int sx = (int)((s.X - _sr.X) * _dpiX), sy = (int)((s.Y - _sr.Y) * _dpiY), ex = (int)((e.X - _sr.X) * _dpiX), ey = (int)((e.Y - _sr.Y) * _dpiY);
            g.DrawLine(p, sx, sy, ex, ey); DrawArrowhead(g, p.Color, sx, sy, ex, ey); return;
        }
        // Bounds is mapped the same way; width and height are only scaled.
        var r = new System.Drawing.Rectangle((int)((a.Bounds.X - _sr.X) * _dpiX), (int)((a.Bounds.Y - _sr.Y) * _dpiY), (int)(a.Bounds.Width * _dpiX), (int)(a.Bounds.Height * _dpiY));
        switch (a.Type)
        {
            case AnnotationType.Rectangle: g.DrawRectangle(p, r); break;
            case AnnotationType.Ellipse: g.DrawEllipse(p, r); break;
            case AnnotationType.FreeDraw:
                if (a.Points != null && a.Points.Count > 1)
                    g.DrawLines(p, a.Points.Select(pp => new DrawingPoint((float)((pp.X - _sr.X) * _dpiX), (float)((pp.Y - _sr.Y) * _dpiY))).ToArray());
                break;
            // Passes _cap, not the bitmap being drawn on, so each cell averages the original
            // screen pixels and covers any earlier annotation inside the region.
            case AnnotationType.Mosaic: ApplyMosaic(g, _cap, r, a.MosaicCellSize); break;
            case AnnotationType.Text:
                if (!string.IsNullOrEmpty(a.Text))
                {
                    // The font size is scaled by _dpiX, like the pen widths.
                    using var f = new System.Drawing.Font("Microsoft YaHei", (float)(a.FontSize * _dpiX));
                    using var b = new System.Drawing.SolidBrush(col);
                    var ms = g.MeasureString(a.Text, f);
                    using var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(160, 0, 0, 0));
                    // The translucent backing is the measured string size plus 8 by 4 of padding,
                    // and the text sits 4 right of and 2 below its corner.
                    g.FillRectangle(bg, r.X, r.Y, (int)ms.Width + 8, (int)ms.Height + 4);
                    g.DrawString(a.Text, f, b, r.X + 4, r.Y + 2);
                }
                break;
        }
    }

    private static void ApplyMosaic(Graphics g, Bitmap src, System.Drawing.Rectangle region, int cellSize)
    {
        // Cells are at least 4 pixels. The region is clipped to the source bitmap so GetPixel
        // stays in range.
        int cs = Math.Max(4, cellSize);
        int x0 = Math.Max(0, region.X), y0 = Math.Max(0, region.Y);
        int x1 = Math.Min(src.Width, region.Right), y1 = Math.Min(src.Height, region.Bottom);
        // Cells start at the region's top-left corner, and the last cell in each row and column is
        // cut to fit. A region from x 5 to 27 with cell size 10 gives cells at 5, 15 and 25, with
        // widths 10, 10 and 2.
        for (int y = y0; y < y1; y += cs)
            for (int x = x0; x < x1; x += cs)
            {
                int w = Math.Min(cs, x1 - x), h = Math.Min(cs, y1 - y);
                long r = 0, gg = 0, b = 0, cnt = 0;
                for (int yy = y; yy < y + h; yy++)
                    for (int xx = x; xx < x + w; xx++)
                    { var c = src.GetPixel(xx, yy); r += c.R; gg += c.G; b += c.B; cnt++; }
                if (cnt == 0) continue;
                // Each cell is filled, fully opaque, with the mean red, green and blue of its
                // source pixels.
                using var br = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb((int)(r / cnt), (int)(gg / cnt), (int)(b / cnt)));
                g.FillRectangle(br, x, y, w, h);
            }
    }

    private static void DrawArrowhead(Graphics g, System.Drawing.Color c, int sx, int sy, int ex, int ey)
    {
        // A zero-length arrow has no direction, so no head is drawn.
        if (ex == sx && ey == sy) return;
        // Uses the same geometry as DrawArrowheadWpf, but in capture pixels; the 14 here is not
        // scaled by _dpiX.
        double a = Math.Atan2(ey - sy, ex - sx); const int l = 14;
        float x1 = ex - l * (float)Math.Cos(a - Math.PI / 6), y1 = ey - l * (float)Math.Sin(a - Math.PI / 6);
        float x2 = ex - l * (float)Math.Cos(a + Math.PI / 6), y2 = ey - l * (float)Math.Sin(a + Math.PI / 6);
        using var br = new System.Drawing.SolidBrush(c);
        g.FillPolygon(br, new[] { new DrawingPoint(ex, ey), new DrawingPoint(x1, y1), new DrawingPoint(x2, y2) });
    }

    private static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(Bitmap bmp)
    {
        // GetHbitmap creates a GDI bitmap that the caller must free. The finally releases it
        // through DeleteObject once the BitmapSource is built, and also when the conversion
        // throws.
        var hb = bmp.GetHbitmap();
        try
        {
            // The sizing option makes the result exactly the bitmap's pixel size.
            var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hb, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(bmp.Width, bmp.Height));
            src.Freeze();
            return src;
        }
        finally { DeleteObject(hb); }
    }

    private void LayoutToolbar()
    {
        // ---- уровень 1: привычный порядок инструментов ----
        var row1 = new List<(int K, string? L, AnnotationType? AT, Color? C, double? TH, double W)>
        {
            (8, "移动", null, null, null, 44),
        };
        // Seven tool buttons, each 30 wide, follow the move button, which is 44 wide. Entries with
        // K -1 are spacers: they take width but produce no button.
        foreach (var (lbl, at) in new[] { ("▭", AnnotationType.Rectangle), ("○", AnnotationType.Ellipse), ("↗", AnnotationType.Arrow), ("✎", AnnotationType.FreeDraw), ("T", AnnotationType.Text), ("▩", AnnotationType.Mosaic), ("⌫", AnnotationType.Eraser) })
            row1.Add((0, lbl, at, null, null, 30));
        row1.Add((-1, null, null, null, null, 4));

        // ---- уровень 2: цвета ----
        foreach (var c in new[] { Colors.Red, Colors.Orange, Colors.Yellow, Colors.Lime, Colors.Cyan, Colors.Blue, Colors.Magenta, Colors.White })
            row1.Add((1, null, null, c, null, 16));
        row1.Add((-1, null, null, null, null, 4));

        // ---- уровень 3: толщина ----
        row1.Add((7, "细", null, null, 1.5, 30));
        row1.Add((7, "中", null, null, 3, 30));
        row1.Add((7, "粗", null, null, 5, 30));
        row1.Add((-1, null, null, null, null, 4));

        // ---- уровень 4: история + завершение ----
        row1.Add((2, null, null, null, null, 30));
        row1.Add((3, null, null, null, null, 30));
        row1.Add((-1, null, null, null, null, 4));
        row1.Add((4, null, null, null, null, 50));
        row1.Add((5, null, null, null, null, 34));
        row1.Add((6, null, null, null, null, 34));

        // ---- Перенос на несколько строк по ширине рамки ----
        const double rowH = 30, rowGap = 4, padX = 6, itemGap = 2, padY = 6;
        // The bar is as wide as the selection but at least 260. It is shifted left to end inside
        // the window, but never past 0.
        double barW = Math.Max(260, _sr.Width);
        double barLeft = _sr.X;
        if (barLeft + barW > Width) barLeft = Width - barW - 2;
        if (barLeft < 0) barLeft = 0;

        // Layout построчно (greedy-перенос)
        var rows = new List<List<(int K, string? L, AnnotationType? AT, Color? C, double? TH, double W)>>();
        var curRow = new List<(int K, string? L, AnnotationType? AT, Color? C, double? TH, double W)>();
        double curW = padX;
        foreach (var it in row1)
        {
            // Greedy wrap: an item starts a new row when it would pass barW minus the right
            // padding, counting a gap of 2 after each item; a row always takes at least one item.
            // At barW 260 the limit is 254. The move button reaches 52 and six tools reach 244, so
            // the seventh tool, needing 276, starts row two.
            if (curW + it.W + itemGap > barW - padX && curRow.Count > 0)
            {
                rows.Add(curRow);
                curRow = new();
                curW = padX;
            }
            curRow.Add(it);
            curW += it.W + itemGap;
        }
        if (curRow.Count > 0) rows.Add(curRow);

        int nRows = rows.Count;
        // Each row takes 34 (30 high plus a 4 gap), plus 6 of padding, so three rows give 108.
        double barH = nRows * (rowH + rowGap) + padY;

        // Позиционирование: под рамкой → над рамкой → снова под рамкой (fallback)
        double barTop = _sr.Bottom + padY;
        // The bar goes 6 below the frame. If it would then end within 10 of the window bottom, it
        // goes above the frame instead. If that lands above the window top, it goes back to 2
        // below the frame, even if it then overflows.
        if (barTop + barH + 10 > Height)
            barTop = _sr.Top - barH - padY;
        if (barTop < 0)
            barTop = _sr.Bottom + 2;

        _toolbarRect = new Rect(barLeft, barTop, barW, barH);
        _toolbarButtons.Clear();

        for (int r = 0; r < nRows; r++)
        {
            double ix = barLeft + padX;
            double iy = barTop + padY + r * (rowH + rowGap);
            foreach (var item in rows[r])
            {
                if (item.K == -1) // разделитель (фиктивный)
                {
                    // A spacer advances by its own width only, without the gap added after
                    // buttons, although the wrap step counted one for it.
                    ix += item.W;
                    continue;
                }
                _toolbarButtons.Add(new ToolbarButton { B = new Rect(ix, iy, item.W, rowH), K = item.K, L = item.L, AT = item.AT, C = item.C, TH = item.TH });
                ix += item.W + itemGap;
            }
        }
    }

    private (double dx, double dy) GetDpiScale()
    {
        // M11 and M22 of the device transform are the horizontal and vertical device pixels per
        // unit. Without a presentation source, 1 is used for both.
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget is { } ct)
            return (ct.TransformToDevice.M11, ct.TransformToDevice.M22);
        return (1, 1);
    }

    private Dr HitTest(Point p)
    {
        // An empty width means there is no selection, so nothing can be grabbed.
        if (_sr.Width <= 0) return Dr.N;
        // Edge bands reach Ed to both sides of each edge, so a press just outside the selection
        // can still grab it. Corners are tested before single edges, and any edge beats the
        // inside, so the inner 8 units along each side resize rather than move.
        bool l = Math.Abs(p.X - _sr.Left) <= Ed, r = Math.Abs(p.X - _sr.Right) <= Ed;
        bool t = Math.Abs(p.Y - _sr.Top) <= Ed, b = Math.Abs(p.Y - _sr.Bottom) <= Ed;
        if (t && l) return Dr.NWS; if (t && r) return Dr.NES; if (b && l) return Dr.SWS; if (b && r) return Dr.SES;
        if (t) return Dr.NS; if (b) return Dr.SS; if (l) return Dr.WS; if (r) return Dr.ES;
        if (_sr.Contains(p)) return Dr.M;
        return Dr.N;
    }

    /// <summary>
    /// Opposite corners share one diagonal cursor. Anything else, including a point outside the
    /// selection, gets the crosshair.
    /// </summary>
    private void UpdateSelectionCursor(Dr d) => Cursor = d switch
    {
        Dr.M => Cursors.SizeAll,
        Dr.NS or Dr.SS => Cursors.SizeNS,
        Dr.ES or Dr.WS => Cursors.SizeWE,
        Dr.NES or Dr.SWS => Cursors.SizeNESW,
        Dr.NWS or Dr.SES => Cursors.SizeNWSE,
        _ => Cursors.Cross
    };

    private void ResizeSelection(Point p)
    {
        // mn, the minimum side during a resize, is 10, which is above the Ed that HasSelection
        // needs.
        var r = _sr; const double mn = 10;
        // The far edges are read before Width or Height changes, so they stay fixed.
        double right = r.Right, bottom = r.Bottom;
        // The pointer is clamped to the window first, so no edge can be dragged off the window.
        p = new Point(Math.Max(0, Math.Min(Width, p.X)), Math.Max(0, Math.Min(Height, p.Y)));
        switch (_dragMode)
        {
            case Dr.ES: r.Width = Math.Max(mn, p.X - r.X); break;
            // Dragging a left or top edge moves the origin while the opposite edge stays put. Past
            // that edge, the rect stops at mn instead of flipping: with right at 300 and the
            // pointer at 295, Width becomes 10 and X becomes 290.
            case Dr.WS: r.Width = Math.Max(mn, right - p.X); r.X = Math.Min(p.X, right - mn); break;
            case Dr.SS: r.Height = Math.Max(mn, p.Y - r.Y); break;
            case Dr.NS: r.Height = Math.Max(mn, bottom - p.Y); r.Y = Math.Min(p.Y, bottom - mn); break;
            case Dr.NES: r.Width = Math.Max(mn, p.X - r.X); r.Height = Math.Max(mn, bottom - p.Y); r.Y = Math.Min(p.Y, bottom - mn); break;
            case Dr.NWS: r.Width = Math.Max(mn, right - p.X); r.X = Math.Min(p.X, right - mn); r.Height = Math.Max(mn, bottom - p.Y); r.Y = Math.Min(p.Y, bottom - mn); break;
            case Dr.SES: r.Width = Math.Max(mn, p.X - r.X); r.Height = Math.Max(mn, p.Y - r.Y); break;
            case Dr.SWS: r.Width = Math.Max(mn, right - p.X); r.X = Math.Min(p.X, right - mn); r.Height = Math.Max(mn, p.Y - r.Y); break;
        }
        // Rect is a struct, so the edits above change a local copy that becomes the selection only
        // here.
        _sr = r;
    }
}
