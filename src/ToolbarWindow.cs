/*
 * A small always-on-top tool window, placed 24 units inside the top-left corner of the work area,
 * that drives the overlay. It holds one colour button per PenColors entry plus eraser, undo and
 * clear buttons. Pen and eraser buttons call the overlay's selection methods, while undo and clear
 * act on the shared InkDocument directly. Refresh runs on each Changed event and at start-up.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WhiteBoardPen;

public sealed class ToolbarWindow : Window
{
    // Black, red, blue and green, as stored in InkStroke.Color.
    public static readonly string[] PenColors = ["#FF000000", "#FFE53935", "#FF1E88E5", "#FF43A047"];

    readonly InkDocument _document;
    /// <summary>
    /// Kept as a field because Refresh toggles it after every document change.
    /// </summary>
    readonly Button _undo = new() { Content = "復原", Margin = new(2) };
    /// <summary>
    /// Shows the document's last load or save error beneath the buttons.
    /// </summary>
    readonly TextBlock _status = new() { Foreground = Brushes.Firebrick, Margin = new(4, 0, 4, 4) };

    public ToolbarWindow(OverlayWindow overlay)
    {
        _document = overlay.Document;
        Title = "白板筆";
        WindowStyle = WindowStyle.ToolWindow;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        Left = SystemParameters.WorkArea.Left + 24;
        Top = SystemParameters.WorkArea.Top + 24;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(2) };
        foreach (var color in PenColors)
        {
            var pen = new Button
            {
                Width = 28,
                Height = 28,
                Margin = new(2),
                Background = OverlayWindow.BrushOf(color),
            };
            // Each foreach iteration has its own color variable, so every button selects its own
            // colour.
            pen.Click += (_, _) => overlay.SelectPen(color);
            buttons.Children.Add(pen);
        }
        var eraser = new Button { Content = "橡皮擦", Margin = new(2) };
        eraser.Click += (_, _) => overlay.SelectEraser();
        _undo.Click += (_, _) => _document.Undo();
        var clear = new Button { Content = "清除", Margin = new(2) };
        clear.Click += (_, _) => _document.Clear();
        buttons.Children.Add(eraser);
        buttons.Children.Add(_undo);
        buttons.Children.Add(clear);
        Content = new StackPanel { Children = { buttons, _status } };

        _document.Changed += Refresh;
        Refresh();
        // The overlay has no border or close box, so closing the toolbar is how the program ends.
        Closed += (_, _) => Application.Current.Shutdown();
    }

    /// <summary>
    /// Undo is enabled only when the document reports something to undo; a null error clears the
    /// status text.
    /// </summary>
    void Refresh()
    {
        _undo.IsEnabled = _document.CanUndo;
        _status.Text = _document.LastSaveError ?? "";
    }
}
