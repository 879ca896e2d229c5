using Bribefen.Domain.Models;

namespace Bribefen.WPF.Services;

public sealed class PriceImportResult
{
    public List<PriceImportPreviewRow> Rows { get; set; } = [];
}

/// <summary>One row of a price file as read through the column mapping.</summary>
public sealed class PriceImportFileRow
{
    public int RowNumber { get; set; }
    public string Barcode { get; set; } = "";
    public int? Shifra { get; set; }
    public string Emertimi { get; set; } = "";
    public decimal? SalePrice { get; set; }
    public decimal? BasePrice { get; set; }
}

/// <summary>
/// One file row as the import would apply it. Status is "OK" for a row matched to one product
/// with a price, otherwise the reason it is left out.
/// </summary>
public sealed class PriceImportPreviewRow
{
    public int RowNumber { get; set; }
    public int? Shifra { get; set; }
    public string Barcode { get; set; } = "";
    public string Emertimi { get; set; } = "";
    public decimal? FileSalePrice { get; set; }
    public decimal? FileBasePrice { get; set; }
    public string Status { get; set; } = "";
    public PriceListLine? MatchedProduct { get; set; }
    public decimal NewPrice { get; set; }

    public bool CanImport => Status == "OK";
}
