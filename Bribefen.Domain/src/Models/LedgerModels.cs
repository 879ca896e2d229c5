namespace Bribefen.Domain.Models;

/// <summary>Which ledger card: the customer's or the supplier's.</summary>
public enum LedgerKind
{
    Customer,
    /// <summary>
    /// Customer is the first member, so a default LedgerKind (0) means the customer card.
    /// </summary>
    Furnitori
}

public sealed class LedgerEntry
{
    public int Id { get; set; }
    public int Nr { get; set; }
    public DateTime? Data { get; set; }
    public string Pershkrimi { get; set; } = "";
    public decimal Kredi { get; set; }
    public decimal Debi { get; set; }
    /// <summary>
    /// Set on the entry itself rather than derived from Kredi and Debi, so it changes only when
    /// assigned.
    /// </summary>
    public decimal Saldo { get; set; }
    public string MenyraPageses { get; set; } = "";
    public string Komenti { get; set; } = "";
    public int NrFatures { get; set; }
    public int Viti { get; set; }
    public int Dyqani { get; set; }
    public int LlojiDokumentit { get; set; }

    /// <summary>A stored entry that names a document; the opening-balance row (Id 0) has none.</summary>
    public bool HasInvoice => Id > 0 && NrFatures > 0;
}

/// <summary>A payment (or, with IsCharge, a charge) entered by hand on a ledger card.</summary>
public sealed class LedgerPayment
{
    public int PartnerId { get; set; }
    public DateTime Date { get; set; }
    public int NrFatures { get; set; }
    public decimal Amount { get; set; }
    public bool IsCharge { get; set; }
    public int PaymentMethodId { get; set; }
    public int Dyqani { get; set; }
    public string? Komenti { get; set; }
}

public sealed class InvoiceView
{
    public string Title { get; set; } = "";
    public string Subjekti { get; set; } = "";
    public int NrFatures { get; set; }
    public int Viti { get; set; }
    public DateTime? Data { get; set; }
    public string Dyqani { get; set; } = "";
    public List<InvoiceLine> Lines { get; set; } = [];

    /// <summary>
    /// Uses dots ("dd.MM.yyyy"), while the report rows use slashes. Gives empty text when there is
    /// no date.
    /// </summary>
    public string DataText => Data?.ToString("dd.MM.yyyy") ?? "";
    /// <summary>
    /// Sums the line values on every read, so it follows edits to Lines. An empty list gives 0.
    /// </summary>
    public decimal Total => Lines.Sum(l => l.Vlera);
}

public sealed class InvoiceLine
{
    public int Nr { get; set; }
    public string Barkodi { get; set; } = "";
    public string Emertimi { get; set; } = "";
    public string Njesia { get; set; } = "";
    public decimal Sasia { get; set; }
    public decimal Cmimi { get; set; }
    public decimal Tvsh { get; set; }
    public decimal Vlera { get; set; }
}
