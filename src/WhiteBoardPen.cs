/*
 * Starts the app and keeps a stroke list that is stored on disk. On startup an overlay window is
 * shown, then a toolbar window owned by it. Pen and eraser cursors are drawn as vector shapes,
 * rendered to a 32×32 bitmap and packed into an in-memory cursor file. InkDocument loads strokes
 * from JSON when it is built, rewrites the file after each change, then raises Changed. Erasing is
 * two-phase: RemoveForEraser takes out strokes one at a time, then CommitErase records them all as
 * one undo step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WhiteBoardPen;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var overlay = new OverlayWindow();
        overlay.Show();
        // As owner, the overlay keeps the toolbar above it and closes it when the overlay closes.
        var toolbar = new ToolbarWindow(overlay) { Owner = overlay };
        toolbar.Show();
        toolbar.Activate();
    }
}

static class CursorFactory
{
    const int Size = 32;

    public static Cursor CreatePenCursor(Brush nibBrush)
    {
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            var dark = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            var body = Geometry.Parse("M 9,22 L 24,7 L 28,11 L 13,26 Z");
            var nib = Geometry.Parse("M 3,28 L 9,22 L 13,26 Z");
            var band = Geometry.Parse("M 21,10 L 25,14");
            ctx.DrawGeometry(Brushes.White, new Pen(dark, 1.8) { LineJoin = PenLineJoin.Round }, body);
            ctx.DrawGeometry(nibBrush, new Pen(dark, 1.6) { LineJoin = PenLineJoin.Round }, nib);
            ctx.DrawGeometry(null, new Pen(dark, 1.6), band);
        }

        // The hotspot sits on the nib tip, the first point of the nib path.
        return CreateCursorFromVisual(visual, 3, 28);
    }

    public static Cursor CreateEraserCursor()
    {
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            var dark = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            var pink = new SolidColorBrush(Color.FromRgb(254, 205, 211));
            var body = Geometry.Parse("M 5,19 L 17,7 L 26,16 L 14,28 L 8,28 Z");
            var stripe = Geometry.Parse("M 11,13 L 20,22");
            ctx.DrawGeometry(pink, new Pen(dark, 1.8) { LineJoin = PenLineJoin.Round }, body);
            ctx.DrawGeometry(null, new Pen(dark, 1.5), stripe);
        }

        return CreateCursorFromVisual(visual, 9, 26);
    }

    static Cursor CreateCursorFromVisual(DrawingVisual visual, ushort hotspotX, ushort hotspotY)
    {
        // At 96 DPI one layout unit is one pixel, so the 0–32 geometry coordinates map straight
        // onto the 32×32 bitmap.
        var bitmap = new RenderTargetBitmap(Size, Size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);

        var source = new byte[Size * Size * 4];
        bitmap.CopyPixels(source, Size * 4, 0);

        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            // Cursor file header: reserved 0, type 2 for a cursor, one image. The directory entry
            // carries the hotspot where icons store planes and bit count. Its data size is 40 +
            // 4096 + 128 = 4264 bytes, and its offset is 22, which is the 6-byte header plus the
            // 16-byte entry.
            writer.Write((ushort)0);
            writer.Write((ushort)2);
            writer.Write((ushort)1);
            writer.Write((byte)Size);
            writer.Write((byte)Size);
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write(hotspotX);
            writer.Write(hotspotY);
            writer.Write((uint)(40 + Size * Size * 4 + Size * 4));
            writer.Write((uint)22);

            // The header height is 64, twice the image height, because the colour image and the
            // AND mask are stacked. The values are 1 plane, 32 bits per pixel, no compression and
            // a 4096-byte image.
            writer.Write((uint)40);
            writer.Write(Size);
            writer.Write(Size * 2);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(0u);
            writer.Write((uint)(Size * Size * 4));
            writer.Write(0);
            writer.Write(0);
            writer.Write(0u);
            writer.Write(0u);

            // Rows are written bottom-up, as the bitmap format requires.
            for (var y = Size - 1; y >= 0; y--)
                for (var x = 0; x < Size; x++)
                {
                    var i = (y * Size + x) * 4;
                    var a = source[i + 3];
                    // Pbgra32 pixels are premultiplied, but the cursor expects straight alpha. For
                    // example, blue 64 at alpha 128 becomes 64*255/128 = 127. Alpha 0 skips the
                    // division, and Math.Min caps rounding above 255.
                    if (a > 0 && a < 255)
                    {
                        writer.Write((byte)Math.Min(255, source[i] * 255 / a));
                        writer.Write((byte)Math.Min(255, source[i + 1] * 255 / a));
                        writer.Write((byte)Math.Min(255, source[i + 2] * 255 / a));
                    }
                    else
                    {
                        writer.Write(source[i]);
                        writer.Write(source[i + 1]);
                        writer.Write(source[i + 2]);
                    }
                    writer.Write(a);
                }

            // Mask rows use one bit per pixel, most significant bit first, set where a pixel is
            // fully transparent. For example, x = 10 falls in byte 1 as bit 1<<5. 32 pixels fill 4
            // bytes, so no row padding is needed.
            for (var y = Size - 1; y >= 0; y--)
                for (var byteIndex = 0; byteIndex < 4; byteIndex++)
                {
                    byte bits = 0;
                    for (var bit = 0; bit < 8; bit++)
                    {
                        var x = byteIndex * 8 + bit;
                        if (source[(y * Size + x) * 4 + 3] == 0)
                            bits |= (byte)(1 << (7 - bit));
                    }
                    writer.Write(bits);
                }
            writer.Flush();
            // The stream is rewound so Cursor reads from the start, before disposing the writer
            // closes it.
            stream.Position = 0;
            return new Cursor(stream);
        }
    }
}

public readonly record struct InkPoint(double X, double Y);

/// <summary>
/// Record equality compares Points by list reference, so List.Remove only matches a stroke that
/// shares the same list instance.
/// </summary>
public sealed record InkStroke(List<InkPoint> Points, string Color, double Thickness);

/// <summary>
/// Pairs an erased stroke with its list position so Undo can put it back.
/// </summary>
public readonly record struct IndexedStroke(int Index, InkStroke Stroke);

public sealed class InkDocument
{
    readonly string _filePath;
    readonly List<InkStroke> _strokes = new();
    /// <summary>
    /// The stack grows without limit, and only Undo removes entries.
    /// </summary>
    readonly Stack<UndoAction> _undo = new();

    /// <summary>
    /// A missing file gives an empty board, and strokes with null or empty point lists are dropped.
    /// Read, access or parse failures leave the board empty and put the message in LastSaveError.
    /// Any other exception propagates.
    /// </summary>
    public InkDocument(string filePath)
    {
        _filePath = filePath;
        try
        {
            if (File.Exists(filePath))
            {
                var loaded = JsonSerializer.Deserialize<List<InkStroke>>(File.ReadAllText(filePath));
                if (loaded is not null)
                    _strokes.AddRange(loaded.Where(s => s.Points is { Count: > 0 }));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Corrupt or locked drawing data should not prevent opening a fresh board.
            LastSaveError = "讀取筆跡失敗：" + ex.Message;
        }
    }

    public IReadOnlyList<InkStroke> Strokes => _strokes;
    public bool CanUndo => _undo.Count > 0;
    /// <summary>
    /// Holds the last load or save failure, and is reset to null by each successful save.
    /// </summary>
    public string? LastSaveError { get; private set; }

    public event Action? Changed;

    public void AddStroke(InkStroke stroke)
    {
        _strokes.Add(stroke);
        _undo.Push(new DrawAction(stroke));
        NotifyChanged();
    }

    /// <summary>
    /// Saves and notifies on each removal but records no undo step. Returns false when the stroke
    /// is no longer in the list.
    /// </summary>
    public bool RemoveForEraser(InkStroke stroke)
    {
        if (!_strokes.Remove(stroke))
            return false;
        NotifyChanged();
        return true;
    }

    /// <summary>
    /// Does not save, since each RemoveForEraser call already did. An empty batch records nothing.
    /// </summary>
    public void CommitErase(IReadOnlyList<IndexedStroke> removed)
    {
        if (removed.Count == 0)
            return;
        _undo.Push(new EraseAction(removed.ToList()));
        Changed?.Invoke();
    }

    /// <summary>
    /// On an empty board this does nothing, so no empty undo step is pushed. A copy of the list is
    /// kept as the restore point.
    /// </summary>
    public void Clear()
    {
        if (_strokes.Count == 0)
            return;
        _undo.Push(new ClearAction(_strokes.ToList()));
        _strokes.Clear();
        NotifyChanged();
    }

    public void Undo()
    {
        if (!_undo.TryPop(out var action))
            return;

        switch (action)
        {
            case DrawAction draw:
                _strokes.Remove(draw.Stroke);
                break;
            case EraseAction erase:
                // Ascending order lets each insert shift later strokes back into place. For
                // example, erasing indices 1 and 3 from A,B,C,D,E leaves A,C,E. Inserting B at 1,
                // then D at 3, restores A,B,C,D,E. The clamp keeps Insert in range if the list is
                // now shorter.
                foreach (var item in erase.Removed.OrderBy(item => item.Index))
                    _strokes.Insert(Math.Clamp(item.Index, 0, _strokes.Count), item.Stroke);
                break;
            case ClearAction clear:
                _strokes.Clear();
                _strokes.AddRange(clear.Strokes);
                break;
        }
        NotifyChanged();
    }

    void NotifyChanged()
    {
        try
        {
            var folder = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            // Writing to a temp file and moving it over the target leaves the old file whole if
            // the write fails partway.
            var temp = _filePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_strokes));
            File.Move(temp, _filePath, overwrite: true);
            LastSaveError = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Keep ink usable even when the drawing folder is read-only or on unplugged storage.
            LastSaveError = "儲存筆跡失敗：" + ex.Message;
        }
        // Raised even when saving failed, so listeners still redraw and can show LastSaveError.
        Changed?.Invoke();
    }

    abstract record UndoAction;
    sealed record DrawAction(InkStroke Stroke) : UndoAction;
    sealed record EraseAction(List<IndexedStroke> Removed) : UndoAction;
    sealed record ClearAction(List<InkStroke> Strokes) : UndoAction;
}
