/*
 * Reads and writes customer records in tbleBLERESIT. All reads share SELECT_COLS, which turns NULL
 * columns into empty strings or zero so Bleresi properties are always filled. All writes share
 * Param, which turns zero Vendi, Dyqani and AgjentiID back into NULL. Reads log errors and return
 * an empty list or null, while InsertAsync, UpdateAsync and SetActiveAsync let exceptions reach
 * the caller.
 */
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;
using Serilog;
using Dapper;

namespace Bribefen.Infrastructure.Repositories;

public sealed class CustomerRepository
{
    private readonly DbContext _db;
    public CustomerRepository(DbContext db) => _db = db;

    /// <summary>
    /// A null Aktiv reads as active. LoyaltyPoints and LoyaltyTier are read here but written by
    /// neither InsertAsync nor UpdateAsync.
    /// </summary>
    private const string SELECT_COLS =
        "ID, EMRI_I_KOMPANIS, ISNULL(PRONARI,'') AS PRONARI, " +
        "ISNULL(nr_i_biznesit,'') AS nr_i_biznesit, ISNULL(TEL,'') AS TEL, " +
        "ISNULL(Adresa,'') AS Adresa, ISNULL(BANKA,'') AS BANKA, " +
        "ISNULL(XHEROLLOGARIA,'') AS XHEROLLOGARIA, " +
        "ISNULL(Vendi,0) AS Vendi, ISNULL(Dyqani,0) AS Dyqani, " +
        "ISNULL(Zbritja,0) AS Zbritja, ISNULL(BonusKartela,'') AS BonusKartela, " +
        "ISNULL(LoyaltyPoints,0) AS LoyaltyPoints, ISNULL(LoyaltyTier,0) AS LoyaltyTier, " +
        "ISNULL(AgjentiID,0) AS AgjentiID, ISNULL(Aktiv,1) AS Aktiv";

    /// <summary>Fast lookup for sales header — excludes disabled customers.</summary>
    public async Task<List<Bleresi>> SearchAsync(string q = "", bool activeOnly = true)
    {
        try
        {
            // The always-true clause lets the search condition be appended with AND whether or not
            // the active filter applies.
            string where = activeOnly ? "WHERE ISNULL(Aktiv,1)=1 " : "WHERE 1=1 ";
            // A blank q adds no filter. Otherwise q is wrapped in % so "ab" matches anywhere in
            // the name, business number, phone or card.
            if (!string.IsNullOrWhiteSpace(q))
                where += "AND (EMRI_I_KOMPANIS LIKE @q OR nr_i_biznesit LIKE @q OR TEL LIKE @q OR BonusKartela LIKE @q) ";
            // At most 500 customers are returned, ordered by name.
            string sql = $"SELECT TOP 500 {SELECT_COLS} FROM tbleBLERESIT {where} ORDER BY EMRI_I_KOMPANIS";
            var rows = await _db.QueryAsync<Bleresi>(sql, new { q = "%" + q + "%" });
            return rows.ToList();
        }
        catch (Exception ex) { Log.Error(ex, "CustomerRepository.SearchAsync"); return new(); }
    }

    public async Task<Bleresi?> GetByIdAsync(int id)
    {
        try
        {
            // Has no Aktiv filter, so disabled customers are still returned by ID.
            return await _db.QueryFirstOrDefaultAsync<Bleresi>(
                $"SELECT {SELECT_COLS} FROM tbleBLERESIT WHERE ID=@id", new { id });
        }
        catch (Exception ex) { Log.Error(ex, "CustomerRepository.GetByIdAsync"); return null; }
    }

    /// Adds a new customer header. Returns the new customer ID.
    public async Task<int> InsertAsync(Bleresi b)
    {
        const string sql =
            "INSERT INTO tbleBLERESIT " +
            "(EMRI_I_KOMPANIS, PRONARI, nr_i_biznesit, TEL, Adresa, BANKA, XHEROLLOGARIA,  " +
            " Vendi, Dyqani, Zbritja, BonusKartela, AgjentiID, Aktiv) " +
            "VALUES (@EMR, @PRO, @NRB, @TEL, @ADR, @BNK, @XHR, @VND, @DYQ, @ZBR, @BNS, @AGJ, @AKT); " +
            "SELECT CAST(SCOPE_IDENTITY() AS INT);";
        var p = Param(b);
        // A null scalar becomes 0, so callers should treat 0 as no ID returned.
        return (int)(await _db.ExecuteScalarAsync<object>(sql, p) ?? 0);
    }

    public async Task UpdateAsync(Bleresi b)
    {
        // Every listed column is overwritten from b, so fields left empty on the object are
        // cleared in the table.
        const string sql =
            "UPDATE tbleBLERESIT SET " +
            "EMRI_I_KOMPANIS=@EMR, PRONARI=@PRO, nr_i_biznesit=@NRB, TEL=@TEL, " +
            "Adresa=@ADR, BANKA=@BNK, XHEROLLOGARIA=@XHR, " +
            "Vendi=@VND, Dyqani=@DYQ, Zbritja=@ZBR, BonusKartela=@BNS, " +
            "AgjentiID=@AGJ, Aktiv=@AKT WHERE ID=@ID";
        await _db.ExecuteAsync(sql, Param(b));
    }

    /// <summary>Enable/disable a customer. Disabled customers are hidden from lookup.</summary>
    public async Task SetActiveAsync(int id, bool active)
    {
        // Changes only the Aktiv flag and leaves other columns untouched.
        await _db.ExecuteAsync("UPDATE tbleBLERESIT SET Aktiv=@a WHERE ID=@id", new { a = active, id });
    }

    /// <summary>
    /// Zero IDs are stored as NULL, and SELECT_COLS reads them back as 0, so a Dyqani of 0
    /// round-trips unchanged. ID is used only by UpdateAsync's WHERE clause.
    /// </summary>
    private static object Param(Bleresi b) => new
    {
        ID = b.ID, EMR = b.EMRI_I_KOMPANIS, PRO = b.PRONARI, NRB = b.nr_i_biznesit,
        TEL = b.TEL, ADR = b.Adresa, BNK = b.BANKA, XHR = b.XHEROLLOGARIA,
        VND = b.Vendi == 0 ? (object?)null : b.Vendi,
        DYQ = b.Dyqani == 0 ? (object?)null : b.Dyqani,
        ZBR = b.Zbritja, BNS = b.BonusKartela,
        AGJ = b.AgjentiID == 0 ? (object?)null : b.AgjentiID, AKT = b.Aktiv
    };
}
