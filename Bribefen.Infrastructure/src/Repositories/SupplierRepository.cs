/*
 * Reads and writes supplier rows in the FURNITORET table through the injected DbContext, using SQL
 * text with named parameters. Reads share the Cols projection, so the Furnitori objects they
 * return come from the same column list, while inserts and updates build their parameters through
 * Param. Search and single-row reads log failures and return empty results, but writes let
 * exceptions reach the caller.
 */
using Serilog;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;

namespace Bribefen.Infrastructure.Repositories;

public sealed class SupplierRepository
{
    private readonly DbContext _db;
    public SupplierRepository(DbContext db) { _db = db; }

    /// <summary>
    /// ISNULL turns NULL text columns into empty strings and treats a NULL Aktiv as active (1);
    /// Vendi is cast to NVARCHAR(100) first.
    /// </summary>
    private const string Cols =
        "ID, EMRI_I_KOMPANIS, ISNULL(PRONARI,'') AS PRONARI, ISNULL(nr_i_biznesit,'') AS nr_i_biznesit, " +
        "ISNULL(NRF,'') AS NRF, ISNULL(FJTVSH,'') AS FJTVSH, ISNULL(NRTVSH,'') AS NRTVSH, " +
        "ISNULL(BANKA,'') AS BANKA, ISNULL(XHEROLLOGARIA,'') AS XHEROLLOGARIA, ISNULL(TEL,'') AS TEL, " +
        "ISNULL(ADRESA,'') AS ADRESA, ISNULL(CAST(Vendi AS NVARCHAR(100)),'') AS Vendi, ISNULL(Aktiv,1) AS Aktiv";

    public async Task<List<Furnitori>> SearchAsync(string q = "", bool activeOnly = true)
    {
        try
        {
            // WHERE 1=1 lets the optional AND clause below be appended in both cases.
            var where = activeOnly ? "WHERE ISNULL(Aktiv,1)=1 " : "WHERE 1=1 ";
            if (!string.IsNullOrWhiteSpace(q))
                where += "AND (EMRI_I_KOMPANIS LIKE @q OR nr_i_biznesit LIKE @q OR TEL LIKE @q) ";

            // TOP 500 caps the result, so broad searches return at most 500 suppliers.
            var sql = $"SELECT TOP 500 {Cols} FROM FURNITORET {where} ORDER BY EMRI_I_KOMPANIS";
            // The term is wrapped for a contains match: q "ab" becomes "%ab%".
            var rows = await _db.QueryAsync<Furnitori>(sql, new { q = "%" + q + "%" });
            return rows.ToList();
        }
        catch (Exception ex)
        {
            // A failed query looks the same to callers as a search with no matches.
            Log.Error(ex, "SupplierRepository.SearchAsync");
            return new List<Furnitori>();
        }
    }

    public async Task<Furnitori?> GetByIdAsync(int id)
    {
        try
        {
            // Returns null both when no row has this ID and when the query fails.
            return await _db.QueryFirstOrDefaultAsync<Furnitori>(
                $"SELECT {Cols} FROM FURNITORET WHERE ID=@id", new { id });
        }
        catch (Exception ex) { Log.Error(ex, "SupplierRepository.GetByIdAsync"); return null; }
    }

    public async Task<int> InsertAsync(Furnitori f)
    {
        // SCOPE_IDENTITY returns the ID generated by this insert; a null scalar becomes 0.
        return (int)(await _db.ExecuteScalarAsync<object>(
            "INSERT INTO FURNITORET (EMRI_I_KOMPANIS,PRONARI,nr_i_biznesit,NRF,FJTVSH,NRTVSH,BANKA,XHEROLLOGARIA,TEL,ADRESA,Vendi,Aktiv) " +
            "VALUES (@EMR,@PRO,@NRB,@NRF,@FJT,@NRT,@BNK,@XHR,@TEL,@ADR,@VND,@AKT); SELECT CAST(SCOPE_IDENTITY() AS INT);",
            Param(f)) ?? 0);
    }

    public async Task UpdateAsync(Furnitori f)
    {
        // Overwrites every column of the row with this ID, including Aktiv.
        await _db.ExecuteAsync(
            "UPDATE FURNITORET SET EMRI_I_KOMPANIS=@EMR,PRONARI=@PRO,nr_i_biznesit=@NRB,NRF=@NRF,FJTVSH=@FJT,NRTVSH=@NRT," +
            "BANKA=@BNK,XHEROLLOGARIA=@XHR,TEL=@TEL,ADRESA=@ADR,Vendi=@VND,Aktiv=@AKT WHERE ID=@ID",
            Param(f));
    }

    public async Task SetActiveAsync(int id, bool active)
    {
        await _db.ExecuteAsync("UPDATE FURNITORET SET Aktiv=@a WHERE ID=@id", new { a = active, id });
    }

    public async Task<List<LookupItem>> GetLookupAsync()
    {
        // Lists active suppliers by the same ISNULL rule as SearchAsync.
        var sql = "SELECT ID, EMRI_I_KOMPANIS AS Emri FROM FURNITORET WHERE ISNULL(Aktiv,1)=1 ORDER BY EMRI_I_KOMPANIS";
        var rows = await _db.QueryAsync<LookupItem>(sql);
        return rows.ToList();
    }

    /// <summary>
    /// A blank or whitespace Vendi is stored as NULL rather than as text.
    /// </summary>
    private static object Param(Furnitori f) => new
    {
        ID = f.ID, EMR = f.EMRI_I_KOMPANIS, PRO = f.PRONARI, NRB = f.nr_i_biznesit, NRF = f.NRF, FJT = f.FJTVSH, NRT = f.NRTVSH,
        BNK = f.BANKA, XHR = f.XHEROLLOGARIA, TEL = f.TEL, ADR = f.ADRESA, VND = string.IsNullOrWhiteSpace(f.Vendi) ? (object?)null : f.Vendi, AKT = f.Aktiv
    };
}
