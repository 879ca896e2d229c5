/*
 * Keeps stock-correction documents (document type 3) as line rows in Hyrja_Mallit_LOCAL, grouped
 * by number and year, and applies them to the per-shop stock in Stoku_tbl. A caller takes a number
 * from GetNextNrAsync, or has SeedByDateAsync take one, then fills lines by inserting, updating
 * and deleting them or by seeding them from article data. ValidateAsync locks the lines, records
 * each item's current stock in Korrekcion and adds the line quantities to stock, all in one
 * transaction. UnvalidateAsync unlocks the lines and writes the recorded Korrekcion values back.
 * Readers, inserts and seeds return empty, zero or a failed tuple on error, while the number
 * lookup, stock lookup, update and delete rethrow.
 */
using Dapper;
using Serilog;
using Bribefen.Application.Session;
using Bribefen.Infrastructure.Database;
using Bribefen.Domain.Models;

namespace Bribefen.Infrastructure.Repositories;

/// <summary>
/// Repo për Korrigjim Stoku (LlojiDokumentit=3) — version i thjeshtë pa header DB/grid.
/// </summary>
public sealed class StockCorrectionRepository
{
    private readonly DbContext _db;
    /// <summary>
    /// Value of LlojiDokumentit that every query here filters on or writes, so lines of other
    /// document types sharing the table are not read or changed by these queries.
    /// </summary>
    private const int CorrectionType = 3;
    /// <summary>
    /// Column list shared by the single-row insert and both seeds; their VALUES and SELECT lists
    /// give the same 18 values in this order, so adding a column means changing all three.
    /// </summary>
    private const string InsertColumns =
        "(IDN, Bar, Emertimi, Njesia, NR_I_HYRJES, VITI, DATA, Dyqani, " +
        "Stoku, SASIAREGJISTRIM, SASIA, [ÇMIMI_I_SHITJES], Kostoja, Regjistrimi, VALIDIMI, LlojiDokumentit, LogedBy, EntryDate) ";

    public StockCorrectionRepository(DbContext db) => _db = db;

    // ── Numri i ri ──

    public async Task<int> GetNextNrAsync(int viti)
    {
        try
        {
            // Numbers run per year and per correction type, as max plus one, so the first document
            // of a year is 1. An error reaches the caller, since any number given back could
            // belong to an existing document.
            return await _db.ExecuteScalarAsync<int>(
                "SELECT ISNULL(MAX(NR_I_HYRJES),0)+1 FROM Hyrja_Mallit_LOCAL WHERE VITI=@viti AND LlojiDokumentit=@lloji",
                new { viti, lloji = CorrectionType });
        }
        catch (Exception ex) { Log.Error(ex, "StockCorrectionRepository.GetNextNrAsync"); throw; }
    }

    // ── Read detail rows ──

    public async Task<List<StockCorrectionRow>> GetRowsAsync(int nr, int viti)
    {
        try
        {
            // Stored stock and registered quantity win over live values. When the line's Stoku is
            // null, the current Stoku_tbl stock is shown; when SASIAREGJISTRIM is null, it is
            // derived as stock plus SASIA, e.g. stock 10 and SASIA -3 give 7. A missing stock row
            // counts as 0.
            var rows = await _db.QueryAsync<StockCorrectionRow>(
                "SELECT h.ID, h.IDN, ISNULL(h.Bar,'') AS Bar, ISNULL(h.Emertimi,'') AS Emertimi, " +
                "ISNULL(h.Njesia,0) AS Njesia, ISNULL(n.Njesia,'') AS NjesiaEmri, ISNULL(h.Dyqani,0) AS Dyqani, " +
                "ISNULL(h.Kostoja,0) AS Kostoja, ISNULL(h.[ÇMIMI_I_SHITJES],0) AS CmimiShitjes, " +
                "ISNULL(h.VALIDIMI,0) AS VALIDIMI, " +
                "ISNULL(h.Stoku, ISNULL(s.stoku,0)) AS StokuAktual, " +
                "ISNULL(h.SASIAREGJISTRIM, ISNULL(h.Stoku, ISNULL(s.stoku,0)) + ISNULL(h.SASIA,0)) AS SASIAREGJISTRIM " +
                "FROM Hyrja_Mallit_LOCAL h " +
                "LEFT JOIN NjesitMatese n ON n.ID = h.Njesia " +
                "LEFT JOIN Stoku_tbl s ON s.IDN = h.IDN AND s.Dyqani = h.Dyqani " +
                "WHERE h.NR_I_HYRJES=@nr AND h.VITI=@viti AND h.LlojiDokumentit=@lloji " +
                "ORDER BY h.ID",
                new { nr, viti, lloji = CorrectionType });
            // On error an empty list is returned, so a caller cannot tell a failed read from a
            // document with no lines.
            return rows.ToList();
        }
        catch (Exception ex) { Log.Error(ex, "StockCorrectionRepository.GetRowsAsync"); return []; }
    }

    // ── Stok aktual për një artikull ──

    public async Task<decimal> GetStockAsync(int idn, int dyqani)
    {
        try
        {
            // A missing Stoku_tbl row reads as stock 0; a failure reaches the caller, so it is
            // never taken for a real 0.
            return await _db.ExecuteScalarAsync<decimal?>(
                "SELECT ISNULL(stoku,0) FROM Stoku_tbl WHERE IDN=@idn AND Dyqani=@dyqani",
                new { idn, dyqani }) ?? 0;
        }
        catch (Exception ex) { Log.Error(ex, "StockCorrectionRepository.GetStockAsync"); throw; }
    }

    // ── Insert/Update row ──

    public async Task<int> InsertRowAsync(StockCorrectionRow r, int nr, int viti, int dyqani, DateTime data)
    {
        try
        {
            // The batch inserts the line as registered (Regjistrimi=1) and unvalidated
            // (VALIDIMI=0), stamped with the session user, and SCOPE_IDENTITY returns the new ID
            // from the same batch.
            var id = await _db.ExecuteScalarAsync<object>(
                "INSERT INTO Hyrja_Mallit_LOCAL " + InsertColumns +
                "VALUES (@IDN, @Bar, @Emertimi, @Njesia, @nr, @viti, @data, @dyqani, @StokuAktual, @SASIAREGJISTRIM, @SASIA, @CmimiShitjes, @Kostoja, 1, 0, @lloji, @logedBy, GETDATE()); SELECT CAST(SCOPE_IDENTITY() AS INT);",
                new
                {
                    r.IDN,
                    r.Bar,
                    r.Emertimi,
                    Njesia = r.Njesia == 0 ? (object?)null : r.Njesia,
                    nr,
                    viti,
                    data = data.Date,
                    dyqani = dyqani == 0 ? (object?)null : dyqani,
                    r.StokuAktual,
                    r.SASIAREGJISTRIM,
                    r.SASIA,
                    r.CmimiShitjes,
                    r.Kostoja,
                    lloji = CorrectionType,
                    logedBy = UserSession.Current.Emri
                });
            // A null identity and any failure both come back as 0, so 0 means no row was saved.
            return (int)(id ?? 0);
        }
        catch (Exception ex) { Log.Error(ex, "StockCorrectionRepository.InsertRowAsync"); return 0; }
    }

    /// <summary>
    /// Writes a line's stock, quantities and prices by ID, marks it registered again and stamps the
    /// current user; document number, year, item and shop are not changed.
    /// </summary>
    public async Task UpdateRowAsync(StockCorrectionRow r)
    {
        try
        {
            // Only unvalidated correction lines are changed; a validated or foreign id is a silent
            // no-op. A database error reaches the caller.
            await _db.ExecuteAsync(
                "UPDATE Hyrja_Mallit_LOCAL SET Stoku=@StokuAktual, SASIAREGJISTRIM=@SASIAREGJISTRIM, SASIA=@SASIA, " +
                "Kostoja=@Kostoja, [ÇMIMI_I_SHITJES]=@CmimiShitjes, Regjistrimi=1, LogedBy=@logedBy " +
                "WHERE ID=@ID AND ISNULL(VALIDIMI,0)=0 AND LlojiDokumentit=@lloji",
                new { r.StokuAktual, r.SASIAREGJISTRIM, r.SASIA, r.Kostoja, r.CmimiShitjes, r.ID, lloji = CorrectionType, logedBy = UserSession.Current.Emri });
        }
        catch (Exception ex) { Log.Error(ex, "StockCorrectionRepository.UpdateRowAsync"); throw; }
    }

    /// <summary>
    /// Removes one line by ID.
    /// </summary>
    public async Task DeleteRowAsync(int id)
    {
        try
        {
            // Like the update, validated lines and other document types are never deleted here,
            // and a database error reaches the caller.
            await _db.ExecuteAsync(
                "DELETE FROM Hyrja_Mallit_LOCAL WHERE ID=@id AND ISNULL(VALIDIMI,0)=0 AND LlojiDokumentit=@lloji",
                new { id, lloji = CorrectionType });
        }
        catch (Exception ex) { Log.Error(ex, "StockCorrectionRepository.DeleteRowAsync"); throw; }
    }

    // ── Validate ──

    public async Task<(bool Ok, string Error)> ValidateAsync(int nr, int viti)
    {
        try
        {
            // The connection and transaction are disposed when the method leaves, and every
            // statement below runs inside the transaction so the three updates commit or roll back
            // together.
            await using var conn = await _db.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                var exists = await conn.ExecuteAsync(
                    "UPDATE Hyrja_Mallit_LOCAL SET VALIDIMI=1 WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji AND ISNULL(VALIDIMI,0)=0",
                    new { nr, viti, lloji = CorrectionType }, transaction: tx);
                // A count of zero means no unvalidated lines exist for this number and year,
                // either because the document is missing or because it was already validated;
                // nothing has changed yet, so rolling back is only cleanup.
                if (exists == 0) { await TryRollbackAsync(tx, "ValidateAsync empty"); return (false, "Dokumenti nuk u gjet ose eshte validuar me pare."); }

                // Përditëso korrektionet skanuar çast validimi (kolona Korrekcion)
                await conn.ExecuteAsync(
                    "UPDATE h SET h.Korrekcion = ISNULL(s.stoku,0) " +
                    "FROM Hyrja_Mallit_LOCAL h LEFT JOIN Stoku_tbl s ON s.IDN = h.IDN AND s.Dyqani = h.Dyqani " +
                    "WHERE h.NR_I_HYRJES=@nr AND h.VITI=@viti AND h.LlojiDokumentit=@lloji",
                    new { nr, viti, lloji = CorrectionType }, transaction: tx);

                // Stoku_tbl.stoku rritet me diferencën (SASIA) për çdo (IDN,Dyqani)
                // Serializable range-lock në (IDN,Dyqani) për të parandaluar deadlock
                await conn.ExecuteAsync(
                    "MERGE Stoku_tbl WITH (SERIALIZABLE) AS tgt " +
                    "USING (SELECT IDN, Dyqani, SUM(ISNULL(SASIA,0)) AS Delta FROM Hyrja_Mallit_LOCAL " +
                    "       WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji " +
                    "       GROUP BY IDN, Dyqani) AS src " +
                    "ON tgt.IDN = src.IDN AND tgt.Dyqani = src.Dyqani " +
                    "WHEN MATCHED THEN UPDATE SET stoku = ISNULL(tgt.stoku,0) + src.Delta " +
                    "WHEN NOT MATCHED THEN INSERT (IDN, Dyqani, stoku) VALUES (src.IDN, src.Dyqani, src.Delta);",
                    new { nr, viti, lloji = CorrectionType }, transaction: tx);
                await tx.CommitAsync();
                return (true, "");
            }
            catch (Exception ex)
            {
                // Any failure inside the transaction undoes the flag change and the Korrekcion
                // snapshot, and the error text goes back to the caller instead of being thrown.
                await TryRollbackAsync(tx, "ValidateAsync rollback");
                Log.Error(ex, "StockCorrectionRepository.ValidateAsync (inner)");
                return (false, ex.Message);
            }
        }
        catch (Exception ex) { Log.Error(ex, "StockCorrectionRepository.ValidateAsync (outer)"); return (false, ex.Message); }
    }

    public async Task<(bool Ok, string Error)> UnvalidateAsync(int nr, int viti)
    {
        try
        {
            await using var conn = await _db.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                var exists = await conn.ExecuteAsync(
                    "UPDATE Hyrja_Mallit_LOCAL SET VALIDIMI=0 WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji AND ISNULL(VALIDIMI,0)=1",
                    new { nr, viti, lloji = CorrectionType }, transaction: tx);
                // Zero rows means the document is missing or not validated, so stock is left
                // untouched.
                if (exists == 0) { await TryRollbackAsync(tx, "UnvalidateAsync empty"); return (false, "Dokumenti nuk u gjet ose nuk eshte validuar."); }

                // Stoku_tbl.stoku RIKTHEJE sasinë tek vlera para korrektionit (Korrekcion)
                // Serializable range-lock në (IDN,Dyqani) për të parandaluar deadlock
                await conn.ExecuteAsync(
                    "MERGE Stoku_tbl WITH (SERIALIZABLE) AS tgt " +
                    "USING (SELECT IDN, Dyqani, MAX(ISNULL(Korrekcion,0)) AS K FROM Hyrja_Mallit_LOCAL " +
                    "       WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji " +
                    "       GROUP BY IDN, Dyqani) AS src " +
                    "ON tgt.IDN = src.IDN AND tgt.Dyqani = src.Dyqani " +
                    "WHEN MATCHED THEN UPDATE SET stoku = src.K;",
                    new { nr, viti, lloji = CorrectionType }, transaction: tx);
                await tx.CommitAsync();
                return (true, "");
            }
            catch (Exception ex)
            {
                await TryRollbackAsync(tx, "UnvalidateAsync rollback");
                Log.Error(ex, "StockCorrectionRepository.UnvalidateAsync (inner)");
                return (false, ex.Message);
            }
        }
        catch (Exception ex) { Log.Error(ex, "StockCorrectionRepository.UnvalidateAsync (outer)"); return (false, ex.Message); }
    }

    // ── Seeds ──

    public async Task<(bool Ok, string Error)> SeedZeroStockAsync(int dyqani, int nr, int viti, DateTime data)
    {
        // Takes active articles (STATUSI null or 1) whose stock in this shop is zero or has no
        // row, and adds one line each with Stoku 0, registered quantity 0 and difference 0. Cost
        // is BAZA unless it is null or 0, then the supplier price. NOT EXISTS skips items already
        // on this document, so running it again adds only new items.
        try
        {
            // Korrigjim per artikujt aktive me stok zero ne dyqan.
            // Rreshtat fillojne te paregjistruar (SASIAREGJISTRIM=0) dhe perdoruesi pastaj vendos sasine reale te fizike.
            await _db.ExecuteAsync(
                "INSERT INTO Hyrja_Mallit_LOCAL " + InsertColumns +
                "SELECT a.IDN, ISNULL(a.BARKODI_KRYESOR,''), a.PERSHKRIMI_I_ARTIKULLIT, a.NJESIA, @nr, @viti, @data, @dyqani, " +
                "ISNULL(s.stoku,0), 0, -ISNULL(s.stoku,0), ISNULL(a.[ÇMIMI_I_SHITJES],0), " +
                "ISNULL(NULLIF(a.BAZA,0), ISNULL(a.[ÇMIMI_FURNIZUES],0)), " +
                "1, 0, @lloji, @logedBy, GETDATE() " +
                "FROM ARTIKUJT a " +
                "LEFT JOIN Stoku_tbl s ON s.IDN = a.IDN AND s.Dyqani = @dyqani " +
                "WHERE ISNULL(a.STATUSI,1)=1 " +
                "AND ISNULL(s.stoku,0)=0 " +
                "AND NOT EXISTS (SELECT 1 FROM Hyrja_Mallit_LOCAL h " +
                "                WHERE h.NR_I_HYRJES=@nr AND h.VITI=@viti AND h.LlojiDokumentit=@lloji AND h.IDN=a.IDN)",
                new { nr, viti, data = data.Date, dyqani, lloji = CorrectionType, logedBy = UserSession.Current.Emri });
            return (true, "");
        }
        catch (Exception ex) { Log.Error(ex, "StockCorrectionRepository.SeedZeroStockAsync"); return (false, ex.Message); }
    }

    /// <summary>
    /// Builds a new correction from the items on validated receipt lines in HYRJA_E_MALLIT for this
    /// shop and date, optionally narrowed to one supplier and one goods group.
    /// </summary>
    public async Task<(bool Ok, string Error, int Id)> SeedByDateAsync(int dyqani, int viti, DateTime data, int furnitorId, int grupiId)
    {
        try
        {
            // An error here is caught below and returned as a failed tuple with ID 0.
            var nr = await GetNextNrAsync(viti);
            var filter = "WHERE ISNULL(a.STATUSI,1)=1 AND h.Dyqani=@dyqani AND h.DATA=@data AND ISNULL(h.VALIDIMI,0)=1 ";
            // Only fixed text is appended, and a filter is added only for a positive ID; 0 or less
            // means no filter on that field.
            if (furnitorId > 0) filter += "AND a.FURNIZUESI=@furnitorId ";
            if (grupiId > 0) filter += "AND a.GrupiMallit=@grupiId ";

            // DISTINCT gives one line per item even when it was received several times that day.
            // Each line starts with stock and registered quantity both equal to current stock and
            // a difference of 0, so it changes nothing until the user edits it.
            var inserted = await _db.ExecuteAsync(
                "INSERT INTO Hyrja_Mallit_LOCAL " + InsertColumns +
                "SELECT DISTINCT a.IDN, ISNULL(a.BARKODI_KRYESOR,''), a.PERSHKRIMI_I_ARTIKULLIT, a.NJESIA, @nr, @viti, @data, @dyqani, " +
                "ISNULL(st.stoku,0), ISNULL(st.stoku,0), 0, ISNULL(a.[ÇMIMI_I_SHITJES],0), " +
                "ISNULL(NULLIF(a.BAZA,0), ISNULL(a.[ÇMIMI_FURNIZUES],0)), " +
                "1, 0, @lloji, @logedBy, GETDATE() " +
                "FROM HYRJA_E_MALLIT h " +
                "INNER JOIN ARTIKUJT a ON a.IDN = h.IDN " +
                "LEFT JOIN Stoku_tbl st ON st.IDN = a.IDN AND st.Dyqani = @dyqani " +
                filter,
                new { nr, viti, data = data.Date, dyqani, furnitorId, grupiId, lloji = CorrectionType, logedBy = UserSession.Current.Emri });

            // The reserved number is returned only when lines were written; no matching items
            // gives success with ID 0.
            return inserted > 0 ? (true, "", nr) : (true, "", 0);
        }
        catch (Exception ex) { Log.Error(ex, "StockCorrectionRepository.SeedByDateAsync"); return (false, ex.Message, 0); }
    }

    /// <summary>
    /// Rollback failure is logged as a warning and swallowed, so the original error or result the
    /// caller returns is not replaced by it.
    /// </summary>
    private static async Task TryRollbackAsync(System.Data.Common.DbTransaction tx, string context)
    {
        try { await tx.RollbackAsync(); }
        catch (Exception ex) { Log.Warning(ex, "{Context}: rollback skipped because the transaction was already closed.", context); }
    }
}
