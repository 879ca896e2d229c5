/*
 * Reads and writes outgoing-goods documents stored in DALJA_E_MALLIT. Each row there is one line,
 * and a document is the set of rows sharing number, year, shop and document type, plus one comment
 * row and, once validated, a ledger row in KARTELA_E_BLERESIT. Read methods catch every error, log
 * it and return a fallback value, so a failed read looks like an empty result. SaveDraftAsync
 * replaces the unvalidated lines, ValidateAsync flags them and posts the ledger row, and
 * UnvalidateAsync undoes both; each runs in its own transaction, and the last two also call the
 * stock rebuild procedure when it exists. A validated document must be unvalidated before
 * SaveDraftAsync will accept changes to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Serilog;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;

namespace Bribefen.Infrastructure.Repositories
{
    /// <summary>
    /// Keeps no state beyond db. Methods that need several statements on one connection or a
    /// transaction open their own connection through db.OpenAsync; the others call query helpers on
    /// db directly.
    /// </summary>
    public sealed class WholesaleRepository
    {
        public const int WholesaleDocumentType = 7;
        /// <summary>
        /// The only type with special handling here: DocumentTypePredicate lets type 8 also claim
        /// rows whose LlojiDokumentit is NULL.
        /// </summary>
        public const int RetailDocumentType = 8;

        private DbContext db;
        public WholesaleRepository(DbContext db) => this.db = db;

        public async Task<CompanyInfo> GetCompanyInfoAsync()
        {
            try
            {
                // Takes the Kompania_tbl row with the lowest ID, and ISNULL turns missing text
                // columns into empty strings. An empty table gives a fresh CompanyInfo rather than
                // null.
                return await db.QueryFirstOrDefaultAsync<CompanyInfo>(
                    "SELECT TOP 1 ISNULL(KOMPANIA,'') AS KOMPANIA, ISNULL(NR_BIZNESIT,'') AS NR_BIZNESIT, ISNULL(NRTVSH,'') AS NRTVSH, ISNULL(Adresa,'') AS Adresa, ISNULL(Tel,'') AS Tel, ISNULL(Email,'') AS Email, ISNULL(Banka,'') AS Banka, ISNULL(XheroLlogaria,'') AS XheroLlogaria FROM Kompania_tbl ORDER BY ID") ?? new CompanyInfo();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "WholesaleRepository.GetCompanyInfoAsync");
                return new CompanyInfo();
            }
        }

        public async Task<string> GetBuyerPlaceAsync(int buyerId)
        {
            // An id of zero or less skips the query.
            if (buyerId <= 0) return "";
            try
            {
                // The place name comes from VENDI through the buyer's vendi column. An unknown
                // buyer yields a null scalar and a buyer without a place yields '', so both end as
                // an empty string.
                return await db.ExecuteScalarAsync<string>(
                    "SELECT ISNULL((SELECT Emri FROM VENDI WHERE id=tbleBLERESIT.vendi),'') FROM tbleBLERESIT WHERE id=@buyerId",
                    new { buyerId = buyerId }) ?? "";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "WholesaleRepository.GetBuyerPlaceAsync");
                return "";
            }
        }

        public async Task<int> GetNextNrDaljesAsync(int dyqani, int viti, int llojiDokumentit)
        {
            try
            {
                // Gives one more than the highest number for this shop and year across Paragonat
                // and documents of this type, so both tables share one sequence. For example,
                // receipts up to 41 and invoices up to 57 give 58, and no rows at all give 1. No
                // locks are taken here, so treat the result as a preview; SaveDraftAsync assigns
                // the final number under lock when passed 0 or less.
                return await db.ExecuteScalarAsync<int>(
                    @"SELECT ISNULL(MAX(v),0)+1 FROM (
                        SELECT NR_I_FATURES AS v FROM Paragonat WHERE VITI=@viti AND Dyqani=@dyqani
                        UNION ALL
                        SELECT NR_I_FATURES FROM DALJA_E_MALLIT
                        WHERE VITI=@viti AND Dyqani=@dyqani AND LlojiDokumentit=@lloji) t",
                    new { lloji = llojiDokumentit, dyqani = dyqani, viti = viti });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "WholesaleRepository.GetNextNrDaljesAsync");
                // On error returns 1, the same value an empty sequence gives.
                return 1;
            }
        }

        /// <summary>
        /// Returns one header per document, newest year and number first, capped at limit rows. A
        /// search of the form number/year matches exactly and overrides year; any other non-blank
        /// text is matched as a substring.
        /// </summary>
        public async Task<List<DaljaDocumentHeader>> GetDocumentsAsync(int dyqani, int llojiDokumentit, bool onlyUnvalidated,
            string search = "", int? year = null, int limit = 300)
        {
            try
            {
                // A null search throws here and ends in the catch, which returns an empty list.
                string q = search.Trim();
                int? exactNr = null, exactYear = null;
                // Empty pieces are dropped and each piece is trimmed, so " 15 / 3 " parses as
                // number 15, year 3. "15/" leaves one part and falls back to text search.
                string[] parts = q.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length == 2 && int.TryParse(parts[0], out var parsedNr) && int.TryParse(parts[1], out var parsedYear))
                {
                    exactNr = parsedNr;
                    exactYear = parsedYear;
                    // Clearing year keeps the VITI=@year filter from clashing with the exact year
                    // taken from the search.
                    year = null;
                }

                string where = "WHERE d.Dyqani=@dyqani AND " + DocumentTypePredicate("d") + " ";
                // A NULL VALIDIMI counts as a draft.
                if (onlyUnvalidated) where += "AND ISNULL(d.VALIDIMI,0)=0 ";
                if (year.HasValue) where += "AND d.VITI=@year ";
                // An exact number/year search never falls back to the substring branch, even when
                // nothing matches.
                if (exactNr.HasValue && exactYear.HasValue) where += "AND d.NR_I_FATURES=@exactNr AND d.VITI=@exactYear ";
                else if (!string.IsNullOrWhiteSpace(q)) where += "AND (CONVERT(VARCHAR(20), d.NR_I_FATURES) LIKE @q OR CONVERT(VARCHAR(4), d.VITI) LIKE @q OR b.EMRI_I_KOMPANIS LIKE @q) ";

                // [ÇMIMI] includes VAT, so the net value removes price*TVSH/(100+TVSH) per unit.
                // For example, quantity 2 at 118 with TVSH 18 gives 2*(118-18)=200 net and 236
                // gross. Validimi is true if any row is validated, and Data is the earliest row
                // date.
                string sql = @"SELECT TOP (@limit) d.NR_I_FATURES AS NrFatures, d.VITI AS Viti, MIN(d.DATA) AS Data,
ISNULL(d.Dyqani,0) AS Dyqani, ISNULL(d.BLERESI,0) AS Bleresi, ISNULL(b.EMRI_I_KOMPANIS,'') AS BleresiEmri,
CAST(MAX(CAST(ISNULL(d.VALIDIMI,0) AS INT)) AS BIT) AS Validimi,
SUM(ISNULL(d.SASIA,0) * (ISNULL(d.[ÇMIMI],0) - (ISNULL(d.[ÇMIMI],0) * ISNULL(d.TVSH,0) / (100 + ISNULL(d.TVSH,0))))) AS VleraPaTvsh,
SUM(ISNULL(d.SASIA,0) * ISNULL(d.[ÇMIMI],0)) AS VleraMeTvsh
FROM DALJA_E_MALLIT d
LEFT JOIN tbleBLERESIT b ON b.ID=d.BLERESI " + where + @"
GROUP BY d.NR_I_FATURES, d.VITI, d.Dyqani, d.BLERESI, b.EMRI_I_KOMPANIS
ORDER BY d.VITI DESC, d.NR_I_FATURES DESC";

                // Every parameter is sent even when the filter does not use it. q always gets % on
                // both sides, so the match is a substring match.
                return (await db.QueryAsync<DaljaDocumentHeader>(sql, new {
                    lloji = llojiDokumentit,
                    dyqani = dyqani,
                    q = "%" + q + "%",
                    year = year,
                    exactNr = exactNr,
                    exactYear = exactYear,
                    limit = limit
                })).ToList();
            }
            catch (Exception ex)
            {
                // Any failure, including a null search, gives an empty list.
                Log.Error(ex, "WholesaleRepository.GetDocumentsAsync");
                return new List<DaljaDocumentHeader>();
            }
        }

        /// <summary>
        /// Reads the header from the document's lowest-ID row, then the comment, then all lines on
        /// one connection. Returns null when no row matches or on any error.
        /// </summary>
        public async Task<DaljaDocument?> LoadDocumentAsync(int nrFatures, int viti, int dyqani, int llojiDokumentit)
        {
            try
            {
                await using var conn = await db.OpenAsync();
                // Paguar is the DEBI of the document's ledger row when one exists, otherwise the
                // row's Cash. A NULL type on either side is treated as the requested type.
                var doc = await conn.QueryFirstOrDefaultAsync<DaljaDocument>(
                    @"SELECT TOP 1 d.NR_I_FATURES AS NrFatures, d.VITI AS Viti, d.DATA AS Data, ISNULL(d.Dyqani,0) AS Dyqani,
ISNULL(d.BLERESI,0) AS Bleresi, ISNULL(d.MENYRA_E_PAGESES,0) AS MenyraPageses,
ISNULL((SELECT TOP 1 k.DEBI FROM KARTELA_E_BLERESIT k WHERE k.NR_FATURES=d.NR_I_FATURES AND k.VITI=d.VITI AND k.DYQANI=d.Dyqani AND ISNULL(k.LlojiDokumentit,@lloji)=ISNULL(d.LlojiDokumentit,@lloji)),ISNULL(d.Cash,0)) AS Paguar,
ISNULL(d.LIRIMI,0) AS Lirimi, ISNULL(d.AgjentiID,0) AS AgjentiID, ISNULL(d.VALIDIMI,0) AS Validimi
FROM DALJA_E_MALLIT d WHERE d.NR_I_FATURES=@nr AND d.VITI=@viti AND d.Dyqani=@dyqani AND " + DocumentTypePredicate("d") + " ORDER BY d.ID",
                    new { lloji = llojiDokumentit, nr = nrFatures, viti = viti, dyqani = dyqani });
                // Without a header row, the comment and lines are not read.
                if (doc == null) return null;
                // A comment row with NULL type matches any requested type. A missing comment
                // becomes an empty string.
                doc.Komenti = await conn.QueryFirstOrDefaultAsync<string>(
                    "SELECT TOP 1 ISNULL(Komenti,'') FROM DALJA_E_MALLIT_Komenti WHERE NR_I_FATURES=@nr AND VITI=@viti AND Dyqani=@dyqani AND ISNULL(LlojiDokumentit,@lloji)=@lloji",
                    new { lloji = llojiDokumentit, nr = nrFatures, viti = viti, dyqani = dyqani }) ?? "";

                // The barcode comes from BARKODAT, trimmed, at least 8 characters long and not
                // equal to the IDN as text. It prefers Primar=1, then length 13, then 12 or 14,
                // then the lowest ID, so a primary 8-character code beats a non-primary
                // 13-character one. Failing that it uses BARKODI_KRYESOR under the same length and
                // IDN rules, else ''. The three price fields all take Qmimiparabat.
                var lines = await conn.QueryAsync<KasaLinjaShitjes>(
                    @"SELECT d.IDN, ISNULL(realBar.Barkod, CASE WHEN LEN(LTRIM(RTRIM(ISNULL(a.BARKODI_KRYESOR,'')))) >= 8 AND LTRIM(RTRIM(ISNULL(a.BARKODI_KRYESOR,''))) <> CONVERT(VARCHAR(30), d.IDN) THEN LTRIM(RTRIM(a.BARKODI_KRYESOR)) ELSE '' END) AS Barkodi,
ISNULL(NULLIF(a.PERSHKRIMI_I_ARTIKULLIT,''), ISNULL(d.EMERTIMI,'')) AS Emertimi,
ISNULL(d.Njesia, ISNULL(a.NJESIA,0)) AS Njesia, ISNULL(n.Njesia,'') AS NjesiaEmri, ISNULL(d.GrupiMallit, ISNULL(a.GrupiMallit,0)) AS GrupiMallit,
ISNULL(d.SASIA,0) AS Sasia, ISNULL(d.Qmimiparabat,0) AS Cmimi, ISNULL(d.Qmimiparabat,0) AS CmimiShitjes, ISNULL(d.Qmimiparabat,0) AS CmimiShumice,
ISNULL(d.Rabati,0) AS Rabati, ISNULL(d.ExtraRabati,0) AS ExtraRabati, ISNULL(d.TVSH,0) AS TVSH, ISNULL(d.BAZA,0) AS BAZA, ISNULL(d.stoku,0) AS StokuPara
FROM DALJA_E_MALLIT d LEFT JOIN ARTIKUJT a ON a.IDN=d.IDN LEFT JOIN NjesitMatese n ON n.ID=ISNULL(d.Njesia, a.NJESIA)
OUTER APPLY (
    SELECT TOP 1 LTRIM(RTRIM(b.BARKODI)) AS Barkod
    FROM BARKODAT b
    WHERE b.IDN=d.IDN AND LEN(LTRIM(RTRIM(b.BARKODI))) >= 8 AND LTRIM(RTRIM(b.BARKODI)) <> CONVERT(VARCHAR(30), d.IDN)
    ORDER BY CASE WHEN ISNULL(b.Primar,0)=1 THEN 0 ELSE 1 END,
             CASE WHEN LEN(LTRIM(RTRIM(b.BARKODI)))=13 THEN 0 WHEN LEN(LTRIM(RTRIM(b.BARKODI))) IN (12,14) THEN 1 ELSE 2 END,
             b.ID
) realBar
WHERE d.NR_I_FATURES=@nr AND d.VITI=@viti AND d.Dyqani=@dyqani AND " + DocumentTypePredicate("d") + " ORDER BY d.ID",
                    new { lloji = llojiDokumentit, nr = nrFatures, viti = viti, dyqani = dyqani });
                doc.Lines = lines.ToList();

                // Nr is not stored; it is the 1-based position in row ID order, which
                // SaveDraftAsync makes match the insert order.
                for (int i = 0; i < doc.Lines.Count; i++) doc.Lines[i].Nr = i + 1;
                return doc;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "WholesaleRepository.LoadDocumentAsync");
                return null;
            }
        }

        /// <summary>
        /// Returns the discount of the newest validated line (latest DATA, then highest ID) for
        /// this article, buyer and type. The type must match exactly, so NULL-typed rows never
        /// count.
        /// </summary>
        public async Task<decimal> GetLastDiscountAsync(int idn, int bleresiId, int llojiDokumentit)
        {
            // Non-positive ids skip the query and give 0, as errors do.
            if (idn <= 0 || bleresiId <= 0) return 0M;
            try
            {
                return await db.ExecuteScalarAsync<decimal>(
                    "SELECT TOP 1 ISNULL(Rabati,0) FROM DALJA_E_MALLIT WHERE ISNULL(VALIDIMI,0)=1 AND LlojiDokumentit=@lloji AND IDN=@idn AND BLERESI=@bleresi ORDER BY DATA DESC, ID DESC",
                    new { idn = idn, bleresi = bleresiId, lloji = llojiDokumentit });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "WholesaleRepository.GetLastDiscountAsync");
                return 0M;
            }
        }

        /// <summary>
        /// Unlike GetLastDiscountAsync, this also counts draft lines. It returns the stored
        /// [ÇMIMI], which SaveDraftAsync fills from CmimiMeRabat.
        /// </summary>
        public async Task<decimal> GetLastPriceAsync(int idn, int bleresiId, int llojiDokumentit)
        {
            if (idn <= 0 || bleresiId <= 0) return 0M;
            try
            {
                return await db.ExecuteScalarAsync<decimal>(
                    "SELECT TOP 1 ISNULL([ÇMIMI],0) FROM DALJA_E_MALLIT WHERE LlojiDokumentit=@lloji AND IDN=@idn AND BLERESI=@bleresi ORDER BY DATA DESC, ID DESC",
                    new { idn = idn, bleresi = bleresiId, lloji = llojiDokumentit });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "WholesaleRepository.GetLastPriceAsync");
                return 0M;
            }
        }

        public async Task<decimal> GetStockAsync(int idn, int dyqani)
        {
            if (idn <= 0) return 0M;
            try
            {
                await using var conn = await db.OpenAsync();
                // The query is dynamic because the procedure's result shape is not fixed here;
                // only the STOKU column is read.
                var rows = await conn.QueryAsync(
                    @"IF OBJECT_ID('dbo.Artikujt_sp','P') IS NOT NULL BEGIN EXEC dbo.Artikujt_sp @NJESIA=@dyqani, @idn=@idnText END
ELSE BEGIN SELECT CASE WHEN s.IDN IS NULL THEN ISNULL(a.HYRJE,0) - ISNULL(a.DALJE,0) ELSE ISNULL(s.stoku,0) END AS STOKU FROM ARTIKUJT a LEFT JOIN Stoku_tbl s ON s.IDN=a.IDN AND s.Dyqani=@dyqani WHERE a.IDN=@idn END",
                    new { idn = idn, idnText = idn.ToString(), dyqani = dyqani });
                var row = rows.FirstOrDefault();
                // Uses the first row of the first result set. No row, or no STOKU column, gives 0.
                return row == null ? 0M : ReadDecimal(row, "STOKU");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "WholesaleRepository.GetStockAsync");
                return 0M;
            }
        }

        /// <summary>
        /// Replaces every draft line of the document with the given lines and rewrites its comment,
        /// all in one transaction. A number of 0 or less gets the next free number, taken under
        /// lock inside the transaction, so two new documents never share it. Returns the number
        /// used.
        /// </summary>
        public async Task<int> SaveDraftAsync(int nrFatures, int viti, DateTime data, int dyqani, int llojiDokumentit,
            int? bleresiId, int menyraPageses, decimal paguar, int agjentiId, string komenti, List<KasaLinjaShitjes> lines, string logedBy)
        {
            // The connection and transaction are disposed when the method returns, whatever the
            // outcome.
            await using var conn = await db.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // UPDLOCK and HOLDLOCK keep the range locked until commit, so a second new
                // document of this shop and year waits here and then takes the next number.
                if (nrFatures <= 0) nrFatures = await conn.ExecuteScalarAsync<int>(
                    @"SELECT ISNULL(MAX(v),0)+1 FROM (
                        SELECT NR_I_FATURES AS v FROM Paragonat WITH (UPDLOCK, HOLDLOCK) WHERE VITI=@viti AND Dyqani=@dyqani
                        UNION ALL
                        SELECT NR_I_FATURES FROM DALJA_E_MALLIT WITH (UPDLOCK, HOLDLOCK)
                        WHERE VITI=@viti AND Dyqani=@dyqani AND LlojiDokumentit=@lloji) t",
                    new { lloji = llojiDokumentit, dyqani = dyqani, viti = viti }, tx);
                // Lines with no type belong to a retail document too, as load and list read them.
                int validated = await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM DALJA_E_MALLIT WHERE NR_I_FATURES=@nr AND VITI=@viti AND Dyqani=@dyqani AND " + DocumentTypePredicate("DALJA_E_MALLIT") + " AND ISNULL(VALIDIMI,0)=1",
                    new { lloji = llojiDokumentit, nr = nrFatures, viti = viti, dyqani = dyqani }, tx);
                // Saving is refused while any line of the document is validated, so a validated
                // document is never partly overwritten. UnvalidateAsync is the method here that
                // clears VALIDIMI.
                if (validated > 0) throw new InvalidOperationException("Dokumenti është validuar. Bëni Q'Valido para ndryshimit.");

                // After the check above, this removes all of the document's rows for this type.
                await conn.ExecuteAsync(
                    "DELETE FROM DALJA_E_MALLIT WHERE NR_I_FATURES=@nr AND VITI=@viti AND Dyqani=@dyqani AND " + DocumentTypePredicate("DALJA_E_MALLIT") + " AND ISNULL(VALIDIMI,0)=0",
                    new { lloji = llojiDokumentit, nr = nrFatures, viti = viti, dyqani = dyqani }, tx);

                // Lines are inserted in list order, so row IDs follow the list and
                // LoadDocumentAsync numbers them the same way. An empty list leaves no lines but
                // still rewrites the comment; a null list throws and rolls back.
                foreach (var l in lines)
                {
                    // Unit, payment method, buyer, group and agent values of zero or less,
                    // including a null buyer, are stored as NULL. Data keeps only the date. Every
                    // line repeats the header's paguar in Cash and is written with VALIDIMI 0 and
                    // DeriteParagoni 1.
                    await conn.ExecuteAsync(
                        @"INSERT INTO DALJA_E_MALLIT (IDN, Bar, EMERTIMI, NR_I_FATURES, VITI, DATA, Dyqani, Njesia, SASIA, BAZA, TVSH, Rabati, ExtraRabati,
Qmimiparabat, [ÇMIMI], LIRIMI, MENYRA_E_PAGESES, STORNO, LogedBy, EntryDate, BLERESI, VALIDIMI, stoku, Cash, GrupiMallit, LlojiDokumentit, DeriteParagoni, AgjentiID)
VALUES (@IDN,@Bar,@Emertimi,@Nr,@Viti,@Data,@Dyqani,@Njesia,@Sasia,@Baza,@Tvsh,@Rabati,@ExtraRabati,@QmimiPara,@Qmimi,0,@Menyra,0,@LogedBy,GETDATE(),@Bleresi,0,@Stoku,@Paguar,@Grupi,@Lloji,1,@Agjenti)",
                        new
                        {
                            IDN = l.IDN, Bar = l.Barkodi, Emertimi = l.Emertimi, Nr = nrFatures, Viti = viti, Data = data.Date, Dyqani = dyqani,
                            Njesia = l.Njesia > 0 ? (object)l.Njesia : null, Sasia = l.Sasia, Baza = l.BAZA, Tvsh = l.TVSH,
                            Rabati = l.Rabati, ExtraRabati = l.ExtraRabati, QmimiPara = l.Cmimi, Qmimi = l.CmimiMeRabat,
                            Menyra = menyraPageses > 0 ? (object)menyraPageses : null, LogedBy = logedBy, Bleresi = bleresiId > 0 ? (object)bleresiId : null,
                            Stoku = l.StokuPara, Paguar = paguar, Grupi = l.GrupiMallit > 0 ? (object)l.GrupiMallit : null,
                            Lloji = llojiDokumentit, Agjenti = agjentiId > 0 ? (object)agjentiId : null
                        }, tx);
                }
                // The delete also matches NULL-typed comment rows before the one typed row is
                // inserted. A null komenti is stored as ''.
                await conn.ExecuteAsync(
                    @"DELETE FROM DALJA_E_MALLIT_Komenti WHERE NR_I_FATURES=@nr AND VITI=@viti AND Dyqani=@dyqani AND ISNULL(LlojiDokumentit,@lloji)=@lloji;
INSERT INTO DALJA_E_MALLIT_Komenti (LlojiDokumentit, NR_I_FATURES, VITI, Dyqani, Komenti) VALUES (@lloji,@nr,@viti,@dyqani,@komenti)",
                    new { lloji = llojiDokumentit, nr = nrFatures, viti = viti, dyqani = dyqani, komenti = komenti ?? "" }, tx);
                await tx.CommitAsync();
                // Returns the number so a caller that passed 0 or less learns the assigned one.
                return nrFatures;
            }
            catch
            {
                // Unlike ValidateAsync and UnvalidateAsync, errors here are rethrown to the caller
                // after rollback rather than returned.
                await TryRollbackAsync(tx);
                throw;
            }
        }

        /// <summary>
        /// Flags a draft document as validated, copies the header values into all its rows,
        /// replaces its ledger row and rebuilds stock. It reports failure as (false, message)
        /// instead of throwing.
        /// </summary>
        public async Task<(bool Ok, string Error)> ValidateAsync(int nrFatures, int viti, int dyqani, int llojiDokumentit,
            int? bleresiId, DateTime data, int menyraPageses, decimal paguar, int agjentiId, string komenti)
        {
            await using var conn = await db.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // Only the number of rows returned is used, to confirm the document has draft
                // lines of exactly this type.
                var lines = await conn.QueryAsync<KasaLinjaShitjes>(
                    "SELECT IDN, ISNULL(SASIA,0) AS Sasia, ISNULL(stoku,0) AS StokuPara, ISNULL([ÇMIMI],0) AS Cmimi, ISNULL(TVSH,0) AS TVSH, ISNULL(BAZA,0) AS BAZA FROM DALJA_E_MALLIT WHERE NR_I_FATURES=@nr AND VITI=@viti AND Dyqani=@dyqani AND LlojiDokumentit=@lloji AND ISNULL(VALIDIMI,0)=0",
                    new { lloji = llojiDokumentit, nr = nrFatures, viti = viti, dyqani = dyqani }, tx);
                // A missing document and one that is already fully validated both end here.
                if (lines.ToList().Count == 0)
                {
                    await TryRollbackAsync(tx);
                    return (false, "Dokumenti nuk u gjet ose është validuar më parë.");
                }

                // Updates every row of the document and type, validated or not. A zero or negative
                // payment method, buyer or agent is stored as NULL.
                await conn.ExecuteAsync(
                    "UPDATE DALJA_E_MALLIT SET VALIDIMI=1, MENYRA_E_PAGESES=@menyra, Cash=@paguar, DATA=@data, BLERESI=@bleresi, AgjentiID=@agjenti WHERE NR_I_FATURES=@nr AND VITI=@viti AND Dyqani=@dyqani AND LlojiDokumentit=@lloji",
                    new { lloji = llojiDokumentit, nr = nrFatures, viti = viti, dyqani = dyqani, menyra = menyraPageses > 0 ? (object)menyraPageses : null,
                        paguar = paguar, data = data.Date, bleresi = bleresiId > 0 ? (object)bleresiId : null, agjenti = agjentiId > 0 ? (object)agjentiId : null }, tx);
                // Removing the old ledger row first means repeated validation never leaves two
                // rows.
                await conn.ExecuteAsync(
                    "DELETE FROM KARTELA_E_BLERESIT WHERE NR_FATURES=@nr AND VITI=@viti AND DYQANI=@dyqani AND LlojiDokumentit=@lloji",
                    new { lloji = llojiDokumentit, nr = nrFatures, viti = viti, dyqani = dyqani }, tx);

                // Without a buyer no ledger row is written.
                if (bleresiId.HasValue && bleresiId.Value > 0)
                {
                    // The total is gross: the sum of SASIA*[ÇMIMI] over the document's rows.
                    decimal total = await conn.ExecuteScalarAsync<decimal>(
                        "SELECT ISNULL(SUM(ISNULL(SASIA,0)*ISNULL([ÇMIMI],0)),0) FROM DALJA_E_MALLIT WHERE NR_I_FATURES=@nr AND VITI=@viti AND Dyqani=@dyqani AND LlojiDokumentit=@lloji",
                        new { lloji = llojiDokumentit, nr = nrFatures, viti = viti, dyqani = dyqani }, tx);
                    // The debit is capped at the total when the total is positive. For example,
                    // total 100 with paguar 150 gives 100, paguar 60 gives 60, and a total of 0
                    // passes paguar through unchanged.
                    decimal debi = paguar > total && total > 0 ? total : paguar;
                    // KREDI holds the total and DEBI the capped payment. The Cash column receives
                    // the payment method id, not an amount.
                    await conn.ExecuteAsync(
                        "INSERT INTO KARTELA_E_BLERESIT (LlojiDokumentit, Eksporti, DYQANI, Komenti, IDBLERESI, DATA, NR_FATURES, KREDI, DEBI, VITI, Cash, AgjentiID) VALUES (@lloji,0,@dyqani,@komenti,@bleresi,@data,@nr,@kredi,@debi,@viti,@cash,@agjenti)",
                        new { lloji = llojiDokumentit, bleresi = bleresiId.Value, data = data.Date, nr = nrFatures, viti = viti, kredi = total,
                            debi = debi, dyqani = dyqani, cash = menyraPageses > 0 ? (object)menyraPageses : null, agjenti = agjentiId > 0 ? (object)agjentiId : null,
                            komenti = komenti }, tx);
                }

                // The rebuild runs inside the transaction, so if it fails the validation is rolled
                // back too.
                await RunStockRebuildAsync(conn, tx);
                await tx.CommitAsync();
                return (true, "");
            }
            catch (Exception ex)
            {
                await TryRollbackAsync(tx);
                Log.Error(ex, "WholesaleRepository.ValidateAsync");
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Reverses ValidateAsync: it clears VALIDIMI on every row, removes the ledger row and
        /// rebuilds stock, all in one transaction.
        /// </summary>
        public async Task<(bool Ok, string Error)> UnvalidateAsync(int nrFatures, int viti, int dyqani, int llojiDokumentit)
        {
            await using var conn = await db.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                var validatedLines = await conn.QueryAsync<KasaLinjaShitjes>(
                    "SELECT IDN, ISNULL(SASIA,0) AS Sasia FROM DALJA_E_MALLIT WHERE NR_I_FATURES=@nr AND VITI=@viti AND Dyqani=@dyqani AND LlojiDokumentit=@lloji AND ISNULL(VALIDIMI,0)=1",
                    new { lloji = llojiDokumentit, nr = nrFatures, viti = viti, dyqani = dyqani }, tx);
                // Fails when no line of exactly this type is validated, including when the
                // document does not exist.
                if (validatedLines.ToList().Count == 0)
                {
                    await TryRollbackAsync(tx);
                    return (false, "Dokumenti nuk u gjet ose nuk është validuar.");
                }

                // Clears the flag on all rows of the document, not just the ones counted above.
                await conn.ExecuteAsync(
                    "UPDATE DALJA_E_MALLIT SET VALIDIMI=0 WHERE NR_I_FATURES=@nr AND VITI=@viti AND Dyqani=@dyqani AND LlojiDokumentit=@lloji",
                    new { lloji = llojiDokumentit, nr = nrFatures, viti = viti, dyqani = dyqani }, tx);
                await conn.ExecuteAsync(
                    "DELETE FROM KARTELA_E_BLERESIT WHERE NR_FATURES=@nr AND VITI=@viti AND DYQANI=@dyqani AND LlojiDokumentit=@lloji",
                    new { lloji = llojiDokumentit, nr = nrFatures, viti = viti, dyqani = dyqani }, tx);
                // The stock is rebuilt after the ledger row is gone so it reflects the document as
                // a draft again.
                await RunStockRebuildAsync(conn, tx);
                await tx.CommitAsync();
                return (true, "");
            }
            catch (Exception ex)
            {
                await TryRollbackAsync(tx);
                Log.Error(ex, "WholesaleRepository.UnvalidateAsync");
                return (false, ex.Message);
            }
        }

        private static async Task RunStockRebuildAsync(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx)
        {
            // When RregulloStokunSP does not exist this does nothing. It runs on the caller's
            // transaction.
            await conn.ExecuteAsync("IF OBJECT_ID('dbo.RregulloStokunSP','P') IS NOT NULL EXEC dbo.RregulloStokunSP", transaction: tx);
        }

        private static string DocumentTypePredicate(string alias)
        {
            // With @lloji = 8, rows typed 8 and rows with a NULL type both match; with 7, only
            // rows typed 7 match. The alias is inserted as given, and the query must supply
            // @lloji.
            return "(" + alias + ".LlojiDokumentit=@lloji OR (@lloji=" + RetailDocumentType + " AND " + alias + ".LlojiDokumentit IS NULL))";
        }

        private static decimal ReadDecimal(object row, string column)
        {
            // Dapper's dynamic rows can be read as IDictionary<string, object>; any other object
            // gives 0.
            var dict = row as System.Collections.Generic.IDictionary<string, object>;
            if (dict == null) return 0M;
            // The lookup ignores case, so a procedure returning "Stoku" still matches. No match
            // yields a default pair whose Value is null.
            var pair = dict.FirstOrDefault(x => string.Equals(x.Key, column, StringComparison.OrdinalIgnoreCase));
            if (pair.Value == null || pair.Value is DBNull) return 0M;
            // Non-numeric text throws here; GetStockAsync catches it and returns 0.
            return Convert.ToDecimal(pair.Value);
        }

        private static async Task TryRollbackAsync(System.Data.Common.DbTransaction tx)
        {
            // A failing rollback is ignored so that the caller's original exception or error
            // message is the one that surfaces.
            try { await tx.RollbackAsync(); } catch { }
        }
    }
}
