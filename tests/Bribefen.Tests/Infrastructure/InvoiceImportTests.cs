/*
 * Reads supplier invoices from temporary files and checks the fields that come out:
 * InvoiceImportService parses a JSON invoice whose values arrive in mixed forms, and
 * InvoiceTemplateImportService finds the header and columns of a semicolon CSV by itself. Each
 * test writes its own file and deletes it in a finally block.
 */
using Microsoft.Extensions.Configuration;
using Bribefen.Infrastructure.Database;
using Bribefen.Infrastructure.Repositories;
using Bribefen.Infrastructure.Services;

namespace Bribefen.Tests.Infrastructure;

/// <summary>
/// Supplier invoice reading without a server: local JSON files, and CSV files through a detected
/// template. With supplier id 0 the template repository is never queried nor written.
/// </summary>
public class InvoiceImportTests
{
    /// <summary>
    /// Only a connection string is given, naming no real server, so the services can be built
    /// without one.
    /// </summary>
    private static IConfiguration Config() => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Bribefen"] = "Server=none;Database=none;" })
        .Build();

    private static string TempFile(string extension, string content)
    {
        // A fresh GUID name keeps tests that run at the same time from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task ExtractAsync_reads_a_json_invoice_locally()
    {
        // The values come in mixed forms on purpose: a numeric barcode, a quantity as a string, a
        // total with a space for thousands and a comma for decimals, a null line total, and a
        // second line with no package size and only a VAT-inclusive price.
        var path = TempFile(".json", """
            {
              "supplierName": "Furnitori Test", "supplierTaxNumber": "810000000", "invoiceNumber": "F-2026/15",
              "invoiceDate": "2026-03-15", "totalWithVat": "1 234,50",
              "lines": [
                { "barcode": 3800123456789, "productCode": "A-1", "description": "Ujë 0.5L", "quantity": 2, "unitsPerPackage": 12,
                  "unitPriceWithoutVat": 3.6, "discountPercent": 5, "extraDiscountPercent": 2, "vatPercent": 18, "lineTotal": null },
                { "barcode": "", "productCode": "B-2", "description": "Kafe", "quantity": "3", "unitPriceWithVat": 11.80, "vatPercent": 18 }
              ]
            }
            """);
        try
        {
            var invoice = await new InvoiceImportService(Config()).ExtractAsync(path);

            Assert.Equal("Furnitori Test", invoice.SupplierName);
            Assert.Equal("810000000", invoice.SupplierTaxNumber);
            Assert.Equal("F-2026/15", invoice.InvoiceNumber);
            Assert.Equal(new DateTime(2026, 3, 15), invoice.InvoiceDate);
            // "1 234,50" is read as 1234.50: the space groups thousands and the comma marks
            // decimals.
            Assert.Equal(1234.50m, invoice.TotalWithVat);
            Assert.Equal(2, invoice.Lines.Count);

            var first = invoice.Lines[0];
            // The numeric barcode comes back as text.
            Assert.Equal("3800123456789", first.Barcode);
            Assert.Equal("A-1", first.ProductCode);
            Assert.Equal("Ujë 0.5L", first.Description);
            Assert.Equal(2m, first.Quantity);
            Assert.Equal(12m, first.UnitsPerPackage);
            Assert.Equal(3.6m, first.UnitPrice);
            Assert.Equal(5m, first.DiscountPercent);
            Assert.Equal(2m, first.ExtraDiscountPercent);
            Assert.Null(first.LineTotal);

            // Net price from the VAT-inclusive one; no package size means single pieces.
            var second = invoice.Lines[1];
            Assert.Equal(3m, second.Quantity);
            Assert.Equal(1m, second.UnitsPerPackage);
            // 10 is 11.80 / 1.18, the VAT-inclusive price with its 18 % taken out.
            Assert.Equal(10m, second.UnitPrice);
            Assert.Equal(11.80m, second.UnitPriceWithVat);
        }
        finally { File.Delete(path); }
    }

    private static InvoiceTemplateImportService TemplateService() =>
        new(new InvoiceImportTemplateRepository(new DbContext(Config())));

    [Fact]
    public async Task TryExtractAsync_detects_the_columns_of_a_csv_invoice()
    {
        // Two header lines and a blank line come before the table, and the prices use both "1,50"
        // and "1.234,56" forms.
        var path = TempFile(".csv", string.Join("\n",
            "Fature nr: F-77",
            "Data: 2026-03-15",
            "",
            "Barkodi;Pershkrimi;Sasia;Cmimi;Rabati;TVSH;Vlera",
            "3800123456789;Ujë 0.5L;2;1,50;5;18;3,00",
            "A-2;Kafe;1;1.234,56;0;18;1.234,56",
            "Totali;;;;;;1.237,56"));
        try
        {
            var result = await TemplateService().TryExtractAsync(path, 0, "Furnitori Test");

            Assert.NotNull(result);
            Assert.False(result.UsedSavedTemplate);
            Assert.False(result.SavedTemplate);
            var invoice = result.Invoice;
            // The file names no supplier, so the name passed to TryExtractAsync is used.
            Assert.Equal("Furnitori Test", invoice.SupplierName);
            Assert.Equal("F-77", invoice.InvoiceNumber);
            Assert.Equal(new DateTime(2026, 3, 15), invoice.InvoiceDate);
            // The totals row has no quantity and is skipped.
            Assert.Equal(2, invoice.Lines.Count);
            Assert.Equal("3800123456789", invoice.Lines[0].Barcode);
            Assert.Equal("Ujë 0.5L", invoice.Lines[0].Description);
            Assert.Equal(2m, invoice.Lines[0].Quantity);
            Assert.Equal(1.50m, invoice.Lines[0].UnitPrice);
            Assert.Equal(5m, invoice.Lines[0].DiscountPercent);
            Assert.Equal(18m, invoice.Lines[0].VatPercent);
            Assert.Equal(3.00m, invoice.Lines[0].LineTotal);
            // "1.234,56" is read with the dot grouping thousands and the comma marking decimals,
            // giving 1234.56.
            Assert.Equal(1234.56m, invoice.Lines[1].UnitPrice);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task TryExtractAsync_leaves_other_files_to_the_reader_service()
    {
        // Null means the template reader does not take this file, leaving it to
        // InvoiceImportService.
        Assert.Null(await TemplateService().TryExtractAsync("fatura.json", 0, ""));
    }
}
