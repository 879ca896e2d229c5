// Stand-in for the FastReport engine: draws each prepared page's text lines (cells joined by " | ",
// as the PDF export writes them) top to bottom on a white page with WPF, and encodes it with WPF's
// PNG encoder. It is not a renderer: lines that do not fit on the page are cut off.
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FastReport.Utils;

namespace FastReport.Export.Image;

public enum ImageExportFormat
{
    Png
}

public class ImageExport : ExportBase
{
    // 8 points on 11-point lines, as the PDF export, in pixels at 96 per inch.
    private const double FontSize = 8 * 96 / 72.0;
    private const double Leading = 11 * 96 / 72.0;

    public ImageExportFormat ImageFormat { get; set; }

    /// <summary>
    /// Writing to a file: one file per page, the first page in the given file and page N in
    /// "name.N.png" beside it. Otherwise, and always when writing to a stream, the selected pages
    /// go into one image, one below the other.
    /// </summary>
    public bool SeparateFiles { get; set; }

    /// <summary>Dots per inch.</summary>
    public int Resolution { get; set; } = 96;

    internal override void Write(Report report, Stream stream)
    {
        var pages = SelectedPages(report);
        if (pages.Count > 0)
            WritePng(stream, pages.Select(index => report.PreparedPages[index]).ToList());
    }

    internal override void Write(Report report, string fileName)
    {
        if (!SeparateFiles)
        {
            base.Write(report, fileName);
            return;
        }

        var pages = SelectedPages(report);
        for (var i = 0; i < pages.Count; i++)
        {
            var path = i == 0
                ? fileName
                : Path.Combine(Path.GetDirectoryName(fileName) ?? "",
                    $"{Path.GetFileNameWithoutExtension(fileName)}.{pages[i] + 1}{Path.GetExtension(fileName)}");
            using var stream = File.Create(path);
            WritePng(stream, [report.PreparedPages[pages[i]]]);
        }
    }

    /// <summary>Draws the pages one below the other in pixels at 96 per inch, then encodes them at Resolution.</summary>
    private void WritePng(Stream stream, IReadOnlyList<PreparedPage> pages)
    {
        var visual = new DrawingVisual();
        var typeface = new Typeface("Arial");
        double width = 0, top = 0;
        using (var drawing = visual.RenderOpen())
        {
            foreach (var page in pages)
            {
                var area = new Rect(0, top, page.Size.Width, page.Size.Height);
                drawing.DrawRectangle(Brushes.White, null, area);
                drawing.PushClip(new RectangleGeometry(area));
                var left = page.Page.LeftMargin * Units.Millimeters;
                var y = top + page.Page.TopMargin * Units.Millimeters;
                foreach (var line in page.Lines)
                {
                    var text = new FormattedText(
                        string.Join(" | ", line.Cells.Select(cell => cell.Text.ReplaceLineEndings(" ").Trim())),
                        CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, Brushes.Black, 1)
                    {
                        MaxTextWidth = Math.Max(1, page.Size.Width - left - page.Page.RightMargin * Units.Millimeters)
                    };
                    drawing.DrawText(text, new Point(left, y));
                    y += Math.Max(text.Height, Leading);
                }
                drawing.Pop();
                width = Math.Max(width, page.Size.Width);
                top += page.Size.Height;
            }
        }

        var dpi = Math.Max(1, Resolution);
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Round(width * dpi / 96)),
            Math.Max(1, (int)Math.Round(top * dpi / 96)), dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(stream);
    }
}
