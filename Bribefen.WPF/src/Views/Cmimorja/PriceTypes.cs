namespace Bribefen.WPF.Views.Cmimorja;

/// <summary>A line whose price a validation will change, as the preview lists it.</summary>
public sealed class PricePreviewRow
{
    public int Shifra { get; set; }
    public string Barcode { get; set; } = "";
    public string Emertimi { get; set; } = "";
    public decimal OldPrice { get; set; }
    public decimal NewPrice { get; set; }
    public decimal Margin { get; set; }
    public string Warning { get; set; } = "";
}

public enum BulkPriceOperation
{
    IncreasePercent,
    DecreasePercent,
    AddAmount,
    SubtractAmount,
    SetPrice,
    Round99,
    Round49,
    Round05,
    Round10
}

/// <summary>A bulk change of the new prices: the operation, its value and whether it applies to the selected lines only.</summary>
public sealed class BulkPriceRequest
{
    public BulkPriceOperation Operation { get; set; }
    public decimal Value { get; set; }
    public bool SelectedOnly { get; set; }
}
