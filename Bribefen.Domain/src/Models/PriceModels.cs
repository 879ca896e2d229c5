using System.ComponentModel;

namespace Bribefen.Domain.Models;

/// <summary>A price-list document (Cmimorja_tbl); Number 0 marks one not yet saved.</summary>
public sealed class PriceListDocument
{
    public int Number { get; set; }
    public int Year { get; set; }
    public DateTime Date { get; set; } = DateTime.Today;
    public DateTime ValidFrom { get; set; } = DateTime.Today;
    public DateTime? ValidTo { get; set; }
    public bool IsValidated { get; set; }
    public List<PriceListLine> Lines { get; set; } = [];
}

/// <summary>
/// One product on a price list. The view sets several fields at once and then calls NotifyAll, so
/// the setters themselves raise nothing.
/// </summary>
public sealed class PriceListLine : INotifyPropertyChanged
{
    public int ID { get; set; }
    public int Nr { get; set; }
    public int IDN { get; set; }
    public string Barcode { get; set; } = "";
    public string Emertimi { get; set; } = "";
    public decimal Stock { get; set; }
    public decimal BasePrice { get; set; }
    public decimal Vat { get; set; }
    public decimal OldPrice { get; set; }
    public decimal NewPrice { get; set; }
    public decimal Margin { get; set; }
    public decimal Discount { get; set; }
    public bool IsValidated { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void NotifyAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}

/// <summary>A product found for an imported price row, and how it matched ("Barcode" or "Shifra").</summary>
public sealed class PriceImportProductMatch
{
    public int IDN { get; set; }
    public string Barcode { get; set; } = "";
    public string Emertimi { get; set; } = "";
    public decimal Stock { get; set; }
    public decimal BasePrice { get; set; }
    public decimal Vat { get; set; }
    public decimal OldPrice { get; set; }
    public decimal NewPrice { get; set; }
    public decimal Margin { get; set; }
    public string MatchCode { get; set; } = "";
    public string MatchType { get; set; } = "";
}

public sealed class PriceHistoryRow
{
    public DateTime Date { get; set; }
    public int Number { get; set; }
    public int Year { get; set; }
    public string StoreName { get; set; } = "";
    public string OperatorName { get; set; } = "";
    public decimal OldPrice { get; set; }
    public decimal NewPrice { get; set; }
    public decimal Margin { get; set; }
}

/// <summary>
/// A product's selling price in one store. OriginalPrice is the price as read (or last saved), so
/// IsChanged tells which lines a save must write.
/// </summary>
public sealed class StorePriceLine
{
    public int StoreId { get; set; }
    public string StoreName { get; set; } = "";
    public int Shifra { get; set; }
    public decimal Stock { get; set; }
    public decimal MainPrice { get; set; }
    public decimal BasePrice { get; set; }
    public decimal Vat { get; set; }
    public decimal Price { get; set; }
    public decimal OriginalPrice { get; set; }

    public bool IsChanged => Price != OriginalPrice;

    public void AcceptChanges() => OriginalPrice = Price;
}

public sealed class StorePriceProduct
{
    public int Shifra { get; set; }
    public string Barcode { get; set; } = "";
    public string Emertimi { get; set; } = "";
    public decimal Price { get; set; }
    public decimal BranchPrice { get; set; }
    public decimal Stock { get; set; }
}

public enum StorePriceProductFilter
{
    All,
    InStockOnly,
    InStockWithoutPrice,
    ChangedFromMain
}

public sealed class StorePriceAuditRow
{
    public DateTime Date { get; set; }
    public string OperatorName { get; set; } = "";
    public string StoreName { get; set; } = "";
    public decimal OldPrice { get; set; }
    public decimal NewPrice { get; set; }
}
