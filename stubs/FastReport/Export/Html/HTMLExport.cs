// Stand-in for the FastReport engine: writes the prepared pages as plain HTML tables.
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Text;

namespace FastReport.Export.Html;

public class HTMLExport : ExportBase
{
    // Kept as set; this plain export always writes one self-contained page with no pictures.
    public bool SinglePage { get; set; }
    public bool EmbedPictures { get; set; }
    public bool Navigator { get; set; }
    public bool Layers { get; set; }
    public bool Wysiwyg { get; set; }
    public bool CenterAndWrapPages { get; set; }
    public bool ShowPageBorders { get; set; }
    public bool EnableMargins { get; set; }

    /// <summary>Scales the text size.</summary>
    public float Zoom { get; set; } = 1;

    internal override void Write(Report report, Stream stream)
    {
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>Report</title>\n</head>\n");
        // Zoom here only scales a 9-point font; in FastReport it scales the whole exported page.
        html.Append("<body style=\"font-family:Tahoma,Arial,sans-serif;font-size:")
            .Append((9 * Zoom).ToString("0.##", CultureInfo.InvariantCulture)).Append("pt\">\n");

        // Each selected page becomes one table with one row per text line, unlike FastReport,
        // whose HTML export keeps the page layout.
        foreach (var index in SelectedPages(report))
        {
            var page = report.PreparedPages[index];
            var columns = Math.Max(1, page.Lines.Max(line => (int?)line.Cells.Count) ?? 1);
            html.Append("<table style=\"width:100%;border-collapse:collapse;margin-bottom:2em\">\n");
            foreach (var line in page.Lines)
            {
                html.Append("<tr>");
                for (var i = 0; i < line.Cells.Count; i++)
                {
                    // The last cell of a short line (a title, a total) spans the remaining columns.
                    var span = i == line.Cells.Count - 1 ? columns - i : 1;
                    Cell(html, line.Cells[i], span);
                }
                html.Append("</tr>\n");
            }
            html.Append("</table>\n");
        }

        html.Append("</body>\n</html>\n");
        var bytes = Encoding.UTF8.GetBytes(html.ToString());
        stream.Write(bytes);
    }

    private static void Cell(StringBuilder html, PreparedCell cell, int span)
    {
        var source = cell.Source;
        html.Append("<td");
        if (span > 1)
            html.Append(" colspan=\"").Append(span).Append('"');
        html.Append(" style=\"padding:1px 3px;text-align:").Append(source.HorzAlign.ToString().ToLowerInvariant());
        if (source.Border.Lines == BorderLines.All)
            html.Append(";border:1px solid ").Append(Css(source.Border.Color));
        if (source.FillColor.A > 0)
            html.Append(";background:").Append(Css(source.FillColor));
        html.Append("\">")
            .Append(WebUtility.HtmlEncode(cell.Text).Replace("\n", "<br>"))
            .Append("</td>");
    }

    private static string Css(Color color) => $"#{color.R:x2}{color.G:x2}{color.B:x2}";
}
