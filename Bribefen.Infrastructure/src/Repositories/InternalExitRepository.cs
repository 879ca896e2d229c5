/*
 * Keeps internal-exit documents, which are the rows of DaljeInterne sharing NR_DOKUMENTIT and
 * VITI, and moves their quantities out of and back into Stoku_tbl per IDN and store. The read
 * methods list lookups, document summaries, a document's rows and single stock values. The row
 * methods insert, edit and delete single rows, and edits and deletes touch only rows whose
 * VALIDIMI is 0. ValidateAsync and UnvalidateAsync each open their own connection and transaction:
 * one checks quantities and stock, deducts and sets VALIDIMI to 1, and the other adds stock back
 * and sets VALIDIMI to 0. On error the read methods log and return an empty or fallback value,
 * three write methods rethrow, and the validation pair return the exception message.
 */
using Dapper;
using Serilog;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;

namespace Bribefen.Infrastructure.Repositories;

public sealed class InternalExitRepository
{
    /// <summary>
    /// Used both for single statements and, in the validation pair, to open a connection that
    /// carries a transaction across several statements.
    /// </summary>
    private readonly DbContext _db;

    public InternalExitRepository(DbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Callers get at least one entry on every path. When the table is empty or the query fails,
    /// they get one item with ID 0 and a fixed name.
    /// </summary>
    public async Task<List<LookupItem>> GetDocumentTypesAsync()
    {
        try
        {
            var list = (await _db.QueryAsync<LookupItem>(
                "SELECT ID, Emri FROM LlojetEDokumenteve_tbl ORDER BY ID")).ToList();
            return list.Count > 0 ? list : new List<LookupItem> { new() { ID = 0, Emri = "Dalje Interne" } };
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InternalExitRepository.GetDocumentTypesAsync");
            return new List<LookupItem> { new() { ID = 0, Emri = "Dalje Interne" } };
        }
    }

    public async Task<List<InternalExitDocumentSummary>> GetDocumentsAsync(int viti, int storeId = 0, int limit = 300)
    {
        try
        {
            var where = "WHERE d.VITI=@viti ";
            if (storeId > 0) where += "AND d.Dyqani=@storeId ";
            return (await _db.QueryAsync<InternalExitDocumentSummary>(
                "SELECT TOP (@limit) d.NR_DOKUMENTIT, d.VITI, MIN(d.DATA) AS DATA, "
                + "ISNULL(d.Dyqani,0) AS Dyqani, ISNULL(dy.DYQANI,'') AS DyqaniEmri, "
                + "COUNT(1) AS NrRreshtave, CAST(MAX(CAST(ISNULL(d.VALIDIMI,0) AS INT)) AS BIT) AS VALIDIMI "
                + "FROM DaljeInterne d LEFT JOIN DYQANET_TBL dy ON dy.ID=d.Dyqani "
                + where
                + "GROUP BY d.NR_DOKUMENTIT,d.VITI,d.Dyqani,dy.DYQANI "
                + "ORDER BY MIN(d.DATA) DESC, d.NR_DOKUMENTIT DESC",
                new { viti, storeId, limit })).ToList();
        }
        catch (Exception ex)
        {
            // A failed query returns an empty list, which callers cannot tell apart from a year
            // with no documents.
            Log.Error(ex, "InternalExitRepository.GetDocumentsAsync");
            return new List<InternalExitDocumentSummary>();
        }
    }

    public async Task<int> GetNextNrAsync(int viti)
    {
        try
        {
            // MAX+1 within the year, starting at 1 for an empty year. The read is unlocked, so two
            // callers can receive the same number until one inserts a row. An error reaches the
            // caller, since any number given back could belong to an existing document.
            return await _db.ExecuteScalarAsync<int>(
                "SELECT ISNULL(MAX(NR_DOKUMENTIT),0)+1 FROM DaljeInterne WHERE VITI=@viti", new { viti });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InternalExitRepository.GetNextNrAsync");
            throw;
        }
    }

    /// <summary>
    /// Bar uses the article's main barcode unless it is empty, and otherwise the BARKODAT entry
    /// with Primar first and then the lowest ID. Cost, TVSH and sale price take the row's stored
    /// value and fall back to the article's values. Stoku is the current stock of the row's store,
    /// not the stock at validation time.
    /// </summary>
    public async Task<List<InternalExitRow>> GetRowsAsync(int nr, int viti)
    {
        try
        {
            return (await _db.QueryAsync<InternalExitRow>(
                "SELECT d.ID, d.IDN, "
                + "ISNULL(NULLIF(a.BARKODI_KRYESOR,''), ISNULL(bk.BARKODI,'')) AS Bar, "
                + "ISNULL(a.PERSHKRIMI_I_ARTIKULLIT, '') AS Emertimi, "
                + "ISNULL(a.NJESIA,0) AS Njesia, ISNULL(n.Njesia,'') AS NjesiaEmri, "
                + "ISNULL(d.Dyqani,0) AS Dyqani, ISNULL(d.DATA, GETDATE()) AS DATA, "
                + "ISNULL(s.stoku,0) AS Stoku, ISNULL(d.SASIA,0) AS SASIA, "
                + "ISNULL(d.Kosto, ISNULL(a.BAZA, ISNULL(a.[ÇMIMI_FURNIZUES],0))) AS Kostoja, "
                + "ISNULL(d.TVSH, ISNULL(a.TVSH,0)) AS TVSH, "
                + "ISNULL(d.QmimiShitjes, ISNULL(a.[ÇMIMI_I_SHITJES],0)) AS CmimiShitjes, "
                + "ISNULL(d.LlojiDokumentit,0) AS LlojiDokumentit, "
                + "ISNULL(d.Arsyeja,'') AS Arsyeja, ISNULL(d.VALIDIMI,0) AS VALIDIMI "
                + "FROM DaljeInterne d LEFT JOIN ARTIKUJT a ON a.IDN=d.IDN "
                + "LEFT JOIN NjesitMatese n ON n.ID=a.NJESIA "
                + "OUTER APPLY (SELECT TOP 1 b.BARKODI FROM BARKODAT b WHERE b.IDN=d.IDN "
                + "ORDER BY ISNULL(b.Primar,0) DESC, b.ID) bk "
                + "LEFT JOIN Stoku_tbl s ON s.IDN=d.IDN AND s.Dyqani=d.Dyqani "
                + "WHERE d.NR_DOKUMENTIT=@nr AND d.VITI=@viti ORDER BY d.ID",
                new { nr, viti })).ToList();
        }
        catch (Exception ex)
        {
            // On error the form sees an empty document rather than an exception.
            Log.Error(ex, "InternalExitRepository.GetRowsAsync");
            return new();
        }
    }

    /// <summary>
    /// No stock row for the article and store yields null, which becomes 0. A query failure also
    /// returns 0, so it reads as no stock.
    /// </summary>
    public async Task<decimal> GetStockAsync(int idn, int storeId)
    {
        try
        {
            return (await _db.ExecuteScalarAsync<decimal?>(
                "SELECT ISNULL(stoku,0) FROM Stoku_tbl WHERE IDN=@idn AND Dyqani=@storeId",
                new { idn, storeId })) ?? 0;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InternalExitRepository.GetStockAsync");
            return 0;
        }
    }

    /// <summary>
    /// The new row's identity comes back through SCOPE_IDENTITY in the same batch. The store and
    /// date come from the parameters, not from the row object, and the date is cut to its date
    /// part. Every new row starts with VALIDIMI 0.
    /// </summary>
    public async Task<int> InsertRowAsync(InternalExitRow row, int nr, int viti,
                                          DateTime data, int storeId, int documentType)
    {
        try
        {
            return await _db.ExecuteScalarAsync<int>(
                "INSERT INTO DaljeInterne "
                + "(NR_DOKUMENTIT,VITI,DATA,IDN,Dyqani,SASIA,Arsyeja,OperatoriID,VALIDIMI,LogedBy,"
                + "Kosto,TVSH,QmimiShitjes,LlojiDokumentit,DataRegjistrimit) "
                + "VALUES (@nr,@viti,@data,@IDN,@storeId,@SASIA,@Arsyeja,@operatorId,0,@logedBy,"
                + "@Kostoja,@TVSH,@CmimiShitjes,@documentType,GETDATE()); "
                + "SELECT CAST(SCOPE_IDENTITY() AS INT);",
                new
                {
                    nr,
                    viti,
                    data = data.Date,
                    row.IDN,
                    storeId,
                    row.SASIA,
                    row.Arsyeja,
                    operatorId = Bribefen.Application.Session.UserSession.Current.OperatoriID,
                    logedBy = Bribefen.Application.Session.UserSession.Current.Emri,
                    row.Kostoja,
                    row.TVSH,
                    row.CmimiShitjes,
                    documentType
                });
        }
        catch (Exception ex)
        {
            // 0 is the failure signal, so callers must not treat it as a row ID.
            Log.Error(ex, "InternalExitRepository.InsertRowAsync");
            return 0;
        }
    }

    /// <summary>
    /// The document type is written only to this row, and LogedBy is overwritten with the current
    /// user's name while OperatoriID keeps its inserted value.
    /// </summary>
    public async Task UpdateRowAsync(InternalExitRow row, int documentType)
    {
        try
        {
            // The VALIDIMI filter makes edits of validated rows silently change nothing; store,
            // date and article are never changed here. A database error reaches the caller.
            await _db.ExecuteAsync(
                "UPDATE DaljeInterne SET SASIA=@SASIA,Arsyeja=@Arsyeja,"
                + "Kosto=@Kostoja,TVSH=@TVSH,QmimiShitjes=@CmimiShitjes,LlojiDokumentit=@documentType,"
                + "LogedBy=@logedBy WHERE ID=@ID AND ISNULL(VALIDIMI,0)=0",
                new
                {
                    row.ID,
                    row.SASIA,
                    row.Arsyeja,
                    row.Kostoja,
                    row.TVSH,
                    row.CmimiShitjes,
                    documentType,
                    logedBy = Bribefen.Application.Session.UserSession.Current.Emri
                });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InternalExitRepository.UpdateRowAsync");
            throw;
        }
    }

    public async Task DeleteRowAsync(int id)
    {
        try
        {
            // Validated rows are left in place without any error; a database error reaches the
            // caller.
            await _db.ExecuteAsync(
                "DELETE FROM DaljeInterne WHERE ID=@id AND ISNULL(VALIDIMI,0)=0", new { id });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InternalExitRepository.DeleteRowAsync");
            throw;
        }
    }

    /// <summary>
    /// Returns (true, "") only after commit. Otherwise it rolls back and returns false with a
    /// message, so nothing is half applied. The checks run in order: unvalidated rows exist, no
    /// quantity is zero or below, and stock covers every article. Only then come the deduction and
    /// the flag update.
    /// </summary>
    public async Task<(bool ok, string err)> ValidateAsync(int nr, int viti)
    {
        try
        {
            await using var conn = await _db.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // UPDLOCK with HOLDLOCK keeps the document's rows locked until the transaction
                // ends. A second validation of the same document waits here and, once this one
                // commits, counts 0.
                var cnt = await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM DaljeInterne WITH (UPDLOCK,HOLDLOCK) WHERE NR_DOKUMENTIT=@nr AND VITI=@viti AND ISNULL(VALIDIMI,0)=0",
                    new { nr, viti }, tx);
                if (cnt == 0)
                {
                    await tx.RollbackAsync();
                    return (false, "Dokumenti nuk u gjet ose është validuar më parë.");
                }

                // This check has no VALIDIMI filter, so it looks at every row of the document. A
                // row with a null quantity counts as 0 and fails, and the message names the first
                // offending article found.
                var bad = await conn.QueryFirstOrDefaultAsync<InternalExitRow>(
                    "SELECT TOP 1 d.IDN, ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, d.SASIA "
                    + "FROM DaljeInterne d LEFT JOIN ARTIKUJT a ON a.IDN=d.IDN "
                    + "WHERE d.NR_DOKUMENTIT=@nr AND d.VITI=@viti AND ISNULL(d.SASIA,0)<=0",
                    new { nr, viti }, tx);
                if (bad != null)
                {
                    await tx.RollbackAsync();
                    return (false, $"Sasia duhet të jetë më e madhe se zero: {bad.Emertimi}");
                }

                // Sums quantities per IDN across the document's unvalidated rows and compares
                // against the store stock, so split rows are checked together: stock 4 with rows
                // of 3 and 2 fails with 5 requested. Locks on both tables hold from here to commit
                // so the stock read cannot change before the deduction.
                var low = await conn.QueryFirstOrDefaultAsync<InternalExitRow>(
                    "WITH x AS ( "
                    + "SELECT d.IDN, MAX(ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'')) AS Emertimi, "
                    + "MAX(ISNULL(d.Dyqani,0)) AS Dyqani, SUM(ISNULL(d.SASIA,0)) AS SASIA "
                    + " FROM DaljeInterne d WITH (UPDLOCK,HOLDLOCK) LEFT JOIN ARTIKUJT a ON a.IDN=d.IDN "
                    + " WHERE d.NR_DOKUMENTIT=@nr AND d.VITI=@viti AND ISNULL(d.VALIDIMI,0)=0 GROUP BY d.IDN) "
                    + "SELECT TOP 1 x.IDN, x.Emertimi, ISNULL(s.stoku,0) AS Stoku, x.SASIA "
                    + "FROM x LEFT JOIN Stoku_tbl s WITH (UPDLOCK,HOLDLOCK) ON s.IDN=x.IDN AND s.Dyqani=x.Dyqani "
                    + "WHERE ISNULL(s.stoku,0)<x.SASIA ORDER BY x.Emertimi",
                    new { nr, viti }, tx);
                // N3 prints both figures with three decimals, so stock 4 against 5 requested shows
                // as 4.000 and 5.000 in the current culture's format.
                if (low != null)
                {
                    await tx.RollbackAsync();
                    return (false, $"Artikulli {low.Emertimi} nuk ka stok të mjaftueshëm. "
                                   + $"Stoku: {low.Stoku:N3}, kërkohet: {low.SASIA:N3}.");
                }

                // Deducts per article and store for the rows not yet validated, so rows already
                // deducted by an earlier validation are not taken again. Rows sharing an IDN are
                // summed first, so two rows of 2 and 3 take 5 from stock in one update. Articles
                // with no Stoku_tbl row are skipped here because the join is inner; the low-stock
                // check treats a missing row as stock 0, so a positive quantity already failed
                // before this point.
                await conn.ExecuteAsync(
                    "UPDATE s SET s.stoku=ISNULL(s.stoku,0)-x.Sasia "
                    + "FROM Stoku_tbl s INNER JOIN ( "
                    + "SELECT IDN, MAX(ISNULL(Dyqani,0)) AS Dyqani, SUM(ISNULL(SASIA,0)) AS Sasia "
                    + " FROM DaljeInterne WHERE NR_DOKUMENTIT=@nr AND VITI=@viti AND ISNULL(VALIDIMI,0)=0 GROUP BY IDN) x "
                    + "ON s.IDN=x.IDN AND s.Dyqani=x.Dyqani",
                    new { nr, viti }, tx);
                // This runs after the deduction with the same unvalidated filter, so the rows
                // flagged are the rows whose quantities were just taken from stock.
                await conn.ExecuteAsync(
                    "UPDATE DaljeInterne SET VALIDIMI=1 WHERE NR_DOKUMENTIT=@nr AND VITI=@viti AND ISNULL(VALIDIMI,0)=0",
                    new { nr, viti }, tx);
                await tx.CommitAsync();
                return (true, "");
            }
            catch (Exception ex)
            {
                // The rollback has its own guard so that a failing rollback, such as on a broken
                // connection, does not hide the first exception's message.
                try { await tx.RollbackAsync(); } catch { }
                Log.Error(ex, "InternalExitRepository.ValidateAsync inner");
                return (false, ex.Message);
            }
        }
        catch (Exception ex)
        {
            // Reached when opening the connection or starting the transaction fails, before any
            // statement has run.
            Log.Error(ex, "InternalExitRepository.ValidateAsync");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Mirrors ValidateAsync in reverse and needs at least one validated row. Quantities and stock
    /// are not checked, because adding back cannot drive stock below zero.
    /// </summary>
    public async Task<(bool ok, string err)> UnvalidateAsync(int nr, int viti)
    {
        try
        {
            await using var conn = await _db.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // The locks serialize this with a concurrent validate or unvalidate of the same
                // document, just as in ValidateAsync.
                var cnt = await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM DaljeInterne WITH (UPDLOCK,HOLDLOCK) WHERE NR_DOKUMENTIT=@nr AND VITI=@viti AND ISNULL(VALIDIMI,0)=1",
                    new { nr, viti }, tx);
                if (cnt == 0)
                {
                    await tx.RollbackAsync();
                    return (false, "Dokumenti nuk u gjet ose nuk është i validuar.");
                }

                // Returns stock with the same grouping used when validating, for the validated
                // rows only, since unvalidated rows never left stock. An article whose
                // stock row no longer exists gets a new row holding just the returned quantity;
                // SERIALIZABLE keeps another session from inserting the same IDN and store between
                // the match and the insert.
                await conn.ExecuteAsync(
                    "MERGE Stoku_tbl WITH (SERIALIZABLE) AS tgt "
                    + "USING ( "
                    + "SELECT IDN, MAX(ISNULL(Dyqani,0)) AS Dyqani, SUM(ISNULL(SASIA,0)) AS Sasia "
                    + " FROM DaljeInterne WHERE NR_DOKUMENTIT=@nr AND VITI=@viti AND ISNULL(VALIDIMI,0)=1 GROUP BY IDN) src "
                    + "ON tgt.IDN=src.IDN AND tgt.Dyqani=src.Dyqani "
                    + "WHEN MATCHED THEN UPDATE SET stoku=ISNULL(tgt.stoku,0)+src.Sasia "
                    + "WHEN NOT MATCHED THEN INSERT (IDN,Dyqani,stoku) VALUES (src.IDN,src.Dyqani,src.Sasia);",
                    new { nr, viti }, tx);
                // Clearing the flag after the merge means a repeated call counts 0 and returns
                // before it can add the stock a second time.
                await conn.ExecuteAsync(
                    "UPDATE DaljeInterne SET VALIDIMI=0 WHERE NR_DOKUMENTIT=@nr AND VITI=@viti AND ISNULL(VALIDIMI,0)=1",
                    new { nr, viti }, tx);
                await tx.CommitAsync();
                return (true, "");
            }
            catch (Exception ex)
            {
                // The guarded rollback keeps the original error as the returned message.
                try { await tx.RollbackAsync(); } catch { }
                Log.Error(ex, "InternalExitRepository.UnvalidateAsync inner");
                return (false, ex.Message);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InternalExitRepository.UnvalidateAsync");
            return (false, ex.Message);
        }
    }
}
