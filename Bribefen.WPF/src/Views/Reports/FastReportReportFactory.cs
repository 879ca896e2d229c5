/*
 * Turns a list of ReportRow values into a prepared FastReport report laid out for one ReportKind.
 * Create asks ColumnsFor for the column list, lets RowsFor reshape the rows, and BuildData
 * flattens them into a DataTable of preformatted strings registered under the name "Rows". The
 * same column list then sizes the repeating header and the bound data cells, so table column C{i}
 * and cell i always describe the same column. Title, summary and page footer bands are added
 * around the data. SummaryFor supplies the summary line from the unreshaped rows, and Prepare
 * renders everything before the report is returned.
 */
using FastReport;
using FastReport.Data;
using FastReport.Utils;
using System.Data;
using System.Drawing;
using Bribefen.Domain.Models;

namespace Bribefen.WPF.Views.Reports;

/// <summary>
/// Holds no state: every call to Create builds a new Report, DataTable and set of bands, so nothing
/// is shared between calls.
/// </summary>
internal static class FastReportReportFactory
{
    /// <summary>
    /// Returns a report that is already prepared; the caller owns it and is responsible for
    /// disposing it. Empty rows still yield a report: the data table has no rows and the data band
    /// prints nothing, while the title, header, summary and footer still appear and the summary
    /// shows zero sums.
    /// </summary>
    public static Report Create(
        CompanyInfo company,
        string title,
        IReadOnlyList<ReportRow> rows,
        DateTime from,
        DateTime to,
        ReportKind kind,
        string branch,
        string operatorName)
    {
        // Computed once and handed to BuildData, AddColumnHeader and the row builders, which all
        // rely on its order: the value of column i lands in table column C{i}, and cell i binds to
        // [Rows.C{i}].
        var columns = ColumnsFor(kind);
        // For ProfitSummary, RowsFor collapses the input to one aggregate row; for every other
        // kind the rows pass through unchanged. kind is also passed so that BuildData knows
        // whether to fill GroupKey.
        var data = BuildData(RowsFor(kind, rows), columns, kind);

        var report = new Report();
        // Every expression below uses this registered name: the cells bind to [Rows.C{i}], the
        // group condition to [Rows.GroupKey] and the total to [Rows.Amount], so all of them must
        // change together.
        report.RegisterData(data, "Rows");
        // Enables the registered source so that the data bands built below can iterate it; AddRows
        // and AddPaymentRows each look it up again by the same name.
        report.GetDataSource("Rows").Enabled = true;

        // FastReport page margins are given in millimetres, and Landscape swaps the paper width
        // and height so that the many columns get the long side of the sheet.
        var page = new ReportPage
        {
            Name = "ReportPage",
            Landscape = true,
            LeftMargin = 8,
            RightMargin = 8,
            TopMargin = 8,
            BottomMargin = 8
        };
        report.Pages.Add(page);

        // Band object positions are in FastReport pixels, so the printable width is converted from
        // millimetres. 281 mm is a 297 mm landscape width minus the two 8 mm side margins, and at
        // Units.Millimeters of 3.78 pixels per millimetre that is about 1062 pixels. Every band's
        // text spans this full width.
        var width = Units.Millimeters * 281f;

        // Title, page header, summary and page footer are fixed slots on the page, so the order of
        // these calls does not change where they print; only the data or group band is added to
        // page.Bands.
        AddTitle(page, company, title, from, to, branch, width);
        AddColumnHeader(page, columns, width);
        // SalesByPayment replaces the flat data band with a grouped layout. The other kinds never get
        // group headers or subtotals.
        if (kind == ReportKind.SalesByPayment)
            AddPaymentRows(report, page, columns, width);
        else
            AddRows(report, page, columns, width);
        // The summary is computed from the original rows, not the adjusted ones. That difference
        // only matters for ProfitSummary, where the row set is collapsed to one aggregate row
        // and SummaryFor returns an empty string anyway.
        AddSummary(page, SummaryFor(kind, rows), operatorName, width);
        AddPageFooter(page, width);

        // Prepare runs the engine over the registered data to build the printable pages and
        // reports success as a bool. On a false result the report is disposed before throwing, so
        // a failed call leaves nothing for the caller to clean up.
        if (!report.Prepare())
        {
            report.Dispose();
            throw new InvalidOperationException("FastReport nuk mundi ta përgatisë raportin.");
        }

        return report;
    }

    /// <summary>
    /// Flattens the rows into a DataTable whose first columns C0..Cn-1 hold the display text from
    /// each column's Value function, followed by GroupKey and Amount. Because formatting happens
    /// here, the cells only print strings, and Money and Quantity have already turned zeros into
    /// blanks. Only Amount keeps a numeric type, which the payment group total needs. With no rows,
    /// the table has its columns but no rows.
    /// </summary>
    private static DataTable BuildData(IReadOnlyList<ReportRow> rows, IReadOnlyList<ReportColumn> columns, ReportKind kind)
    {
        var table = new DataTable("Rows");
        // Naming by position keeps header text, with its spaces, accents and line breaks, out of
        // the binding expressions; the data cells bind back with the same C{index} pattern.
        for (var i = 0; i < columns.Count; i++)
            table.Columns.Add($"C{i}", typeof(string));
        table.Columns.Add("GroupKey", typeof(string));
        table.Columns.Add("Amount", typeof(decimal));

        foreach (var row in rows)
        {
            // Two extra slots follow the column values. For the four SalesByPayment columns the
            // array is [C0, C1, C2, C3, GroupKey, Amount], so values[^2] and values[^1] address
            // indices 4 and 5, matching the order in which the columns were added above.
            var values = new object[columns.Count + 2];
            for (var i = 0; i < columns.Count; i++)
                values[i] = columns[i].Value(row);
            // GroupKey is filled only for SalesByPayment, where it drives the group header condition;
            // every other kind stores an empty string so the table keeps one fixed shape for all
            // kinds.
            values[^2] = kind == ReportKind.SalesByPayment ? row.Subjekti : "";
            // Amount always takes VleraMeTvsh as a decimal, whatever the kind; only the
            // SalesByPayment group total reads it.
            values[^1] = row.VleraMeTvsh;
            table.Rows.Add(values);
        }

        return table;
    }

    /// <summary>
    /// Builds the title band, which prints once at the start of the report. Its five text lines are
    /// stacked by hand: tops 0, 24, 40, 56 and 80 with heights 24, 16, 16, 24 and 18 end at 98
    /// pixels, inside the band's 28 mm of about 106 pixels. Moving or enlarging a line means
    /// adjusting the later tops and possibly the band height.
    /// </summary>
    private static void AddTitle(ReportPage page, CompanyInfo company, string title, DateTime from, DateTime to, string branch, float width)
    {
        page.ReportTitle = new ReportTitleBand
        {
            Name = "ReportTitle",
            Height = Units.Millimeters * 28f
        };

        AddText(page.ReportTitle, company.KOMPANIA, 0, 0, width, 24, 16, true, HorzAlign.Center);
        // Trim strips only the outer whitespace of the joined line, so the labels stay when a part
        // is empty: with an empty Tel the line ends in "Tel:", and with an empty Adresa it starts
        // with "Tel:".
        AddText(page.ReportTitle, $"{company.Adresa}   Tel: {company.Tel}".Trim(), 0, 24, width, 16, 8, alignment: HorzAlign.Center);
        AddText(page.ReportTitle, $"NRB: {company.NR_BIZNESIT}   NRTVSH: {company.NRTVSH}".Trim(), 0, 40, width, 16, 8, alignment: HorzAlign.Center);
        AddText(page.ReportTitle, title, 0, 56, width, 24, 14, true, HorzAlign.Center);
        // In the dd/MM/yyyy pattern the / stands for the current culture's date separator, so the
        // printed separator can differ from a slash. Only the date parts are printed, and any time
        // of day in from and to is dropped.
        AddText(page.ReportTitle, $"Prej: {from:dd/MM/yyyy}     Deri: {to:dd/MM/yyyy}     Filjala / Projekti: {branch}", 0, 80, width, 18, 9, alignment: HorzAlign.Center);
    }

    /// <summary>
    /// A page header band repeats at the top of every printed page, so long reports keep their
    /// column titles on each page.
    /// </summary>
    private static void AddColumnHeader(ReportPage page, IReadOnlyList<ReportColumn> columns, float width)
    {
        page.PageHeader = new PageHeaderBand
        {
            Name = "PageHeader",
            Height = 36
        };
        // Header cells ignore the index and show only each column's Header; a line break inside a
        // header, as in "Nr. Faturës\nDUD", splits it onto two lines.
        AddCells(page.PageHeader, columns, width, column => column.Header, header: true);
    }

    /// <summary>
    /// Flat layout used for every kind except SalesByPayment: one DataBand that prints once per
    /// table row.
    /// </summary>
    private static void AddRows(Report report, ReportPage page, IReadOnlyList<ReportColumn> columns, float width)
    {
        var data = new DataBand
        {
            Name = "DataRows",
            Height = 22,
            CanGrow = true,
            DataSource = report.GetDataSource("Rows")
        };
        page.Bands.Add(data);
        // Cell i binds to [Rows.C{i}], the table column that BuildData filled from the same column
        // i, so layout and data stay aligned as long as both come from one list.
        AddCells(data, columns, width, (_, index) => $"[Rows.C{index}]", header: false);
    }

    /// <summary>
    /// Grouped layout: a group header shows each GroupKey value, the data band lists that group's
    /// rows, and a group footer prints the sum of Amount for the group. The data band hangs off the
    /// group through group.Data instead of page.Bands, which is how FastReport nests a data band
    /// inside a group.
    /// </summary>
    private static void AddPaymentRows(Report report, ReportPage page, IReadOnlyList<ReportColumn> columns, float width)
    {
        // Rows are grouped on the value of [Rows.GroupKey], which BuildData fills from Subjekti
        // for this kind only. KeepTogether asks the engine to keep a group's rows on one page when
        // they fit.
        var group = new GroupHeaderBand
        {
            Name = "PaymentGroup",
            Height = 27,
            Condition = "[Rows.GroupKey]",
            KeepTogether = true
        };
        page.Bands.Add(group);
        // The header text is itself the binding expression, so each group title prints that
        // group's GroupKey value in bold 10 pt.
        AddText(group, "[Rows.GroupKey]", 0, 3, width, 22, 10, true);

        var data = new DataBand
        {
            Name = "DataRows",
            Height = 22,
            CanGrow = true,
            DataSource = report.GetDataSource("Rows")
        };
        group.Data = data;
        AddCells(data, columns, width, (_, index) => $"[Rows.C{index}]", header: false);

        group.GroupFooter = new GroupFooterBand { Name = "PaymentGroupFooter", Height = 24 };
        // The total sums the numeric Amount column rather than the formatted text in the cells.
        // Evaluator adds each printed data row, PrintOn places the value in the footer, and
        // ResetAfterPrint zeroes it after each footer so that every group starts from 0: rows of
        // 40 and 60 in one group print 100, and the next group counts from 0 again.
        report.Dictionary.Totals.Add(new Total
        {
            Name = "PaymentGroupTotal",
            TotalType = TotalType.Sum,
            Expression = "[Rows.Amount]",
            Evaluator = data,
            PrintOn = group.GroupFooter,
            ResetAfterPrint = true
        });
        // [PaymentGroupTotal] refers to the total by its Name, so renaming the total requires
        // changing this text as well.
        AddText(group.GroupFooter, "Totali: [PaymentGroupTotal]", 0, 2, width, 20, 9, true, HorzAlign.Right);
    }

    /// <summary>
    /// The report summary prints once after the last data row; KeepWithData keeps it on the same
    /// page as that row rather than letting it move alone onto a new page.
    /// </summary>
    private static void AddSummary(ReportPage page, string summary, string operatorName, float width)
    {
        page.ReportSummary = new ReportSummaryBand
        {
            Name = "ReportSummary",
            Height = 46,
            KeepWithData = true
        };
        AddText(page.ReportSummary, summary, 0, 4, width, 20, 9, true, HorzAlign.Right);
        // operatorName is concatenated as is; a null value prints only the label, since string
        // concatenation treats null as empty.
        AddText(page.ReportSummary, "Përgatiti: " + operatorName, 0, 26, width, 18, 9);
    }

    /// <summary>
    /// The footer prints on every page; [Page#] and [TotalPages#] are FastReport system variables
    /// that are filled in for each page during Prepare.
    /// </summary>
    private static void AddPageFooter(ReportPage page, float width)
    {
        page.PageFooter = new PageFooterBand
        {
            Name = "PageFooter",
            Height = 22
        };
        AddText(page.PageFooter, "Faqja [Page#] / [TotalPages#]", 0, 2, width, 18, 8, alignment: HorzAlign.Right);
    }

    /// <summary>
    /// Adapter for callers that need only the column, such as the header; it forwards to the
    /// indexed overload and ignores the index.
    /// </summary>
    private static void AddCells(BandBase band, IReadOnlyList<ReportColumn> columns, float width, Func<ReportColumn, string> text, bool header)
    {
        AddCells(band, columns, width, (column, _) => text(column), header);
    }

    /// <summary>
    /// Lays the columns out left to right across the full width in proportion to their Weight, so
    /// weights are relative shares with no unit. Cells take the band's full height and the header
    /// or data styling chosen by the header flag. With an empty column list the loop never runs, so
    /// the zero total weight is never used as a divisor.
    /// </summary>
    private static void AddCells(BandBase band, IReadOnlyList<ReportColumn> columns, float width, Func<ReportColumn, int, string> text, bool header)
    {
        var weight = columns.Sum(column => column.Weight);
        var left = 0f;
        for (var i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            // The last cell takes whatever width remains instead of its own share; this absorbs
            // float rounding so that the row ends exactly at width. For ProfitSummary, with
            // weights 170, 170 and 120 (total 460) on 1062.18 pixels, the first two cells get
            // about 392.54 each and the last gets the remaining 277.09.
            var cellWidth = i == columns.Count - 1 ? width - left : width * column.Weight / weight;
            // Header cells are 7.5 pt bold and always centred; data cells are 7 pt regular and use
            // the column's own Alignment.
            var cell = AddText(band, text(column, i), left, 0, cellWidth, band.Height, header ? 7.5f : 7f, header, header ? HorzAlign.Center : column.Alignment);
            cell.Border.Lines = BorderLines.All;
            cell.Border.Color = Color.Gray;
            cell.FillColor = header ? Color.Gainsboro : Color.White;
            cell.VertAlign = VertAlign.Center;
            cell.WordWrap = true;
            // CanGrow together with WordWrap lets a long value wrap and make its cell taller than
            // the band; the data bands also set CanGrow so that the whole row grows with it.
            cell.CanGrow = true;
            left += cellWidth;
        }
    }

    /// <summary>
    /// Creates one text object at a pixel position inside the band, in Tahoma at the given point
    /// size, and adds it to the band. A null text becomes an empty string. The object is returned
    /// so that AddCells can add borders, fill and growth settings.
    /// </summary>
    private static TextObject AddText(
        BandBase band,
        string text,
        float left,
        float top,
        float width,
        float height,
        float size,
        bool bold = false,
        HorzAlign alignment = HorzAlign.Left)
    {
        var cell = new TextObject
        {
            Bounds = new RectangleF(left, top, width, height),
            Text = text ?? "",
            Font = new Font("Tahoma", size, bold ? FontStyle.Bold : FontStyle.Regular),
            HorzAlign = alignment,
            VertAlign = VertAlign.Center
        };
        band.Objects.Add(cell);
        return cell;
    }

    /// <summary>
    /// Maps each ReportKind to its ordered column list: header text, relative width weight, a
    /// function that formats one row, and alignment. Checks run in order and the first match
    /// returns; any kind not listed falls through to the general 14-column layout at the end. Row
    /// properties carry different figures per kind, so Rabati feeds "Eksportet" in SalesJournal but
    /// "Vendor\npa TVSH" in PurchaseJournal. SummaryFor's sums for a kind must therefore read the
    /// same properties as its columns.
    /// </summary>
    internal static IReadOnlyList<ReportColumn> ColumnsFor(ReportKind kind)
    {
        // The first column shows Subjekti, the same value BuildData stores in GroupKey for the
        // group header; Shifra has no column here, but SummaryFor uses it to split cash from card.
        if (kind == ReportKind.SalesByPayment)
            return
            [
                new ReportColumn("Lloji i pagesës", 190, row => row.Subjekti),
                new ReportColumn("Data", 90, row => row.DataText, HorzAlign.Center),
                new ReportColumn("Nr. Faturës", 100, row => row.Dokumenti, HorzAlign.Center),
                new ReportColumn("Vlera", 100, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        // Each money column here has a matching sum in SummaryFor's SalesJournal line:
        // VleraMeTvsh, VleraPaTvsh, Rabati, Cmimi with CmimiPaRabat, and ExtraRabati with Tvsh.
        if (kind == ReportKind.SalesJournal)
            return
            [
                new ReportColumn("Data", 62, r => r.DataText, HorzAlign.Center),
                new ReportColumn("Nr. faturës", 76, r => r.Dokumenti, HorzAlign.Center),
                new ReportColumn("Blerësi", 235, r => r.Subjekti),
                new ReportColumn("NRF", 92, r => r.Barkodi),
                new ReportColumn("Total shitjet", 92, r => Money(r.VleraMeTvsh), HorzAlign.Right),
                new ReportColumn("Shitjet e\npërjashtuara", 92, r => Money(r.VleraPaTvsh), HorzAlign.Right),
                new ReportColumn("Eksportet", 82, r => Money(r.Rabati), HorzAlign.Right),
                new ReportColumn("Baza 8%", 78, r => Money(r.Cmimi), HorzAlign.Right),
                new ReportColumn("TVSH 8%", 72, r => Money(r.CmimiPaRabat), HorzAlign.Right),
                new ReportColumn("Baza 18%", 82, r => Money(r.ExtraRabati), HorzAlign.Right),
                new ReportColumn("TVSH 18%", 76, r => Money(r.Tvsh), HorzAlign.Right)
            ];

        // Three columns are the fixed text "0.00" rather than going through Money, so they print
        // "0.00" on every row while other zero amounts print blank. The invoice column combines
        // two properties through PurchaseInvoiceAndDud.
        if (kind == ReportKind.PurchaseJournal)
            return
            [
                new ReportColumn("Nr", 28, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Data", 54, row => row.DataText, HorzAlign.Center),
                new ReportColumn("Nr. Faturës\nDUD", 100, PurchaseInvoiceAndDud),
                new ReportColumn("Furnitori", 170, row => row.Subjekti),
                new ReportColumn("NRF", 62, row => row.Validimi),
                new ReportColumn("NRTVSH", 62, row => row.Njesia),
                new ReportColumn("Blerjet/importet\npa TVSH", 74, row => Money(row.VleraPaTvsh), HorzAlign.Right),
                new ReportColumn("Investive\npa TVSH", 74, _ => "0.00", HorzAlign.Right),
                new ReportColumn("Jo e zbritshme\nme TVSH", 74, _ => "0.00", HorzAlign.Right),
                new ReportColumn("Investive jo\ne zbritshme", 74, _ => "0.00", HorzAlign.Right),
                new ReportColumn("Import\npa TVSH", 66, row => Money(row.Cmimi), HorzAlign.Right),
                new ReportColumn("TVSH\nimport", 66, row => Money(row.CmimiPaRabat), HorzAlign.Right),
                new ReportColumn("Vendor\npa TVSH", 66, row => Money(row.Rabati), HorzAlign.Right),
                new ReportColumn("TVSH\nvendor", 66, row => Money(row.ExtraRabati), HorzAlign.Right)
            ];

        // ExpenseJournal and InvestmentsJournal share this layout and differ only in the third
        // column's header. The "TVSH %" column formats Tvsh with Money, so a rate of 18 prints
        // with two decimals and a rate of 0 prints blank.
        if (kind is ReportKind.ExpenseJournal or ReportKind.InvestmentsJournal)
        {
            var docHeader = kind == ReportKind.InvestmentsJournal ? "Nr. investimit" : "Nr. shpenzimit";
            return
            [
                new ReportColumn("Nr", 28, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Data", 58, row => row.DataText, HorzAlign.Center),
                new ReportColumn(docHeader, 72, row => row.Dokumenti, HorzAlign.Center),
                new ReportColumn("Partneri", 145, row => row.Subjekti),
                new ReportColumn("Lloji", 120, row => row.Emertimi),
                new ReportColumn("Përshkrimi", 205, row => row.Barkodi),
                new ReportColumn("TVSH %", 52, row => Money(row.Tvsh), HorzAlign.Right),
                new ReportColumn("Pa TVSH", 78, row => Money(row.VleraPaTvsh), HorzAlign.Right),
                new ReportColumn("TVSH", 70, row => Money(row.TvshVlera), HorzAlign.Right),
                new ReportColumn("Vlera", 78, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];
        }

        // These columns run on the single aggregate row that RowsFor builds for this kind, so the
        // three cells show grand totals. Percentage prints "0.00 %" instead of a blank when there
        // is nothing to divide by.
        if (kind == ReportKind.ProfitSummary)
            return
            [
                new ReportColumn("Qarkullimi", 170, row => Money(row.VleraMeTvsh), HorzAlign.Right),
                new ReportColumn("Fitimi", 170, row => Money(row.TvshVlera), HorzAlign.Right),
                new ReportColumn("Fitimi %", 120, row => Percentage(row), HorzAlign.Right)
            ];

        if (kind == ReportKind.TopList)
            return
            [
                new ReportColumn("Nr", 32, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Shifra", 70, row => Number(row.Shifra), HorzAlign.Right),
                new ReportColumn("Barkodi", 125, row => row.Barkodi),
                new ReportColumn("Emërtimi", 390, row => row.Emertimi),
                new ReportColumn("Sasia", 85, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Vlera", 100, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        if (kind == ReportKind.CustomerObligations)
            return
            [
                new ReportColumn("Nr", 35, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Blerësi", 360, row => row.Subjekti),
                new ReportColumn("Obligimi", 120, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        if (kind == ReportKind.SupplierObligations)
            return
            [
                new ReportColumn("Nr", 35, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Furnitori", 360, row => row.Subjekti),
                new ReportColumn("Obligimi", 120, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        // This layout puts Subjekti under the "Ora" header, centred like the document number.
        if (kind == ReportKind.ReceiptSales)
            return
            [
                new ReportColumn("Nr", 35, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Nr. Paragonit", 150, row => row.Dokumenti, HorzAlign.Center),
                new ReportColumn("Ora", 90, row => row.Subjekti, HorzAlign.Center),
                new ReportColumn("Vlera pa TVSH", 120, row => Money(row.VleraPaTvsh), HorzAlign.Right),
                new ReportColumn("Vlera", 120, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        if (kind is ReportKind.CashSummary or ReportKind.Cash)
        {
            // The cash summary and Cash reports share one layout. Only Cash adds a date column
            // after Nr, so the index of every later column shifts by one between the two.
            var columns = new List<ReportColumn>
            {
                new ReportColumn("Nr", 35, row => row.Nr.ToString(), HorzAlign.Right)
            };
            // Adding the date column conditionally keeps the rest of the list shared; because
            // BuildData and the cells bind by position, the Cash table simply gets one more C
            // column.
            if (kind == ReportKind.Cash)
                columns.Add(new ReportColumn("Data", 85, row => row.DataText, HorzAlign.Center));
            columns.Add(new ReportColumn("Subjekti", 330, row => row.Subjekti));
            columns.Add(new ReportColumn("Njësia", 140, row => row.Dyqani));
            // The three money columns read VleraPaTvsh, TvshVlera and VleraMeTvsh, the same
            // properties that SummaryFor totals as Hyrje, Dalje and Gjendja for both kinds.
            columns.Add(new ReportColumn("Hyrja e parasë", 110, row => Money(row.VleraPaTvsh), HorzAlign.Right));
            columns.Add(new ReportColumn("Dalja e parasë", 110, row => Money(row.TvshVlera), HorzAlign.Right));
            columns.Add(new ReportColumn("Gjendja", 110, row => Money(row.VleraMeTvsh), HorzAlign.Right));
            return columns;
        }

        // Barkodi goes under "Prej njësisë" and Subjekti under "Në njësinë"; SummaryFor totals
        // Sasia and VleraMeTvsh for this kind.
        if (kind == ReportKind.TransfersBook)
            return
            [
                new ReportColumn("Nr", 32, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Data", 80, row => row.DataText, HorzAlign.Center),
                new ReportColumn("Nr. transferit", 105, row => row.Dokumenti, HorzAlign.Center),
                new ReportColumn("Prej njësisë", 170, row => row.Barkodi),
                new ReportColumn("Në njësinë", 170, row => row.Subjekti),
                new ReportColumn("Sasia", 85, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Çmimi i shitjes", 100, row => Money(row.Cmimi), HorzAlign.Right),
                new ReportColumn("Vlera", 105, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        if (kind == ReportKind.ExecutionsBook)
            return
            [
                new ReportColumn("Nr", 35, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Data", 85, row => row.DataText, HorzAlign.Center),
                new ReportColumn("Nr. ekzekutimit", 115, row => row.Dokumenti, HorzAlign.Center),
                new ReportColumn("Projekti", 220, row => row.Subjekti),
                new ReportColumn("Komenti", 330, row => row.Emertimi),
                new ReportColumn("Vlera", 110, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        // StockOrderList and ProductsSoldList share one layout. Cmimi is formatted with Quantity
        // here, with three decimals rather than two, matching SummaryFor, which totals Cmimi with
        // N3 for these kinds.
        if (kind is ReportKind.StockOrderList or ReportKind.ProductsSoldList)
            return
            [
                new ReportColumn("Nr", 30, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Barkodi", 125, row => row.Barkodi),
                new ReportColumn("Shifra", 65, row => Number(row.Shifra), HorzAlign.Right),
                new ReportColumn("Emërtimi", 300, row => row.Emertimi),
                new ReportColumn("Njësia", 95, row => row.Dyqani),
                new ReportColumn("Stoku", 70, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Shitja", 70, row => Quantity(row.Cmimi), HorzAlign.Right),
                new ReportColumn("Baza", 75, row => Money(row.CmimiPaRabat), HorzAlign.Right),
                new ReportColumn("Çmimi i shitjes", 95, row => Money(row.Rabati), HorzAlign.Right)
            ];

        // Hyrje and Dalje are quantities carried in Rabati and ExtraRabati and formatted with
        // Quantity; StockDated uses the same mapping, and SummaryFor's StockDated line sums those
        // properties.
        if (kind == ReportKind.DatedStockValue)
            return
            [
                new ReportColumn("Nr", 28, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Shifra", 58, row => Number(row.Shifra), HorzAlign.Right),
                new ReportColumn("Emërtimi", 315, row => row.Emertimi),
                new ReportColumn("Hyrje", 70, row => Quantity(row.Rabati), HorzAlign.Right),
                new ReportColumn("Dalje", 70, row => Quantity(row.ExtraRabati), HorzAlign.Right),
                new ReportColumn("Gjendja", 74, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Baza", 70, row => Money(row.CmimiPaRabat), HorzAlign.Right),
                new ReportColumn("Vlera", 85, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        if (kind == ReportKind.StockValue)
            return
            [
                new ReportColumn("Nr", 28, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Shifra", 58, row => Number(row.Shifra), HorzAlign.Right),
                new ReportColumn("Barkodi", 115, row => row.Barkodi),
                new ReportColumn("Emërtimi", 330, row => row.Emertimi),
                new ReportColumn("Gjendja", 78, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Baza", 72, row => Money(row.CmimiPaRabat), HorzAlign.Right),
                new ReportColumn("Vlera", 88, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        // One layout serves two kinds: only the second column's header changes, and its value is
        // Emertimi for both.
        if (kind is ReportKind.StockByGroup or ReportKind.StockByGeneric)
            return
            [
                new ReportColumn("Nr", 36, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn(kind == ReportKind.StockByGeneric ? "Klasifikatori" : "Grupi", 390, row => row.Emertimi),
                new ReportColumn("Stoku", 120, row => Quantity(row.Sasia), HorzAlign.Right)
            ];

        // The four stock filters share this layout; the "Min." column formats Rabati as a
        // quantity.
        if (kind is ReportKind.StockAll or ReportKind.StockPositive or ReportKind.StockNegative or ReportKind.StockMissing)
            return
            [
                new ReportColumn("Nr", 28, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Shifra", 58, row => Number(row.Shifra), HorzAlign.Right),
                new ReportColumn("Emërtimi", 255, row => row.Emertimi),
                new ReportColumn("Grupi", 120, row => row.Lloji),
                new ReportColumn("Furnitori", 145, row => row.Subjekti),
                new ReportColumn("Stoku", 65, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Baza", 65, row => Money(row.CmimiPaRabat), HorzAlign.Right),
                new ReportColumn("Çmimi", 65, row => Money(row.Cmimi), HorzAlign.Right),
                new ReportColumn("Min.", 55, row => Quantity(row.Rabati), HorzAlign.Right)
            ];

        if (kind == ReportKind.PurchaseEntries)
            return
            [
                new ReportColumn("Nr", 28, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Data", 70, row => row.DataText, HorzAlign.Center),
                new ReportColumn("Dokumenti", 85, row => row.Dokumenti),
                new ReportColumn("Shifra", 58, row => Number(row.Shifra), HorzAlign.Right),
                new ReportColumn("Barkodi", 105, row => row.Barkodi),
                new ReportColumn("Emërtimi", 265, row => row.Emertimi),
                new ReportColumn("Sasia", 62, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Baza", 65, row => Money(row.CmimiPaRabat), HorzAlign.Right),
                new ReportColumn("Çmimi", 65, row => Money(row.Cmimi), HorzAlign.Right),
                new ReportColumn("Vlera", 75, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        if (kind == ReportKind.ExpiryDates)
            return
            [
                new ReportColumn("Nr", 32, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Skadenca", 90, row => row.DataText, HorzAlign.Center),
                new ReportColumn("Shifra", 65, row => Number(row.Shifra), HorzAlign.Right),
                new ReportColumn("Emërtimi", 350, row => row.Emertimi),
                new ReportColumn("Grupi", 180, row => row.Lloji),
                new ReportColumn("Sasia", 85, row => Quantity(row.Sasia), HorzAlign.Right)
            ];

        if (kind is ReportKind.ProductionClosed or ReportKind.ProductionInProgress)
            return
            [
                new ReportColumn("Nr", 32, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Nr. Prodhimit", 100, row => row.Dokumenti, HorzAlign.Center),
                new ReportColumn("Shifra", 65, row => Number(row.Shifra), HorzAlign.Right),
                new ReportColumn("Emërtimi", 310, row => row.Emertimi),
                new ReportColumn("Njësia", 70, row => row.Njesia),
                new ReportColumn("Sasia", 75, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Kosto", 75, row => Money(row.CmimiPaRabat), HorzAlign.Right),
                new ReportColumn("Çmimi", 75, row => Money(row.Cmimi), HorzAlign.Right),
                new ReportColumn("Vlera", 90, row => Money(row.VleraPaTvsh), HorzAlign.Right)
            ];

        if (kind == ReportKind.StockDated)
            return
            [
                new ReportColumn("Nr", 30, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Barkodi", 120, row => row.Barkodi),
                new ReportColumn("Shifra", 65, row => Number(row.Shifra), HorzAlign.Right),
                new ReportColumn("Emërtimi", 315, row => row.Emertimi),
                new ReportColumn("Hyrje", 75, row => Quantity(row.Rabati), HorzAlign.Right),
                new ReportColumn("Dalje", 75, row => Quantity(row.ExtraRabati), HorzAlign.Right),
                new ReportColumn("Gjendja", 80, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Baza", 75, row => Money(row.CmimiPaRabat), HorzAlign.Right)
            ];

        if (kind == ReportKind.SalesByProduct)
            return
            [
                new ReportColumn("Nr", 32, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Data", 85, row => row.DataText, HorzAlign.Center),
                new ReportColumn("Blerësi", 250, row => row.Subjekti),
                new ReportColumn("Qyteti", 150, row => row.Lloji),
                new ReportColumn("Sasia", 80, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Çmimi", 85, row => Money(row.Cmimi), HorzAlign.Right),
                new ReportColumn("Vlera", 95, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        if (kind == ReportKind.SalesByProductInvoices)
            return
            [
                new ReportColumn("Nr", 32, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Data", 80, row => row.DataText, HorzAlign.Center),
                new ReportColumn("Nr. Faturës", 105, row => row.Dokumenti),
                new ReportColumn("Blerësi", 300, row => row.Subjekti),
                new ReportColumn("NRF", 100, row => row.Barkodi),
                new ReportColumn("Sasia", 75, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Vlera", 100, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        if (kind == ReportKind.SalesByProductPlaces)
            return
            [
                new ReportColumn("Nr", 36, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Vendi", 360, row => row.Subjekti),
                new ReportColumn("Sasia", 120, row => Quantity(row.Sasia), HorzAlign.Right)
            ];

        // This is the one layout whose date comes from DataRegjistrimitText instead of DataText.
        if (kind == ReportKind.DeletedItems)
            return
            [
                new ReportColumn("Nr", 32, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Data", 100, row => row.DataRegjistrimitText, HorzAlign.Center),
                new ReportColumn("Shifra", 65, row => Number(row.Shifra), HorzAlign.Right),
                new ReportColumn("Emërtimi", 340, row => row.Emertimi),
                new ReportColumn("Operatori", 180, row => row.Subjekti),
                new ReportColumn("Sasia", 75, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Çmimi", 75, row => Money(row.Cmimi), HorzAlign.Right),
                new ReportColumn("Vlera", 85, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        if (kind == ReportKind.ShpenzimetPo)
            return
            [
                new ReportColumn("Nr", 28, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Data", 75, row => row.DataText, HorzAlign.Center),
                new ReportColumn("Nr. Faturës", 90, row => row.Dokumenti),
                new ReportColumn("Shifra", 58, row => Number(row.Shifra), HorzAlign.Right),
                new ReportColumn("Barkodi", 100, row => row.Barkodi),
                new ReportColumn("Emërtimi", 260, row => row.Emertimi),
                new ReportColumn("Sasia", 65, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Baza", 65, row => Money(row.CmimiPaRabat), HorzAlign.Right),
                new ReportColumn("Çmimi", 65, row => Money(row.Cmimi), HorzAlign.Right),
                new ReportColumn("Vlera", 75, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        // kind is captured in the Value lambda, so the second column reads Subjekti for
        // SalesBySupplier and formats Shifra through Number for SalesByProducer; its alignment
        // stays Left for both.
        if (kind is ReportKind.SalesBySupplier or ReportKind.SalesByProducer)
            return
            [
                new ReportColumn("Nr", 35, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn(kind == ReportKind.SalesBySupplier ? "Llogaria" : "Shifra", 130, row => kind == ReportKind.SalesBySupplier ? row.Subjekti : Number(row.Shifra)),
                new ReportColumn(kind == ReportKind.SalesBySupplier ? "Furnitori" : "Prodhuesi", 360, row => row.Emertimi),
                new ReportColumn("Sasia", 90, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Vlera", 110, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        if (kind == ReportKind.SalesByCustomer)
            return
            [
                new ReportColumn("Nr", 32, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Data", 85, row => row.DataText, HorzAlign.Center),
                new ReportColumn("Nr. Faturës", 110, row => row.Dokumenti),
                new ReportColumn("Blerësi", 330, row => row.Subjekti),
                new ReportColumn("Vlera", 110, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        if (kind == ReportKind.ProductProfit)
            return
            [
                new ReportColumn("Nr", 30, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Shifra", 65, row => Number(row.Shifra), HorzAlign.Right),
                new ReportColumn("Barkodi", 115, row => row.Barkodi),
                new ReportColumn("Emërtimi", 285, row => row.Emertimi),
                new ReportColumn("Sasia", 75, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Kosto", 90, row => Money(row.VleraPaTvsh), HorzAlign.Right),
                new ReportColumn("Shitja", 90, row => Money(row.VleraMeTvsh), HorzAlign.Right),
                new ReportColumn("Fitimi", 90, row => Money(row.TvshVlera), HorzAlign.Right)
            ];

        if (kind == ReportKind.PaymentDue)
            return
            [
                new ReportColumn("Nr", 32, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Afati", 85, row => row.DataText, HorzAlign.Center),
                new ReportColumn("Furnitori", 270, row => row.Subjekti),
                new ReportColumn("Nr. Hyrjes", 100, row => row.Dokumenti),
                new ReportColumn("Nr. Faturës", 110, row => row.Barkodi),
                new ReportColumn("Pa TVSH", 100, row => Money(row.VleraPaTvsh), HorzAlign.Right),
                new ReportColumn("TVSH", 90, row => Money(row.TvshVlera), HorzAlign.Right),
                new ReportColumn("Vlera", 100, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        if (kind == ReportKind.RawMaterials)
            return
            [
                new ReportColumn("Nr", 28, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Shifra", 58, row => Number(row.Shifra), HorzAlign.Right),
                new ReportColumn("Barkodi", 115, row => row.Barkodi),
                new ReportColumn("Emërtimi", 320, row => row.Emertimi),
                new ReportColumn("Sasia", 75, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Çmimi", 80, row => Money(row.Cmimi), HorzAlign.Right),
                new ReportColumn("Vlera", 90, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        if (kind is ReportKind.StockSelected or ReportKind.StockNonZero)
            return
            [
                new ReportColumn("Nr", 28, row => row.Nr.ToString(), HorzAlign.Right),
                new ReportColumn("Shifra", 54, row => Number(row.Shifra), HorzAlign.Right),
                new ReportColumn("Barkodi", 92, row => row.Barkodi),
                new ReportColumn("Emërtimi", 285, row => row.Emertimi),
                new ReportColumn("Nj.", 48, row => row.Njesia, HorzAlign.Center),
                new ReportColumn("Stoku", 64, row => Quantity(row.Sasia), HorzAlign.Right),
                new ReportColumn("Baza", 64, row => Money(row.CmimiPaRabat), HorzAlign.Right),
                new ReportColumn("Çmimi", 64, row => Money(row.Cmimi), HorzAlign.Right),
                new ReportColumn("Vlera", 76, row => Money(row.VleraMeTvsh), HorzAlign.Right)
            ];

        // Fallback for every kind without its own branch. Its 14 weights sum to 982, so the
        // 150-weight Emërtimi column gets about 162 of the 1062 pixels. SummaryFor's fallback line
        // totals VleraPaTvsh, TvshVlera and VleraMeTvsh, the properties behind the last three
        // money columns.
        return
        [
            new ReportColumn("Nr", 28, row => row.Nr.ToString(), HorzAlign.Right),
            new ReportColumn("Data", 60, row => row.DataText, HorzAlign.Center),
            new ReportColumn("Dok.", 70, row => row.Dokumenti),
            new ReportColumn("Subjekti", 118, row => row.Subjekti),
            new ReportColumn("Shifra", 54, row => Number(row.Shifra), HorzAlign.Right),
            new ReportColumn("Barkodi", 86, row => row.Barkodi),
            new ReportColumn("Emërtimi", 150, row => row.Emertimi),
            new ReportColumn("Sasia", 48, row => Quantity(row.Sasia), HorzAlign.Right),
            new ReportColumn("Çmimi", 54, row => Money(row.Cmimi), HorzAlign.Right),
            new ReportColumn("Rab.", 58, row => Money(row.Rabati), HorzAlign.Right),
            new ReportColumn("Ex.", 58, row => Money(row.ExtraRabati), HorzAlign.Right),
            new ReportColumn("TVSH", 58, row => Money(row.TvshVlera), HorzAlign.Right),
            new ReportColumn("Pa TVSH", 70, row => Money(row.VleraPaTvsh), HorzAlign.Right),
            new ReportColumn("Me TVSH", 70, row => Money(row.VleraMeTvsh), HorzAlign.Right)
        ];
    }

    /// <summary>
    /// Only ProfitSummary changes the rows: the input becomes a new one-element list whose three
    /// value properties are sums over all rows, with the other properties left unset by the
    /// initializer. Every other kind gets back the same list instance. With empty input,
    /// ProfitSummary still gets one row with all three sums at 0.
    /// </summary>
    internal static IReadOnlyList<ReportRow> RowsFor(ReportKind kind, IReadOnlyList<ReportRow> rows)
    {
        if (kind != ReportKind.ProfitSummary)
            return rows;

        return
        [
            new ReportRow
            {
                // ProfitSummary prints a single row that aggregates every input row, so its
                // columns show grand totals. Its summary line is empty, since there is nothing
                // left to total.
                VleraMeTvsh = rows.Sum(row => row.VleraMeTvsh),
                TvshVlera = rows.Sum(row => row.TvshVlera),
                VleraPaTvsh = rows.Sum(row => row.VleraPaTvsh)
            }
        ];
    }

    /// <summary>
    /// Builds the single text line printed in the summary band, using N2 for money, N3 for
    /// quantities and N0 for counts, all in the current culture. Unlike the cells, zero sums print
    /// as 0.00 rather than blank. The checks follow the same kinds as ColumnsFor and fall back to a
    /// generic line for unlisted kinds.
    /// </summary>
    private static string SummaryFor(ReportKind kind, IReadOnlyList<ReportRow> rows)
    {
        if (kind == ReportKind.SalesByPayment)
        {
            // Shifra splits the payment types: only code 1 counts as cash, and every other code,
            // including 0, goes into the card figure. For rows of 50 with Shifra 1, 30 with Shifra
            // 2 and 20 with Shifra 3, the line reads Cash 50.00, Kartelë 50.00 and Total Shitja
            // 100.00.
            var cash = rows.Where(row => row.Shifra == 1).Sum(row => row.VleraMeTvsh);
            var card = rows.Where(row => row.Shifra != 1).Sum(row => row.VleraMeTvsh);
            return $"Cash: {cash:N2}     Kartelë: {card:N2}     Total Shitja: {rows.Sum(row => row.VleraMeTvsh):N2}";
        }
        if (kind == ReportKind.SalesJournal)
            return $"Total shitjet: {rows.Sum(row => row.VleraMeTvsh):N2}     " +
                   $"Përjashtuara: {rows.Sum(row => row.VleraPaTvsh):N2}     " +
                   $"Eksportet: {rows.Sum(row => row.Rabati):N2}     " +
                   $"Baza/TVSH 8%: {rows.Sum(row => row.Cmimi):N2} / {rows.Sum(row => row.CmimiPaRabat):N2}     " +
                   $"Baza/TVSH 18%: {rows.Sum(row => row.ExtraRabati):N2} / {rows.Sum(row => row.Tvsh):N2}";
        // Rreshta counts the rows passed in, which for this kind are also the rows printed.
        if (kind == ReportKind.PurchaseJournal)
            return $"Rreshta: {rows.Count:N0}     Blerjet/importet pa TVSH: {rows.Sum(row => row.VleraPaTvsh):N2}     " +
                   $"Import: {rows.Sum(row => row.Cmimi):N2} / TVSH {rows.Sum(row => row.CmimiPaRabat):N2}     " +
                   $"Vendor: {rows.Sum(row => row.Rabati):N2} / TVSH {rows.Sum(row => row.ExtraRabati):N2}";
        if (kind is ReportKind.ExpenseJournal or ReportKind.InvestmentsJournal)
        {
            var label = kind == ReportKind.InvestmentsJournal ? "Investime" : "Shpenzime";
            return $"{label}: {rows.Count:N0}     Pa TVSH: {rows.Sum(row => row.VleraPaTvsh):N2}     " +
                   $"TVSH: {rows.Sum(row => row.TvshVlera):N2}     Vlera: {rows.Sum(row => row.VleraMeTvsh):N2}";
        }
        if (kind == ReportKind.ProfitSummary)
            return "";
        if (kind == ReportKind.CustomerObligations)
            return $"Blerës me obligime: {rows.Count:N0}     Totali i obligimeve: {rows.Sum(row => row.VleraMeTvsh):N2}";
        if (kind == ReportKind.SupplierObligations)
            return $"Furnitorë me obligime: {rows.Count:N0}     Totali i obligimeve: {rows.Sum(row => row.VleraMeTvsh):N2}";
        if (kind == ReportKind.ReceiptSales)
            return $"Paragona: {rows.Count:N0}     Totali pa TVSH: {rows.Sum(row => row.VleraPaTvsh):N2}     Totali: {rows.Sum(row => row.VleraMeTvsh):N2}";
        if (kind is ReportKind.CashSummary or ReportKind.Cash)
            return $"Hyrje: {rows.Sum(row => row.VleraPaTvsh):N2}     Dalje: {rows.Sum(row => row.TvshVlera):N2}     Gjendja: {rows.Sum(row => row.VleraMeTvsh):N2}";
        if (kind == ReportKind.TransfersBook)
            return $"Transferë: {rows.Count:N0}     Sasia: {rows.Sum(row => row.Sasia):N3}     Vlera: {rows.Sum(row => row.VleraMeTvsh):N2}";
        if (kind == ReportKind.ExecutionsBook)
            return $"Ekzekutime: {rows.Count:N0}     Vlera: {rows.Sum(row => row.VleraMeTvsh):N2}";
        if (kind is ReportKind.StockOrderList or ReportKind.ProductsSoldList)
            return $"Artikuj: {rows.Count:N0}     Stoku: {rows.Sum(row => row.Sasia):N3}     " +
                   $"Shitja: {rows.Sum(row => row.Cmimi):N3}     Vlera e stokut: {rows.Sum(row => row.VleraMeTvsh):N2}";
        // Four stock kinds share one line that counts rows and sums Sasia with three decimals and
        // VleraMeTvsh with two.
        if (kind is ReportKind.DatedStockValue or ReportKind.StockValue or ReportKind.StockSelected or ReportKind.StockNonZero)
            return $"Rreshta: {rows.Count:N0}     Stoku: {rows.Sum(row => row.Sasia):N3}     Vlera: {rows.Sum(row => row.VleraMeTvsh):N2}";
        if (kind is ReportKind.StockByGroup or ReportKind.StockByGeneric)
            return $"Grupe: {rows.Count:N0}     Stoku: {rows.Sum(row => row.Sasia):N3}";
        if (kind is ReportKind.StockAll or ReportKind.StockPositive or ReportKind.StockNegative or ReportKind.StockMissing)
            return $"Artikuj: {rows.Count:N0}     Stoku: {rows.Sum(row => row.Sasia):N3}     Vlera: {rows.Sum(row => row.VleraPaTvsh):N2}";
        if (kind == ReportKind.PurchaseEntries)
            return $"Rreshta: {rows.Count:N0}     Sasia: {rows.Sum(row => row.Sasia):N3}     Vlera: {rows.Sum(row => row.VleraMeTvsh):N2}";
        if (kind == ReportKind.ExpiryDates)
            return $"Afate: {rows.Count:N0}     Sasia: {rows.Sum(row => row.Sasia):N3}";
        if (kind is ReportKind.ProductionClosed or ReportKind.ProductionInProgress)
            return $"Artikuj: {rows.Count:N0}     Sasia: {rows.Sum(row => row.Sasia):N3}     Kosto: {rows.Sum(row => row.VleraPaTvsh):N2}";
        if (kind == ReportKind.StockDated)
            return $"Artikuj: {rows.Count:N0}     Hyrje: {rows.Sum(row => row.Rabati):N3}     Dalje: {rows.Sum(row => row.ExtraRabati):N3}     Gjendja: {rows.Sum(row => row.Sasia):N3}";
        if (kind is ReportKind.SalesByProduct or ReportKind.SalesByProductInvoices or ReportKind.SalesByProductPlaces)
            return $"Rreshta: {rows.Count:N0}     Sasia: {rows.Sum(row => row.Sasia):N3}     Vlera: {rows.Sum(row => row.VleraMeTvsh):N2}";
        if (kind == ReportKind.DeletedItems)
            return $"Fshirje: {rows.Count:N0}     Sasia: {rows.Sum(row => row.Sasia):N3}     Vlera: {rows.Sum(row => row.VleraMeTvsh):N2}";
        // Seven kinds share the generic line of row count, quantity and value.
        if (kind is ReportKind.SalesBySupplier or ReportKind.SalesByProducer or ReportKind.ShpenzimetPo
            or ReportKind.SalesByCustomer or ReportKind.ProductProfit or ReportKind.PaymentDue or ReportKind.RawMaterials)
            return $"Rreshta: {rows.Count:N0}     Sasia: {rows.Sum(row => row.Sasia):N3}     Vlera: {rows.Sum(row => row.VleraMeTvsh):N2}";
        // Any kind not matched above gets this line, which pairs with the fallback column layout's
        // three money columns.
        return $"Rreshta: {rows.Count:N0}     Vlera pa TVSH: {rows.Sum(row => row.VleraPaTvsh):N2}     " +
               $"TVSH: {rows.Sum(row => row.TvshVlera):N2}     Vlera me TVSH: {rows.Sum(row => row.VleraMeTvsh):N2}";
    }

    /// <summary>
    /// Builds the combined invoice and DUD cell for PurchaseJournal from Barkodi and Emertimi. Both
    /// are trimmed and null counts as empty, and a blank side is dropped: "F-12" and "7" give "F-12
    /// / 7", "F-12" with a blank DUD gives "F-12", and two blanks give an empty string.
    /// </summary>
    private static string PurchaseInvoiceAndDud(ReportRow row)
    {
        var invoice = row.Barkodi?.Trim() ?? "";
        var dud = row.Emertimi?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(invoice))
            return dud;
        if (string.IsNullOrWhiteSpace(dud))
            return invoice;
        return invoice + " / " + dud;
    }

    private static string Percentage(ReportRow row)
    {
        // Profit as a share of VleraPaTvsh, with a guard against division by zero: TvshVlera 200
        // over VleraPaTvsh 1000 gives 20, printed as "20.00 %", and a zero base prints "0.00 %".
        var percent = row.VleraPaTvsh == 0 ? 0 : row.TvshVlera / row.VleraPaTvsh * 100;
        return $"{percent:N2} %";
    }

    /// <summary>
    /// Zero prints as an empty cell, so rows only show non-zero amounts. N2 gives two decimals with
    /// the current culture's separators, so 1234.5 prints as 1,234.50 under an English culture.
    /// </summary>
    private static string Money(decimal value) => value == 0 ? "" : value.ToString("N2");
    /// <summary>
    /// Same rule with three decimals: 2.5 prints as 2.500, and 0 prints blank.
    /// </summary>
    private static string Quantity(decimal value) => value == 0 ? "" : value.ToString("N3");
    /// <summary>
    /// Integer codes such as Shifra print without grouping, and 0 prints blank.
    /// </summary>
    private static string Number(int value) => value == 0 ? "" : value.ToString();

    /// <summary>
    /// One column definition. Header is the header cell text, Weight is its relative share of the
    /// row width, and Value formats a row into the cell text. Alignment applies to data cells only,
    /// since header cells are always centred.
    /// </summary>
    internal sealed record ReportColumn(
        string Header,
        float Weight,
        Func<ReportRow, string> Value,
        HorzAlign Alignment = HorzAlign.Left);
}
