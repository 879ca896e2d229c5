/*
 * Reads and writes point-of-sale data through Dapper on the shared DbContext. It covers article
 * lookup by barcode, PLU or id, prefix search with per-store stock, parked carts in
 * KasaShitjetParkuara and their line table, and final sales. ParkSaleAsync and SaveSaleAsync each
 * run in one transaction. EnsureParkedSalesAvailableAsync first locks any source parked carts,
 * then the new rows are inserted, and DeleteParkedSalesAsync removes those source carts just
 * before commit. A cart is therefore consumed only if the new cart or sale commits. SaveSaleAsync
 * also passes the requested invoice number through ReserveNrFaturesAsync under an application
 * lock. The lookup, search, payment-method and number methods log errors and return a default; the
 * parked-sale and write methods let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Serilog;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;
namespace Bribefen.Infrastructure.Repositories;

public sealed class SalesRepository
{
    /// <summary>
    /// Used directly for single statements, or asked for a connection that several queries or one
    /// transaction then share.
    /// </summary>
    private readonly DbContext _db;
    /// <summary>
    /// Written to LlojiDokumentit on every DALJA_E_MALLIT row and on the KARTELA_E_BLERESIT row
    /// that SaveSaleAsync inserts.
    /// </summary>
    private const int RetailDocumentType = 8;

    public SalesRepository(DbContext db) { _db = db; }

    /// <summary>
    /// Column list mapped onto Artikulli; each ISNULL supplies a default so nullable columns arrive
    /// as 0, '' or 1. Stoku prefers the store's Stoku_tbl row and falls back to HYRJE minus DALJE
    /// only when no such row exists. For example, HYRJE 10 and DALJE 3 with no row give 7, while a
    /// row whose stoku is NULL gives 0.
    /// </summary>
    const string PosSelectCols = @"a.IDN, a.PERSHKRIMI_I_ARTIKULLIT, ISNULL(a.BARKODI_KRYESOR,'') AS BARKODI_KRYESOR, ISNULL(a.NJESIA,0) AS NJESIA, ISNULL(n.Njesia,'') AS NjesiaEmri, ISNULL(a.GrupiMallit,0) AS GrupiMallit, ISNULL(a.[ÇMIMI_FURNIZUES],0) AS CmimiiBlerjes, ISNULL(a.RABATI,0) AS RABATI, ISNULL(a.BAZA,0) AS BAZA, ISNULL(a.MAZHA,0) AS MAZHA, ISNULL(a.TVSH,0) AS TVSH, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS CmimiShitjes, ISNULL(a.[ÇMIMI_ME_SHUMICE],0) AS CmimiShumice, ISNULL(a.Kompleti,0) AS Kompleti, ISNULL(a.STATUSI,1) AS STATUSI, ISNULL(a.PAKETIMI,1) AS PAKETIMI, CASE WHEN s.IDN IS NULL THEN ISNULL(a.HYRJE,0) - ISNULL(a.DALJE,0) ELSE ISNULL(s.stoku,0) END AS Stoku";
    const string PosFromBase = "FROM ARTIKUJT a LEFT JOIN NjesitMatese n ON n.ID = a.NJESIA LEFT JOIN Stoku_tbl s ON s.IDN = a.IDN AND s.Dyqani = @dyqani";
    /// <summary>
    /// Same columns as PosSelectCols, except an empty or NULL primary barcode falls back to
    /// bk.BARKODI, so any query using it must join BARKODAT under the alias bk.
    /// </summary>
    const string PosSelectColsBarFallback = @"a.IDN, a.PERSHKRIMI_I_ARTIKULLIT, ISNULL(NULLIF(a.BARKODI_KRYESOR,''), bk.BARKODI) AS BARKODI_KRYESOR, ISNULL(a.NJESIA,0) AS NJESIA, ISNULL(n.Njesia,'') AS NjesiaEmri, ISNULL(a.GrupiMallit,0) AS GrupiMallit, ISNULL(a.[ÇMIMI_FURNIZUES],0) AS CmimiiBlerjes, ISNULL(a.RABATI,0) AS RABATI, ISNULL(a.BAZA,0) AS BAZA, ISNULL(a.MAZHA,0) AS MAZHA, ISNULL(a.TVSH,0) AS TVSH, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS CmimiShitjes, ISNULL(a.[ÇMIMI_ME_SHUMICE],0) AS CmimiShumice, ISNULL(a.Kompleti,0) AS Kompleti, ISNULL(a.STATUSI,1) AS STATUSI, ISNULL(a.PAKETIMI,1) AS PAKETIMI, CASE WHEN s.IDN IS NULL THEN ISNULL(a.HYRJE,0) - ISNULL(a.DALJE,0) ELSE ISNULL(s.stoku,0) END AS Stoku";

    /// <summary>
    /// Returns one past the highest invoice number for the store and year across both tables. For
    /// example, a maximum of 41 in Paragonat and 45 in DALJA_E_MALLIT gives 46, and no rows gives
    /// 1. Any error is logged and also yields 1. SaveSaleAsync passes this value through
    /// ReserveNrFaturesAsync before using it.
    /// </summary>
    public async Task<int> GetNextNrFaturesAsync(int dyqani, int viti)
    {
        try { return await _db.ExecuteScalarAsync<int>(
            "SELECT ISNULL(MAX(v),0)+1 FROM ("+
            "  SELECT NR_I_FATURES AS v FROM Paragonat"+
            "  WHERE VITI=@viti AND Dyqani=@dyqani"+
            "  UNION ALL"+
            "  SELECT NR_I_FATURES"+
            "  FROM DALJA_E_MALLIT"+
            "  WHERE VITI=@viti AND Dyqani=@dyqani"+
            ") t", new { viti, dyqani }); }
        catch (Exception ex) { Log.Error(ex, "GetNextNrFaturesAsync"); return 1; }
    }

    /// <summary>
    /// Tries four lookups in a fixed order on one connection and returns the first hit: primary
    /// barcode, supplementary barcode, PLU, then numeric IDN. Each step only matches articles whose
    /// STATUSI is 1 or NULL. A barcode that also equals another article's PLU therefore resolves to
    /// the barcode owner.
    /// </summary>
    public async Task<Artikulli?> GetByBarcodeAsync(string barkod, int dyqani)
    {
        try
        {
            await using var conn = await _db.OpenAsync();

            // 1. ARTIKUJT.BARKODI_KRYESOR – barkodi kryesor i artikullit
            var r = await conn.QueryFirstOrDefaultAsync<Artikulli>(
                "SELECT TOP 1 " + PosSelectCols + " " + PosFromBase +
                " WHERE (a.STATUSI = 1 OR a.STATUSI IS NULL) AND " +
                "a.BARKODI_KRYESOR = @barkod",
                new { barkod, dyqani });
            if (r is not null) return r;

            // 2. BARKODAT.BARKODI – barkodet suplementare (INNER JOIN me BARKODAT)
            r = await conn.QueryFirstOrDefaultAsync<Artikulli>(
                "SELECT TOP 1 " +
                "  a.IDN, a.PERSHKRIMI_I_ARTIKULLIT, " +
                "  ISNULL(NULLIF(a.BARKODI_KRYESOR,''), bk.BARKODI) AS BARKODI_KRYESOR, " +
                "  ISNULL(a.NJESIA,0) AS NJESIA, ISNULL(n.Njesia,'') AS NjesiaEmri, " +
                "  ISNULL(a.GrupiMallit,0) AS GrupiMallit, " +
                "  ISNULL(a.[ÇMIMI_FURNIZUES],0) AS CmimiiBlerjes, " +
                "  ISNULL(a.RABATI,0) AS RABATI, ISNULL(a.BAZA,0) AS BAZA, " +
                "  ISNULL(a.MAZHA,0) AS MAZHA, ISNULL(a.TVSH,0) AS TVSH, " +
                "  ISNULL(a.[ÇMIMI_I_SHITJES],0) AS CmimiShitjes, " +
                "  ISNULL(a.[ÇMIMI_ME_SHUMICE],0) AS CmimiShumice, " +
                "  ISNULL(a.Kompleti,0) AS Kompleti, " +
                "  ISNULL(a.STATUSI,1) AS STATUSI, ISNULL(a.PAKETIMI,1) AS PAKETIMI, " +
                "  CASE WHEN s.IDN IS NULL THEN ISNULL(a.HYRJE,0) - ISNULL(a.DALJE,0) " +
                "       ELSE ISNULL(s.stoku,0) END AS Stoku " +
                "FROM ARTIKUJT a " +
                "LEFT JOIN NjesitMatese n ON n.ID = a.NJESIA " +
                "LEFT JOIN Stoku_tbl s ON s.IDN = a.IDN AND s.Dyqani = @dyqani " +
                "INNER JOIN BARKODAT bk ON bk.IDN = a.IDN AND bk.BARKODI = @barkod " +
                "WHERE (a.STATUSI = 1 OR a.STATUSI IS NULL)",
                new { barkod, dyqani });
            // The INNER JOIN means this step returns only when a BARKODAT row carries the exact
            // code. The returned BARKODI_KRYESOR stays the article's own primary barcode unless
            // that is NULL or empty, in which case the matched supplementary code is used.
            if (r is not null) return r;

            // 3. ARTIKUJT.plu – PLU pa barkod specifik
            r = await conn.QueryFirstOrDefaultAsync<Artikulli>(
                "SELECT TOP 1 " + PosSelectCols + " " + PosFromBase +
                " WHERE (a.STATUSI = 1 OR a.STATUSI IS NULL) AND " +
                "a.plu = @barkod",
                new { barkod, dyqani });
            if (r is not null) return r;

            // 4. ID numerike vetëm si rast i veçantë
            if (int.TryParse(barkod, out int id))
                return await conn.QueryFirstOrDefaultAsync<Artikulli>(
                    "SELECT TOP 1 " + PosSelectCols + " " + PosFromBase +
                    " WHERE (a.STATUSI = 1 OR a.STATUSI IS NULL) AND a.IDN = @idnVal",
                    new { idnVal = id, dyqani });

            // Reached when no step matched, including any code that is not an integer and was not
            // found in the first three steps. Errors are logged and also yield null.
            return null;
        }
        catch (Exception ex) { Log.Error(ex, "GetByBarcodeAsync {B}", barkod); return null; }
    }

    /// <summary>
    /// Returns at most 60 active articles, ordered by description, whose description, primary
    /// barcode, PLU or any supplementary barcode starts with the text. The shown barcode falls back
    /// in order: a non-empty primary, the smallest BARKODAT barcode marked Primar=1, the first
    /// matching supplementary barcode by ID, then ''.
    /// </summary>
    public async Task<List<Artikulli>> SearchForPosAsync(string q, int dyqani)
    {
        const string sql = @"SELECT TOP 60
  a.IDN, a.PERSHKRIMI_I_ARTIKULLIT,
  ISNULL(NULLIF(a.BARKODI_KRYESOR,''), ISNULL(bkp.BarkodPrimar, ISNULL(bk.BARKODI,''))) AS BARKODI_KRYESOR,
  ISNULL(a.NJESIA,0) AS NJESIA, ISNULL(n.Njesia,'') AS NjesiaEmri,
  ISNULL(a.GrupiMallit,0) AS GrupiMallit,
  ISNULL(a.[ÇMIMI_FURNIZUES],0) AS CmimiiBlerjes,
  ISNULL(a.RABATI,0) AS RABATI, ISNULL(a.BAZA,0) AS BAZA,
  ISNULL(a.MAZHA,0) AS MAZHA, ISNULL(a.TVSH,0) AS TVSH,
  ISNULL(a.[ÇMIMI_I_SHITJES],0) AS CmimiShitjes,
  ISNULL(a.[ÇMIMI_ME_SHUMICE],0) AS CmimiShumice,
  ISNULL(a.Kompleti,0) AS Kompleti,
  ISNULL(a.STATUSI,1) AS STATUSI, ISNULL(a.PAKETIMI,1) AS PAKETIMI,
  CASE WHEN s.IDN IS NULL THEN ISNULL(a.HYRJE,0) - ISNULL(a.DALJE,0) ELSE ISNULL(s.stoku,0) END AS Stoku
FROM ARTIKUJT a
LEFT JOIN NjesitMatese n ON n.ID = a.NJESIA
LEFT JOIN Stoku_tbl s ON s.IDN = a.IDN AND s.Dyqani = @dyqani
LEFT JOIN (SELECT IDN, MIN(BARKODI) AS BarkodPrimar FROM BARKODAT WHERE Primar=1 GROUP BY IDN) bkp ON bkp.IDN = a.IDN
OUTER APPLY (SELECT TOP 1 IDN, BARKODI FROM BARKODAT WHERE IDN = a.IDN AND BARKODI LIKE @q ORDER BY ID) bk
WHERE (a.STATUSI = 1 OR a.STATUSI IS NULL) AND (
  a.PERSHKRIMI_I_ARTIKULLIT LIKE @q
  OR a.BARKODI_KRYESOR      LIKE @q
  OR a.plu                  LIKE @q
  OR bk.IDN IS NOT NULL)
ORDER BY a.PERSHKRIMI_I_ARTIKULLIT";

        try
        {
            // A prefix match only: "ab" becomes "ab%". LIKE wildcards typed by the user are passed
            // through. The BARKODAT apply takes one matching barcode, so an article is listed
            // once however many of its barcodes match.
            var rows = await _db.QueryAsync<Artikulli>(sql, new { q = q + "%", dyqani });
            // Materialised so the caller gets a list; on error the failure is logged and an empty
            // list is returned instead.
            return rows.ToList();
        }
        catch (Exception ex) { Log.Error(ex, "SearchForPosAsync {Q}", q); return new(); }
    }

    /// <summary>Warm-up i connection pool-it.</summary>
    public async Task WarmUpAsync(int dyqani)
    {
        // The probe text is not an integer, so the lookup stops after its three text queries and
        // returns null. GetByBarcodeAsync already logs its own errors.
        try { await GetByBarcodeAsync("__warmup__", dyqani); }
        catch { /* mjafton connection të hapet */ }
    }

    /// <summary>Merr mënyrat e pagesa nga databaza.</summary>
    public async Task<List<LookupItem>> GetMenyratPageses()
    {
        // Ordered by ID; a failure is logged and gives an empty list.
        try { return (await _db.QueryAsync<LookupItem>(
            "SELECT ID, Emri FROM MenyraPageses_tbl ORDER BY ID")).ToList(); }
        catch (Exception ex) { Log.Error(ex, "GetMenyratPageses"); return new(); }
    }

    /// <summary>
    /// Lists the store's parked carts, newest first, with line count, total quantity and total.
    /// Each line's unit price is Cmimi with Rabati, then ExtraRabati applied and rounded to 4
    /// places; the sum is then reduced by the header Lirimi and rounded to 2. For example, Sasia 2,
    /// Cmimi 10, Rabati 10 and ExtraRabati 5 give 8.55 each, so 17.10, and Lirimi 10 gives 15.39. A
    /// cart with no lines shows 0 for all three.
    /// </summary>
    public async Task<List<ParkedSaleSummary>> GetParkedSalesAsync(int dyqani)
        => (await _db.QueryAsync<ParkedSaleSummary>(
            "SELECT h.ID, h.Dyqani, h.OperatoriID, h.Operatori, h.BleresiID, " +
            "ISNULL(h.BleresiEmri,'') AS BleresiEmri, h.Data, h.Lirimi, h.KrijuarMe, " +
            "COUNT(l.ID) AS Rreshta, ISNULL(SUM(l.Sasia),0) AS Sasia, " +
            "ROUND(ISNULL(SUM(l.Sasia * ROUND(l.Cmimi * (1-l.Rabati/100.0) * (1-l.ExtraRabati/100.0),4)),0) * (1-h.Lirimi/100.0),2) AS Totali " +
            "FROM KasaShitjetParkuara h LEFT JOIN KasaShitjetParkuaraRreshtat l ON l.ShportaID=h.ID " +
            "WHERE h.Dyqani=@dyqani " +
            "GROUP BY h.ID,h.Dyqani,h.OperatoriID,h.Operatori,h.BleresiID,h.BleresiEmri,h.Data,h.Lirimi,h.KrijuarMe " +
            "ORDER BY h.KrijuarMe DESC", new { dyqani })).ToList();

    /// <summary>
    /// Counts headers only, for the given store.
    /// </summary>
    public async Task<int> GetParkedSalesCountAsync(int dyqani)
        => await _db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM KasaShitjetParkuara WHERE Dyqani=@dyqani", new { dyqani });

    /// <summary>
    /// Merr të gjitha shportat e parkuara të nevojshme në vetëm dy query:
    /// njërin për kokat dhe njërin për të gjitha rreshtat.
    /// </summary>
    public async Task<List<ParkedSaleCart>> GetParkedSaleCartsAsync(
        IEnumerable<Guid> parkedSaleIds,
        int dyqani)
    {
        // Distinct is needed because the header check below compares row count with id count, and
        // a repeated id would otherwise always fail it.
        var ids = parkedSaleIds.Distinct().ToArray();
        // Nothing requested means no connection is opened.
        if (ids.Length == 0) return new List<ParkedSaleCart>();
        await using var conn = await _db.OpenAsync();

        var headers = (await conn.QueryAsync<ParkedSaleSummary>(
            "SELECT ID,Dyqani,OperatoriID,Operatori,BleresiID,ISNULL(BleresiEmri,'') AS BleresiEmri,Data,Lirimi,KrijuarMe " +
            "FROM KasaShitjetParkuara WHERE Dyqani=@dyqani AND ID IN @ids",
            new { dyqani, ids })).ToList();
        // Fewer headers than ids means at least one cart is gone or belongs to another store, so
        // the whole load fails rather than returning a partial set.
        if (headers.Count != ids.Length)
            throw new InvalidOperationException(
                "Njëra nga shitjet e parkuara nuk ekziston më ose është përfunduar nga një arkë tjetër.");

        // StokuPara is refreshed with the store's current stoku when a Stoku_tbl row exists,
        // otherwise the value saved at parking time is kept.
        var lines = (await conn.QueryAsync<ParkedSaleLine>(
            "SELECT l.ShportaID,l.Nr,l.IDN,ISNULL(l.Barkodi,'') AS Barkodi,ISNULL(l.Emertimi,'') AS Emertimi," +
            "ISNULL(l.Njesia,0) AS Njesia,ISNULL(l.NjesiaEmri,'') AS NjesiaEmri,ISNULL(l.GrupiMallit,0) AS GrupiMallit," +
            "l.Sasia,l.Cmimi,l.CmimiShitjes,l.CmimiShumice,l.Kompleti,l.Rabati,l.ExtraRabati,l.TVSH,l.BAZA," +
            "ISNULL(s.stoku,l.StokuPara) AS StokuPara " +
            "FROM KasaShitjetParkuaraRreshtat l " +
            "INNER JOIN KasaShitjetParkuara h ON h.ID=l.ShportaID " +
            "LEFT JOIN Stoku_tbl s ON s.IDN=l.IDN AND s.Dyqani=h.Dyqani " +
            "WHERE h.Dyqani=@dyqani AND l.ShportaID IN @ids " +
            "ORDER BY l.ShportaID,l.Nr", new { dyqani, ids })).ToList();

        // Carts follow the header query's order, which has no ORDER BY. Lines are grouped in
        // memory per cart and sorted by Nr.
        return headers.Select(h => new ParkedSaleCart
        {
            Header = h,
            Lines = lines.Where(l => l.ShportaID == h.ID).OrderBy(l => l.Nr).ToList()
        }).ToList();
    }

    /// <summary>
    /// Stores the cart as a new parked sale with a fresh Guid, optionally replacing the parked
    /// carts it was built from. Those carts are deleted in the same transaction, so merging or
    /// re-parking is all or nothing.
    /// </summary>
    public async Task<Guid> ParkSaleAsync(
        int dyqani, int operatoriId, string operatori, int? bleresiId, string bleresiEmri,
        DateTime data, decimal lirimi, List<KasaLinjaShitjes> lines,
        IReadOnlyCollection<Guid>? sourceParkedSaleIds = null)
    {
        // An empty cart is rejected before any connection is opened.
        if (lines.Count == 0) throw new InvalidOperationException("Karroça e shitjes është bosh.");
        var sourceIds = (sourceParkedSaleIds ?? Array.Empty<Guid>()).Distinct().ToArray();
        var parkedId = Guid.NewGuid();
        using var conn = _db.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Source carts are locked and checked before anything is written. If another till has
            // already finished one, this throws and the catch rolls back.
            await EnsureParkedSalesAvailableAsync(conn, tx, sourceIds, dyqani);
            // Only the date part of data is kept. A customer id of zero or less is stored as NULL,
            // and KrijuarMe takes the server's time.
            await conn.ExecuteAsync(
                "INSERT INTO KasaShitjetParkuara (ID,Dyqani,OperatoriID,Operatori,BleresiID,BleresiEmri,Data,Lirimi,KrijuarMe) " +
                "VALUES (@ID,@DQ,@OI,@OP,@BI,@BE,@DT,@LI,SYSDATETIME())",
                new { ID = parkedId, DQ = dyqani, OI = operatoriId, OP = operatori,
                      BI = bleresiId > 0 ? bleresiId : null, BE = bleresiEmri,
                      DT = data.Date, LI = lirimi }, tx);
            // Njesia and GrupiMallit values of zero or less become NULL. Each line insert runs
            // inside the same transaction.
            foreach (var l in lines)
                await conn.ExecuteAsync(
                    "INSERT INTO KasaShitjetParkuaraRreshtat (ShportaID,Nr,IDN,Barkodi,Emertimi,Njesia,NjesiaEmri,GrupiMallit,Sasia,Cmimi,CmimiShitjes,CmimiShumice,Kompleti,Rabati,ExtraRabati,TVSH,BAZA,StokuPara) " +
                    "VALUES (@SID,@NR,@IDN,@BAR,@EMR,@NJ,@NJE,@GM,@SA,@CM,@CS,@CH,@KO,@RA,@ER,@TV,@BA,@ST)",
                    new { SID = parkedId, l.Nr, l.IDN, BAR = l.Barkodi, EMR = l.Emertimi,
                          NJ = l.Njesia > 0 ? (object)l.Njesia : null, NJE = l.NjesiaEmri,
                          GM = l.GrupiMallit > 0 ? (object)l.GrupiMallit : null, SA = l.Sasia,
                          CM = l.Cmimi, CS = l.CmimiShitjes, CH = l.CmimiShumice, KO = l.Kompleti, RA = l.Rabati,
                          ER = l.ExtraRabati, TV = l.TVSH, BA = l.BAZA, ST = l.StokuPara }, tx);
            // Sources are removed only after the new cart is fully inserted, so a failure at any
            // step leaves them in place.
            await DeleteParkedSalesAsync(conn, tx, sourceIds, dyqani);
            tx.Commit();
            return parkedId;
        }
        catch { tx.Rollback(); throw; }
    }


    // ─── RUAJ SHITJEN – me TRANSACTION ──────────────────────────
    // Kryen 3 INSERT ne mënyrë atomike.
    // Nese INSERT i pare Paragonat deshton, as DALJE_E_MALLIT
    // as KARTELA nuk kryhen — asnjë shpithje e dhënash.
    // ──────────────────────────────────────────────────────────
    public async Task<int> SaveSaleAsync(
        int nrFatures, int viti, DateTime data, int dyqani,
        int? bleresiId, decimal lirimi, int menyraPageses,
        bool isFiscal, decimal kesh,
        List<KasaLinjaShitjes> lines,
        string logedBy,
        IReadOnlyCollection<Guid>? sourceParkedSaleIds = null)
    {
        // Duplicate source ids are removed so the locked-row count in
        // EnsureParkedSalesAvailableAsync can match.
        var sourceIds = (sourceParkedSaleIds ?? Array.Empty<Guid>()).Distinct().ToArray();
        decimal brutoRaw    = lines.Sum(l => l.Total);
        // The whole-sale discount lirimi is a percentage applied to the summed line totals. For
        // example, 200 with lirimi 5 gives 190.00. Math.Round here rounds midpoints to even.
        decimal total       = Math.Round(brutoRaw * (1m - lirimi / 100m), 2);
        // Line VAT is scaled by the same discount and rounded on its own. The net value is then
        // taken as the difference, so Vlera always equals Vlerapatvsh plus this VAT. For example,
        // 30.51 scaled by 0.95 is 28.9845, which rounds to 28.98, leaving 161.02 of 190.00.
        decimal tvshLinja   = Math.Round(lines.Sum(l => l.TVSHVlera) * (1m - lirimi / 100m), 2);
        decimal totalPaTvsh = total - tvshLinja;
        // Change is never negative. For example, 150 paid against 190.00 records 0.
        decimal kusuri      = Math.Max(0m, kesh - total);

        using var conn = _db.Open();
        using var tx   = conn.BeginTransaction();
        try
        {
            // Parked sources are locked before the number is reserved. The reserved number may
            // exceed the caller's, and the value returned at the end is the one actually written.
            await EnsureParkedSalesAvailableAsync(conn, tx, sourceIds, dyqani);
            nrFatures = await ReserveNrFaturesAsync(conn, tx, nrFatures, viti, dyqani);

            // 1. INSERT Paragonat – kryefaqja
            await conn.ExecuteAsync(
                "INSERT INTO Paragonat (NR_I_FATURES, VITI, Vlera, Vlerapatvsh, " +
                "Ora, Dyqani,  BLERESI, MENYRA_E_PAGESES, LogedBy, LIRIMI, Cash, Kusuri, IsFiscal) " +
                "VALUES (@NR,@VT,@VL,@VP,GETDATE(),@DQ,@BL,@MP,@LG,@LI,@KS,@KU,@IF)",
                new { NR = nrFatures, VT = viti, VL = total, VP = totalPaTvsh,
                      DQ = dyqani, BL = bleresiId > 0 ? bleresiId : null,
                      MP = menyraPageses, LG = logedBy, LI = lirimi,
                      KS = kesh, KU = kusuri, IF = isFiscal }, tx);

            // 2. INSERT DALJA_E_MALLIT – një rresht per linjë
            //    + UPDATE Stoku_tbl
            foreach (var l in lines)
            {
                // Stored as [ÇMIMI] next to the undiscounted Cmimi in Qmimiparabat.
                decimal netUnit = l.CmimiMeRabat;
                // The stock recorded on the movement row comes from the line's StokuPara, not from
                // Stoku_tbl. The Stoku_tbl statement below subtracts Sasia from whatever is
                // stored, or creates a row at -Sasia when none exists. For example, StokuPara 5
                // and Sasia 2 record 3, while a stored 4 becomes 2.
                decimal stNew   = l.StokuPara - l.Sasia;

                // One row per line with fixed STORNO 0 and VALIDIMI 1. DATA keeps only the date,
                // while EntryDate takes server time.
                await conn.ExecuteAsync(
                    "INSERT INTO DALJA_E_MALLIT (" +
                    "IDN, Bar, EMERTIMI, NR_I_FATURES, VITI, DATA, Dyqani, Njesia, SASIA, " +
                    " BAZA, TVSH, Rabati, ExtraRabati, Qmimiparabat, [ÇMIMI], LIRIMI, " +
                    " MENYRA_E_PAGESES, STORNO, LogedBy, EntryDate, BLERESI, VALIDIMI, " +
                    " stoku, GrupiMallit, LlojiDokumentit" +
                    ") VALUES (" +
                    "@IDN,@BAR,@EMR,@NR,@VT,@DT,@DQ,@NJ,@SA, " +
                    " @BZ,@TV,@RB,@XR,@QP,@CM,@LI, " +
                    " @MP,0,@LG,GETDATE(),@BL,1, " +
                    " @SK,@GM,@LL)",
                    new
                    {
                        l.IDN, BAR = l.Barkodi, EMR = l.Emertimi,
                        NR = nrFatures, VT = viti, DT = data.Date, DQ = dyqani,
                        NJ = l.Njesia > 0 ? (object)l.Njesia : null,
                        SA = l.Sasia,
                        BZ = l.BAZA, TV = l.TVSH,
                        RB = l.Rabati,
                        XR = l.ExtraRabati,
                        QP = l.Cmimi,         // çmimi pa rabatin
                        CM = netUnit,         // çmimi me rabat
                        LI = lirimi,
                        MP = menyraPageses,
                        LG = logedBy,
                        BL = bleresiId > 0 ? bleresiId : null,
                        SK = stNew,
                        GM = l.GrupiMallit > 0 ? (object)l.GrupiMallit : null,
                        LL = RetailDocumentType
                    }, tx);

                // Update stoku — insert nëqoftëse rekord-i s'ekziston
                await conn.ExecuteAsync(
                    "IF EXISTS (SELECT 1 FROM Stoku_tbl WHERE IDN=@idn AND Dyqani=@dq)" +
                    "   UPDATE Stoku_tbl SET stoku = ISNULL(stoku,0) - @sasia WHERE IDN=@idn AND Dyqani=@dq" +
                    " ELSE" +
                    "   INSERT INTO Stoku_tbl(IDN,Dyqani,stoku) VALUES(@idn,@dq,-@sasia)",
                    new { idn = l.IDN, dq = dyqani, sasia = l.Sasia }, tx);
            }

            // 3. Kartela e blerësit (vetëm nëqoftëse ka blerës)
            if (bleresiId > 0)
                await conn.ExecuteAsync(
                    "INSERT INTO KARTELA_E_BLERESIT (IDBLERESI, DATA, NR_FATURES, VITI, KREDI, DEBI, DYQANI, Cash, LlojiDokumentit) " +
                    "VALUES (@BL,@DT,@NR,@VT,@KR,0,@DQ,@MP,@LL)",
                    new { BL = bleresiId, DT = data.Date, NR = nrFatures, VT = viti, KR = total,
                          DQ = dyqani, MP = menyraPageses, LL = RetailDocumentType }, tx);

            // Parked sources go last, so any earlier failure keeps them for another attempt.
            await DeleteParkedSalesAsync(conn, tx, sourceIds, dyqani);
            tx.Commit();
            // Returns the reserved number, which can differ from the argument.
            return nrFatures;
        }
        catch
        {
            // Undoes every insert and stock change made so far, and also releases the number lock
            // and the parked-row locks.
            tx.Rollback();
            throw;
        }
    }


    /// <summary>
    /// Counts the requested carts for the store under UPDLOCK and HOLDLOCK. Those locks are held
    /// until the transaction ends, so a second till checking the same carts waits and then finds
    /// them deleted. A count mismatch throws, and the caller's catch rolls back. The id collection
    /// is expected to be distinct.
    /// </summary>
    private static async Task EnsureParkedSalesAvailableAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        IReadOnlyCollection<Guid> ids,
        int dyqani)
    {
        // No source carts means nothing to check or lock.
        if (ids.Count == 0) return;
        var count = await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM KasaShitjetParkuara WITH (UPDLOCK,HOLDLOCK) " +
            "WHERE Dyqani=@dyqani AND ID IN @ids",
            new { dyqani, ids }, tx);
        if (count != ids.Count)
            throw new InvalidOperationException(
                "Njëra nga shitjet e parkuara është përfunduar nga një arkë tjetër. Rifreskoni listën.");
    }

    /// <summary>
    /// Deletes only headers belonging to the given store, inside the caller's transaction.
    /// </summary>
    private static async Task DeleteParkedSalesAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        IReadOnlyCollection<Guid> ids,
        int dyqani)
    {
        if (ids.Count == 0) return;
        await conn.ExecuteAsync(
            "DELETE FROM KasaShitjetParkuara WHERE Dyqani=@dyqani AND ID IN @ids",
            new { dyqani, ids }, tx);
    }

    /// <summary>
    /// Serialises numbering per store and year. The exclusive application lock is owned by the
    /// transaction and released at commit or rollback. If it cannot be taken within 10000 ms, error
    /// 51000 is raised.
    /// </summary>
    private static async Task<int> ReserveNrFaturesAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction tx,
        int requestedNr,
        int viti,
        int dyqani)
    {
        const string lockSql =
            "DECLARE @lockResult int; " +
            "EXEC @lockResult = sp_getapplock " +
            "  @Resource=@resource, @LockMode='Exclusive', @LockOwner='Transaction', @LockTimeout=10000; " +
            "IF @lockResult < 0 THROW 51000, 'Nuk u sigurua numri i paragonit.', 1;";
        // The resource name embeds store and year, so different stores or years do not wait on
        // each other.
        await conn.ExecuteAsync(lockSql, new { resource = $"KASA_NR_FATURES_{dyqani}_{viti}" }, tx);

        // Computed after the lock is held, so two tills cannot both read the same maximum.
        var number = await conn.ExecuteScalarAsync<int>(
            "SELECT ISNULL(MAX(v),0)+1 FROM (" +
            "  SELECT NR_I_FATURES AS v FROM Paragonat WITH (UPDLOCK, HOLDLOCK)" +
            "  WHERE VITI=@viti AND Dyqani=@dyqani" +
            "  UNION ALL" +
            "  SELECT NR_I_FATURES FROM DALJA_E_MALLIT WITH (UPDLOCK, HOLDLOCK)" +
            "  WHERE VITI=@viti AND Dyqani=@dyqani) t",
            new { viti, dyqani }, tx);
        // Never returns below the next free number. For example, with next 46, a request of 50 is
        // kept, 40 becomes 46, and 0 becomes 46.
        return requestedNr > 0 && requestedNr >= number ? requestedNr : number;
    }

}
