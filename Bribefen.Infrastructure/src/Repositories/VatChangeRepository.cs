using System.Data.Common;
using Microsoft.Data.SqlClient;
using Dapper;
using Serilog;
using Bribefen.Infrastructure.Database;

namespace Bribefen.Infrastructure.Repositories;

/// <summary>
/// Ndryshon normën e TVSH në tabelën ARTIKUJT.
/// </summary>
public sealed class VatChangeRepository
{
    private readonly DbContext _db;
    public VatChangeRepository(DbContext db) => _db = db;

    public async Task<int> CountAffectedAsync(decimal fromVat)
    {
        try
        {
            // Failures are logged and reported as 0, so a caller cannot tell an error from no
            // matching articles.
            return await _db.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM ARTIKUJT WHERE ISNULL(TVSH,0)=@fromVat AND ISNULL(STATUSI,1)=1",
                new { fromVat });
        }
        catch (Exception ex) { Log.Error(ex, "VatChangeRepository.CountAffectedAsync"); return 0; }
    }

    /// <summary>Ekzekuton ndryshimin e TVSH dhe (eventualisht) rillogaritjen e çmimit të shitjes.</summary>
    public async Task<(bool Ok, int Rows, string Message)> ApplyAsync(decimal fromVat, decimal toVat, bool changeSalePrice)
    {
        // Refusing equal rates avoids recomputing margins and prices for a change that would do
        // nothing.
        if (fromVat == toVat) return (false, 0, "Norma e vjetër dhe norma e re janë të njëjta.");
        try
        {
            await using SqlConnection cn = await _db.OpenAsync();
            await using DbTransaction tx = await cn.BeginTransactionAsync();
            try
            {
                var p = new { fromVat, toVat };
                // UPDLOCK keeps the counted rows locked until commit, so the reported count
                // matches the rows the updates touch.
                int rows = await cn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM ARTIKUJT WITH (UPDLOCK) WHERE ISNULL(TVSH,0)=@fromVat AND ISNULL(STATUSI,1)=1",
                    p, transaction: tx);
                // With nothing to change, the transaction is rolled back and the caller gets a
                // message instead of a zero-row success.
                if (rows == 0)
                {
                    await tx.RollbackAsync();
                    return (false, 0, "Nuk u gjet asnjë artikull me normën e zgjedhur.");
                }
                // The margin is recomputed first, with the old rate still in TVSH, and the price
                // is then rebuilt from BAZA and that margin at the new rate. For example, BAZA 100
                // and price 132 at 20% give net 110 and margin 10%; at 10% the new price is
                // ROUND(110*1.1,2)=121.00.
                if (changeSalePrice)
                {
                    // Marzha rillogaritet nga çmimi pa TVSH, pastaj çmimi i shitjes rillogaritet me normën e re.
                    await cn.ExecuteAsync(
                        "UPDATE ARTIKUJT SET MAZHA=CASE WHEN ISNULL(BAZA,0)=0 THEN ISNULL(MAZHA,0) ELSE (([ÇMIMI_I_SHITJES]/(1+ISNULL(TVSH,0)/100.0))-BAZA)/BAZA*100 END WHERE ISNULL(TVSH,0)=@fromVat AND ISNULL(STATUSI,1)=1; " +
                        "UPDATE ARTIKUJT SET TVSH=@toVat, [ÇMIMI_I_SHITJES]=ROUND((BAZA+(BAZA*ISNULL(MAZHA,0)/100.0))*(1+@toVat/100.0),2) WHERE ISNULL(TVSH,0)=@fromVat AND ISNULL(STATUSI,1)=1;",
                        p, transaction: tx);
                }
                else
                {
                    // The rate and the margin change in one statement, on the articles at the old
                    // rate only, so the margin is derived from the unchanged price at the new
                    // rate. For example, price 132 at 10% gives net 120, so BAZA 100 gives margin
                    // 20%. When BAZA is 0, the margin is kept as it was.
                    await cn.ExecuteAsync(
                        "UPDATE ARTIKUJT SET TVSH=@toVat, MAZHA=CASE WHEN ISNULL(BAZA,0)=0 THEN ISNULL(MAZHA,0) ELSE (([ÇMIMI_I_SHITJES]/(1+@toVat/100.0))-BAZA)/BAZA*100 END WHERE ISNULL(TVSH,0)=@fromVat AND ISNULL(STATUSI,1)=1;",
                        p, transaction: tx);
                }
                // Rows is the count taken under lock before the updates.
                await tx.CommitAsync();
                return (true, rows, "");
            }
            catch (Exception ex) { await tx.RollbackAsync(); return (false, 0, ex.Message); }
        }
        catch (Exception ex) { Log.Error(ex, "VatChangeRepository.ApplyAsync"); return (false, 0, ex.Message); }
    }
}
