/*
 * Builds a purchase-order worksheet with one parameterized SQL Server query. The query joins
 * active articles with their quantity sold over a date range and their stock summed across stock
 * rows, filtered by supplier, group, search text and a stock condition. The rows are then
 * renumbered and given a recommended order quantity in memory. A second query reads the first
 * company record, falling back to an empty CompanyInfo on any error.
 */
using System.Text;
using Serilog;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;

namespace Bribefen.Infrastructure.Repositories;

public sealed class PurchaseOrderRepository
{
    private readonly DbContext _db;

    public PurchaseOrderRepository(DbContext db)
    {
        _db = db;
    }

    public async Task<List<PurchaseOrderWorksheetRow>> GetWorksheetAsync(
        int storeId,
        int supplierId,
        int groupId,
        int excludedGroupId,
        DateTime from,
        DateTime to,
        PurchaseOrderStockFilter stockFilter,
        string search = "",
        int limit = 0)
    {
        // Any failure is logged and reaches the caller, so an error is never shown as an empty
        // worksheet.
        try
        {
            // Keeps articles whose STATUSI is 1 or null. Every appended clause ends with a space
            // so later concatenations stay valid SQL.
            var where = new StringBuilder("WHERE ISNULL(a.STATUSI,1)=1 ");
            if (supplierId > 0) where.Append("AND ISNULL(a.FURNIZUESI,0)=@supplierId ");
            if (groupId > 0) where.Append("AND ISNULL(a.GrupiMallit,0)=@groupId ");
            if (excludedGroupId > 0) where.Append("AND ISNULL(a.GrupiMallit,0)<>@excludedGroupId ");

            var cleanSearch = search.Trim();
            // Wrapping in % makes each LIKE a substring match, so "123" becomes "%123%".
            var searchValue = "%" + cleanSearch + "%";
            // Numeric text also matches the article IDN exactly. Non-numeric text searches only
            // name, main barcode, plu and extra barcodes.
            if (!string.IsNullOrWhiteSpace(cleanSearch))
            {
                where.Append(int.TryParse(cleanSearch, out _)
                    ? "AND (a.IDN=@idn OR a.PERSHKRIMI_I_ARTIKULLIT LIKE @searchValue OR a.BARKODI_KRYESOR LIKE @searchValue OR a.plu LIKE @searchValue OR EXISTS (SELECT 1 FROM BARKODAT bx WHERE bx.IDN=a.IDN AND bx.BARKODI LIKE @searchValue)) "
                    : "AND (a.PERSHKRIMI_I_ARTIKULLIT LIKE @searchValue OR a.BARKODI_KRYESOR LIKE @searchValue OR a.plu LIKE @searchValue OR EXISTS (SELECT 1 FROM BARKODAT bx WHERE bx.IDN=a.IDN AND bx.BARKODI LIKE @searchValue)) ");
            }

            // This applies to the outer select over CTE x, so it compares the computed totals
            // rather than raw table columns.
            var stockWhere = stockFilter switch
            {
                PurchaseOrderStockFilter.Low => "WHERE x.Stoku < x.StokuMinimal ",
                PurchaseOrderStockFilter.SaleGreaterThanStock => "WHERE x.Stoku < x.Shitja ",
                _ => ""
            };

            // With storeId 0 or less, both sales and stock are summed over all stores.
            var storeSales = storeId > 0 ? "AND d.Dyqani=@storeId " : "";
            var storeStock = storeId > 0 ? "WHERE s.Dyqani=@storeId " : "";
            // A limit of 0 or less returns every matching row.
            var top = limit > 0 ? "TOP (@limit) " : "";
            // The supplier price is BAZA when positive, else ÇMIMI_FURNIZUES, times (1 +
            // TVSH/100). CmimiFinal applies RABATI and then ExtraRabati on top of that: base 10,
            // TVSH 18, RABATI 10, ExtraRabati 5 gives 10 × 1.18 × 0.9 × 0.95 = 10.089. Barkodi
            // falls back to the first BARKODAT entry, preferring Primar, when the main barcode is
            // empty.
            var sql = "WITH sold AS ("
                + " SELECT d.IDN, SUM(ISNULL(d.SASIA,0)) AS Shitja"
                + " FROM DALJA_E_MALLIT d"
                + " WHERE d.DATA>=@from AND d.DATA<@toExclusive "
                + storeSales
                + " GROUP BY d.IDN ), stock AS ("
                + " SELECT s.IDN, SUM(ISNULL(s.stoku,0)) AS Stoku"
                + " FROM Stoku_tbl s "
                + storeStock
                + " GROUP BY s.IDN ), x AS ("
                + " SELECT ROW_NUMBER() OVER (ORDER BY a.PERSHKRIMI_I_ARTIKULLIT, a.IDN) AS Nr,"
                + "   a.IDN AS Shifra,"
                + "   ISNULL(NULLIF(a.BARKODI_KRYESOR,''), ISNULL(bk.BARKODI,'')) AS Barkodi,"
                + "   ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi,"
                + "   ISNULL(n.Njesia,'') AS Njesia,"
                + "   CAST((CASE WHEN ISNULL(a.BAZA,0)>0 THEN ISNULL(a.BAZA,0) ELSE ISNULL(a.[ÇMIMI_FURNIZUES],0) END) * (1 + ISNULL(a.TVSH,0) / 100.0) AS DECIMAL(18,4)) AS CmimiFurnizues,"
                + "   ISNULL(a.[ÇMIMI_I_SHITJES],0) AS CmimiShitjes,"
                + "   ISNULL(a.MAZHA,0) AS Mazha, ISNULL(a.RABATI,0) AS Rabati, ISNULL(a.ExtraRabati,0) AS ExtraRabati,"
                + "   CAST((CASE WHEN ISNULL(a.BAZA,0)>0 THEN ISNULL(a.BAZA,0) ELSE ISNULL(a.[ÇMIMI_FURNIZUES],0) END) * (1 + ISNULL(a.TVSH,0) / 100.0) * (1 - ISNULL(a.RABATI,0) / 100.0) * (1 - ISNULL(a.ExtraRabati,0) / 100.0) AS DECIMAL(18,4)) AS CmimiFinal,"
                + "   ISNULL(a.TVSH,0) AS TVSH, ISNULL(sold.Shitja,0) AS Shitja, ISNULL(stock.Stoku,0) AS Stoku,"
                + "   ISNULL(a.PAKETIMI,0) AS Paketimi, ISNULL(a.STOKU_MINIMAL,0) AS StokuMinimal,"
                + "   CAST(NULL AS DECIMAL(18,3)) AS Porosia"
                + " FROM ARTIKUJT a"
                + " LEFT JOIN NjesitMatese n ON n.ID=a.NJESIA"
                + " LEFT JOIN sold ON sold.IDN=a.IDN"
                + " LEFT JOIN stock ON stock.IDN=a.IDN"
                + " OUTER APPLY (SELECT TOP 1 b.BARKODI FROM BARKODAT b WHERE b.IDN=a.IDN ORDER BY ISNULL(b.Primar,0) DESC, b.ID) bk "
                + where
                + ") SELECT " + top + "* FROM x " + stockWhere + "ORDER BY Emertimi, Shifra OPTION (RECOMPILE, MAXDOP 1)";

            // Dates are cut to whole days and the end bound is the next midnight, so every sale on
            // the `to` day counts whatever its time.
            var rows = (await _db.QueryAsync<PurchaseOrderWorksheetRow>(sql, new
            {
                storeId,
                supplierId,
                groupId,
                excludedGroupId,
                from = from.Date,
                toExclusive = to.Date.AddDays(1),
                searchValue,
                idn = int.TryParse(cleanSearch, out var n) ? n : 0,
                limit
            }, commandTimeout: 120)).ToList();
            // ROW_NUMBER is computed before the stock filter and TOP, so it can leave gaps.
            // Renumbering gives 1..n in the returned order.
            Renumber(rows);
            // Must run after the query, because it reads Shitja, Stoku and StokuMinimal from each
            // row.
            FillRecommendedQuantities(rows);
            return rows;
        }
        catch (Exception ex) { Log.Error(ex, "PurchaseOrderRepository.GetWorksheetAsync");throw; }
    }

    public async Task<CompanyInfo> GetCompanyInfoAsync()
    {
        try
        {
            // TOP 1 with ORDER BY ID takes the lowest-ID company row. ISNULL turns null columns
            // into empty strings, and no row yields a new CompanyInfo. Unlike the worksheet,
            // errors are logged and swallowed here.
            return await _db.QueryFirstOrDefaultAsync<CompanyInfo>(
                "SELECT TOP 1 ISNULL(KOMPANIA,'') AS KOMPANIA, ISNULL(Adresa,'') AS Adresa, ISNULL(Tel,'') AS Tel, ISNULL(NR_BIZNESIT,'') AS NR_BIZNESIT, ISNULL(NRTVSH,'') AS NRTVSH, ISNULL(Banka,'') AS Banka, ISNULL(XheroLlogaria,'') AS XheroLlogaria FROM Kompania_tbl ORDER BY ID") ?? new CompanyInfo();
        }
        catch (Exception ex) { Log.Error(ex, "PurchaseOrderRepository.GetCompanyInfoAsync"); return new CompanyInfo(); }
    }

    private static void Renumber(IReadOnlyList<PurchaseOrderWorksheetRow> rows)
    {
        for (var i = 0; i < rows.Count; i++) rows[i].Nr = i + 1;
    }

    private static void FillRecommendedQuantities(IEnumerable<PurchaseOrderWorksheetRow> rows)
    {
        foreach (var row in rows)
        {
            // Only shortfalls count. Stock covering sales gives 0, never a negative amount.
            var requiredBySales = row.Shitja > row.Stoku ? row.Shitja - row.Stoku : 0;
            var requiredByMinimum = row.StokuMinimal > row.Stoku ? row.StokuMinimal - row.Stoku : 0;
            // The larger shortfall wins. With Shitja 30, Stoku 12 and StokuMinimal 20, the
            // shortfalls are 18 and 8, so 18 is recommended, rounded to 3 decimals.
            row.SasiaRekomanduar = Math.Round(Math.Max(requiredBySales, requiredByMinimum), 3);
        }
    }
}
