/*
 * Serves lookup lists of ID and Emri pairs for units, top-level goods groups, VAT rates,
 * countries, shops, sales agents, classifiers, generic names and article types. Every list goes
 * through Query, which logs and returns an empty list on failure. Each Add method inserts a name
 * and returns the new identity through SCOPE_IDENTITY in the same batch, and its errors propagate.
 */
using Serilog;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;

namespace Bribefen.Infrastructure.Repositories;

public sealed class MetadataRepository
{
    private readonly DbContext _db;
    public MetadataRepository(DbContext db) { _db = db; }

    public async Task<List<LookupItem>> GetNjesiteAsync() =>
        await Query("SELECT ID, Njesia AS Emri FROM NjesitMatese ORDER BY Njesia");

    /// <summary>
    /// Only top-level groups are listed, meaning ParentID is NULL or 0.
    /// </summary>
    public async Task<List<LookupItem>> GetGrupetAsync() =>
        await Query("SELECT ID, Grupi AS Emri FROM GrupetEMallrave WHERE ParentID IS NULL OR ParentID = 0 ORDER BY Grupi");

    /// <summary>
    /// The rate doubles as the ID once cast to INT. A rate of 20 gives ID 20 and the label "20%".
    /// </summary>
    public async Task<List<LookupItem>> GetTVSHAsync() =>
        await Query("SELECT CAST(TVSH AS INT) AS ID, CAST(TVSH AS NVARCHAR) + '%' AS Emri FROM Normativa_tbl ORDER BY TVSH");

    public async Task<List<LookupItem>> GetVendetAsync() =>
        await Query("SELECT ID, Emri FROM VENDI ORDER BY Emri");

    /// <summary>
    /// Only shops with Statusi = 1 or null (active) and agents with Statusi = 1 are listed, while
    /// other lists return every row.
    /// </summary>
    public async Task<List<LookupItem>> GetDyqanetAsync() =>
        await Query("SELECT ID, DYQANI AS Emri FROM DYQANET_TBL WHERE ISNULL(Statusi,1) = 1 ORDER BY DYQANI");

    public async Task<List<LookupItem>> GetAgjentetAsync() =>
        await Query("SELECT ID, Emri FROM AgjentetShites WHERE Statusi = 1 ORDER BY Emri");

    public async Task<List<LookupItem>> GetKlasifikatoriAsync() =>
        await Query("SELECT ID, Emri FROM ArtikujtKlasifikatori ORDER BY Emri");

    public async Task<List<LookupItem>> GetGjenerikAsync() =>
        await Query("SELECT ID, Emri FROM EmratGjenerik ORDER BY Emri");

    public async Task<List<LookupItem>> GetLlojeteArtikujveAsync() =>
        await Query("SELECT ID, Emri FROM LlojeteArtikujvetbl ORDER BY Emri");

    public async Task<int> AddNjesiaAsync(string emri) =>
        await _db.ExecuteScalarAsync<int>(
            "INSERT INTO NjesitMatese(Njesia) VALUES(@emri); SELECT CAST(SCOPE_IDENTITY() AS INT)",
            new { emri });

    public async Task<int> AddGrupiAsync(string emri) =>
        await _db.ExecuteScalarAsync<int>(
            "INSERT INTO GrupetEMallrave(Grupi) VALUES(@emri); SELECT CAST(SCOPE_IDENTITY() AS INT)",
            new { emri });

    /// <summary>
    /// Adds to the list that GetGjenerikAsync reads.
    /// </summary>
    public async Task<int> AddKlasifikatori1Async(string emri) =>
        await _db.ExecuteScalarAsync<int>(
            "INSERT INTO EmratGjenerik(Emri) VALUES(@emri); SELECT CAST(SCOPE_IDENTITY() AS INT)",
            new { emri });

    /// <summary>
    /// Adds to the list that GetKlasifikatoriAsync reads.
    /// </summary>
    public async Task<int> AddKlasifikatori2Async(string emri) =>
        await _db.ExecuteScalarAsync<int>(
            "INSERT INTO ArtikujtKlasifikatori(Emri) VALUES(@emri); SELECT CAST(SCOPE_IDENTITY() AS INT)",
            new { emri });

    /// <summary>
    /// The new supplier is saved with Aktiv = 1, so it appears in the supplier partner list at
    /// once.
    /// </summary>
    public async Task<int> AddFurnizuesAsync(string emri) =>
        await _db.ExecuteScalarAsync<int>(
            "INSERT INTO FURNITORET(EMRI_I_KOMPANIS, Aktiv) VALUES(@emri, 1); SELECT CAST(SCOPE_IDENTITY() AS INT)",
            new { emri });

    private async Task<List<LookupItem>> Query(string sql)
    {
        try
        {
            var rows = await _db.QueryAsync<LookupItem>(sql);
            return rows.ToList();
        }
        catch (Exception ex)
        {
            // Only the first 60 characters of the SQL are logged, which is enough to tell which
            // list failed.
            Log.Error(ex, "MetadataRepository.Query: {Sql}", sql[..Math.Min(60, sql.Length)]);
            return [];
        }
    }
}
