/*
 * Checks PriceListImportService reading a CSV or an xlsx price list into headers and numbered
 * rows, then matching the rows through a column mapping and giving each a status. With no database
 * reachable no product is found, so the statuses show only the file's own checks.
 */
using Bribefen.Infrastructure.Database;
using Bribefen.Infrastructure.Repositories;
using Bribefen.WPF.Services;
using ClosedXML.Excel;
using Microsoft.Extensions.Configuration;

namespace Bribefen.Tests.Wpf;

public sealed class PriceListImportServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own temporary folder, removed with
    /// its files in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("bribefen-prices-").FullName;

    // No SQL Server here: the product lookup fails at once and the repository returns no match.
    private static PriceListImportService Service() => new(new PriceListRepository(new DbContext(
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Bribefen"] = "Server=tcp:127.0.0.1,1;Connect Timeout=1;Encrypt=False"
        }).Build())));

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task A_csv_is_read_by_header_and_each_row_gets_its_status()
    {
        var path = Path.Combine(_folder, "prices.csv");
        // The quoted name holds a semicolon, barcode 222 appears twice, and the last row has no
        // barcode.
        File.WriteAllLines(path,
        [
            "Barkodi;Emri;Cmimi",
            "111;\"Qumësht; 1L\";1.20",
            "222;Bukë;0.50",
            "222;Bukë e zezë;0.60",
            ";Pa kod;2"
        ]);
        var service = Service();

        var table = await service.ReadAsync(path);

        Assert.Equal(["Barkodi", "Emri", "Cmimi"], table.Headers);
        Assert.Equal(4, table.Rows.Count);
        Assert.Equal("Qumësht; 1L", table.Rows[0].Values["Emri"]);
        // RowNumber counts file lines, so the first data row is 2 after the header.
        Assert.Equal(2, table.Rows[0].RowNumber);

        var result = await service.BuildResultAsync(table,
            new PriceImportColumnMapping { BarcodeColumn = "Barkodi", NameColumn = "Emri", SalePriceColumn = "Cmimi" }, 1);

        // 111 is valid but not found in the database; both 222 rows are marked duplicates rather
        // than one of them; the empty barcode is missing.
        Assert.Equal(["Nuk u gjet", "Duplikat në file", "Duplikat në file", "Mungon barkodi/shifra"],
            result.Rows.Select(r => r.Status));
        Assert.Equal("Qumësht; 1L", result.Rows[0].Emertimi);
        Assert.Equal(1.20m, result.Rows[0].FileSalePrice);
        // No row can be imported, whether not found, duplicated or without a code.
        Assert.All(result.Rows, r => Assert.False(r.CanImport));
    }

    [Fact]
    public async Task An_xlsx_is_read_from_its_first_sheet_with_the_first_row_as_headers()
    {
        var path = Path.Combine(_folder, "prices.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.Worksheets.Add("Cmimet");
            sheet.Cell(1, 1).Value = "Shifra";
            sheet.Cell(1, 2).Value = "Kosto";
            // A numeric cell is read back as the text "15", and the text "3.5" in the next column
            // is parsed as a price.
            sheet.Cell(2, 1).Value = 15;
            sheet.Cell(2, 2).Value = "3.5";
            // Row 3 has "x" as Shifra and no price; "x" is no number, so the row counts as having
            // no code.
            sheet.Cell(3, 1).Value = "x";
            workbook.SaveAs(path);
        }

        var service = Service();
        var table = await service.ReadAsync(path);

        Assert.Equal(["Shifra", "Kosto"], table.Headers);
        Assert.Equal("15", table.Rows[0].Values["Shifra"]);
        var result = await service.BuildResultAsync(table,
            new PriceImportColumnMapping { ShifraColumn = "Shifra", BasePriceColumn = "Kosto" }, 1);
        Assert.Equal(15, result.Rows[0].Shifra);
        Assert.Equal(3.5m, result.Rows[0].FileBasePrice);
        Assert.Equal("Mungon barkodi/shifra", result.Rows[1].Status);
    }
}
