// Stand-in for the FastReport engine: what every export shares, chiefly which pages it writes.
using System.Globalization;

namespace FastReport.Export;

public abstract class ExportBase : IDisposable
{
    public PageRange PageRange { get; set; }

    /// <summary>1-based page numbers and ranges, e.g. "1" or "1,3-4"; used when PageRange is PageNumbers.</summary>
    public string PageNumbers { get; set; } = "";

    internal abstract void Write(Report report, Stream stream);

    internal virtual void Write(Report report, string fileName)
    {
        using var stream = File.Create(fileName);
        Write(report, stream);
    }

    /// <summary>The 0-based indexes of the prepared pages to write, in order; unknown numbers are skipped.</summary>
    internal IReadOnlyList<int> SelectedPages(Report report)
    {
        var count = report.PreparedPages.Count;
        if (PageRange == PageRange.All)
            return Enumerable.Range(0, count).ToList();

        var pages = new List<int>();
        foreach (var part in PageNumbers.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var bounds = part.Split('-', StringSplitOptions.TrimEntries);
            if (!int.TryParse(bounds[0], NumberStyles.None, CultureInfo.InvariantCulture, out var first) ||
                !int.TryParse(bounds[^1], NumberStyles.None, CultureInfo.InvariantCulture, out var last))
                continue;
            for (var number = first; number <= last; number++)
                if (number >= 1 && number <= count)
                    pages.Add(number - 1);
        }
        return pages;
    }

    public void Dispose()
    {
    }
}
