/*
 * Reads and writes expense records with Dapper and T-SQL: lookup lists for expense types, partners
 * and payment methods, the next document number, a date-range listing, quick inserts of new types
 * and partners, and a batch save. The read methods log failures and return an empty list or 1
 * rather than throwing, while the two Add methods let exceptions reach the caller. SaveAsync
 * applies deletions, then each row's insert or update, then a ledger rewrite in
 * KARTELA_E_SHPENZIMEVE, and reports failure as a (false, message) pair.
 */
using Dapper;
using Serilog;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;
namespace Bribefen.Infrastructure.Repositories;

/// <summary>
/// Each method opens its own work on the context, except SaveAsync, which holds one connection and
/// transaction.
/// </summary>
public sealed class ExpenseRepository
{
    private readonly DbContext _db;
    public ExpenseRepository(DbContext db) => _db = db;
    public async Task<List<LookupItem>> GetExpenseTypesAsync(int shopId)
    {
        // A type whose DYQANI is null is shared by all shops, so the result holds the shared types
        // plus those of shopId.
        try { return (await _db.QueryAsync<LookupItem>("SELECT ID, Emri FROM Shpenzimet_Llojet WHERE DYQANI IS NULL OR DYQANI=@shopId ORDER BY Emri", new { shopId })).ToList(); }
        catch (Exception ex) { Log.Error(ex, "ExpenseRepository.GetExpenseTypesAsync"); return []; }
    }
    public async Task<List<LookupItem>> GetPartnersAsync()
    {
        // A partner whose Statusi is null counts as 1, so only rows with a null or 1 status are
        // listed.
        try { return (await _db.QueryAsync<LookupItem>("SELECT ID, Emri FROM Parneret_Tbl WHERE ISNULL(Statusi,1)=1 ORDER BY Emri")).ToList(); }
        catch (Exception ex) { Log.Error(ex, "ExpenseRepository.GetPartnersAsync"); return new();
        }
    }
    public async Task<List<LookupItem>> GetPaymentMethodsAsync()
    {
        try { return (await _db.QueryAsync<LookupItem>("SELECT ID, Emri FROM MenyraPageses_tbl ORDER BY ID")).ToList(); }
        catch (Exception ex) { Log.Error(ex, "ExpenseRepository.GetPaymentMethodsAsync"); return []; }
    }
    public async Task<int> GetNextDocumentNumberAsync()
    {
        // Takes NR_SHpen, or ID where NR_SHpen is null, and adds one. For stored numbers 7 and
        // null on ID 12, the maximum is 12 and 13 is returned. An empty table gives 0+1=1.
        try { return await _db.ExecuteScalarAsync<int>("SELECT ISNULL(MAX(ISNULL(NR_SHpen,ID)),0)+1 FROM Shpenzimettbl"); }
        catch (Exception ex) { Log.Error(ex, "ExpenseRepository.GetNextDocumentNumberAsync"); return 1;
        }
    }
    public async Task<List<ExpenseRow>> GetRowsAsync(DateTime from, DateTime to, int shopId)
    {
        // The range runs from from.Date inclusive to the day after to.Date exclusive, so a to of 5
        // March 14:30 admits everything before 6 March 00:00. A shopId of 0 lists all shops. Each
        // column falls back to its older partner column. When BlerjaPaTVSH or BlerjaMeTVSH is
        // null, Vlera goes to the first if TVSH is 0 and to the second if TVSH is above 0.
        try { return (await _db.QueryAsync<ExpenseRow>(@"SELECT s.ID, ISNULL(s.NR_SHpen,s.ID) AS NrShpen, ISNULL(s.DATA,GETDATE()) AS Data, ISNULL(s.NrFatures,'') AS NrFatures, ISNULL(NULLIF(s.EmriBiznesit,''),ISNULL(NULLIF(p.Emri,''),ISNULL(s.Pershkrimi,''))) AS EmriBiznesit, ISNULL(s.PartneriID,ISNULL(s.FURNITORI,0)) AS PartneriID, ISNULL(s.LlojiShpenzimitID,ISNULL(s.LlojiID,0)) AS LlojiShpenzimitID, ISNULL(sl.Emri,'') AS LlojiShpenzimit, ISNULL(NULLIF(s.Komenti,''),CASE WHEN p.ID IS NULL THEN ISNULL(s.Pershkrimi,'') ELSE '' END) AS Komenti, ISNULL(s.BlerjaPaTVSH,CASE WHEN ISNULL(s.TVSH,0)=0 THEN ISNULL(s.Vlera,0) ELSE 0 END) AS BlerjaPaTVSH, ISNULL(s.BlerjaMeTVSH,CASE WHEN ISNULL(s.TVSH,0)>0 THEN ISNULL(s.Vlera,0) ELSE 0 END) AS BlerjaMeTVSH, ISNULL(s.TVSH,0) AS TVSH, ISNULL(s.Cash,ISNULL(s.MENYRA_E_PAGESES,0)) AS Cash, ISNULL(mp.Emri,'') AS MenyraPageses, ISNULL(s.DYQANI,0) AS Dyqani, ISNULL(d.DYQANI,'') AS DyqaniEmri, ISNULL(s.Investim,0) AS Investim, ISNULL(s.DataPagese,ISNULL(s.DATA,GETDATE())) AS DataPagese, ISNULL(s.OperatoriID,0) AS OperatoriID FROM Shpenzimettbl s LEFT JOIN Parneret_Tbl p ON p.ID=ISNULL(s.PartneriID,s.FURNITORI) LEFT JOIN Shpenzimet_Llojet sl ON sl.ID=ISNULL(s.LlojiShpenzimitID,s.LlojiID) LEFT JOIN MenyraPageses_tbl mp ON mp.ID=ISNULL(s.Cash,s.MENYRA_E_PAGESES) LEFT JOIN DYQANET_TBL d ON d.ID=s.DYQANI WHERE s.DATA>=@from AND s.DATA<@toExclusive AND (@shopId=0 OR s.DYQANI=@shopId) ORDER BY s.DATA,s.ID", new { from = from.Date, toExclusive = to.Date.AddDays(1), shopId })).ToList(); }
        catch (Exception ex) { Log.Error(ex, "ExpenseRepository.GetRowsAsync"); return []; }
    }
    /// <summary>
    /// Returns the new key through SCOPE_IDENTITY. With no try block, a failure propagates to the
    /// caller.
    /// </summary>
    public async Task<int> AddExpenseTypeAsync(string name, int shopId)
        => await _db.ExecuteScalarAsync<int>("INSERT INTO Shpenzimet_Llojet(Emri,DYQANI) VALUES(@name,@shopId); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { name, shopId });
    /// <summary>
    /// Statusi is set to 1 so the new partner appears in GetPartnersAsync.
    /// </summary>
    public async Task<int> AddPartnerAsync(string name)
        => await _db.ExecuteScalarAsync<int>("INSERT INTO Parneret_Tbl(Emri,Statusi) VALUES(@name,1); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { name });
    public async Task<(bool Ok, string Message)> SaveAsync(IReadOnlyCollection<ExpenseRow> rows, IReadOnlyCollection<int> deletedIds)
    {
        try
        {
            await using var conn = await _db.OpenAsync(); await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // Deletions run before any insert or update. The KARTELA_E_SHPENZIMEVE entries are
                // removed before their expense row. IDs of zero or below are skipped.
                foreach (var id in deletedIds.Where(id => id > 0)) await conn.ExecuteAsync("DELETE FROM KARTELA_E_SHPENZIMEVE WHERE ShpenzimetID=@id; DELETE FROM Shpenzimettbl WHERE ID=@id", new { id }, tx);
                foreach (var row in rows)
                {
                    // Legacy column pairs (PartneriID/FURNITORI, Komenti/Pershkrimi,
                    // LlojiShpenzimitID/LlojiID, Cash/MENYRA_E_PAGESES) get the same value, so
                    // readers of either column agree. A row with an ID of zero or below was never
                    // stored, so it is inserted and SCOPE_IDENTITY writes the new key back onto it.
                    if (row.ID <= 0) row.ID = await conn.ExecuteScalarAsync<int>(@"INSERT INTO Shpenzimettbl (NR_SHpen,DATA,NrFatures,EmriBiznesit,PartneriID,FURNITORI,Komenti,Pershkrimi,LlojiShpenzimitID,LlojiID,BlerjaPaTVSH,BlerjaMeTVSH,Vlera,TVSH,Cash,MENYRA_E_PAGESES,DYQANI,Investim,DataPagese,OperatoriID) VALUES (@NrShpen,@Data,@NrFatures,@EmriBiznesit,@PartneriID,@PartneriID,@Komenti,@Komenti,@LlojiShpenzimitID,@LlojiShpenzimitID,@BlerjaPaTVSH,@BlerjaMeTVSH,@Vlera,@TVSH,@Cash,@Cash,@Dyqani,@Investim,@DataPagese,@OperatoriID); SELECT CAST(SCOPE_IDENTITY() AS INT)", row, tx);
                    else await conn.ExecuteAsync("UPDATE Shpenzimettbl SET NR_SHpen=@NrShpen,DATA=@Data,NrFatures=@NrFatures,EmriBiznesit=@EmriBiznesit,PartneriID=@PartneriID,FURNITORI=@PartneriID,Komenti=@Komenti,Pershkrimi=@Komenti,LlojiShpenzimitID=@LlojiShpenzimitID,LlojiID=@LlojiShpenzimitID,BlerjaPaTVSH=@BlerjaPaTVSH,BlerjaMeTVSH=@BlerjaMeTVSH,Vlera=@Vlera,TVSH=@TVSH,Cash=@Cash,MENYRA_E_PAGESES=@Cash,DYQANI=@Dyqani,Investim=@Investim,DataPagese=@DataPagese,OperatoriID=@OperatoriID WHERE ID=@ID", row, tx);
                    // This runs after the insert, so @ID is already the new key. Deleting first
                    // leaves each saved expense with exactly one ledger entry carrying its current
                    // Data, Vlera and Dyqani.
                    await conn.ExecuteAsync("DELETE FROM KARTELA_E_SHPENZIMEVE WHERE ShpenzimetID=@ID; INSERT INTO KARTELA_E_SHPENZIMEVE(ShpenzimetID,DATA,Vlera,DYQANI) VALUES(@ID,@Data,@Vlera,@Dyqani)", row, tx);
                }
                // The commit runs only after every statement succeeds. Any exception rolls back
                // the whole batch and is rethrown to the outer catch, which logs it and returns
                // its message.
                await tx.CommitAsync(); return (true, "");
            }
            catch { await tx.RollbackAsync(); throw; }
        }
        catch (Exception ex) { Log.Error(ex, "ExpenseRepository.SaveAsync"); return (false, ex.Message); }
    }
}
