/*
 * A borderless, topmost window spanning the whole virtual screen, on which left-button drags
 * either draw ink or erase it. A press starts a live Polyline when a pen colour is set, or an
 * erase gesture when it is null; moves extend the line or erase under the pointer, and release
 * hands the finished stroke or the erased list to the InkDocument. The canvas is rebuilt from
 * Document.Strokes on every Changed event, and each rebuilt Polyline is tagged with its stroke so
 * the eraser's hit test can map visuals back to strokes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WhiteBoardPen;

public sealed class OverlayWindow : Window
{
    /// <summary>
    /// Used both to draw the live line and as the thickness stored with the finished stroke.
    /// </summary>
    const double PenThickness = 4;
    /// <summary>
    /// Radius of the hit-test circle, so the eraser covers a disc 16 units across.
    /// </summary>
    const double EraserRadius = 8;

    readonly Canvas _canvas = new();
    // Null while the eraser is picked.
    string? _penColor;
    /// <summary>
    /// Set only between press and release of a pen gesture; it has no Tag, so the eraser's hit test
    /// skips it.
    /// </summary>
    Polyline? _live;
    /// <summary>
    /// Snapshot of the board order at the press of an erase gesture.
    /// </summary>
    List<InkStroke>? _boardBeforeErase;
    /// <summary>
    /// Non-null exactly while an erase gesture is in progress; OnMouseMove uses it to decide
    /// whether to erase.
    /// </summary>
    List<IndexedStroke>? _erased;

    public OverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        // A fully transparent background lets the mouse fall through to the desktop.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        Topmost = true;
        ShowInTaskbar = false;
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        Content = _canvas;
        // Starts with the first toolbar colour, which also sets the pen cursor.
        SelectPen(ToolbarWindow.PenColors[0]);
        // Subscribing before the first Redraw means strokes loaded from the file and every later
        // change both reach the canvas.
        Document.Changed += Redraw;
        Redraw();
    }

    /// <summary>
    /// Property initializers run before the constructor body, so the document is already loaded
    /// when the constructor subscribes to it.
    /// </summary>
    public InkDocument Document { get; } = new(System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WhiteBoardPen", "ink.json"));

    public void SelectPen(string color)
    {
        _penColor = color;
        Cursor = CursorFactory.CreatePenCursor(BrushOf(color));
    }

    public void SelectEraser()
    {
        _penColor = null;
        Cursor = CursorFactory.CreateEraserCursor();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Capture keeps move and release events coming to this window for the whole gesture.
        CaptureMouse();
        var point = e.GetPosition(_canvas);
        if (_penColor is { } color)
        {
            _live = CreateLine(color, PenThickness, [point]);
            _canvas.Children.Add(_live);
        }
        else
        {
            // ToList makes a separate list, so removals during the gesture leave these indices
            // unchanged.
            _boardBeforeErase = Document.Strokes.ToList();
            _erased = new();
            EraseAt(point);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var point = e.GetPosition(_canvas);
        // Outside a gesture both fields are null, so hovering neither draws nor erases.
        _live?.Points.Add(point);
        if (_erased is not null)
            EraseAt(point);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // The live points are converted to InkPoint so the document only ever receives plain
        // coordinates.
        if (_live is { } line && _penColor is { } color)
            Document.AddStroke(new(line.Points.Select(p => new InkPoint(p.X, p.Y)).ToList(), color, PenThickness));
        else if (_erased is { } erased)
            Document.CommitErase(erased);
        // Clearing all gesture state keeps the next mouse move from adding to a finished gesture.
        _live = null;
        _erased = null;
        _boardBeforeErase = null;
        ReleaseMouseCapture();
    }

    /// <summary>
    /// Collects every tagged Polyline that intersects the eraser circle. RemoveForEraser reports
    /// false for a stroke that is already gone, so a stroke touched on several moves is recorded
    /// only once.
    /// </summary>
    void EraseAt(Point point)
    {
        var touched = new List<InkStroke>();
        VisualTreeHelper.HitTest(_canvas, null, result =>
        {
            // Only rebuilt lines carry an InkStroke Tag; the live line and anything else are
            // ignored.
            if (result.VisualHit is Polyline { Tag: InkStroke stroke })
                touched.Add(stroke);
            return HitTestResultBehavior.Continue;
        }, new GeometryHitTestParameters(new EllipseGeometry(point, EraserRadius, EraserRadius)));

        // Undo inserts by ascending index, so the indices are those of the board before the gesture.
        foreach (var stroke in touched)
            if (Document.RemoveForEraser(stroke))
                _erased!.Add(new(_boardBeforeErase!.IndexOf(stroke), stroke));
    }

    /// <summary>
    /// Rebuilds every visual from scratch, so the canvas always mirrors the document order.
    /// </summary>
    void Redraw()
    {
        _canvas.Children.Clear();
        foreach (var stroke in Document.Strokes)
        {
            var line = CreateLine(stroke.Color, stroke.Thickness, stroke.Points.Select(p => new Point(p.X, p.Y)));
            line.Tag = stroke;
            _canvas.Children.Add(line);
        }
    }

    /// <summary>
    /// Round caps and joins keep thick segments from showing gaps at corners.
    /// </summary>
    static Polyline CreateLine(string color, double thickness, IEnumerable<Point> points) => new()
    {
        Points = new(points),
        Stroke = BrushOf(color),
        StrokeThickness = thickness,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
    };

    internal static Brush BrushOf(string color) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
}
