using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using System;
using System.Collections.Generic;

namespace Celeste.Mod.ClimbTrials.UI;

/// <summary>One standing page as the menu draws it, cut out of a chunk of rows fetched from the server.</summary>
public sealed class BoardPage
{
    /// <summary>Rows on one page.</summary>
    private const int PageSize = 15;

    /// <summary>Rows in one fetched chunk.</summary>
    private const int ChunkSize = 150;

    public int Number { get; }

    /// <summary>Pages this board has, derived from its own total.</summary>
    public int Count { get; }

    public int? Total { get; }

    public IReadOnlyList<BoardRow> Rows { get; }

    public BoardRow Me { get; }

    /// <summary>What the rows show: the chunk's own board mode.</summary>
    public BoardMode BoardMode { get; }

    private BoardPage(int number, Board chunk, IReadOnlyList<BoardRow> rows)
    {
        Number = number;
        Count = PageCount(chunk.Total);
        Total = chunk.Total;
        Rows = rows;
        Me = chunk.Me;
        BoardMode = chunk.BoardMode;
    }

    /// <summary>
    /// Rounds up: a total of 31 gives 3 pages, and a total of 0 or an unknown one still gives 1.
    /// </summary>
    public static int PageCount(int? total) => total is { } known ? Math.Max(1, (known + PageSize - 1) / PageSize) : 1;

    /// <summary>Which chunk a page's rows start in.</summary>
    public static int ChunkOf(int page) => (page - 1) * PageSize / ChunkSize;

    /// <summary>Whether a chunk's rows reach this page's own start.</summary>
    public static bool Covers(Board chunk, int page)
    {
        int start = (page - 1) * PageSize;
        // Only the page's first row is checked; the chunk may end before the page does.
        return start >= chunk.Offset && start < chunk.Offset + ChunkSize;
    }

    public static BoardPage From(Board chunk, int page)
    {
        // Clamped so a page past the chunk's rows gives a short or empty list and GetRange never
        // throws: with offset 150, page 12 starts at 15.
        int start = Math.Clamp((page - 1) * PageSize - chunk.Offset, 0, chunk.Rows.Count);
        int length = Math.Clamp(chunk.Rows.Count - start, 0, PageSize);
        List<BoardRow> rows = chunk.Rows.GetRange(start, length);
        return new BoardPage(page, chunk, rows);
    }
}
