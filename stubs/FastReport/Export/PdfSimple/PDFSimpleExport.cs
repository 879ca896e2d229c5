// Stand-in for the FastReport engine: writes the prepared pages as a minimal PDF, one line of
// Helvetica text per prepared line (cells joined by " | "), starting a new PDF page when full.
using System.Globalization;
using System.Text;
using FastReport.Utils;

namespace FastReport.Export.PdfSimple;

public class PDFSimpleExport : ExportBase
{
    private const float FontSize = 8;
    private const float Leading = 11;
    private const float PointsPerPixel = 72f / 96f;

    internal override void Write(Report report, Stream stream)
    {
        // Object 1 is the catalog, 2 the page tree, 3 the font; each PDF page then takes two
        // objects, the page and its content stream.
        var contents = new List<(float Width, float Height, string Text)>();
        foreach (var index in SelectedPages(report))
            contents.AddRange(Pages(report.PreparedPages[index]));

        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", contents.Select((_, i) => $"{4 + 2 * i} 0 R")) + $"] /Count {contents.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
        };
        for (var i = 0; i < contents.Count; i++)
        {
            var (width, height, text) = contents[i];
            objects.Add(Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width:0.##} {height:0.##}] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>"));
            objects.Add($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
        }

        // Every character written is a single byte (see Encode), so string lengths are byte counts.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append("xref\n0 ").Append(objects.Count + 1).Append('\n');
        pdf.Append("0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\n");
        pdf.Append("startxref\n").Append(xref).Append("\n%%EOF\n");

        stream.Write(Encoding.Latin1.GetBytes(pdf.ToString()));
    }

    /// <summary>Splits one prepared page into as many PDF pages as its lines need.</summary>
    private static IEnumerable<(float, float, string)> Pages(PreparedPage page)
    {
        var width = page.Size.Width * PointsPerPixel;
        var height = page.Size.Height * PointsPerPixel;
        var left = Points(page.Page.LeftMargin);
        var top = Points(page.Page.TopMargin);
        var usableWidth = width - left - Points(page.Page.RightMargin);
        var usableHeight = height - top - Points(page.Page.BottomMargin);

        // Helvetica averages a little over half an em per character; longer lines wrap.
        var maxChars = Math.Max(10, (int)(usableWidth / (FontSize * 0.55f)));
        var linesPerPage = Math.Max(1, (int)(usableHeight / Leading));

        var lines = page.Lines
            .Select(line => string.Join(" | ", line.Cells.Select(cell => cell.Text.ReplaceLineEndings(" ").Trim())))
            .SelectMany(text => text.Length == 0 ? [""] : text.Chunk(maxChars).Select(chunk => new string(chunk)))
            .ToList();

        var chunks = lines.Chunk(linesPerPage).ToList();
        if (chunks.Count == 0)
            chunks.Add([]);

        foreach (var chunk in chunks)
        {
            var text = new StringBuilder();
            text.Append(Invariant($"BT\n/F1 {FontSize:0.##} Tf\n{Leading:0.##} TL\n{left:0.##} {height - top - FontSize:0.##} Td\n"));
            foreach (var line in chunk)
                text.Append('(').Append(Encode(line)).Append(") Tj T*\n");
            text.Append("ET");
            yield return (width, height, text.ToString());
        }
    }

    private static float Points(float millimeters) => millimeters * Units.Millimeters * PointsPerPixel;

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Escapes a PDF string. Latin-1 letters (ë, ç, ...) are the same in WinAnsiEncoding; the euro
    /// sign is mapped, and anything else the font cannot show becomes '?'.
    /// </summary>
    private static string Encode(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (ch is '(' or ')' or '\\')
                result.Append('\\').Append(ch);
            else if (ch == '€')
                result.Append('\x80');
            else if (ch < ' ' || ch is > '~' and < '\xA0' || ch > '\xFF')
                result.Append('?');
            else
                result.Append(ch);
        }
        return result.ToString();
    }
}
