/*
 * Reads and writes purchase receipt rows in HYRJA_E_MALLIT through Dapper. A document is the set
 * of rows that share NR_I_HYRJES, VITI and LlojiDokumentit. Drafts are built row by row with
 * InsertRowAsync, UpdateRowAsync and DeleteRowAsync, which only touch rows whose VALIDIMI is 0.
 * ValidateAsync then posts the document to stock, item costs and the supplier ledger in one
 * transaction, and UnvalidateAsync takes back the stock and ledger and reopens the rows. The list
 * and search methods return one header per number, year and supplier. Every document type passed
 * in, including a row's own, goes through NormalizeDocumentType first.
 */
using System.Data.Common;
using Dapper;
using Microsoft.Data.SqlClient;
using Bribefen.Application.Session;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;
using Serilog;

namespace Bribefen.Infrastructure.Repositories;

public sealed class StockEntryRepository
{
    /// <summary>
    /// Single statements run through this context directly, and the two posting methods use it only
    /// to open their own connection for a transaction.
    /// </summary>
    private readonly DbContext _db;
    public StockEntryRepository(DbContext db) => _db = db;

    /// <summary>
    /// Values stored in LlojiDokumentit. Every query wraps the column in ISNULL(...,1), so rows
    /// with a NULL type count as domestic purchases.
    /// </summary>
    public const int DomesticPurchaseType = 1;
    public const int ImportPurchaseType = 2;

    private const string PurchaseFilter =
        "ISNULL(h.LlojiDokumentit, 1) = @lloji";

    public async Task<int> GetNextNrHyrjesAsync(int viti, int documentType = DomesticPurchaseType)
    {
        try
        {
            documentType = NormalizeDocumentType(documentType);
            // MAX+1 is read with no lock, so two callers can get the same number before either
            // inserts. Numbering restarts at 1 for each year and document type. An error reaches
            // the caller, since any number given back could belong to an existing receipt.
            return await _db.ExecuteScalarAsync<int>(
                "SELECT ISNULL(MAX(NR_I_HYRJES), 0) + 1 FROM HYRJA_E_MALLIT WHERE VITI = @viti AND ISNULL(LlojiDokumentit, 1) = @lloji",
                new { viti, lloji = documentType });
        }
        catch (Exception ex) { Log.Error(ex, "StockEntryRepository.GetNextNrHyrjesAsync"); throw; }
    }

    /// <summary>
    /// Takes the Kompania_tbl row with the lowest ID and turns NULL columns into empty strings. If
    /// there is no row or the query fails, it gives back an empty CompanyInfo, never null.
    /// </summary>
    public async Task<CompanyInfo> GetCompanyInfoAsync()
    {
        try
        {
            return await _db.QueryFirstOrDefaultAsync<CompanyInfo>(
                @"SELECT TOP 1 ISNULL(KOMPANIA,'') AS KOMPANIA, ISNULL(NR_BIZNESIT,'') AS NR_BIZNESIT,
                         ISNULL(NRTVSH,'') AS NRTVSH, ISNULL(Adresa,'') AS Adresa, ISNULL(Tel,'') AS Tel,
                         ISNULL(Email,'') AS Email, ISNULL(Banka,'') AS Banka, ISNULL(XheroLlogaria,'') AS XheroLlogaria
                  FROM Kompania_tbl ORDER BY ID") ?? new CompanyInfo();
        }
        catch (Exception ex) { Log.Error(ex, "StockEntryRepository.GetCompanyInfoAsync"); return new CompanyInfo(); }
    }

    /// <summary>
    /// Passes search "" and no year, so GetDocumentsAsync falls back to the current calendar year:
    /// only drafts of this year are returned.
    /// </summary>
    public Task<List<HyrjaDraftHeader>> GetDraftDocumentsAsync(
        int documentType = DomesticPurchaseType)
        => GetDocumentsAsync(onlyUnvalidated: true, documentType: documentType);

    /// <summary>
    /// Builds the WHERE clause as a list of conditions joined with AND, each backed by a named
    /// parameter. One of three search modes is chosen from the text: an exact "number/year"
    /// reference, a plain integer, or free text.
    /// </summary>
    public async Task<List<HyrjaDraftHeader>> GetDocumentsAsync(
        bool onlyUnvalidated = false,
        string? search = "",
        int? year = null,
        int limit = 300,
        int documentType = DomesticPurchaseType)
    {
        try
        {
            documentType = NormalizeDocumentType(documentType);
            var p = new DynamicParameters();
            p.Add("lloji", documentType);
            var where = new List<string>
            {
                PurchaseFilter
            };

            var needle = (search ?? "").Trim();
            // Keeps the row cap within 1 to 1000, e.g. a limit of 5000 becomes 1000 and 0 becomes
            // 1. It is passed to TOP (@limit) as a parameter.
            var take = Math.Clamp(limit, 1, 1000);
            p.Add("limit", take);

            if (onlyUnvalidated) where.Add("ISNULL(h.VALIDIMI,0) = 0");

            // Same exact-reference rule as FindValidatedDocumentsAsync: "132/2026" splits into 132
            // and 2026 and matches only that document. Here the year argument is then ignored.
            var docParts = needle.Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (docParts.Length == 2 && int.TryParse(docParts[0], out var exactNr) &&
                int.TryParse(docParts[1], out var exactYear))
            {
                where.Add("h.NR_I_HYRJES = @exactNr");
                where.Add("h.VITI = @exactYear");
                p.Add("exactNr", exactNr);
                p.Add("exactYear", exactYear);
            }
            else
            {
                // Decides which year filter applies. With empty text it is year, or today's year
                // when year is null. With text that parses as 1900 to 2200 there is no year
                // filter, so the typed year can match any year's documents. Other text keeps year
                // as given, which may be null.
                var needleIsYear = int.TryParse(needle, out var yearNeedle) &&
                                    yearNeedle >= 1900 && yearNeedle <= 2200;
                var useYear = !string.IsNullOrWhiteSpace(needle)
                    ? (needleIsYear ? null : year)
                    : year ?? DateTime.Today.Year;

                // A null or non-positive year adds no VITI condition, e.g. search "abc" with year
                // 0 searches all years.
                if (useYear is > 0)
                {
                    where.Add("h.VITI = @year");
                    p.Add("year", useYear.Value);
                }

                // Text search matches by substring on the supplier invoice number and the supplier
                // name. An integer also matches NR_I_HYRJES exactly, e.g. "45" finds document 45
                // as well as invoices containing "45".
                if (!string.IsNullOrWhiteSpace(needle))
                {
                    p.Add("contains", $"%{needle}%");
                    if (int.TryParse(needle, out var nr))
                    {
                        var parts = new List<string>
                        {
                            "h.NR_I_HYRJES = @nr",
                            "h.NR_I_FATURES LIKE @contains",
                            "f.EMRI_I_KOMPANIS LIKE @contains"
                        };
                        if (nr >= 1900 && nr <= 2200) parts.Add("h.VITI = @nr"); // typed a year
                        where.Add($"({string.Join(" OR ", parts)})");
                        p.Add("nr", nr);
                    }
                    else
                    {
                        where.Add("(h.NR_I_FATURES LIKE @contains OR f.EMRI_I_KOMPANIS LIKE @contains)");
                    }
                }
            }

            // Groups rows into one header per number, year and supplier. DATA is the earliest row
            // date, NrRreshtave is the row count, and VALIDIMI is true if any row in the group is
            // validated. Newest year and number come first.
            var sql = $@"SELECT TOP (@limit)
                             h.NR_I_HYRJES, h.VITI, MIN(h.DATA) AS DATA, h.FURNITORI,
                             MAX(ISNULL(f.EMRI_I_KOMPANIS,'')) AS FurnizuesiEmri,
                             MAX(ISNULL(h.NR_I_FATURES,'')) AS NR_I_FATURES, COUNT(*) AS NrRreshtave,
                             CAST(MAX(CAST(ISNULL(h.VALIDIMI,0) AS INT)) AS BIT) AS VALIDIMI
                      FROM HYRJA_E_MALLIT h
                      LEFT JOIN FURNITORET f ON f.ID = h.FURNITORI
                      WHERE " + string.Join(" AND ", where) + @"
                      GROUP BY h.NR_I_HYRJES, h.VITI, h.FURNITORI
                      ORDER BY h.VITI DESC, h.NR_I_HYRJES DESC";
            // Any failure is logged and an empty list is returned, so callers cannot tell an error
            // apart from no matches.
            return (await _db.QueryAsync<HyrjaDraftHeader>(sql, p)).ToList();
        }
        catch (Exception ex) { Log.Error(ex, "StockEntryRepository.GetDocumentsAsync"); return new(); }
    }

    /// <summary>
    /// Searches validated documents only, and returns an empty list at once for blank input.
    /// </summary>
    public async Task<List<HyrjaDraftHeader>> FindValidatedDocumentsAsync(string query, int viti = 0, int furnitorId = 0, int documentType = DomesticPurchaseType)
    {
        if (string.IsNullOrWhiteSpace(query)) return new();
        try
        {
            documentType = NormalizeDocumentType(documentType);
            var p = new DynamicParameters();
            var needle = query.Trim();
            p.Add("query", needle);
            p.Add("lloji", documentType);
            var where = new List<string>
            {
                PurchaseFilter,
                "ISNULL(h.VALIDIMI,0) = 1"
            };

            // Document references usually look like "132/2026" (number/year). Keep that match
            // exact so a search for 32 does not expand to every 32x document.
            var docParts = needle.Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (docParts.Length == 2 && int.TryParse(docParts[0], out var exactNr) &&
                int.TryParse(docParts[1], out var exactYear))
            {
                where.Add("h.NR_I_HYRJES = @exactNr");
                where.Add("h.VITI = @exactYear");
                p.Add("exactNr", exactNr);
                p.Add("exactYear", exactYear);
            }
            else
            {
                // An integer matches either the document number or an invoice number equal to the
                // text. Other text must equal the invoice number exactly; no substring matching is
                // used here, unlike GetDocumentsAsync.
                if (int.TryParse(needle, out var nr))
                {
                    where.Add("(h.NR_I_HYRJES = @nr OR ISNULL(h.NR_I_FATURES,'') = @query)");
                    p.Add("nr", nr);
                }
                else where.Add("ISNULL(h.NR_I_FATURES,'') = @query");

                // The year argument narrows only non-reference searches, since "number/year"
                // already fixes VITI. The supplier filter below applies in both cases.
                if (viti > 0) { where.Add("h.VITI = @viti"); p.Add("viti", viti); }
            }

            if (furnitorId > 0) { where.Add("h.FURNITORI = @furnitorId"); p.Add("furnitorId", furnitorId); }

            // Same header shape and grouping as GetDocumentsAsync, but with no TOP, so every match
            // is returned.
            var sql = @"SELECT h.NR_I_HYRJES, h.VITI, MIN(h.DATA) AS DATA, h.FURNITORI,
                             MAX(ISNULL(f.EMRI_I_KOMPANIS,'')) AS FurnizuesiEmri,
                             MAX(ISNULL(h.NR_I_FATURES,'')) AS NR_I_FATURES, COUNT(*) AS NrRreshtave,
                             CAST(MAX(CAST(ISNULL(h.VALIDIMI,0) AS INT)) AS BIT) AS VALIDIMI
                      FROM HYRJA_E_MALLIT h
                      LEFT JOIN FURNITORET f ON f.ID = h.FURNITORI
                      WHERE " + string.Join(" AND ", where) + @"
                      GROUP BY h.NR_I_HYRJES, h.VITI, h.FURNITORI
                      ORDER BY h.VITI DESC, h.NR_I_HYRJES DESC";
            return (await _db.QueryAsync<HyrjaDraftHeader>(sql, p)).ToList();
        }
        catch (Exception ex) { Log.Error(ex, "StockEntryRepository.FindValidatedDocumentsAsync"); return new(); }
    }

    /// <summary>
    /// Aliases such as ExRabati and CmimiShitjes are the HyrjaRow property names that MapRow and
    /// the insert and update statements also use. Bar falls back to the barcode picked in FromJoin
    /// when the row's own Bar is NULL or empty. A NULL DATA reads as the current server time.
    /// </summary>
    private const string HeaderCols =
        @"h.ID, h.IDN, ISNULL(h.LlojiDokumentit,1) AS LlojiDokumentit, ISNULL(NULLIF(h.Bar,''), ISNULL(bkd.BARKODI,'')) AS Bar, ISNULL(h.Emertimi,'') AS Emertimi,
          ISNULL(h.Njesia,0) AS Njesia, ISNULL(n.Njesia,'') AS NjesiaEmri, ISNULL(h.FURNITORI,0) AS FURNITORI,
          h.NR_I_HYRJES, h.VITI, ISNULL(h.DATA, GETDATE()) AS DATA, ISNULL(h.Dyqani,0) AS Dyqani,
          ISNULL(s.stoku,0) AS Stoku, ISNULL(h.SASIA,0) AS SASIA, ISNULL(h.Qmimi_Baze,0) AS Qmimi_Baze,
          ISNULL(h.RABATI,0) AS RABATI, ISNULL(h.ExtraRabati,0) AS ExRabati, ISNULL(h.Transporti,0) AS Transporti,
          ISNULL(h.Korrekcion,0) AS Korrekcion, ISNULL(h.Dogana,0) AS Dogana,
          ISNULL(h.ShpenzimetVarse,0) AS ShpenzimetVarse, ISNULL(h.Kostoja,0) AS Kostoja,
          ISNULL(h.MAZHA,0) AS MAZHA, ISNULL(h.TVSH,0) AS TVSH, ISNULL(h.[ÇMIMI_I_SHITJES],0) AS CmimiShitjes,
          ISNULL(h.VALIDIMI,0) AS VALIDIMI, ISNULL(h.NR_I_FATURES,'') AS NR_I_FATURES,
          ISNULL(h.Komenti,'') AS Komenti, ISNULL(h.HyrjePerjashtuar,0) AS HyrjePerjashtuar,
          h.AfatiSkadences, ISNULL(h.NrSerial,'') AS NrSerial";

    /// <summary>
    /// Stoku is the current stock of the row's item in the row's own shop. The OUTER APPLY picks
    /// one barcode per item: primary ones first, then the lowest ID. Items without a barcode still
    /// return their row.
    /// </summary>
    private const string FromJoin =
        @"FROM HYRJA_E_MALLIT h
          LEFT JOIN NjesitMatese n ON n.ID = h.Njesia
          LEFT JOIN Stoku_tbl s ON s.IDN = h.IDN AND s.Dyqani = h.Dyqani
          OUTER APPLY (SELECT TOP 1 b.BARKODI FROM BARKODAT b WHERE b.IDN = h.IDN
                       ORDER BY ISNULL(b.Primar,0) DESC, b.ID) bkd";

    /// <summary>
    /// Returns a document's rows in insertion (ID) order, each passed through HyrjaRow.Recalc
    /// before being returned.
    /// </summary>
    public async Task<List<HyrjaRow>> GetRowsAsync(
        int nrHyrjes,
        int viti,
        int documentType = DomesticPurchaseType)
    {
        try
        {
            documentType = NormalizeDocumentType(documentType);
            var sql = "SELECT " + HeaderCols + " " + FromJoin +
                      " WHERE h.NR_I_HYRJES = @nrHyrjes AND h.VITI = @viti AND ISNULL(h.LlojiDokumentit, 1) = @lloji ORDER BY h.ID";
            var list = (await _db.QueryAsync<HyrjaRow>(sql, new { nrHyrjes, viti, lloji = documentType })).ToList();
            // Recalc runs with inclTVSH true, the row's own HyrjePerjashtuar flag, and makzim set
            // only for ImportPurchaseType. The customs and transport percentages are passed as 0.
            foreach (var r in list) HyrjaRow.Recalc(r, inclTVSH: true, tvshPerjashtuar: r.HyrjePerjashtuar, makzim: documentType == ImportPurchaseType,
                doganaPct: 0m, transportPct: 0m);
            return list;
        }
        catch (Exception ex) { Log.Error(ex, "StockEntryRepository.GetRowsAsync"); return new(); }
    }

    public async Task<List<LookupItem>> GetPaymentMethodsAsync()
    {
        // Rows come back in ID order; on error the list is empty.
        try { return (await _db.QueryAsync<LookupItem>("SELECT ID, Emri FROM MenyraPageses_tbl ORDER BY ID")).ToList(); }
        catch (Exception ex) { Log.Error(ex, "StockEntryRepository.GetPaymentMethodsAsync"); return new(); }
    }

    /// <summary>
    /// Reads the latest ledger row (highest ID) for the document number, year and type. Its cash
    /// column becomes Menyra and DEBI becomes Paguar. With no row, or on error, a default
    /// PurchasePaymentInfo is returned.
    /// </summary>
    public async Task<PurchasePaymentInfo> GetDocumentPaymentAsync(
        int nrHyrjes,
        int viti,
        int documentType = DomesticPurchaseType)
    {
        try
        {
            documentType = NormalizeDocumentType(documentType);
            var sql = @"SELECT TOP 1 ISNULL(cash,0) AS Menyra, ISNULL(DEBI,0) AS Paguar
                        FROM KARTELA_E_FURNITORIT
                        WHERE NR_FATURES=@nr AND VITI=@viti AND ISNULL(LlojiDokumentit,1)=@lloji
                        ORDER BY ID DESC";
            return await _db.QueryFirstOrDefaultAsync<PurchasePaymentInfo>(
                                   sql,
                                   new { nr = nrHyrjes, viti, lloji = documentType })
                               ?? new PurchasePaymentInfo();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "StockEntryRepository.GetDocumentPaymentAsync");
            return new PurchasePaymentInfo();
        }
    }

    /// <summary>Returns the number of another document of this type, draft or validated, with the
    /// same supplier, year and supplier invoice number.</summary>
    public async Task<int?> FindDuplicateSupplierInvoiceAsync(
        string? nrFatures,
        int furnitori,
        int nrHyrjes,
        int viti,
        int documentType = DomesticPurchaseType)
    {
        // A blank invoice number is never treated as a duplicate, and no query runs for it.
        if (string.IsNullOrWhiteSpace(nrFatures)) return null;
        try
        {
            documentType = NormalizeDocumentType(documentType);
            // The document's own number is excluded.
            const string sql = @"SELECT TOP 1 NR_I_HYRJES FROM HYRJA_E_MALLIT
                         WHERE ISNULL(LlojiDokumentit, 1)=@lloji
                           AND NR_I_FATURES=@nrFatures AND NR_I_HYRJES<>@nrHyrjes
                           AND VITI=@viti AND FURNITORI=@furnitori
                           AND NR_I_FATURES<>'' AND NR_I_FATURES<>' ' AND NR_I_FATURES IS NOT NULL";
            // The result is null when no other document matches. An error is logged and also
            // yields null.
            return await _db.ExecuteScalarAsync<int?>(sql, new { lloji = documentType, nrFatures, nrHyrjes, viti, furnitori });
        }
        catch (Exception ex) { Log.Error(ex, "StockEntryRepository.FindDuplicateSupplierInvoiceAsync"); return null; }
    }

    /// <summary>
    /// VALIDIMI is always inserted as 0, so every new row starts as a draft. EntryDate is set by
    /// the server.
    /// </summary>
    public async Task<int> InsertRowAsync(HyrjaRow row)
    {
        try
        {
            var sql = @"INSERT INTO HYRJA_E_MALLIT (IDN, Bar, Emertimi, Njesia, FURNITORI, NR_I_HYRJES, VITI, DATA, Dyqani,
                            SASIA, Qmimi_Baze, RABATI, ExtraRabati, Transporti, Korrekcion, Dogana, ShpenzimetVarse, Kostoja,
                            MAZHA, TVSH, [ÇMIMI_I_SHITJES], VALIDIMI, NR_I_FATURES, Komenti, HyrjePerjashtuar, AfatiSkadences, NrSerial,
                            LlojiDokumentit, LogedBy, EntryDate)
                        VALUES (@IDN, @Bar, @Emertimi, @Njesia, @FURNITORI, @NR_I_HYRJES, @VITI, @DATA, @Dyqani,
                            @SASIA, @Qmimi_Baze, @RABATI, @ExRabati, @Transporti, @Korrekcion, @Dogana, @ShpenzimetVarse, @Kostoja,
                            @MAZHA, @TVSH, @CmimiShitjes, 0, @NR_I_FATURES, @Komenti, @HyrjePerjashtuar, @AfatiSkadences, @NrSerial,
                            @LlojiDokumentit, @LogedBy, GETDATE()); SELECT CAST(SCOPE_IDENTITY() AS INT);";
            // SCOPE_IDENTITY gives the new row's ID. On failure 0 is returned instead of throwing,
            // so callers must treat 0 as "not inserted".
            return (int)(await _db.ExecuteScalarAsync<object>(sql, MapRow(row)) ?? 0);
        }
        catch (Exception ex) { Log.Error(ex, "StockEntryRepository.InsertRowAsync"); return 0; }
    }

    /// <summary>
    /// VALIDIMI is not in the SET list, so this method can never validate or reopen a row. That
    /// happens only through ValidateAsync and UnvalidateAsync.
    /// </summary>
    public async Task UpdateRowAsync(HyrjaRow row)
    {
        try
        {
            // Validated rows and rows of another type are left untouched. In that case the update
            // changes nothing and raises no error; a database error reaches the caller.
            var sql = @"UPDATE HYRJA_E_MALLIT SET IDN=@IDN, Bar=@Bar, Emertimi=@Emertimi, Njesia=@Njesia, FURNITORI=@FURNITORI,
                        NR_I_HYRJES=@NR_I_HYRJES, VITI=@VITI, DATA=@DATA, Dyqani=@Dyqani, SASIA=@SASIA,
                        Qmimi_Baze=@Qmimi_Baze, RABATI=@RABATI, ExtraRabati=@ExRabati, Transporti=@Transporti,
                        Korrekcion=@Korrekcion, Dogana=@Dogana, ShpenzimetVarse=@ShpenzimetVarse, Kostoja=@Kostoja,
                        MAZHA=@MAZHA, TVSH=@TVSH, [ÇMIMI_I_SHITJES]=@CmimiShitjes, NR_I_FATURES=@NR_I_FATURES, Komenti=@Komenti,
                        HyrjePerjashtuar=@HyrjePerjashtuar, AfatiSkadences=@AfatiSkadences, NrSerial=@NrSerial,
                        LlojiDokumentit=@LlojiDokumentit, LogedBy=@LogedBy
                        WHERE ID=@ID AND ISNULL(VALIDIMI,0)=0 AND ISNULL(LlojiDokumentit, 1)=@LlojiDokumentit";
            // MapRow supplies the row's ID for the WHERE clause and stamps LogedBy with the
            // current session user.
            await _db.ExecuteAsync(sql, MapRow(row));
        }
        catch (Exception ex) { Log.Error(ex, "StockEntryRepository.UpdateRowAsync"); throw; }
    }

    public async Task DeleteRowAsync(
        int id,
        int documentType = DomesticPurchaseType)
    {
        try
        {
            documentType = NormalizeDocumentType(documentType);
            // Only draft rows of the given type are removed. Validated rows must be reversed
            // through UnvalidateAsync first. A database error reaches the caller.
            await _db.ExecuteAsync(
                "DELETE FROM HYRJA_E_MALLIT WHERE ID=@id AND ISNULL(VALIDIMI,0)=0 AND ISNULL(LlojiDokumentit, 1)=@lloji",
                new { id, lloji = documentType });
        }
        catch (Exception ex) { Log.Error(ex, "StockEntryRepository.DeleteRowAsync"); throw; }
    }

    /// <summary>
    /// The document is looked up by number, year and type. dyqani is the fallback shop for rows
    /// without one and the shop recorded in the ledger. vleraFatures becomes the ledger KREDI and
    /// pagesa becomes DEBI. updatePrices controls whether item selling prices are overwritten.
    /// </summary>
    public async Task<(bool ok, string error)> ValidateAsync(
        int nrHyrjes,
        int viti,
        int dyqani,
        int furnitori,
        DateTime data,
        decimal vleraFatures,
        int? menyraPageses,
        decimal pagesa,
        bool updatePrices,
        int documentType = DomesticPurchaseType)
    {
        // ONE transaction for everything: flag + stock receipt + supplier
        // ledger + price updates.  If any piece fails the whole validation
        // rolls back, so a document can never end up half-posted (e.g. stock
        // updated but the invoice never recorded).
        try
        {
            documentType = NormalizeDocumentType(documentType);
            // The connection and transaction are disposed on every exit path, including the early
            // return for an empty document.
            await using var conn = await _db.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // Only draft rows are read, and only the columns the posting steps below need.
                const string sql = @"SELECT IDN, SASIA, Qmimi_Baze, RABATI, ISNULL(ExtraRabati,0) AS ExRabati,
                                            Kostoja, ISNULL(ShpenzimetVarse,0) AS ShpenzimetVarse,
                                            MAZHA, TVSH, [ÇMIMI_I_SHITJES] AS CmimiShitjes, ISNULL(Dyqani,0) AS Dyqani
                                     FROM HYRJA_E_MALLIT WITH (UPDLOCK, HOLDLOCK)
                                     WHERE NR_I_HYRJES=@nr AND VITI=@viti
                                       AND ISNULL(LlojiDokumentit, 1)=@lloji
                                       AND ISNULL(VALIDIMI,0)=0";
                var rows = (await conn.QueryAsync<HyrjaRow>(
                    sql,
                    new { nr = nrHyrjes, viti, lloji = documentType }, tx)).ToList();
                // Rolling back here releases the locks just taken before the failure message is
                // returned.
                if (rows.Count == 0)
                {
                    await TryRollbackAsync(tx, "StockEntryRepository.ValidateAsync empty rows"); return (false, "Dokumenti nuk u gjet ose është validuar më parë.");
                }

                // Flips only rows still at VALIDIMI=0, the same set just read. The read above
                // holds its rows locked until commit, so a second validate of the same document
                // waits there, then finds no rows and returns the "already validated" error
                // instead of adding stock twice.
                await conn.ExecuteAsync(
                    "UPDATE HYRJA_E_MALLIT SET VALIDIMI=1 WHERE NR_I_HYRJES=@nr AND VITI=@viti AND ISNULL(LlojiDokumentit, 1)=@lloji AND ISNULL(VALIDIMI,0)=0",
                    new { nr = nrHyrjes, viti, lloji = documentType }, tx);

                // Adds SASIA to the existing stock of the item in that shop. If there is no stock
                // row yet, it creates one with SASIA and the row's selling price. The SERIALIZABLE
                // hint holds the key range, so two transactions posting the same item and shop
                // cannot both take the insert branch.
                const string upStock = @"MERGE Stoku_tbl WITH (SERIALIZABLE) AS tgt
                        USING (SELECT @idn IDN, @dyqani Dyqani) AS src
                          ON tgt.IDN=src.IDN AND tgt.Dyqani=src.Dyqani
                        WHEN MATCHED THEN UPDATE SET stoku = stoku + @sasia
                        WHEN NOT MATCHED THEN INSERT (IDN, Dyqani, stoku, [ÇMIMI_I_SHITJES])
                          VALUES (@idn, @dyqani, @sasia, @qsh);";
                const string upArt = @"UPDATE ARTIKUJT SET [ÇMIMI_I_SHITJES]=@qsh WHERE IDN=@idn";
                // Purchase cost fields in ARTIKUJT are overwritten on every validation, whatever
                // updatePrices says. When several rows share an item, the last row read wins.
                const string upCosts = @"UPDATE ARTIKUJT SET [ÇMIMI_FURNIZUES]=@qmimiBaze, RABATI=@rabati, ExtraRabati=@extraRabati,
                            Shpenzimet_Varse=@shpenzimetVarse, BAZA=@kostoja, MAZHA=@mazha WHERE IDN=@idn";
                foreach (var r in rows)
                {
                    // A row's own shop takes precedence. For example, a row with Dyqani 0 and an
                    // argument of 3 posts its stock to shop 3.
                    var dq = r.Dyqani > 0 ? r.Dyqani : dyqani;
                    await conn.ExecuteAsync(upStock, new { idn = r.IDN, dyqani = dq, sasia = r.SASIA, qsh = r.CmimiShitjes }, tx);
                    // When updatePrices is false, the item keeps its selling price, although a
                    // newly created stock row still records the row's price.
                    if (updatePrices)
                    {
                        await conn.ExecuteAsync(upArt, new { qsh = r.CmimiShitjes, idn = r.IDN }, tx);
                    }
                    // Runs once per row, so each item's cost fields end up with the values of the
                    // last row read for that item.
                    await conn.ExecuteAsync(upCosts, new
                    {
                        qmimiBaze = r.Qmimi_Baze, rabati = r.RABATI, extraRabati = r.ExRabati,
                        shpenzimetVarse = r.ShpenzimetVarse, kostoja = r.Kostoja, mazha = r.MAZHA, idn = r.IDN
                    }, tx);
                }

                // Supplier ledger (kredi = amount due, debi = amount paid)
                await conn.ExecuteAsync("DELETE FROM KARTELA_E_FURNITORIT WHERE IDFURNITOR=@furnitori AND NR_FATURES=@nr AND VITI=@viti AND ISNULL(LlojiDokumentit, 1)=@lloji AND (DYQANI=@dyqani OR DYQANI IS NULL)",
                    new { furnitori, nr = nrHyrjes, viti, lloji = documentType, dyqani }, tx);
                // Deleting first and then inserting leaves exactly one ledger row for this
                // supplier, document and shop, even when a document is validated again after
                // UnvalidateAsync. data.Date drops the time part, and cash may be NULL when no
                // payment method is given.
                const string ins = @"INSERT INTO KARTELA_E_FURNITORIT (IDFURNITOR, DATA, NR_FATURES, VITI, KREDI, DEBI, DYQANI, LlojiDokumentit, cash)
                                     VALUES (@furnitori, @data, @nr, @viti, @kredi, @debi, @dyqani, @lloji, @cash);";
                await conn.ExecuteAsync(ins, new
                {
                    furnitori,
                    data = data.Date,
                    nr = nrHyrjes,
                    viti,
                    kredi = vleraFatures,
                    debi = pagesa,
                    dyqani,
                    lloji = documentType,
                    cash = menyraPageses
                }, tx);

                // Commit is the only point where the flag, stock, costs and ledger become visible
                // together.
                await tx.CommitAsync();
                return (true, "");
            }
            catch (Exception ex)
            {
                // Any failure in the steps above is undone together, and the database message is
                // returned to the caller rather than thrown.
                await TryRollbackAsync(tx, "StockEntryRepository.ValidateAsync rollback");
                Log.Error(ex, "StockEntryRepository.ValidateAsync (inner)");
                return (false, ex.Message);
            }
        }
        catch (Exception ex) { Log.Error(ex, "StockEntryRepository.ValidateAsync (outer)"); return (false, ex.Message); }
    }

    /// <summary>Reverses a validated document: removes the supplier ledger row, reverses stock, and
    /// re-opens the document for editing.  Stock is NOT clamped at 0 — reversing may produce a
    /// negative balance if stock was already issued, which signals an unusual situation.</summary>
    public async Task<(bool ok, string error)> UnvalidateAsync(
        int nrHyrjes,
        int viti,
        int dyqani,
        int documentType = DomesticPurchaseType)
    {
        try
        {
            // Reopens a validated document. The shop argument is the fallback for rows without one
            // and selects which ledger rows are removed.
            documentType = NormalizeDocumentType(documentType);
            await using var conn = await _db.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // The rows stay locked until commit, so a second unvalidate of the same document
                // waits here and then finds none, instead of reversing stock twice.
                const string sql = @"SELECT IDN, SASIA, ISNULL(Dyqani,0) AS Dyqani FROM HYRJA_E_MALLIT WITH (UPDLOCK, HOLDLOCK)
                                     WHERE NR_I_HYRJES=@nr AND VITI=@viti AND ISNULL(LlojiDokumentit, 1)=@lloji AND ISNULL(VALIDIMI,0)=1";
                var rows = (await conn.QueryAsync<HyrjaRow>(
                    sql,
                    new { nr = nrHyrjes, viti, lloji = documentType }, tx)).ToList();
                if (rows.Count == 0) { await TryRollbackAsync(tx, "StockEntryRepository.UnvalidateAsync empty rows"); return (false, "Dokumenti nuk u gjet ose nuk është validuar."); }

                // Every row of the document is reset to draft. The matching rows are already
                // locked by the read above, so no concurrent validation can interleave.
                await conn.ExecuteAsync("UPDATE HYRJA_E_MALLIT SET VALIDIMI=0 WHERE NR_I_HYRJES=@nr AND VITI=@viti AND ISNULL(LlojiDokumentit, 1)=@lloji",
                    new { nr = nrHyrjes, viti, lloji = documentType }, tx);

                foreach (var r in rows)
                {
                    var dq = r.Dyqani > 0 ? r.Dyqani : dyqani;
                    // Subtracts each row's quantity from the same shop that ValidateAsync used,
                    // with the same fallback rule. If no stock row exists for that item and shop,
                    // nothing is changed for that row.
                    await conn.ExecuteAsync("UPDATE Stoku_tbl SET stoku = ISNULL(stoku,0) - @sasia WHERE IDN=@idn AND Dyqani=@dyqani",
                        new { idn = r.IDN, dyqani = dq, sasia = r.SASIA }, tx);
                }

                // Removes the ledger rows that ValidateAsync wrote, matched on number, year, type
                // and the given shop or a NULL shop.
                await conn.ExecuteAsync("DELETE FROM KARTELA_E_FURNITORIT WHERE NR_FATURES=@nr AND VITI=@viti AND ISNULL(LlojiDokumentit, 1)=@lloji AND (DYQANI=@dyqani OR DYQANI IS NULL)",
                    new { nr = nrHyrjes, viti, lloji = documentType, dyqani }, tx);

                await tx.CommitAsync();
                return (true, "");
            }
            catch (Exception ex)
            {
                // The draft flag, stock and ledger changes are undone together, and the error text
                // is returned.
                await TryRollbackAsync(tx, "StockEntryRepository.UnvalidateAsync rollback");
                Log.Error(ex, "StockEntryRepository.UnvalidateAsync (inner)");
                return (false, ex.Message);
            }
        }
        catch (Exception ex) { Log.Error(ex, "StockEntryRepository.UnvalidateAsync (outer)"); return (false, ex.Message); }
    }

    /// <summary>
    /// Called both on the early-return paths and after a failed step. A rollback error is logged as
    /// a warning and swallowed, so the caller still gets the original failure result.
    /// </summary>
    private static async Task TryRollbackAsync(DbTransaction tx, string context)
    {
        try { await tx.RollbackAsync(); }
        catch (Exception rollbackEx)
        {
            Log.Warning(rollbackEx,
                "{Context}: rollback skipped because the transaction was already closed.",
                context);
        }
    }

    /// <summary>
    /// Any value above 0 is kept as given, e.g. 2 stays 2. Zero or a negative value becomes 1, the
    /// domestic type.
    /// </summary>
    private static int NormalizeDocumentType(int documentType)
        => documentType > 0 ? documentType : DomesticPurchaseType;

    /// <summary>
    /// Builds the parameter object for the insert and update statements. A zero Njesia, FURNITORI
    /// or Dyqani is stored as NULL. LogedBy comes from UserSession.Current, so a session must exist
    /// before rows are written.
    /// </summary>
    private static object MapRow(HyrjaRow r) => new
    {
        r.ID, r.IDN, r.Bar, r.Emertimi, Njesia = r.Njesia == 0 ? (int?)null : r.Njesia,
        FURNITORI = r.FURNITORI == 0 ? (int?)null : r.FURNITORI, r.NR_I_HYRJES, r.VITI, r.DATA,
        Dyqani = r.Dyqani == 0 ? (int?)null : r.Dyqani,
        r.SASIA, r.Qmimi_Baze, r.RABATI, r.Transporti, r.Korrekcion, r.Dogana, r.ShpenzimetVarse, r.Kostoja,
        r.MAZHA, r.TVSH, r.CmimiShitjes, r.ExRabati, NR_I_FATURES = r.NR_I_FATURES, r.Komenti,
        r.HyrjePerjashtuar, r.AfatiSkadences, r.NrSerial,
        LlojiDokumentit = NormalizeDocumentType(r.LlojiDokumentit),
        LogedBy = UserSession.Current.Emri
    };
}
