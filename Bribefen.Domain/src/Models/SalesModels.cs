using System.ComponentModel;

namespace Bribefen.Domain.Models;

/// <summary>
/// One line of a sale. Prices include VAT; the net unit price applies both discounts one after the
/// other and is rounded to 4 places, as the parked-sale SQL does. The grid edits quantity, price
/// and discounts, so those raise change notifications for the values computed from them.
/// </summary>
public class KasaLinjaShitjes : INotifyPropertyChanged
{
    private decimal _sasia, _cmimi, _rabati, _extraRabati;

    public int Nr { get; set; }
    public int IDN { get; set; }
    public string Barkodi { get; set; } = "";
    public string Emertimi { get; set; } = "";
    public int Njesia { get; set; }
    public string NjesiaEmri { get; set; } = "";
    public int GrupiMallit { get; set; }
    public int Kompleti { get; set; }
    public decimal Sasia { get => _sasia; set { _sasia = value; NotifyAll(); } }
    public decimal Cmimi { get => _cmimi; set { _cmimi = value; NotifyAll(); } }
    public decimal CmimiShitjes { get; set; }
    public decimal CmimiShumice { get; set; }
    public decimal Rabati { get => _rabati; set { _rabati = value; NotifyAll(); } }
    public decimal ExtraRabati { get => _extraRabati; set { _extraRabati = value; NotifyAll(); } }
    public decimal TVSH { get; set; }
    /// <summary>Unit cost without VAT.</summary>
    public decimal BAZA { get; set; }
    public decimal StokuPara { get; set; }

    public decimal CmimiMeRabat => Math.Round(Cmimi * (1 - Rabati / 100m) * (1 - ExtraRabati / 100m), 4);
    public decimal Total => Sasia * CmimiMeRabat;
    /// <summary>The VAT share inside the VAT-inclusive total.</summary>
    public decimal TVSHVlera => Total * TVSH / (100m + TVSH);
    public decimal VleraMeTvsh => Total;
    public decimal VleraPaTvsh => Total - TVSHVlera;
    /// <summary>Margin value: net sales value less cost.</summary>
    public decimal MazhaVlera => VleraPaTvsh - Sasia * BAZA;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Every edited field changes the computed values too, so all bindings refresh.</summary>
    private void NotifyAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}

/// <summary>A line of a parked cart; ShportaID is the cart it belongs to.</summary>
public sealed class ParkedSaleLine : KasaLinjaShitjes
{
    public Guid ShportaID { get; set; }
}

public sealed class ParkedSaleSummary
{
    public Guid ID { get; set; }
    public int Dyqani { get; set; }
    public int OperatoriID { get; set; }
    public string Operatori { get; set; } = "";
    public int? BleresiID { get; set; }
    public string BleresiEmri { get; set; } = "";
    public DateTime Data { get; set; }
    public decimal Lirimi { get; set; }
    public DateTime KrijuarMe { get; set; }
    public int Rreshta { get; set; }
    public decimal Sasia { get; set; }
    public decimal Totali { get; set; }
}

public sealed class ParkedSaleCart
{
    public ParkedSaleSummary Header { get; set; } = new();
    public List<ParkedSaleLine> Lines { get; set; } = [];
}

public class LookupItem
{
    public int ID { get; set; }
    public string Emri { get; set; } = "";

    public override string ToString() => Emri;
}
