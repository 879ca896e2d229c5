/*
 * Shows a prepared FastReport one page at a time by exporting the current page to HTML and loading
 * it into a browser element, and also exports it to PDF, PNG or HTML, exports its rows to Excel,
 * and prints it. SetReport hands the control a report plus its rows and shows page 0, while
 * ShowMessage and DisposeReport release it. Page buttons, zoom changes and resizes all go through
 * RenderPage, which rebuilds the HTML stream and then refreshes button states through
 * UpdateControls. Chunk paging of the data rows is separate: the control only shows the chunk
 * indicator and raises events, leaving chunk loading to the handlers. Printing turns each page
 * into a 150 dpi PNG and scales it into the printer's printable area.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Bribefen.WPF.Views.Reports;

using FastReport;
using FastReport.Export.Html;
using FastReport.Export.Image;
using FastReport.Export.PdfSimple;
using System.Printing;
using System.Text;
using Bribefen.Domain.Models;

public partial class FastReportPreviewControl : UserControl
{
    /// <summary>
    /// Disposed by SetReport, ShowMessage and DisposeReport before it is replaced or cleared.
    /// </summary>
    private FastReport.Report? _report;
    /// <summary>
    /// Holds the HTML currently loaded in PageBrowser until the next render or reset disposes it.
    /// </summary>
    private MemoryStream? _previewHtmlStream;
    /// <summary>
    /// Zero-based index into the report's prepared pages, not the data chunk shown by
    /// SetDataPaging.
    /// </summary>
    private int _pageIndex;
    private string _title = "Raport";
    /// <summary>
    /// Together with _reportKind, used only for Excel export; an empty list or a null kind disables
    /// that button.
    /// </summary>
    private IReadOnlyList<ReportRow> _rows = Array.Empty<ReportRow>();
    private ReportKind? _reportKind;
    /// <summary>
    /// Browser width at the last render, so that PageBrowser_SizeChanged can skip changes smaller
    /// than 8 pixels.
    /// </summary>
    private double _lastRenderedWidth;

    /// <summary>
    /// Raised by the chunk buttons only; the control never changes the data chunk itself.
    /// </summary>
    public event EventHandler? PreviousDataPageRequested;
    public event EventHandler? NextDataPageRequested;

    /// <summary>
    /// Multiplier on top of fit-to-width, where 1 means the page fills the available width.
    /// </summary>
    private double _zoom = 1d;

    public FastReportPreviewControl()
    {
        InitializeComponent();
        // Starts in the empty state so that every button is disabled before a report arrives.
        ShowMessage();
    }

    public void SetReport(FastReport.Report report, string title, ReportKind kind, IReadOnlyList<ReportRow> rows)
    {
        // The previous preview stream is not disposed here; RenderPage disposes it once the new
        // page is built.
        _report?.Dispose();
        _report = report;
        _title = string.IsNullOrWhiteSpace(title) ? "Raport" : title;
        _reportKind = kind;
        _rows = rows;
        _pageIndex = 0;
        // If RenderPage fails or finds no pages, it calls ShowMessage, which disposes the report
        // that was just set.
        MessageText.Text = "";
        RenderPage();
    }

    /// <summary>
    /// Also serves as RenderPage's error path. It clears all report state and hides the page.
    /// </summary>
    public void ShowMessage(string text = "")
    {
        _report?.Dispose();
        _report = null;
        _reportKind = null;
        _rows = Array.Empty<ReportRow>();
        _pageIndex = 0;
        _previewHtmlStream?.Dispose();
        _previewHtmlStream = null;
        PageBorder.Visibility = Visibility.Collapsed;
        MessageText.Text = text;
        MessageText.Visibility = Visibility.Visible;
        UpdateControls();
    }

    /// <summary>
    /// Unlike ShowMessage, this leaves visibility, button states, rows and kind as they are.
    /// </summary>
    public void DisposeReport()
    {
        _report?.Dispose();
        _report = null;
        _previewHtmlStream?.Dispose();
        _previewHtmlStream = null;
    }

    public void SetDataPaging(int pageIndex, int pageCount, int totalRows)
    {
        // Example: pageIndex 0 and pageCount 3 show the bar, disable Previous, enable Next and
        // read "Pjesa 1/3". A pageCount of 1 or less hides the whole bar.
        var visibility = pageCount > 1 ? Visibility.Visible : Visibility.Collapsed;
        DataPageSeparator.Visibility = visibility;
        PreviousDataPageButton.Visibility = visibility;
        DataPageText.Visibility = visibility;
        NextDataPageButton.Visibility = visibility;
        PreviousDataPageButton.IsEnabled = pageIndex > 0;
        NextDataPageButton.IsEnabled = pageIndex < pageCount - 1;
        DataPageText.Text = $"Pjesa {pageIndex + 1}/{pageCount} ({totalRows:N0} rreshta)";
    }

    public void ClearDataPaging()
    {
        DataPageSeparator.Visibility = Visibility.Collapsed;
        PreviousDataPageButton.Visibility = Visibility.Collapsed;
        DataPageText.Visibility = Visibility.Collapsed;
        NextDataPageButton.Visibility = Visibility.Collapsed;
    }

    private void PreviousButton_Click(object sender, RoutedEventArgs e)
    {
        if (_pageIndex <= 0)
        {
            return;
        }

        _pageIndex--;
        RenderPage();
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        // With no report, or on the last prepared page, the click does nothing.
        if (_report is null || _pageIndex >= _report.PreparedPages.Count - 1)
        {
            return;
        }

        _pageIndex++;
        RenderPage();
    }

    private void PreviousDataPageButton_Click(object sender, RoutedEventArgs e)
        => PreviousDataPageRequested?.Invoke(this, EventArgs.Empty);

    private void NextDataPageButton_Click(object sender, RoutedEventArgs e)
        => NextDataPageRequested?.Invoke(this, EventArgs.Empty);

    private void ZoomCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The Tag is parsed with the invariant culture, so "1.5" means 1.5 whatever the system's
        // decimal separator is. An unparsable tag keeps the old zoom.
        if (ZoomCombo.SelectedItem is ComboBoxItem item &&
            double.TryParse(item.Tag?.ToString(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var zoom))
        {
            _zoom = zoom;
            // Zoom can be chosen before a report exists; it is then kept for the next render.
            if (_report is not null)
            {
                RenderPage();
            }
        }
    }

    private void PageBrowser_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Zero widths are ignored, and the 8-pixel threshold stops re-rendering on small size
        // changes.
        if (_report is not null && e.NewSize.Width > 0 &&
            Math.Abs(e.NewSize.Width - _lastRenderedWidth) >= 8)
        {
            RenderPage();
        }
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_report is null)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = SafeFileName(_title),
            DefaultExt = ".pdf",
            Filter = "PDF (*.pdf)|*.pdf|PNG image (*.png)|*.png|HTML (*.html)|*.html",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The extension decides the format, and anything other than .png or .html, including
            // an unknown extension, is written as PDF.
            switch (Path.GetExtension(dialog.FileName).ToLowerInvariant())
            {
                case ".png":
                    using (var export = new ImageExport())
                    {
                        export.ImageFormat = ImageExportFormat.Png;
                        // Each page is written as its own image file at 150 dpi.
                        export.SeparateFiles = true;
                        export.Resolution = 150;
                        _report.Export(export, dialog.FileName);
                    }
                    break;
                case ".html":
                    using (var export = new HTMLExport())
                    {
                        export.SinglePage = true;
                        export.EmbedPictures = true;
                        export.Navigator = true;
                        _report.Export(export, dialog.FileName);
                    }
                    break;
                default:
                    using (var export = new PDFSimpleExport())
                    {
                        _report.Export(export, dialog.FileName);
                    }
                    break;
            }

            MessageBox.Show("Raporti u eksportua.", "Raportet", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Eksportimi dështoi: " + ex.Message, "Raportet", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExcelExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Needs the kind and rows passed to SetReport, not just the prepared report.
        if (_report is null || _reportKind is not { } kind || _rows.Count <= 0)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = SafeFileName(_title),
            DefaultExt = ".xlsx",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The workbook is built from the raw rows and kind, not from the rendered pages.
            FastReportExcelExporter.Export(dialog.FileName, _title, kind, _rows);
            MessageBox.Show("Raporti u eksportua në Excel.", "Raportet", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Eksportimi në Excel dështoi: " + ex.Message, "Raportet", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (_report is null)
        {
            return;
        }

        try
        {
            var printDialog = new PrintDialog();
            // Landscape is only preselected; the user can change it in the dialog.
            printDialog.PrintTicket.PageOrientation = PageOrientation.Landscape;

            if (printDialog.ShowDialog() != true)
            {
                return;
            }

            // Pages are fitted to the printable area of the printer selected in the dialog.
            var paginator = new FastReportPaginator(_report,
                new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight));
            printDialog.PrintDocument(paginator, _title);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Printimi dështoi: " + ex.Message, "Raportet", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RenderPage()
    {
        // Also catches a report with zero prepared pages; ShowMessage then disposes it.
        if (_report is null || _report.PreparedPages.Count == 0)
        {
            ShowMessage("Nuk u gjet asnjë faqe.");
            return;
        }

        try
        {
            // Fits the page to the browser width less 16 pixels. Example: ActualWidth 816 and page
            // width 800 give 800/800 × _zoom; with _zoom 0.5 the HTML zoom is 0.5. It never goes
            // below 0.25.
            var availableWidth = Math.Max(1, PageBrowser.ActualWidth - 16);
            var reportPageWidth = Math.Max(1f, _report.PreparedPages.GetPageSize(_pageIndex).Width);
            var htmlZoom = (float)Math.Max(0.25, availableWidth / reportPageWidth * _zoom);
            var htmlPage = RenderHtmlPage(_report, _pageIndex, htmlZoom);
            // The old stream is replaced only after the new page exports, so a failed export
            // leaves it in place until ShowMessage disposes it.
            _previewHtmlStream?.Dispose();
            _previewHtmlStream = htmlPage;

            // The width is recorded before navigation so that later resize events compare against
            // this render.
            _lastRenderedWidth = PageBrowser.ActualWidth;
            PageBrowser.NavigateToStream(htmlPage);
            MessageText.Visibility = Visibility.Collapsed;
            PageBorder.Visibility = Visibility.Visible;
            UpdateControls();
        }
        catch (Exception ex)
        {
            ShowMessage("Faqja nuk mund të shfaqej: " + ex.Message);
        }
    }

    private void UpdateControls()
    {
        var pages = _report?.PreparedPages.Count ?? 0;
        // Each button is disabled with no pages, and Previous and Next also respect the first and
        // last page.
        PreviousButton.IsEnabled = pages > 0 && _pageIndex > 0;
        NextButton.IsEnabled = pages > 0 && _pageIndex < pages - 1;
        ExportButton.IsEnabled = pages > 0;
        ExcelExportButton.IsEnabled = pages > 0 && _reportKind is not null && _rows.Count > 0;
        PrintButton.IsEnabled = pages > 0;
        ZoomCombo.IsEnabled = pages > 0;
        PageText.Text = pages > 0 ? $"Faqja {_pageIndex + 1}/{pages}" : "";
    }

    /// <summary>
    /// Exports the single page given by its 1-based number as HTML with embedded pictures and no
    /// navigator. It then wraps the body content in a div of fixed width, centered with automatic
    /// margins.
    /// </summary>
    private static MemoryStream RenderHtmlPage(Report report, int pageIndex, float zoom)
    {
        var stream = new MemoryStream();
        using (var export = new HTMLExport())
        {
            export.PageRange = PageRange.PageNumbers;
            export.PageNumbers = (pageIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            export.SinglePage = true;
            export.EmbedPictures = true;
            export.Navigator = false;
            export.Layers = true;
            export.Wysiwyg = true;
            export.CenterAndWrapPages = false;
            export.ShowPageBorders = false;
            export.EnableMargins = false;
            export.Zoom = zoom;
            report.Export(export, stream);
        }

        // The export is read back as UTF-8 text so the body tags can be found.
        var html = Encoding.UTF8.GetString(stream.ToArray());
        var bodyStart = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
        var bodyEnd = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        // If either body tag is missing, the HTML is returned unwrapped.
        if (bodyStart >= 0 && bodyEnd > bodyStart)
        {
            bodyStart = html.IndexOf('>', bodyStart);
            if (bodyStart >= 0 && bodyStart < bodyEnd)
            {
                // Example: page width 595 at zoom 1.5 gives "892.5px".
                var width = report.PreparedPages.GetPageSize(pageIndex).Width * zoom;
                var wrapper = "<div style=\"position:relative;width:" +
                              width.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) +
                              "px;margin:0 auto;\">";
                // The closing tag goes in first at the later position, so the earlier insert index
                // stays valid.
                html = html.Insert(bodyEnd, "</div>");
                html = html.Insert(bodyStart + 1, wrapper);
            }
        }

        return new MemoryStream(Encoding.UTF8.GetBytes(html));
    }

    /// <summary>
    /// Renders one page as a PNG at the given resolution and loads it as a bitmap.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource RenderPageBitmap(Report report, int pageIndex, int resolution)
    {
        using var stream = new MemoryStream();
        using (var export = new ImageExport())
        {
            export.ImageFormat = ImageExportFormat.Png;
            export.PageRange = PageRange.PageNumbers;
            export.PageNumbers = (pageIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            export.SeparateFiles = false;
            export.Resolution = resolution;
            report.Export(export, stream);
        }

        stream.Position = 0;
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole image during EndInit, so the stream can be disposed when the
        // method returns. Freeze makes the bitmap read-only and usable from other threads.
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Serves the report's prepared pages to PrintDialog, rasterizing each page only when it is
    /// requested.
    /// </summary>
    private sealed class FastReportPaginator : DocumentPaginator
    {
        private readonly Report _report;
        public FastReportPaginator(Report report, Size pageSize)
        {
            _report = report;
            PageSize = pageSize;
        }

        /// <summary>
        /// The page count is fixed because the report's pages are already prepared.
        /// </summary>
        public override bool IsPageCountValid => true;
        public override int PageCount => _report.PreparedPages.Count;
        public override IDocumentPaginatorSource? Source => null;
        public override Size PageSize { get; set; }

        public override DocumentPage GetPage(int pageNumber)
        {
            if (pageNumber < 0 || pageNumber >= PageCount)
            {
                // Out-of-range requests get the standard empty page instead of an exception.
                return DocumentPage.Missing;
            }

            var bitmap = RenderPageBitmap(_report, pageNumber, 150);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(PageSize));
                // Leaves a 16-unit margin on each side. Example: a printable area of 1056×816 and
                // a 1754×1240 bitmap give a scale of min(1024/1754, 784/1240) ≈ 0.584, a size of
                // 1024×724, and an offset of x 16, y ≈ 46.
                var availableWidth = Math.Max(1, PageSize.Width - 32);
                var availableHeight = Math.Max(1, PageSize.Height - 32);
                var scale = Math.Min(availableWidth / bitmap.PixelWidth,
                    availableHeight / bitmap.PixelHeight);
                var width = bitmap.PixelWidth * scale;
                var height = bitmap.PixelHeight * scale;
                var x = (PageSize.Width - width) / 2;
                var y = (PageSize.Height - height) / 2;
                context.DrawImage(bitmap, new Rect(x, y, width, height));
            }

            return new DocumentPage(visual, PageSize, new Rect(PageSize), new Rect(PageSize));
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_' and trims the result, so
    /// "Shitjet 01/02" becomes "Shitjet 01_02". A blank result falls back to "Raport".
    /// </summary>
    private static string SafeFileName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var value = new string(title.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(value) ? "Raport" : value;
    }
}
