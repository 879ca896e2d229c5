using System.ComponentModel;

namespace Bribefen.Domain.Models;

/// <summary>A supplier invoice as read from a file: the header and its lines.</summary>
public sealed class ScannedInvoice
{
    public string SupplierName { get; set; } = "";
    public string SupplierTaxNumber { get; set; } = "";
    public string InvoiceNumber { get; set; } = "";
    /// <summary>
    /// Nullable, so an invoice with no date or total keeps null instead of a default date or zero.
    /// </summary>
    public DateTime? InvoiceDate { get; set; }
    public decimal? TotalWithVat { get; set; }
    public List<ScannedInvoiceLine> Lines { get; set; } = [];
}

public sealed class ScannedInvoiceLine
{
    public string Barcode { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitsPerPackage { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal UnitPriceWithVat { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal ExtraDiscountPercent { get; set; }
    public decimal VatPercent { get; set; }
    /// <summary>
    /// Nullable, unlike the other amounts, which read 0 when not set.
    /// </summary>
    public decimal? LineTotal { get; set; }
}

/// <summary>
/// Only Primar raises a change notification. Changing Barkodi does not refresh bindings.
/// </summary>
public sealed class BarkodaRow : INotifyPropertyChanged
{
    private bool _primar;

    public string Barkodi { get; set; } = "";
    public bool Primar
    {
        get => _primar;
        set { _primar = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Primar))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// One row of an article import file. Rows start selected; validation clears Selected on the rows
/// it rejects.
/// </summary>
public sealed class ArticleImportRow
{
    public bool Selected { get; set; } = true;
    /// <summary>
    /// Starts false, so a row is not valid until validation sets it.
    /// </summary>
    public bool IsValid { get; set; }
    public int SourceRow { get; set; }
    public string Barcode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Plu { get; set; } = "";
    public string Unit { get; set; } = "";
    public int UnitId { get; set; }
    public int ExistingProductId { get; set; }
    public string Status { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal Discount { get; set; }
    public decimal ExtraDiscount { get; set; }
    public decimal VariableCosts { get; set; }
    public decimal Customs { get; set; }
    public decimal BasePrice { get; set; }
    public decimal Margin { get; set; }
    public decimal Vat { get; set; }
    public decimal SalePrice { get; set; }
    public decimal Packaging { get; set; }
    public int MinimumStock { get; set; }
}
