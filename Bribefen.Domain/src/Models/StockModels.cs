using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Bribefen.Domain.Models;

/// <summary>
/// Fields shared by the rows of transfers and internal exits. Each setter stores the value before
/// calling OnPropertyChanged, so a change notification always sees the new value. The store columns
/// are declared by each row type, since they differ.
/// </summary>
public abstract class InternalMovementRowBase : INotifyPropertyChanged
{
    private int _id, _idn, _njesia;
    private string _bar = "", _emertimi = "", _njesiaEmri = "";
    private DateTime _data = DateTime.Today;
    private decimal _stoku, _sasia, _kostoja, _tvsh, _cmimiShitjes;
    private bool _validimi;

    public int ID { get => _id; set { _id = value; OnPropertyChanged(); } }
    public int IDN { get => _idn; set { _idn = value; OnPropertyChanged(); } }
    public string Bar { get => _bar; set { _bar = value; OnPropertyChanged(); } }
    public string Emertimi { get => _emertimi; set { _emertimi = value; OnPropertyChanged(); } }
    public int Njesia { get => _njesia; set { _njesia = value; OnPropertyChanged(); } }
    public string NjesiaEmri { get => _njesiaEmri; set { _njesiaEmri = value; OnPropertyChanged(); } }
    public DateTime DATA { get => _data; set { _data = value; OnPropertyChanged(); } }
    public decimal Stoku { get => _stoku; set { _stoku = value; OnPropertyChanged(); } }
    public decimal SASIA { get => _sasia; set { _sasia = value; OnPropertyChanged(); } }
    public decimal Kostoja { get => _kostoja; set { _kostoja = value; OnPropertyChanged(); } }
    public decimal TVSH { get => _tvsh; set { _tvsh = value; OnPropertyChanged(); } }
    public decimal CmimiShitjes { get => _cmimiShitjes; set { _cmimiShitjes = value; OnPropertyChanged(); } }
    public bool VALIDIMI { get => _validimi; set { _validimi = value; OnPropertyChanged(); } }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>One row of a purchase document (HYRJA_E_MALLIT, type 1 domestic, 2 import).</summary>
public sealed class HyrjaRow
{
    public int ID { get; set; }
    public int IDN { get; set; }
    public int LlojiDokumentit { get; set; }
    public string Bar { get; set; } = "";
    public string Emertimi { get; set; } = "";
    public int Njesia { get; set; }
    public string NjesiaEmri { get; set; } = "";
    public int FURNITORI { get; set; }
    public int NR_I_HYRJES { get; set; }
    public int VITI { get; set; }
    public DateTime DATA { get; set; } = DateTime.Today;
    public int Dyqani { get; set; }
    public decimal Stoku { get; set; }
    public decimal SASIA { get; set; }
    /// <summary>Supplier's unit price before discounts, without VAT.</summary>
    public decimal Qmimi_Baze { get; set; }
    public decimal RABATI { get; set; }
    public decimal ExRabati { get; set; }
    /// <summary>Transport, customs and correction are amounts per unit added to the cost.</summary>
    public decimal Transporti { get; set; }
    public decimal Korrekcion { get; set; }
    public decimal Dogana { get; set; }
    /// <summary>Dependent expenses as a percentage of the net price, as on the article card.</summary>
    public decimal ShpenzimetVarse { get; set; }
    /// <summary>Unit cost without VAT.</summary>
    public decimal Kostoja { get; set; }
    public decimal MAZHA { get; set; }
    public decimal TVSH { get; set; }
    public decimal CmimiShitjes { get; set; }
    public bool VALIDIMI { get; set; }
    public string? NR_I_FATURES { get; set; } = "";
    public string? Komenti { get; set; } = "";
    public bool HyrjePerjashtuar { get; set; }
    public DateTime? AfatiSkadences { get; set; }
    public string NrSerial { get; set; } = "";

    /// <summary>
    /// Rebuilds the derived fields of a row. Cost = base price after both discounts, plus the
    /// dependent-expense percentage, transport, customs and correction; customs and transport given
    /// as a percentage above 0 replace the row's amounts. The sale price carries VAT when inclTVSH
    /// is set and the entry is not VAT-exempt. With makzim the margin is kept and the sale price
    /// follows from it; otherwise the sale price is kept and the margin follows (a row with no sale
    /// price yet takes it from its margin). Example: 100 less 10% and 5%, 2% expenses gives cost
    /// 87.21; margin 20 and VAT 18 give 123.49.
    /// </summary>
    public static void Recalc(HyrjaRow r, bool inclTVSH, bool tvshPerjashtuar, bool makzim,
        decimal doganaPct, decimal transportPct)
    {
        var neto = r.Qmimi_Baze * (1 - r.RABATI / 100m) * (1 - r.ExRabati / 100m);
        if (doganaPct > 0) r.Dogana = Math.Round(neto * doganaPct / 100m, 4);
        if (transportPct > 0) r.Transporti = Math.Round(neto * transportPct / 100m, 4);
        r.Kostoja = Math.Round(neto * (1 + r.ShpenzimetVarse / 100m) + r.Transporti + r.Dogana + r.Korrekcion, 4);

        var vat = inclTVSH && !tvshPerjashtuar ? 1 + r.TVSH / 100m : 1m;
        if (makzim || r.CmimiShitjes <= 0)
            r.CmimiShitjes = Math.Round(r.Kostoja * (1 + r.MAZHA / 100m) * vat, 2);
        else if (r.Kostoja > 0)
            r.MAZHA = Math.Round((r.CmimiShitjes / vat / r.Kostoja - 1) * 100m, 4);
    }
}

/// <summary>
/// One row of a stock correction: the stock when counted (StokuAktual), the counted quantity
/// (SASIAREGJISTRIM) and the difference that validation applies to stock (SASIA).
/// </summary>
public sealed class StockCorrectionRow
{
    public int ID { get; set; }
    public int IDN { get; set; }
    public string Bar { get; set; } = "";
    public string Emertimi { get; set; } = "";
    public int Njesia { get; set; }
    public string NjesiaEmri { get; set; } = "";
    public int Dyqani { get; set; }
    public decimal Kostoja { get; set; }
    public decimal CmimiShitjes { get; set; }
    public decimal StokuAktual { get; set; }
    public decimal SASIAREGJISTRIM { get; set; }
    public decimal SASIA => SASIAREGJISTRIM - StokuAktual;
    public bool VALIDIMI { get; set; }
}

public enum PurchaseOrderStockFilter
{
    All,
    /// <summary>Stock below the minimum stock.</summary>
    Low,
    /// <summary>Sales of the period above stock.</summary>
    SaleGreaterThanStock
}

public sealed class PurchaseOrderWorksheetRow
{
    public int Nr { get; set; }
    public int Shifra { get; set; }
    public string Barkodi { get; set; } = "";
    public string Emertimi { get; set; } = "";
    public string Njesia { get; set; } = "";
    public decimal CmimiFurnizues { get; set; }
    public decimal CmimiShitjes { get; set; }
    public decimal Mazha { get; set; }
    public decimal Rabati { get; set; }
    public decimal ExtraRabati { get; set; }
    public decimal CmimiFinal { get; set; }
    public decimal TVSH { get; set; }
    public decimal Shitja { get; set; }
    public decimal Stoku { get; set; }
    public decimal Paketimi { get; set; }
    public decimal StokuMinimal { get; set; }
    public decimal SasiaRekomanduar { get; set; }
    /// <summary>The quantity to order, typed by the user; empty until then.</summary>
    public decimal? Porosia { get; set; }
}
