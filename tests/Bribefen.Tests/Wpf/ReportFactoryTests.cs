/*
 * Checks the Excel export path for the sales journal: FastReportReportFactory gives the kind's own
 * column headers, and the row's values come out as text through those columns.
 */
using Bribefen.Domain.Models;
using Bribefen.WPF.Views.Reports;

namespace Bribefen.Tests.Wpf;

public class ReportFactoryTests
{
    [Fact]
    public void The_sales_journal_gets_its_own_layout_and_its_rows_values()
    {
        // The path the Excel export takes: the kind's columns, then each row's text through them.
        var date = new DateTime(2026, 3, 4);
        var rows = new List<ReportRow>
        {
            new() { Data = date, Dokumenti = "17", Subjekti = "Blerësi A", Barkodi = "NRF-9",
                VleraMeTvsh = 1180m, VleraPaTvsh = 0m, ExtraRabati = 1000m, Tvsh = 180m }
        };

        var columns = FastReportReportFactory.ColumnsFor(ReportKind.SalesJournal);
        var text = FastReportReportFactory.RowsFor(ReportKind.SalesJournal, rows)
            .Select(row => columns.Select(column => column.Value(row)).ToList()).Single();

        Assert.Equal(["Data", "Nr. faturës", "Blerësi", "NRF", "Total shitjet", "Shitjet e\npërjashtuara",
            "Eksportet", "Baza 8%", "TVSH 8%", "Baza 18%", "TVSH 18%"], columns.Select(column => column.Header));
        // Dates use dd/MM/yyyy and amounts N2 in the current culture; ExtraRabati fills Baza 18 %
        // and Tvsh fills TVSH 18 %, while the four columns between them stay empty.
        Assert.Equal([date.ToString("dd/MM/yyyy"), "17", "Blerësi A", "NRF-9", 1180m.ToString("N2"), "", "", "", "",
            1000m.ToString("N2"), 180m.ToString("N2")], text);
    }
}
