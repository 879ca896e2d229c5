/*
 * Plain data classes for catalog articles, buyers, suppliers, company details, incoming, transfer
 * and exit document headers, sales documents, expenses and invoice import templates; they hold
 * values and do no storage or lookup themselves. Every string property starts as an empty string,
 * and several flags start true, so a new instance carries no null text unless a caller assigns
 * one. Three summary classes build a one-line text in ToString. The two row classes extend
 * InternalMovementRowBase and raise a change notification on every set. ExpenseRow derives an
 * amount and a VAT figure from its stored prices.
 */
namespace Bribefen.Domain.Models;

public class Artikulli
{
    public int IDN { get; set; }
    public string PERSHKRIMI_I_ARTIKULLIT { get; set; } = "";
    public int NJESIA { get; set; }
    public int GrupiMallit { get; set; }
    public decimal CmimiiBlerjes { get; set; }
    public decimal RABATI { get; set; }
    public decimal BAZA { get; set; }
    public decimal MAZHA { get; set; }
    public decimal TVSH { get; set; }
    public decimal CmimiShitjes { get; set; }
    public decimal CmimiShumice { get; set; }
    public decimal CmimiNeListe { get; set; }
    public int Kompleti { get; set; }
    public int STOKU_MINIMAL { get; set; }
    public decimal Pesha { get; set; }
    public int Klasifikatori { get; set; }
    public int EmriGj { get; set; }
    /// <summary>
    /// PAKETIMI starts at 1, not 0, and STATUSI starts true, so a freshly built article has a
    /// non-zero value here and is flagged true.
    /// </summary>
    public decimal PAKETIMI { get; set; } = 1;
    public bool STATUSI { get; set; } = true;
    public string BARKODI_KRYESOR { get; set; } = "";
    public int FURNIZUESI { get; set; }
    public decimal ExRabati { get; set; }
    public decimal ShpenzVar { get; set; }
    public decimal Dogana { get; set; }
    public string plu { get; set; } = "";
    public decimal Stoku { get; set; }
    public string Pershkrimi2 { get; set; } = "";
    public int LlojiArtikullit { get; set; }

    /// <summary>
    /// These four are the only nullable members of the class; each starts as an empty string, so
    /// null appears only if a caller assigns it.
    /// </summary>
    public string? NjesiaEmri { get; set; } = "";
    public string? GrupiEmri { get; set; } = "";
    public string? FurnizuesiEmri { get; set; } = "";
    public string? LlojiEmri { get; set; } = "";
}

public class Bleresi
{
    public int ID { get; set; }
    public string EMRI_I_KOMPANIS { get; set; } = "";
    public string PRONARI { get; set; } = "";
    public int Vendi { get; set; }
    public string nr_i_biznesit { get; set; } = "";
    public string TEL { get; set; } = "";
    public string Adresa { get; set; } = "";
    public decimal Zbritja { get; set; }
    public string BANKA { get; set; } = "";
    public string XHEROLLOGARIA { get; set; } = "";
    public bool Aktiv { get; set; } = true;
    public int Dyqani { get; set; }
    public decimal LoyaltyPoints { get; set; }
    public int LoyaltyTier { get; set; }
    public string BonusKartela { get; set; } = "";
    public int AgjentiID { get; set; }
}

/// <summary>
/// Only KOMPANIA and NR_BIZNESIT are non-nullable strings; the rest are nullable but still default
/// to empty strings.
/// </summary>
public class CompanyInfo
{
    public string KOMPANIA { get; set; } = "";
    public string NR_BIZNESIT { get; set; } = "";
    public string? NRTVSH { get; set; } = "";
    public string? Adresa { get; set; } = "";
    public string? Tel { get; set; } = "";
    public string? Email { get; set; } = "";
    /// <summary>Bank name</summary>
    public string? Banka { get; set; } = "";
    /// <summary>Bank account number</summary>
    public string? XheroLlogaria { get; set; } = "";
}

public class Furnitori
{
    public int ID { get; set; }
    public string EMRI_I_KOMPANIS { get; set; } = "";
    public string PRONARI { get; set; } = "";
    public string nr_i_biznesit { get; set; } = "";
    public string NRF { get; set; } = "";
    public string FJTVSH { get; set; } = "";
    public string? NRTVSH { get; set; } = "";
    public string BANKA { get; set; } = "";
    public string XHEROLLOGARIA { get; set; } = "";
    public string TEL { get; set; } = "";
    public string ADRESA { get; set; } = "";
    public bool Aktiv { get; set; } = true;
    /// <summary>
    /// Vendi is a string here while Bleresi.Vendi is an int, so a value cannot pass between the two
    /// without conversion.
    /// </summary>
    public string Vendi { get; set; } = "";
}

public class HyrjaDraftHeader
{
    public int NR_I_HYRJES { get; set; }
    public int VITI { get; set; }
    public DateTime DATA { get; set; }
    public int FURNITORI { get; set; }
    public string FurnizuesiEmri { get; set; } = "";
    public string NR_I_FATURES { get; set; } = "";
    public int NrRreshtave { get; set; }
    public bool VALIDIMI { get; set; }

    /// <summary>
    /// Shows number/year, then the supplier name, the date and the row count followed by "artikuj";
    /// the '/' in the date format is replaced by the current culture's date separator.
    /// </summary>
    public override string ToString() =>
        $"{NR_I_HYRJES}/{VITI}  —  {FurnizuesiEmri}  ({DATA:dd/MM/yyyy})  [{NrRreshtave} artikuj]";
}

public class TransferDocumentSummary
{
    public int NR_I_HYRJES { get; set; }
    public int VITI { get; set; }
    public DateTime DATA { get; set; }
    public int PrejDyqanit { get; set; }
    public string PrejDyqanitEmri { get; set; } = "";
    public int Dyqani { get; set; }
    public string DyqaniEmri { get; set; } = "";
    public int NrRreshtave { get; set; }
    public bool VALIDIMI { get; set; }

    /// <summary>
    /// Shows number/year, then the source and destination names joined by "-&gt;", then the date
    /// with the same culture-dependent separator.
    /// </summary>
    public override string ToString() =>
        $"{NR_I_HYRJES}/{VITI}  {PrejDyqanitEmri} -> {DyqaniEmri}  ({DATA:dd/MM/yyyy})";
}

public class InternalExitDocumentSummary
{
    public int NR_DOKUMENTIT { get; set; }
    public int VITI { get; set; }
    public DateTime DATA { get; set; }
    public int Dyqani { get; set; }
    public string DyqaniEmri { get; set; } = "";
    public int NrRreshtave { get; set; }
    public bool VALIDIMI { get; set; }

    /// <summary>
    /// Shows number/year, the store name and the date; unlike the other summaries it leaves out the
    /// row count even though NrRreshtave is held.
    /// </summary>
    public override string ToString() =>
        $"{NR_DOKUMENTIT}/{VITI}  {DyqaniEmri}  ({DATA:dd/MM/yyyy})";
}

/// <summary>
/// Each setter stores the value before calling OnPropertyChanged, so a change notification always
/// sees the new value.
/// </summary>
public sealed class TransferRow : InternalMovementRowBase
{
    private int _dyqani;
    private int _prejDyqanit;
    private bool _pranuarNgaDyqani;

    /// <summary>
    /// No setter here compares against the old value, so assigning the same value again still
    /// raises a notification.
    /// </summary>
    public int Dyqani  { get => _dyqani;  set { _dyqani  = value; OnPropertyChanged(); } }
    public int PrejDyqanit { get => _prejDyqanit; set { _prejDyqanit = value; OnPropertyChanged(); } }
    public bool PranuarNgaDyqani
    {
        get => _pranuarNgaDyqani;
        set { _pranuarNgaDyqani = value; OnPropertyChanged(); }
    }
}

/// <summary>
/// Works like TransferRow: each setter stores its field, then calls OnPropertyChanged, with no
/// equality check.
/// </summary>
public sealed class InternalExitRow : InternalMovementRowBase
{
    private int _dyqani;
    private int _llojiDokumentit;
    private string _arsyeja = "";

    public int Dyqani           { get => _dyqani;           set { _dyqani           = value; OnPropertyChanged(); } }
    public int LlojiDokumentit  { get => _llojiDokumentit;  set { _llojiDokumentit  = value; OnPropertyChanged(); } }
    /// <summary>
    /// Arsyeja starts as an empty string, so bound readers see "" rather than null until a reason
    /// is set.
    /// </summary>
    public string Arsyeja       { get => _arsyeja;           set { _arsyeja           = value; OnPropertyChanged(); } }
}

/// <summary>
/// Lines starts as an empty list through a collection expression, so lines can be added at once; a
/// caller may still replace it with null.
/// </summary>
public sealed class DaljaDocument
{
    public int NrFatures { get; set; }
    public int Viti { get; set; }
    public DateTime Data { get; set; }
    public int Dyqani { get; set; }
    public int Bleresi { get; set; }
    public int MenyraPageses { get; set; }
    public string Komenti { get; set; } = "";
    public decimal Paguar { get; set; }
    public decimal Lirimi { get; set; }
    public int AgjentiID { get; set; }
    public bool Validimi { get; set; }
    public List<KasaLinjaShitjes> Lines { get; set; } = [];
}

public sealed class DaljaDocumentHeader
{
    public int NrFatures { get; set; }
    public int Viti { get; set; }
    public DateTime Data { get; set; }
    public int Dyqani { get; set; }
    public int Bleresi { get; set; }
    public string BleresiEmri { get; set; } = "";
    public bool Validimi { get; set; }
    public decimal VleraPaTvsh { get; set; }
    /// <summary>
    /// DisplayText joins NrFatures and Viti with a slash and no padding, so invoice 7 shows as "7/"
    /// followed by the year value.
    /// </summary>
    public decimal VleraMeTvsh { get; set; }

    // Computed
    public string DisplayText => $"{NrFatures}/{Viti}";
}

/// <summary>
/// Data and DataPagese default to DateTime.Today read when the instance is built, not when it is
/// saved. Vlera falls back to BlerjaPaTVSH only when BlerjaMeTVSH is exactly zero. VleraTVSH works
/// from BlerjaMeTVSH alone: with BlerjaMeTVSH 121 and TVSH 21, 121 / 1.21 = 100, so the VAT is 121
/// − 100 = 21.00. A negative BlerjaMeTVSH passes the non-zero check and gives a negative VAT
/// figure.
/// </summary>
public sealed class ExpenseRow
{
    public int ID { get; set; }
    public int NrShpen { get; set; }
    public DateTime Data { get; set; } = DateTime.Today;
    public int PartneriID { get; set; }
    public string NrFatures { get; set; } = "";
    public string EmriBiznesit { get; set; } = "";
    public int LlojiShpenzimitID { get; set; }
    public string LlojiShpenzimit { get; set; } = "";
    public string Komenti { get; set; } = "";
    public decimal BlerjaPaTVSH { get; set; }
    public decimal BlerjaMeTVSH { get; set; }
    public decimal TVSH { get; set; }
    public int Cash { get; set; }
    public string MenyraPageses { get; set; } = "";
    public DateTime DataPagese { get; set; } = DateTime.Today;
    public int Dyqani { get; set; }
    public string DyqaniEmri { get; set; } = "";
    public bool Investim { get; set; }
    public int OperatoriID { get; set; }

    // ── Computed financial fields ──────────────────────────

    /// <summary>Amount — BlerjaMeTVSH when it is non-zero, otherwise BlerjaPaTVSH.</summary>
    public decimal Vlera =>
        BlerjaMeTVSH != 0m ? BlerjaMeTVSH : BlerjaPaTVSH;

    /// <summary>VAT component extracted from VAT-inclusive price.
    /// Formula: ROUND(BlerjaMeTVSH − BlerjaMeTVSH / (1 + TVSH/100), 2)
    /// Returns 0 when TVSH is not positive or when VAT-inclusive amount is zero.</summary>
    public decimal VleraTVSH =>
        TVSH > 0m && BlerjaMeTVSH != 0m
            ? Math.Round(BlerjaMeTVSH - BlerjaMeTVSH / (1m + TVSH / 100m), 2)
            : 0m;

}
/// <summary>
/// Represents one row of the invoice import mapping configuration.
/// </summary>
public sealed class InvoiceImportTemplate
{
    public int ID { get; set; }
    public int SupplierId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The delimiter is a string, so it can be longer than one character; it defaults to a comma.
    /// </summary>
    public string Delimiter { get; set; } = ",";
    /// <summary>
    /// The defaults put data on the row right after the header; the class does not enforce any
    /// relation between HeaderRow and FirstDataRow.
    /// </summary>
    public int HeaderRow { get; set; } = 1;
    public int FirstDataRow { get; set; } = 2;

    // Column references
    public string BarcodeColumn { get; set; } = "";
    /// <summary>
    /// Each column reference starts empty; the template keeps both a price-without-VAT and a
    /// price-with-VAT column, and neither is required by this class.
    /// </summary>
    public string ProductCodeColumn { get; set; } = "";
    public string DescriptionColumn { get; set; } = "";
    public string QuantityColumn { get; set; } = "";
    public string UnitsPerPackageColumn { get; set; } = "";
    public string UnitPriceWithoutVatColumn { get; set; } = "";
    public string UnitPriceWithVatColumn { get; set; } = "";
    public string DiscountPercentColumn { get; set; } = "";
    public string ExtraDiscountPercentColumn { get; set; } = "";
    public string VatPercentColumn { get; set; } = "";
    public string LineTotalColumn { get; set; } = "";

    /// <summary>
    /// Active defaults to true, so a new template counts as active until a caller clears the flag.
    /// </summary>
    public bool Active { get; set; } = true;
}
