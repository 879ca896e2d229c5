// Stand-in for the FastReport engine: a report is built in code, prepared into pages of text
// lines, and exported. Prepare makes one prepared page per report page; it does no layout.
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using FastReport.Data;
using FastReport.Export;
using FastReport.Utils;

namespace FastReport;

public class Report : IDisposable
{
    private readonly Dictionary<string, TableDataSource> _sources = [];

    public List<ReportPage> Pages { get; } = [];
    public ReportDictionary Dictionary { get; } = new();
    public PreparedPages PreparedPages { get; } = new();

    public void RegisterData(DataTable table, string name) => _sources[name] = new TableDataSource(name, table);

    public TableDataSource GetDataSource(string name) => _sources[name];

    public bool Prepare()
    {
        PreparedPages.Clear();
        for (var i = 0; i < Pages.Count; i++)
            PreparedPages.Add(new PagePrinter(this, Pages[i], i + 1, Pages.Count).Print());
        return true;
    }

    public void Export(ExportBase export, string fileName) => export.Write(this, fileName);

    public void Export(ExportBase export, Stream stream) => export.Write(this, stream);

    /// <summary>Nothing to release: the report holds only managed objects.</summary>
    public void Dispose()
    {
    }

    /// <summary>Turns one report page into text lines, filling the [..] expressions as it goes.</summary>
    private sealed class PagePrinter(Report report, ReportPage page, int pageNumber, int totalPages)
    {
        private static readonly Regex Expression = new(@"\[([^\[\]]+)\]");
        private readonly Dictionary<Total, decimal> _sums = report.Dictionary.Totals.ToDictionary(t => t, _ => 0m);
        private readonly List<PreparedLine> _lines = [];

        public PreparedPage Print()
        {
            Band(page.ReportTitle, null, null);
            Band(page.PageHeader, null, null);
            foreach (var band in page.Bands)
            {
                if (band is DataBand data)
                    foreach (var row in Rows(data))
                        DataRow(data, row);
                else if (band is GroupHeaderBand group)
                    Group(group);
                else
                    Band(band, null, null);
            }
            Band(page.ReportSummary, null, null);
            Band(page.PageFooter, null, null);

            // Every page gets A4, turned only by Landscape, in this stub; FastReport itself takes
            // the size from the page's own paper width and height.
            var size = page.Landscape ? new SizeF(297, 210) : new SizeF(210, 297);
            return new PreparedPage(page, new SizeF(size.Width * Units.Millimeters, size.Height * Units.Millimeters), _lines);
        }

        private void Group(GroupHeaderBand group)
        {
            if (group.Data is not { } data)
            {
                Band(group, null, null);
                return;
            }

            string? key = null;
            DataRow? last = null;
            // Rows are grouped in the order the table holds them, so a key that comes back later
            // opens a second group; FastReport's group header sorts the data by its condition by
            // default.
            foreach (var row in Rows(data))
            {
                var rowKey = Fill(group.Condition, row, data.DataSource);
                if (key is null || rowKey != key)
                {
                    if (last is not null)
                        Band(group.GroupFooter, last, data.DataSource);
                    Band(group, row, data.DataSource);
                    key = rowKey;
                }
                DataRow(data, row);
                last = row;
            }
            if (last is not null)
                Band(group.GroupFooter, last, data.DataSource);
        }

        private void DataRow(DataBand data, DataRow row)
        {
            foreach (var total in report.Dictionary.Totals.Where(t => t.Evaluator == data))
                if (decimal.TryParse(Fill(total.Expression, row, data.DataSource), NumberStyles.Number, CultureInfo.CurrentCulture, out var value))
                    _sums[total] += value;
            Band(data, row, data.DataSource);
        }

        private static IEnumerable<DataRow> Rows(DataBand data) =>
            data.DataSource is { Enabled: true } source ? source.Table.Rows.Cast<DataRow>() : [];

        /// <summary>Objects with the same top edge make one line, left to right.</summary>
        private void Band(BandBase? band, DataRow? row, TableDataSource? source)
        {
            if (band is null)
                return;

            foreach (var line in band.Objects.GroupBy(o => o.Bounds.Top).OrderBy(g => g.Key))
                _lines.Add(new PreparedLine(line.OrderBy(o => o.Bounds.Left)
                    .Select(o => new PreparedCell(o, Fill(o.Text, row, source))).ToList()));

            foreach (var total in report.Dictionary.Totals.Where(t => t.PrintOn == band && t.ResetAfterPrint))
                _sums[total] = 0;
        }

        /// <summary>Replaces each [name] it knows; the others are left as they are.</summary>
        private string Fill(string text, DataRow? row, TableDataSource? source) =>
            Expression.Replace(text, match => Value(match.Groups[1].Value, row, source) ?? match.Value);

        /// <summary>
        /// Only page numbers, totals and Source.Column names are resolved here; FastReport
        /// evaluates whole expressions inside the brackets, such as arithmetic or method calls,
        /// which in this stub stay as written.
        /// </summary>
        private string? Value(string name, DataRow? row, TableDataSource? source)
        {
            if (name == "Page#")
                return pageNumber.ToString(CultureInfo.CurrentCulture);
            if (name == "TotalPages#")
                return totalPages.ToString(CultureInfo.CurrentCulture);
            if (_sums.Keys.FirstOrDefault(t => t.Name == name) is { } total)
                return _sums[total].ToString(CultureInfo.CurrentCulture);

            var dot = name.IndexOf('.');
            if (row is null || source is null || dot <= 0 || name[..dot] != source.Name)
                return null;
            var column = name[(dot + 1)..];
            return row.Table.Columns.Contains(column) ? Convert.ToString(row[column], CultureInfo.CurrentCulture) : null;
        }
    }
}

public class ReportDictionary
{
    public List<Total> Totals { get; } = [];
}
