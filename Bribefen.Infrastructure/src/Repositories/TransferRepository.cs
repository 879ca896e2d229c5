/*
 * Stores transfer documents as rows of HYRJA_E_MALLIT tagged with LlojiDokumentit 4, and moves
 * quantities between stores in Stoku_tbl when a document is confirmed or reversed. A document is
 * identified by its number, viti and source store, and all its rows share them. Listing, row
 * reading, stock lookup and insert log failures and return an empty list or zero, while numbering,
 * update and delete rethrow. ValidateAsync and UnvalidateAsync run their checks and stock changes
 * in one locked transaction and report the outcome as a flag and message instead of throwing.
 */
using Dapper;
using Bribefen.Domain.Models;
using Serilog;
using Bribefen.Application.Session;
using Bribefen.Infrastructure.Database;
namespace Bribefen.Infrastructure.Repositories;
public sealed class TransferRepository
{
    private readonly DbContext _db;
    /// <summary>
    /// Every query filters on this LlojiDokumentit value, and every insert writes it, so rows of
    /// other document kinds in the same table are never read or changed here.
    /// </summary>
    private const int TransferType = 4;
    public TransferRepository(DbContext db)=>_db=db;
    public async Task<List<TransferDocumentSummary>> GetDocumentsAsync(int viti,int sourceStoreId=0,int limit=300)
    {
        // Any failure is logged and yields an empty list, so callers cannot tell a database error
        // from a year with no transfers.
        try{
            string where="WHERE h.LlojiDokumentit=@lloji AND h.VITI=@viti ";
            // A sourceStoreId of 0 or below lists every source. The parameter is still passed
            // either way and is simply unused when the filter is absent.
            if(sourceStoreId>0)where+="AND h.PrejDyqanit=@sourceStoreId ";
            // The WHERE text is assembled only from fixed fragments, and all values travel as
            // Dapper parameters.
            var rows=await _db.QueryAsync<TransferDocumentSummary>(@"SELECT TOP (@limit) h.NR_I_HYRJES, h.VITI, MIN(h.DATA) AS DATA,
ISNULL(h.PrejDyqanit,0) AS PrejDyqanit, ISNULL(h.Dyqani,0) AS Dyqani,
ISNULL(src.DYQANI,'') AS PrejDyqanitEmri, ISNULL(dst.DYQANI,'') AS DyqaniEmri,
COUNT(1) AS NrRreshtave, CAST(MAX(CAST(ISNULL(h.VALIDIMI,0) AS INT)) AS BIT) AS VALIDIMI
FROM HYRJA_E_MALLIT h LEFT JOIN DYQANET_TBL src ON src.ID=h.PrejDyqanit LEFT JOIN DYQANET_TBL dst ON dst.ID=h.Dyqani
"+where+"GROUP BY h.NR_I_HYRJES,h.VITI,h.PrejDyqanit,h.Dyqani,src.DYQANI,dst.DYQANI ORDER BY MIN(h.DATA) DESC, h.NR_I_HYRJES DESC",new{viti,sourceStoreId,lloji=TransferType,limit});
            return rows.ToList();
        }catch(Exception ex){Log.Error(ex,"TransferRepository.GetDocumentsAsync");return new List<TransferDocumentSummary>();}
    }
    /// <summary>
    /// Numbers run separately per year and source; a store with no transfers gets 1. Nothing
    /// reserves the number, so two callers can receive the same value. An error reaches the
    /// caller, since any number given back could belong to an existing transfer.
    /// </summary>
    public async Task<int> GetNextNrAsync(int viti,int sourceStoreId)
    {
        // With rows numbered 1, 2 and 5 for this source, the result is 6. Because of
        // ISNULL(PrejDyqanit,0), a sourceStoreId of 0 counts the rows whose source is null.
        try{return await _db.ExecuteScalarAsync<int>("SELECT ISNULL(MAX(NR_I_HYRJES),0)+1 FROM HYRJA_E_MALLIT WHERE VITI=@viti AND LlojiDokumentit=@lloji AND ISNULL(PrejDyqanit,0)=@sourceStoreId",new{viti,sourceStoreId,lloji=TransferType});}
        catch(Exception ex){Log.Error(ex,"TransferRepository.GetNextNrAsync");throw;}
    }
    /// <summary>
    /// Each row value falls back to the ARTIKUJT item card when the row's own column is null; Bar
    /// also falls back when it is empty. Kostoja tries BAZA and then ÇMIMI_FURNIZUES, and a null
    /// DATA becomes the server's current time. Stoku is the item's current stock at the row's
    /// source store, or 0 when no Stoku_tbl row exists. A sourceStoreId of 0 matches any source,
    /// and errors yield an empty list.
    /// </summary>
    public async Task<List<TransferRow>> GetRowsAsync(int nr,int viti,int sourceStoreId)
    {
        // The unit name is joined on the row's unit, or on the item's unit when the row has none,
        // matching the Njesia fallback.
        try{var rows=await _db.QueryAsync<TransferRow>(@"SELECT h.ID, h.IDN, ISNULL(NULLIF(h.Bar,''), ISNULL(a.BARKODI_KRYESOR,'')) AS Bar,
ISNULL(h.Emertimi, ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'')) AS Emertimi, ISNULL(h.Njesia, ISNULL(a.NJESIA,0)) AS Njesia, ISNULL(n.Njesia,'') AS NjesiaEmri,
ISNULL(h.Dyqani,0) AS Dyqani, ISNULL(h.PrejDyqanit,0) AS PrejDyqanit, ISNULL(h.DATA, GETDATE()) AS DATA, ISNULL(src.stoku,0) AS Stoku,
ISNULL(h.SASIA,0) AS SASIA, ISNULL(h.Kostoja, ISNULL(a.BAZA, ISNULL(a.[ÇMIMI_FURNIZUES],0))) AS Kostoja,
ISNULL(h.[ÇMIMI_I_SHITJES], ISNULL(a.[ÇMIMI_I_SHITJES],0)) AS CmimiShitjes, ISNULL(h.TVSH, ISNULL(a.TVSH,0)) AS TVSH,
ISNULL(h.VALIDIMI,0) AS VALIDIMI, ISNULL(h.PranuarNgaDyqani,0) AS PranuarNgaDyqani
FROM HYRJA_E_MALLIT h LEFT JOIN ARTIKUJT a ON a.IDN=h.IDN LEFT JOIN NjesitMatese n ON n.ID=ISNULL(h.Njesia,a.NJESIA)
LEFT JOIN Stoku_tbl src ON src.IDN=h.IDN AND src.Dyqani=h.PrejDyqanit
WHERE h.NR_I_HYRJES=@nr AND h.VITI=@viti AND h.LlojiDokumentit=@lloji AND (@sourceStoreId=0 OR ISNULL(h.PrejDyqanit,0)=@sourceStoreId) ORDER BY h.ID",new{nr,viti,sourceStoreId,lloji=TransferType});
            return rows.ToList();}catch(Exception ex){Log.Error(ex,"TransferRepository.GetRowsAsync");return new List<TransferRow>();}
    }
    /// <summary>
    /// A missing Stoku_tbl row gives a null scalar, which becomes 0, and so does any error, so a
    /// caller sees no difference between an empty store, an unknown item and a failure.
    /// </summary>
    public async Task<decimal> GetStockAsync(int idn,int storeId){try{return await _db.ExecuteScalarAsync<decimal?>("SELECT ISNULL(stoku,0) FROM Stoku_tbl WHERE IDN=@idn AND Dyqani=@storeId",new{idn,storeId})??0;}catch(Exception ex){Log.Error(ex,"TransferRepository.GetStockAsync");return 0;}}
    /// <summary>
    /// Adds one unconfirmed line (VALIDIMI and PranuarNgaDyqani set to 0) and leaves stock
    /// unchanged, since stock moves only in ValidateAsync. Returns the new ID from SCOPE_IDENTITY,
    /// or 0 on any failure. Dyqani receives the destination and PrejDyqanit the source. Kostoja is
    /// written to both Qmimi_Baze and Kostoja, and only the date part of data is stored.
    /// </summary>
    public async Task<int> InsertRowAsync(TransferRow row,int nr,int viti,DateTime data,int sourceStoreId,int destinationStoreId)
    {
        // A Njesia of 0 is stored as NULL so GetRowsAsync falls back to the item's unit. A null
        // UserSession.Current throws inside the try, so it also ends in the logged 0 result.
        try{return await _db.ExecuteScalarAsync<int>(@"INSERT INTO HYRJA_E_MALLIT (IDN,Bar,Emertimi,Njesia,NR_I_HYRJES,VITI,DATA,Dyqani,PrejDyqanit,SASIA,Qmimi_Baze,Kostoja,TVSH,[ÇMIMI_I_SHITJES],VALIDIMI,LlojiDokumentit,PranuarNgaDyqani,LogedBy,EntryDate)
VALUES (@IDN,@Bar,@Emertimi,@Njesia,@nr,@viti,@data,@destinationStoreId,@sourceStoreId,@SASIA,@Kostoja,@Kostoja,@TVSH,@CmimiShitjes,0,@lloji,0,@logedBy,GETDATE()); SELECT CAST(SCOPE_IDENTITY() AS INT);",new{row.IDN,row.Bar,row.Emertimi,Njesia=row.Njesia==0?(object?)null:row.Njesia,row.SASIA,row.Kostoja,row.TVSH,row.CmimiShitjes,nr,viti,data=data.Date,sourceStoreId,destinationStoreId,lloji=TransferType,logedBy=UserSession.Current!.Emri});}
        catch(Exception ex){Log.Error(ex,"TransferRepository.InsertRowAsync");return 0;}
    }
    /// <summary>
    /// Confirmed rows are left untouched by the VALIDIMI filter; no error is raised when nothing
    /// matches. A database error reaches the caller.
    /// </summary>
    public async Task UpdateRowAsync(TransferRow row)
    {try{await _db.ExecuteAsync("UPDATE HYRJA_E_MALLIT SET SASIA=@SASIA,Kostoja=@Kostoja,Qmimi_Baze=@Kostoja,TVSH=@TVSH,[ÇMIMI_I_SHITJES]=@CmimiShitjes,LogedBy=@logedBy WHERE ID=@ID AND LlojiDokumentit=@lloji AND ISNULL(VALIDIMI,0)=0",new{row.ID,row.SASIA,row.Kostoja,row.TVSH,row.CmimiShitjes,lloji=TransferType,logedBy=UserSession.Current!.Emri});}catch(Exception ex){Log.Error(ex,"TransferRepository.UpdateRowAsync");throw;}}
    /// <summary>
    /// Same rule as the update: a confirmed row is never deleted, and a database error reaches the
    /// caller.
    /// </summary>
    public async Task DeleteRowAsync(int id){try{await _db.ExecuteAsync("DELETE FROM HYRJA_E_MALLIT WHERE ID=@id AND LlojiDokumentit=@lloji AND ISNULL(VALIDIMI,0)=0",new{id,lloji=TransferType});}catch(Exception ex){Log.Error(ex,"TransferRepository.DeleteRowAsync");throw;}}
    // A transfer has one source and one destination for the whole document.
    public async Task<(bool Ok,string Message)> ValidateAsync(int nr,int viti,int sourceStoreId)
    {
        // The outer catch covers failures while opening the connection or beginning the
        // transaction. The inner catch rolls back and returns the exception message, so no partial
        // stock movement is committed.
        try{using var conn=await _db.OpenAsync();using var tr=await conn.BeginTransactionAsync();
        // UPDLOCK,HOLDLOCK keep the unconfirmed rows and the source stock rows locked until
        // commit, so a second validation of the same document waits and then finds no unconfirmed
        // rows. The destination is MAX(Dyqani) of those rows. The zero-quantity check has no
        // VALIDIMI filter, so it covers every row of the document. Shortage example: two lines of
        // one item with 3 and 4 give 7; source stock 5 is below 7 and fails. An item with no stock
        // row counts as 0, and the first short item by Emertimi is reported.
        try{var doc=await conn.QueryFirstOrDefaultAsync<(int Destination,int Rows)>("SELECT ISNULL(MAX(Dyqani),0) AS Destination, COUNT(1) AS Rows FROM HYRJA_E_MALLIT WITH (UPDLOCK,HOLDLOCK) WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji AND ISNULL(PrejDyqanit,0)=@sourceStoreId AND ISNULL(VALIDIMI,0)=0",new{nr,viti,sourceStoreId,lloji=TransferType},tr);if(doc.Rows==0){await tr.RollbackAsync();return(false,"Dokumenti nuk u gjet ose është validuar më parë.");}if(doc.Destination<=0||doc.Destination==sourceStoreId){await tr.RollbackAsync();return(false,"Zgjidhni dy filiale/projekte të ndryshme.");}var badRow=await conn.QueryFirstOrDefaultAsync<TransferRow>("SELECT TOP 1 IDN, Emertimi, SASIA FROM HYRJA_E_MALLIT WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji AND ISNULL(PrejDyqanit,0)=@sourceStoreId AND ISNULL(SASIA,0)<=0",new{nr,viti,sourceStoreId,lloji=TransferType},tr);if(badRow!=null){await tr.RollbackAsync();return(false,$"Sasia duhet të jetë më e madhe se zero: {badRow.Emertimi}");}var low=await conn.QueryFirstOrDefaultAsync<TransferRow>(@"WITH x AS ( SELECT IDN, MAX(Emertimi) AS Emertimi, SUM(ISNULL(SASIA,0)) AS SASIA FROM HYRJA_E_MALLIT WITH (UPDLOCK,HOLDLOCK) WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji AND ISNULL(PrejDyqanit,0)=@sourceStoreId AND ISNULL(VALIDIMI,0)=0 GROUP BY IDN) SELECT TOP 1 x.IDN, x.Emertimi, ISNULL(s.stoku,0) AS Stoku, x.SASIA FROM x LEFT JOIN Stoku_tbl s WITH (UPDLOCK,HOLDLOCK) ON s.IDN=x.IDN AND s.Dyqani=@sourceStoreId WHERE ISNULL(s.stoku,0)<x.SASIA ORDER BY x.Emertimi",new{nr,viti,sourceStoreId,lloji=TransferType},tr);
        // Every failed check rolls back before anything has been written and returns its message
        // with Ok false.
        if(low!=null){await tr.RollbackAsync();return(false,$"Artikulli {low.Emertimi} nuk ka stok të mjaftueshëm. Stoku: {low.Stoku:N3}, kërkohet: {low.SASIA:N3}.");}
        // Only the lines not yet confirmed move, so a line confirmed earlier is not moved again.
        // Stock leaves the source only where a Stoku_tbl row already exists for the item; the
        // shortage check above has just proved each such row holds at least those lines' total, so
        // no item is skipped here.
        await conn.ExecuteAsync(@"MERGE Stoku_tbl WITH (SERIALIZABLE) AS tgt USING (SELECT IDN, SUM(ISNULL(SASIA,0)) AS Sasia FROM HYRJA_E_MALLIT
WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji AND ISNULL(PrejDyqanit,0)=@sourceStoreId AND ISNULL(VALIDIMI,0)=0 GROUP BY IDN) AS src ON tgt.IDN=src.IDN AND tgt.Dyqani=@sourceStoreId
WHEN MATCHED THEN UPDATE SET stoku=ISNULL(tgt.stoku,0)-src.Sasia;",new{nr,viti,sourceStoreId,lloji=TransferType},tr);
        // The destination gains the same per-item totals, and an item the destination has never
        // stocked gets a new Stoku_tbl row holding the total.
        await conn.ExecuteAsync(@"MERGE Stoku_tbl WITH (SERIALIZABLE) AS tgt USING (SELECT IDN, SUM(ISNULL(SASIA,0)) AS Sasia FROM HYRJA_E_MALLIT
WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji AND ISNULL(PrejDyqanit,0)=@sourceStoreId AND ISNULL(VALIDIMI,0)=0 GROUP BY IDN) AS src ON tgt.IDN=src.IDN AND tgt.Dyqani=@destinationStoreId
WHEN MATCHED THEN UPDATE SET stoku=ISNULL(tgt.stoku,0)+src.Sasia WHEN NOT MATCHED THEN INSERT (IDN,Dyqani,stoku) VALUES (src.IDN,@destinationStoreId,src.Sasia);",new{nr,viti,sourceStoreId,destinationStoreId=doc.Destination,lloji=TransferType},tr);
        // Marking must come after both MERGE statements, because their sums select only VALIDIMI=0
        // rows; marking first would leave nothing to move. The success message is empty.
        await conn.ExecuteAsync("UPDATE HYRJA_E_MALLIT SET VALIDIMI=1, PranuarNgaDyqani=1 WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji AND ISNULL(PrejDyqanit,0)=@sourceStoreId",new{nr,viti,sourceStoreId,lloji=TransferType},tr);await tr.CommitAsync();return(true,"");}catch(Exception ex){try{await tr.RollbackAsync();}catch{}Log.Error(ex,"TransferRepository.ValidateAsync inner");return(false,ex.Message);}}catch(Exception ex){Log.Error(ex,"TransferRepository.ValidateAsync");return(false,ex.Message);}
    }
    /// <summary>
    /// Reverses ValidateAsync under the same transaction and error handling. It returns Ok false
    /// when the document has no confirmed rows for this source.
    /// </summary>
    public async Task<(bool Ok,string Message)> UnvalidateAsync(int nr,int viti,int sourceStoreId)
    {
        try{using var conn=await _db.OpenAsync();using var tr=await conn.BeginTransactionAsync();
        // The destination is taken again as MAX(Dyqani), this time over the confirmed rows.
        try{var doc=await conn.QueryFirstOrDefaultAsync<(int Destination,int Rows)>("SELECT ISNULL(MAX(Dyqani),0) AS Destination, COUNT(1) AS Rows FROM HYRJA_E_MALLIT WITH (UPDLOCK,HOLDLOCK) WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji AND ISNULL(PrejDyqanit,0)=@sourceStoreId AND ISNULL(VALIDIMI,0)=1",new{nr,viti,sourceStoreId,lloji=TransferType},tr);if(doc.Rows==0){await tr.RollbackAsync();return(false,"Dokumenti nuk u gjet ose nuk është i validuar.");}
        // Only confirmed lines are reversed, since unconfirmed ones never moved stock. Undoing needs
        // the destination to still hold their full per-item quantity; if 7 arrived and 2 were sold
        // since, stock 5 < 7 blocks the reversal rather than driving the destination negative.
        var shortage=await conn.QueryFirstOrDefaultAsync<TransferRow>(@"WITH x AS ( SELECT IDN, MAX(Emertimi) AS Emertimi, SUM(ISNULL(SASIA,0)) AS SASIA 
 FROM HYRJA_E_MALLIT WITH (UPDLOCK,HOLDLOCK)  WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji AND ISNULL(PrejDyqanit,0)=@sourceStoreId AND ISNULL(VALIDIMI,0)=1 GROUP BY IDN) SELECT TOP 1 x.IDN, x.Emertimi, ISNULL(s.stoku,0) AS Stoku, x.SASIA FROM x LEFT JOIN Stoku_tbl s WITH (UPDLOCK,HOLDLOCK) ON s.IDN=x.IDN AND s.Dyqani=@destinationStoreId WHERE ISNULL(s.stoku,0)<x.SASIA ORDER BY x.Emertimi",new{nr,viti,sourceStoreId,destinationStoreId=doc.Destination,lloji=TransferType},tr);
        if(shortage!=null){await tr.RollbackAsync();return(false,$"Nuk mund të çvalidohet. Në destinacion mungon stoku për {shortage.Emertimi}.");}
        // The source gets the quantities back. A new stock row is inserted for any item whose
        // source row is missing.
        await conn.ExecuteAsync(@"MERGE Stoku_tbl WITH (SERIALIZABLE) AS tgt USING (SELECT IDN, SUM(ISNULL(SASIA,0)) AS Sasia FROM HYRJA_E_MALLIT
WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji AND ISNULL(PrejDyqanit,0)=@sourceStoreId AND ISNULL(VALIDIMI,0)=1 GROUP BY IDN) AS src ON tgt.IDN=src.IDN AND tgt.Dyqani=@sourceStoreId
WHEN MATCHED THEN UPDATE SET stoku=ISNULL(tgt.stoku,0)+src.Sasia WHEN NOT MATCHED THEN INSERT (IDN,Dyqani,stoku) VALUES (src.IDN,@sourceStoreId,src.Sasia);",new{nr,viti,sourceStoreId,lloji=TransferType},tr);
        // INNER JOIN subtracts only where a destination stock row exists; the shortage check has
        // already required one for every item whose total is positive.
        await conn.ExecuteAsync(@"UPDATE tgt SET stoku=ISNULL(tgt.stoku,0)-src.Sasia FROM Stoku_tbl tgt INNER JOIN (
SELECT IDN, SUM(ISNULL(SASIA,0)) AS Sasia FROM HYRJA_E_MALLIT
WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji AND ISNULL(PrejDyqanit,0)=@sourceStoreId AND ISNULL(VALIDIMI,0)=1 GROUP BY IDN) src ON tgt.IDN=src.IDN AND tgt.Dyqani=@destinationStoreId",new{nr,viti,sourceStoreId,destinationStoreId=doc.Destination,lloji=TransferType},tr);
        // As in ValidateAsync, clearing the flags must come last, because both stock statements
        // select only VALIDIMI=1 rows.
        await conn.ExecuteAsync("UPDATE HYRJA_E_MALLIT SET VALIDIMI=0, PranuarNgaDyqani=0 WHERE NR_I_HYRJES=@nr AND VITI=@viti AND LlojiDokumentit=@lloji AND ISNULL(PrejDyqanit,0)=@sourceStoreId",new{nr,viti,sourceStoreId,lloji=TransferType},tr);await tr.CommitAsync();return(true,"");}catch(Exception ex){try{await tr.RollbackAsync();}catch{}Log.Error(ex,"TransferRepository.UnvalidateAsync inner");return(false,ex.Message);}}catch(Exception ex){Log.Error(ex,"TransferRepository.UnvalidateAsync");return(false,ex.Message);}
    }
}
