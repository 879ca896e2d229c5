/*
 * Loads a price list from an .xlsx sheet or a delimited text file into a table of header-keyed
 * string rows, then turns that table into preview rows that pair each file line with at most one
 * product and a proposed price. ReadAsync comes first. Its PriceImportTable is then passed, with a
 * PriceImportColumnMapping naming the headers for barcode, Shifra, name, sale price and base
 * price, to BuildResultAsync. That method parses the cells, flags rows with no key or with a key
 * repeated in the file, and fetches products for the store in a single repository call. It then
 * gives every row a status, and only "OK" rows carry a matched product and a new price.
 */
using System.IO;
using System.Globalization;
using ClosedXML.Excel;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;

namespace Bribefen.WPF.Services;

public sealed class PriceListImportService
{
    private readonly PriceListRepository _repository;

    public PriceListImportService(
        PriceListRepository repository)
    {
        _repository = repository;
    }

    public async Task<PriceImportTable> ReadAsync(
        string path)
    {
        // The extension check ignores case, so ".XLSX" also goes to the workbook reader; any other
        // extension, or none, is parsed as delimited text. Both readers run through Task.Run, so
        // the file work stays off the calling thread.
        return Path.GetExtension(path)
            .ToLowerInvariant() == ".xlsx"
            ? await Task.Run(
                () => ReadXlsx(path))
            : await Task.Run(
                () => ReadCsv(path));
    }

    public async Task<PriceImportResult> BuildResultAsync(
        PriceImportTable table,
        PriceImportColumnMapping mapping,
        int storeId)
    {
        // Unmapped or missing columns come back as "", so a row with no barcode column has Barcode
        // "" and a null Shifra or price when the text does not parse.
        var rows = table.Rows
            .Select(row => new PriceImportFileRow
            {
                RowNumber = row.RowNumber,
                Barcode = Value(row, mapping.BarcodeColumn),
                Shifra = TryInt(
                    Value(row, mapping.ShifraColumn)),
                Emertimi = Value(
                    row, mapping.NameColumn),
                SalePrice = TryDecimal(
                    Value(
                        row,
                        mapping.SalePriceColumn)),
                BasePrice = TryDecimal(
                    Value(
                        row,
                        mapping.BasePriceColumn))
            })
            .ToList();

        // Keys are built the same way as in the loop below, with barcode taking precedence over
        // Shifra. Every occurrence of a repeated key is flagged, not just the later ones. For
        // example, barcodes "abc" and "ABC" both become "B:ABC", and both rows get the duplicate
        // status.
        var duplicateKeys = rows
            .Select(x =>
                x.Barcode.Length > 0
                    ? "B:" +
                      x.Barcode.ToUpperInvariant()
                    : x.Shifra.HasValue
                        ? "S:" +
                          x.Shifra.Value.ToString(
                              CultureInfo
                                  .InvariantCulture)
                        : "")
            .Where(x => x.Length > 0)
            .GroupBy(x => x)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet(
                StringComparer.OrdinalIgnoreCase);

        // All barcodes and Shifra values go to the repository in one call, including those of rows
        // that will end up flagged as duplicates.
        var matches =
            await _repository
                .GetProductsForImportAsync(
                    rows.Select(x => x.Barcode)
                        .Where(x => x.Length > 0)
                        .ToArray(),
                    rows.Where(x =>
                            x.Shifra.HasValue)
                        .Select(x =>
                            x.Shifra!.Value)
                        .ToArray(),
                    storeId);

        // Grouping ignores case. DistinctBy collapses the same product returned more than once, so
        // a list longer than one means that different IDN values share the barcode.
        var byBarcode = matches
            .Where(x =>
                x.MatchType == "Barcode" &&
                x.MatchCode.Length > 0)
            .GroupBy(
                x => x.MatchCode,
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g
                    .DistinctBy(x => x.IDN)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Each group holds a single IDN, so after DistinctBy each list has exactly one entry, and
        // a Shifra lookup can never produce the conflict status.
        var byId = matches
            .Where(x =>
                x.MatchType == "Shifra")
            .GroupBy(x => x.IDN)
            .ToDictionary(
                g => g.Key,
                g => g
                    .DistinctBy(x => x.IDN)
                    .ToList());

        var result = new PriceImportResult();

        foreach (var row in rows)
        {
            var preview =
                new PriceImportPreviewRow
                {
                    RowNumber = row.RowNumber,
                    Shifra = row.Shifra,
                    Barcode = row.Barcode,
                    Emertimi = row.Emertimi,
                    FileSalePrice =
                        row.SalePrice,
                    FileBasePrice =
                        row.BasePrice
                };

            var key =
                row.Barcode.Length > 0
                    ? "B:" +
                      row.Barcode
                          .ToUpperInvariant()
                    : row.Shifra.HasValue
                        ? "S:" +
                          row.Shifra.Value
                              .ToString(
                                  CultureInfo
                                      .InvariantCulture)
                        : "";

            // The checks run in a fixed order: no key, duplicate key, no product, several
            // products, no price at all. The first one that applies sets the status.
            if (key.Length == 0)
            {
                preview.Status =
                    "Mungon barkodi/shifra";
            }
            else if (
                duplicateKeys.Contains(key))
            {
                preview.Status =
                    "Duplikat në file";
            }
            else
            {
                // Match tries the barcode first and falls back to Shifra only when the barcode is
                // empty or not found. A row with both can therefore still match by Shifra.
                var candidates =
                    Match(
                        row,
                        byBarcode,
                        byId);

                if (candidates.Count == 0)
                    preview.Status =
                        "Nuk u gjet";

                else if (candidates.Count > 1)
                    preview.Status =
                        "Konflikt";

                else if (
                    row.SalePrice is null &&
                    row.BasePrice is null)
                {
                    preview.Status =
                        "Mungon çmimi";
                }
                else
                {
                    var match = candidates[0];

                    // A base price from the file overrides the product's stored one, and the
                    // chosen value flows into both the computed price and the matched line.
                    var basePrice =
                        row.BasePrice ??
                        match.BasePrice;

                    // A sale price from the file is used as is. Otherwise the price is base × (1 +
                    // margin%) × (1 + VAT%), rounded to two decimals. For example, base 100,
                    // margin 20 and VAT 18 give 100 × 1.2 × 1.18 = 141.60.
                    var newPrice =
                        row.SalePrice ??
                        Math.Round(
                            basePrice *
                            (1 +
                             match.Margin / 100m) *
                            (1 + match.Vat / 100m),
                            2);

                    // The line copies the product's fields but replaces its BasePrice with the
                    // chosen one; the computed price is kept separately in preview.NewPrice.
                    preview.MatchedProduct =
                        ToLine(match, basePrice);

                    preview.NewPrice =
                        newPrice;

                    preview.Status = "OK";
                }
            }

            result.Rows.Add(preview);
        }

        return result;
    }

    private static List<PriceImportProductMatch>
        Match(
            PriceImportFileRow row,
            Dictionary<string,
                List<PriceImportProductMatch>>
                byBarcode,
            Dictionary<int,
                List<PriceImportProductMatch>>
                byId)
    {
        // TryGetValue uses the dictionary's case-insensitive comparer, matching the grouping
        // above.
        if (row.Barcode.Length > 0 &&
            byBarcode.TryGetValue(
                row.Barcode,
                out var barcodeMatches))
        {
            return barcodeMatches;
        }

        if (row.Shifra.HasValue &&
            byId.TryGetValue(
                row.Shifra.Value,
                out var shifraMatches))
        {
            return shifraMatches;
        }

        // An empty list makes the caller report the row as not found.
        return [];
    }

    private static PriceListLine ToLine(
        PriceImportProductMatch item,
        decimal basePrice)
    {
        // Every field except BasePrice is taken from the repository match.
        return new PriceListLine
        {
            IDN = item.IDN,
            Barcode = item.Barcode,
            Emertimi = item.Emertimi,
            Stock = item.Stock,
            BasePrice = basePrice,
            Vat = item.Vat,
            OldPrice = item.OldPrice,
            NewPrice = item.NewPrice,
            Margin = item.Margin
        };
    }

    private static PriceImportTable ReadXlsx(
        string path)
    {
        using var wb = new XLWorkbook(path);

        // Only the first worksheet is read; any others are ignored.
        var ws = wb.Worksheets.First();
        var range = ws.RangeUsed();

        // An empty sheet has no used range and yields a table with the path but no headers or
        // rows.
        if (range is null)
        {
            return new PriceImportTable
            {
                FilePath = path
            };
        }

        // The first used row supplies the headers, trimmed. Blank header cells become "" keys.
        var headers = range.FirstRow()
            .Cells()
            .Select(c => c.GetString().Trim())
            .ToList();

        var result = new PriceImportTable
        {
            FilePath = path,
            Headers = headers
        };

        // RowsUsed skips fully empty rows, and RowNumber reports the sheet row, so preview row
        // numbers match what the user sees in the workbook.
        foreach (var excelRow in
                 range.RowsUsed()
                     .Skip(1))
        {
            var row = new PriceImportTableRow
            {
                RowNumber =
                    excelRow.RowNumber()
            };

            for (var i = 0;
                 i < headers.Count;
                 i++)
            {
                // Cell(i + 1) is relative to the used range, so it lines up with header i. Headers
                // that differ only in case share one key, and the later column's value overwrites
                // the earlier one. The formatted display text is kept, and prices are parsed later
                // by TryDecimal.
                row.Values[
                        headers[i]] =
                    excelRow.Cell(i + 1)
                        .GetFormattedString()
                        .Trim();
            }

            result.Rows.Add(row);
        }

        return result;
    }

    private static PriceImportTable ReadCsv(
        string path)
    {
        var lines =
            File.ReadAllLines(path);

        if (lines.Length == 0)
        {
            return new PriceImportTable
            {
                FilePath = path
            };
        }

        // The separator is chosen by counting in the header line only. Semicolons win only when
        // they outnumber commas; a tie, including zero of each, picks a comma.
        var delimiter =
            lines[0].Count(x => x == ';') >
            lines[0].Count(x => x == ',')
                ? ';'
                : ',';

        var headers =
            ParseCsvLine(
                    lines[0],
                    delimiter)
                .Select(x => x.Trim())
                .ToList();

        var result = new PriceImportTable
        {
            FilePath = path,
            Headers = headers
        };

        for (var lineIndex = 1;
             lineIndex < lines.Length;
             lineIndex++)
        {
            var values =
                ParseCsvLine(
                    lines[lineIndex],
                    delimiter);

            var row =
                new PriceImportTableRow
                {
                    RowNumber =
                        lineIndex + 1
                };

            for (var i = 0;
                 i < headers.Count;
                 i++)
            {
                // Short lines are padded with "" for the missing columns, and values beyond the
                // header count are dropped.
                row.Values[
                        headers[i]] =
                    i < values.Count
                        ? values[i].Trim()
                        : "";
            }

            result.Rows.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Splits one line on the delimiter outside quotes and removes the quote characters. For
    /// example, a;"b;c";d with ';' gives a, b;c and d.
    /// </summary>
    private static List<string>
        ParseCsvLine(
            string line,
            char delimiter)
    {
        var result = new List<string>();
        var current = "";
        var quoted = false;

        for (var i = 0;
             i < line.Length;
             i++)
        {
            var ch = line[i];

            // A doubled quote adds one literal quote character and skips the second one, whether
            // or not the parser is inside quotes.
            if (ch == '"' &&
                i + 1 < line.Length &&
                line[i + 1] == '"')
            {
                current += "\"";
                i++;
            }
            else if (ch == '"')
            {
                quoted = !quoted;
            }
            else if (
                ch == delimiter &&
                !quoted)
            {
                result.Add(current);
                current = "";
            }
            else
            {
                current += ch;
            }
        }

        // The last field is always added, so the result has at least one element, and a trailing
        // delimiter gives a final "".
        result.Add(current);

        return result;
    }

    private static string Value(
        PriceImportTableRow row,
        string column)
    {
        // An empty column name means the field is unmapped.
        if (column.Length == 0 ||
            !row.Values.TryGetValue(
                column,
                out var value))
        {
            return "";
        }

        return value.Trim();
    }

    private static int? TryInt(
        string text)
    {
        // NumberStyles.Any allows signs, thousands separators and surrounding spaces under
        // invariant rules.
        return int.TryParse(
                text,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var value)
            ? value
            : null;
    }

    private static decimal? TryDecimal(
        string text)
    {
        // The current culture is tried first. If that fails, commas are turned into dots and the
        // text is parsed with invariant rules; text that fails both gives null.
        if (decimal.TryParse(
                text,
                NumberStyles.Any,
                CultureInfo.CurrentCulture,
                out var value))
        {
            return value;
        }

        return decimal.TryParse(
                text.Replace(',', '.'),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out value)
            ? value
            : null;
    }
}

/// <summary>
/// Each property holds a header name from the table; "" leaves that field unmapped.
/// </summary>
public sealed class PriceImportColumnMapping
{
    public string BarcodeColumn { get; set; } =
        "";

    public string ShifraColumn { get; set; } =
        "";

    public string NameColumn { get; set; } =
        "";

    public string SalePriceColumn { get; set; } =
        "";

    public string BasePriceColumn { get; set; } =
        "";
}

public sealed class PriceImportTable
{
    public string FilePath { get; set; } =
        "";

    public List<string> Headers { get; set; } =
        [];

    public List<PriceImportTableRow> Rows {
        get; set;
    } = [];
}

public sealed class
    PriceImportTableRow
{
    public int RowNumber { get; set; }

    /// <summary>
    /// Header keys ignore case, so mapping names match headers regardless of capitalisation.
    /// </summary>
    public Dictionary<string,
        string> Values { get; set; }
        = new(StringComparer
            .OrdinalIgnoreCase);
}
