/*
 * Imports supplier invoice lines from delimited text files (.csv, .txt, .tsv) by mapping header
 * columns to invoice fields. TryExtractAsync first tries the supplier's active saved template. If
 * there is none, or it yields no lines, DetectTemplate scans the top rows for a header that
 * BuildTemplate accepts. For a positive supplier id, the detected template is then upserted so the
 * next file takes the saved path. TryParse turns rows into ScannedInvoiceLine values using
 * SplitDelimited, ColumnIndex and ReadNullableDecimal, and scans the first 15 lines for an invoice
 * number and date.
 */
using System.Globalization;
using System.Text;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;

namespace Bribefen.Infrastructure.Services;

/// <summary>
/// Reads repeated supplier CSV/TXT invoices with a saved per-supplier column template.
///
/// When no saved template fits, detects headers from common invoice columns and saves
/// the detected template for the supplier.
/// </summary>
public sealed class InvoiceTemplateImportService
{
    /// <summary>
    /// Compared against the lowercased extension, so ".CSV" also matches; any other extension makes
    /// TryExtractAsync return null rather than throw.
    /// </summary>
    private static readonly string[] TextExtensions = [".csv", ".txt", ".tsv"];
    private readonly InvoiceImportTemplateRepository _templates;

    public InvoiceTemplateImportService(InvoiceImportTemplateRepository templates)
    {
        _templates = templates;
    }

    public async Task<InvoiceTemplateImportResult?> TryExtractAsync(
        string filePath,
        int supplierId,
        string supplierNameHint)
    {
        // The unsupported-type check comes before the existence check, so a missing file with
        // another extension still returns null instead of throwing FileNotFoundException.
        string extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (!TextExtensions.Contains(extension))
            return null;
        if (!File.Exists(filePath))
            throw new FileNotFoundException("Fatura nuk u gjet.", filePath);

        string[] allLines = await File.ReadAllLinesAsync(filePath);
        // Blank lines are dropped before any indexing, so the stored HeaderRow and FirstDataRow
        // count only non-blank lines, and every later lookup must use this same filtered list.
        List<string> lines = allLines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        if (lines.Count == 0)
            throw new InvalidOperationException("Fatura tekst/CSV është bosh.");

        // A supplierId of zero or less means there is no supplier to own a template, so no saved
        // template is looked up and none is stored later.
        InvoiceImportTemplate? saved = supplierId > 0
            ? await _templates.GetActiveForSupplierAsync(supplierId)
            : null;
        // A saved template that no longer matches the header, or yields no positive-quantity rows,
        // is not an error; control falls through to fresh detection.
        if (saved is not null && TryParse(lines, saved, supplierNameHint, out ScannedInvoice? parsedWithSaved))
        {
            return new InvoiceTemplateImportResult
            {
                Invoice = parsedWithSaved!,
                UsedSavedTemplate = true,
            };
        }

        InvoiceImportTemplate? detected = DetectTemplate(lines, supplierId, supplierNameHint);
        if (detected is null || !TryParse(lines, detected, supplierNameHint, out ScannedInvoice? invoice))
        {
            throw new InvalidOperationException(
                "Nuk u lexua template për këtë faturë. Përdorni CSV/TXT me rresht titujsh (barcode/shifra, sasia, cmimi, TVSH, rabati) ose lexojeni një herë me AI.");
        }

        // Reports whether a template was stored; stays false for supplierId <= 0, where the
        // detected template is used only for this file.
        bool learned = false;
        if (supplierId > 0)
        {
            await _templates.UpsertAsync(detected);
            learned = true;
        }

        return new InvoiceTemplateImportResult
        {
            Invoice = invoice!,
            SavedTemplate = learned,
        };
    }

    /// <summary>
    /// Returns the first row within the first 20 non-blank lines that BuildTemplate accepts, each
    /// row getting its own delimiter guess; null if none qualifies.
    /// </summary>
    private static InvoiceImportTemplate? DetectTemplate(
        IReadOnlyList<string> lines,
        int supplierId,
        string supplierNameHint)
    {
        const int MaxHeaderRowsToScan = 20;
        int limit = Math.Min(lines.Count, MaxHeaderRowsToScan);
        for (int i = 0; i < limit; i++)
        {
            char delimiter = DetectDelimiter(lines[i]);
            List<string> headers = SplitDelimited(lines[i], delimiter);
            // i is zero-based, but templates store one-based rows, so a header on the third
            // non-blank line is saved as HeaderRow 3 with data from row 4.
            InvoiceImportTemplate? candidate = BuildTemplate(headers, delimiter, i + 1, supplierId, supplierNameHint);
            if (candidate is not null)
                return candidate;
        }

        return null;
    }

    private static InvoiceImportTemplate? BuildTemplate(
        IReadOnlyList<string> headers,
        char delimiter,
        int headerRow,
        int supplierId,
        string supplierNameHint)
    {
        // Each column property holds the file's own header text found by FindHeader, or "" when no
        // alias matched; TryParse later matches this text before falling back to aliases.
        var template = new InvoiceImportTemplate
        {
            SupplierId = supplierId,
            Name = string.IsNullOrWhiteSpace(supplierNameHint) ? "Template fature" : supplierNameHint.Trim(),
            Delimiter = delimiter.ToString(),
            HeaderRow = headerRow,
            FirstDataRow = headerRow + 1,
            BarcodeColumn = FindHeader(headers, "barcode", "barkod", "barkodi", "ean", "gtin"),
            ProductCodeColumn = FindHeader(headers, "shifra", "sifra", "productcode", "product code", "itemcode", "item code", "kodi", "plu"),
            DescriptionColumn = FindHeader(headers, "pershkrimi", "përshkrimi", "emertimi", "emërtimi", "artikulli", "description", "product", "name"),
            QuantityColumn = FindHeader(headers, "sasia", "qty", "quantity", "koli", "pako"),
            UnitsPerPackageColumn = FindHeader(headers, "unitsperpackage", "units per package", "pcsperpackage", "pcs per package", "copeperpako", "copë për pako", "paketim"),
            UnitPriceWithoutVatColumn = FindHeader(headers, "unitpricewithoutvat", "pricewithoutvat", "cmimipatvsh", "çmimipatvsh", "qmimipatvsh", "cmimi", "çmimi", "qmimi", "price"),
            UnitPriceWithVatColumn = FindHeader(headers, "unitpricewithvat", "pricewithvat", "cmimimetvsh", "çmimimetvsh", "qmimimetvsh"),
            DiscountPercentColumn = FindHeader(headers, "rabati", "discount", "discountpercent"),
            ExtraDiscountPercentColumn = FindHeader(headers, "exrabati", "ex rabati", "extrarabati", "extra rabati", "extradiscount"),
            VatPercentColumn = FindHeader(headers, "tvsh", "vat", "vatpercent"),
            LineTotalColumn = FindHeader(headers, "total", "linetotal", "vlera", "shuma"),
        };

        // A row becomes a template only if it has a column that identifies the item (barcode,
        // product code or description), a quantity column and at least one unit price column.
        // Otherwise null is returned and the caller tries the next row.
        bool itemIdentityOk = !string.IsNullOrWhiteSpace(template.BarcodeColumn)
            || !string.IsNullOrWhiteSpace(template.ProductCodeColumn)
            || !string.IsNullOrWhiteSpace(template.DescriptionColumn);
        bool priceOk = !string.IsNullOrWhiteSpace(template.UnitPriceWithoutVatColumn)
            || !string.IsNullOrWhiteSpace(template.UnitPriceWithVatColumn);
        return itemIdentityOk
            && !string.IsNullOrWhiteSpace(template.QuantityColumn)
            && priceOk
            ? template
            : null;
    }

    /// <summary>
    /// Returns true only when at least one line was read. The invoice out value is assigned before
    /// any check, so it is non-null even when false is returned.
    /// </summary>
    private static bool TryParse(
        IReadOnlyList<string> lines,
        InvoiceImportTemplate template,
        string supplierNameHint,
        out ScannedInvoice? invoice)
    {
        invoice = new ScannedInvoice
        {
            SupplierName = supplierNameHint,
            InvoiceNumber = ExtractInvoiceNumber(lines),
            InvoiceDate = ExtractInvoiceDate(lines),
        };

        // Clamped at zero so a stored HeaderRow of 0 or less still reads the first line; a header
        // row past the end fails the parse.
        int headerIndex = Math.Max(template.HeaderRow - 1, 0);
        if (headerIndex >= lines.Count)
            return false;
        // Only the first character of the stored delimiter is used; an empty value falls back to a
        // comma.
        char delimiter = string.IsNullOrEmpty(template.Delimiter) ? ',' : template.Delimiter[0];
        List<string> headers = SplitDelimited(lines[headerIndex], delimiter);

        ColumnMap map = BuildColumnMap(headers, template);
        // Mirrors BuildTemplate's requirement of a quantity column and a unit price column, but
        // here matched against the current file's header. This is what rejects a saved template
        // when the supplier changes the layout.
        if (map.Quantity < 0 || (map.UnitPriceWithoutVat < 0 && map.UnitPriceWithVat < 0))
            return false;

        // Data starts at FirstDataRow but never on or before the header, so a stored FirstDataRow
        // that is too small cannot make the header row read as an item.
        for (int row = Math.Max(template.FirstDataRow - 1, headerIndex + 1); row < lines.Count; row++)
        {
            List<string> cells = SplitDelimited(lines[row], delimiter);
            if (cells.All(string.IsNullOrWhiteSpace))
                continue;

            decimal quantity = ReadDecimal(Cell(cells, map.Quantity));
            // Empty, unparsable, zero or negative quantities skip the row, which also drops
            // subtotal or footer rows that have no quantity.
            if (quantity <= 0) continue;

            decimal unitPriceWithVat = ReadDecimal(Cell(cells, map.UnitPriceWithVat));
            decimal vatPercent = ReadDecimal(Cell(cells, map.VatPercent));
            decimal unitPrice = ReadDecimal(Cell(cells, map.UnitPriceWithoutVat));
            // Derives the net price only when none is given. Example: a gross price of 118 with 18
            // VAT gives 118 * 100 / 118 = 100, rounded to 6 decimals.
            if (unitPrice <= 0 && unitPriceWithVat > 0 && vatPercent > 0)
                unitPrice = Math.Round(unitPriceWithVat * 100m / (100m + vatPercent), 6);

            invoice.Lines.Add(new ScannedInvoiceLine
            {
                Barcode = Cell(cells, map.Barcode),
                ProductCode = Cell(cells, map.ProductCode),
                Description = Cell(cells, map.Description),
                Quantity = quantity,
                UnitsPerPackage = NormalizeUnitsPerPackage(ReadDecimal(Cell(cells, map.UnitsPerPackage))),
                UnitPrice = unitPrice,
                UnitPriceWithVat = unitPriceWithVat,
                DiscountPercent = ReadDecimal(Cell(cells, map.DiscountPercent)),
                ExtraDiscountPercent = ReadDecimal(Cell(cells, map.ExtraDiscountPercent)),
                VatPercent = vatPercent,
                LineTotal = ReadNullableDecimal(Cell(cells, map.LineTotal)),
            });
        }

        return invoice.Lines.Count > 0;
    }

    /// <summary>
    /// Column indices are -1 where no header matches; Cell turns those into "", which reads as 0 or
    /// null.
    /// </summary>
    private static ColumnMap BuildColumnMap(IReadOnlyList<string> headers, InvoiceImportTemplate template)
    {
        return new ColumnMap(
            Barcode: ColumnIndex(headers, template.BarcodeColumn, "barcode", "barkod", "barkodi", "ean", "gtin"),
            ProductCode: ColumnIndex(headers, template.ProductCodeColumn, "shifra", "sifra", "productcode", "itemcode", "kodi", "plu"),
            Description: ColumnIndex(headers, template.DescriptionColumn, "pershkrimi", "përshkrimi", "emertimi", "artikulli", "description", "product", "name"),
            Quantity: ColumnIndex(headers, template.QuantityColumn, "sasia", "qty", "quantity", "koli", "pako"),
            UnitsPerPackage: ColumnIndex(headers, template.UnitsPerPackageColumn, "unitsperpackage", "pcsperpackage", "copeperpako", "copë për pako", "paketim"),
            UnitPriceWithoutVat: ColumnIndex(headers, template.UnitPriceWithoutVatColumn, "unitpricewithoutvat", "pricewithoutvat", "cmimipatvsh", "çmimipatvsh", "qmimipatvsh", "cmimi", "çmimi", "qmimi", "price"),
            UnitPriceWithVat: ColumnIndex(headers, template.UnitPriceWithVatColumn, "unitpricewithvat", "pricewithvat", "cmimimetvsh", "çmimimetvsh", "qmimimetvsh"),
            DiscountPercent: ColumnIndex(headers, template.DiscountPercentColumn, "rabati", "discount", "discountpercent"),
            ExtraDiscountPercent: ColumnIndex(headers, template.ExtraDiscountPercentColumn, "exrabati", "extrarabati", "extra rabati", "extradiscount"),
            VatPercent: ColumnIndex(headers, template.VatPercentColumn, "tvsh", "vat", "vatpercent"),
            LineTotal: ColumnIndex(headers, template.LineTotalColumn, "total", "linetotal", "vlera", "shuma"));
    }

    /// <summary>
    /// Passes an empty exact name so only aliases are tried, and returns the header text as written
    /// in the file rather than the alias.
    /// </summary>
    private static string FindHeader(IReadOnlyList<string> headers, params string[] aliases)
    {
        int column = ColumnIndex(headers, "", aliases);
        return column >= 0 ? headers[column] : "";
    }

    /// <summary>
    /// The exact template name wins over aliases; within each pass the leftmost matching column is
    /// chosen. Both sides are normalized, so "Qty." matches "qty".
    /// </summary>
    private static int ColumnIndex(IReadOnlyList<string> headers, string? exact, params string[] aliases)
    {
        if (!string.IsNullOrWhiteSpace(exact))
        {
            string normalized = NormalizeHeader(exact);
            for (int i = 0; i < headers.Count; i++)
            {
                if (NormalizeHeader(headers[i]) == normalized)
                    return i;
            }
        }

        HashSet<string> aliasSet = aliases.Select(NormalizeHeader).ToHashSet();
        for (int i = 0; i < headers.Count; i++)
        {
            if (aliasSet.Contains(NormalizeHeader(headers[i])))
                return i;
        }

        return -1;
    }

    private static char DetectDelimiter(string line)
    {
        char[] candidates = ['\t', ';', ',', '|'];
        // Picks the candidate that occurs most often in the line. OrderByDescending is stable, so
        // ties go to the earlier candidate, and a line with none of them gets a tab.
        return candidates.OrderByDescending(c => line.Count(ch => ch == c)).First();
    }

    /// <summary>
    /// Quote-aware split: quotes toggle a quoted section and are not copied; inside quotes a
    /// doubled quote adds one literal quote. For example a,"b,""c""",d gives a | b,"c" | d. Each
    /// cell is trimmed, and a trailing delimiter yields a final empty cell.
    /// </summary>
    private static List<string> SplitDelimited(string line, char delimiter)
    {
        List<string> cells = [];
        StringBuilder current = new();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }

                continue;
            }

            if (ch == delimiter && !inQuotes)
            {
                cells.Add(current.ToString().Trim());
                current.Clear();
                continue;
            }

            current.Append(ch);
        }

        cells.Add(current.ToString().Trim());
        return cells;
    }

    private static string Cell(IReadOnlyList<string> cells, int index)
        => index >= 0 && index < cells.Count ? cells[index].Trim() : "";

    /// <summary>
    /// Missing, zero, fractional or negative package sizes all become 1, so only values above 1
    /// count as a package multiple.
    /// </summary>
    private static decimal NormalizeUnitsPerPackage(decimal value)
        => value > 1 ? value : 1;

    /// <summary>
    /// Keeps only letters and digits and uppercases them, so "Unit Price (with VAT)" becomes
    /// UNITPRICEWITHVAT; accented letters such as ë are kept.
    /// </summary>
    private static string NormalizeHeader(string value)
        => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static decimal ReadDecimal(string text)
        => ReadNullableDecimal(text) ?? 0;

    private static decimal? ReadNullableDecimal(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        text = text.Trim()
            .Replace("€", "")
            .Replace("%", "")
            .Replace(" ", "");

        // When both separators appear, the last one is the decimal mark: 1.234,56 and 1,234.56
        // both give 1234.56. A lone comma is always taken as the decimal mark, so 12,5 gives 12.5.
        if (text.Contains(',') && text.Contains('.'))
        {
            int comma = text.LastIndexOf(',');
            int dot = text.LastIndexOf('.');
            text = comma > dot
                ? text.Replace(".", "").Replace(",", ".")
                : text.Replace(",", "");
        }
        else
        {
            text = text.Replace(",", ".");
        }

        // Text that still fails to parse gives null, which ReadDecimal maps to 0.
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value)
            ? value
            : null;
    }

    private static string ExtractInvoiceNumber(IReadOnlyList<string> lines)
    {
        // Only the first 15 non-blank lines are searched, and only those whose normalized text
        // contains an invoice keyword.
        foreach (string line in lines.Take(15))
        {
            string upper = NormalizeHeader(line);
            if (!upper.Contains("FATUR") && !upper.Contains("INVOICE"))
                continue;

            // Splits at the first ':' or '#' only, so for "Invoice #: 123" the result is ": 123"
            // trimmed to ":123"? No: '#' splits first, leaving ": 123" trimmed to ": 123". The
            // whole trimmed remainder after the first separator is returned.
            string[] parts = line.Split(new[] { ':', '#' }, 2, StringSplitOptions.TrimEntries);
            if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[1]))
                return parts[1];
        }

        return "";
    }

    private static DateTime? ExtractInvoiceDate(IReadOnlyList<string> lines)
    {
        foreach (string line in lines.Take(15))
        {
            string upper = NormalizeHeader(line);
            if (!upper.Contains("DATA") && !upper.Contains("DATE"))
                continue;

            // Colons and commas also split the line, so a time such as 10:30 becomes separate
            // tokens; the first token that parses wins.
            foreach (string token in line.Split([' ', ':', ';', ','], StringSplitOptions.RemoveEmptyEntries))
            {
                // Invariant culture is tried before the machine's current culture, so the same
                // file can give different dates on machines with different regional settings. Only
                // the date part is returned.
                if (DateTime.TryParse(token, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime date)
                    || DateTime.TryParse(token, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out date))
                {
                    return date.Date;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Column positions for the current file's header; -1 marks a column that is absent.
    /// </summary>
    private sealed record ColumnMap(
        int Barcode,
        int ProductCode,
        int Description,
        int Quantity,
        int UnitsPerPackage,
        int UnitPriceWithoutVat,
        int UnitPriceWithVat,
        int DiscountPercent,
        int ExtraDiscountPercent,
        int VatPercent,
        int LineTotal);
}
