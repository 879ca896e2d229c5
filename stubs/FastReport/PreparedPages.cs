// Stand-in for the FastReport engine: the prepared report, as pages of text lines.
using System.Drawing;

namespace FastReport;

public class PreparedPages
{
    private readonly List<PreparedPage> _pages = [];

    public int Count => _pages.Count;

    /// <summary>The paper size in pixels (96 per inch).</summary>
    public SizeF GetPageSize(int index) => _pages[index].Size;

    internal PreparedPage this[int index] => _pages[index];
    internal void Add(PreparedPage page) => _pages.Add(page);
    internal void Clear() => _pages.Clear();
}

internal sealed record PreparedPage(ReportPage Page, SizeF Size, IReadOnlyList<PreparedLine> Lines);

internal sealed record PreparedLine(IReadOnlyList<PreparedCell> Cells);

internal sealed record PreparedCell(TextObject Source, string Text);
