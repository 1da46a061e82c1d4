/*
 * xUnit tests for InkDocument, each working in a fresh random folder under the temp path that
 * Dispose deletes. Persistence is checked by opening a second InkDocument on the same file, so
 * those assertions cover what was written to disk rather than what is in memory.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace WhiteBoardPen;

public sealed class InkDocumentTests : IDisposable
{
    readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    string FilePath => Path.Combine(_folder, "ink.json");

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// The first point's X identifies the stroke, so Xs can report the board order as a list of
    /// numbers.
    /// </summary>
    static InkStroke Stroke(double x) => new([new(x, 1), new(x + 2, 3)], "#FFE53935", 4);

    static double[] Xs(InkDocument document) => document.Strokes.Select(s => s.Points[0].X).ToArray();

    [Fact]
    public void DrawnStrokeIsSavedAndUndoTakesItOut()
    {
        var document = new InkDocument(FilePath);
        // The 40.5 checks that fractional coordinates survive the save and load round trip.
        document.AddStroke(new([new(10, 20), new(30, 40.5)], "#FF1E88E5", 4));

        var saved = Assert.Single(new InkDocument(FilePath).Strokes);
        Assert.Equal([new(10, 20), new(30, 40.5)], saved.Points);
        Assert.Equal("#FF1E88E5", saved.Color);
        Assert.Equal(4, saved.Thickness);

        document.Undo();
        Assert.Empty(new InkDocument(FilePath).Strokes);
        // After undoing the only action, nothing is left to undo.
        Assert.False(document.CanUndo);
    }

    [Fact]
    public void OneEraseGestureIsUndoneWholeInTheFirstOrder()
    {
        var document = new InkDocument(FilePath);
        foreach (var x in new[] { 1.0, 2, 3, 4 })
            document.AddStroke(Stroke(x));
        var before = document.Strokes.ToList();

        // Neighbours, taken last first: Undo has to sort them to restore the order.
        Assert.True(document.RemoveForEraser(before[2]));
        Assert.True(document.RemoveForEraser(before[1]));
        // A second removal of the same stroke reports false, which keeps the erased list free of
        // duplicates.
        Assert.False(document.RemoveForEraser(before[1]));
        // Indices 2 and 1 refer to the four-stroke board as it was before the gesture began.
        document.CommitErase([new(2, before[2]), new(1, before[1])]);
        Assert.Equal([1.0, 4], Xs(new InkDocument(FilePath)));

        document.Undo();
        Assert.Equal([1.0, 2, 3, 4], Xs(document));
        Assert.Equal([1.0, 2, 3, 4], Xs(new InkDocument(FilePath)));
    }

    [Fact]
    public void ClearIsUndoneAndAnEmptyBoardPushesNothing()
    {
        var document = new InkDocument(FilePath);
        document.AddStroke(Stroke(1));
        document.AddStroke(Stroke(2));

        document.Clear();
        Assert.Empty(document.Strokes);
        Assert.Empty(new InkDocument(FilePath).Strokes);
        document.Undo();
        Assert.Equal([1.0, 2], Xs(new InkDocument(FilePath)));

        // On a board with no strokes, Clear records no undo step.
        var empty = new InkDocument(Path.Combine(_folder, "empty.json"));
        empty.Clear();
        Assert.False(empty.CanUndo);
    }

    [Fact]
    public void LoadAndSaveErrorsKeepTheBoardUsable()
    {
        // A file that cannot be parsed loads as an empty board with an error, and the next
        // successful save clears that error.
        Directory.CreateDirectory(_folder);
        File.WriteAllText(FilePath, "{ not json");
        var corrupt = new InkDocument(FilePath);
        Assert.Empty(corrupt.Strokes);
        Assert.StartsWith("讀取筆跡失敗", corrupt.LastSaveError);
        corrupt.AddStroke(Stroke(1));
        Assert.Null(corrupt.LastSaveError);

        // An ordinary file used as a folder makes every save fail; Changed still fires once and
        // the stroke stays in memory.
        var blocker = Path.Combine(_folder, "file");
        File.WriteAllText(blocker, "");
        var unwritable = new InkDocument(Path.Combine(blocker, "ink.json"));
        var changed = 0;
        unwritable.Changed += () => changed++;
        unwritable.AddStroke(Stroke(1));
        Assert.StartsWith("儲存筆跡失敗", unwritable.LastSaveError);
        Assert.Equal(1, changed);
        Assert.Single(unwritable.Strokes);

        // The first stroke has no points, so loading drops it and leaves only the stroke at X = 5.
        File.WriteAllText(FilePath, """[{"Points":[],"Color":"#FF000000","Thickness":4},{"Points":[{"X":5,"Y":6}],"Color":"#FF000000","Thickness":4}]""");
        Assert.Equal([5.0], Xs(new InkDocument(FilePath)));
    }
}
