using System.Globalization;
using ClosedXML.Excel;
using Bribefen.Domain.Models;

namespace Bribefen.WPF.Views.Reports;

/// <summary>
/// Writes a report to an .xlsx with the same columns and rows as its printed layout: the title on
/// the first row, the column headers on the third, then one row per report row. Right-aligned
/// (amount) cells that parse as numbers are written as numbers so they can be summed.
/// </summary>
internal static class FastReportExcelExporter
{
    public static void Export(string fileName, string title, ReportKind kind, IReadOnlyList<ReportRow> rows)
    {
        var columns = FastReportReportFactory.ColumnsFor(kind);
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Raporti");
        sheet.Cell(1, 1).Value = title;
        sheet.Cell(1, 1).Style.Font.Bold = true;

        for (var c = 0; c < columns.Count; c++)
        {
            sheet.Cell(3, c + 1).Value = columns[c].Header.Replace('\n', ' ');
            sheet.Cell(3, c + 1).Style.Font.Bold = true;
        }

        var r = 4;
        foreach (var row in FastReportReportFactory.RowsFor(kind, rows))
        {
            for (var c = 0; c < columns.Count; c++)
            {
                var text = columns[c].Value(row);
                var cell = sheet.Cell(r, c + 1);
                if (columns[c].Alignment == FastReport.HorzAlign.Right
                    && decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var number))
                    cell.Value = number;
                else
                    cell.Value = text;
            }
            r++;
        }

        sheet.Columns().AdjustToContents();
        workbook.SaveAs(fileName);
    }
}
