/*
 * Reads and writes article selling prices in three places: per-store prices and stock in
 * Stoku_tbl, price-list documents in Cmimorja_tbl, and the main price and MAZHA in ARTIKUJT. A
 * price-list document is numbered per VITI, saved (replacing all of its rows) while VALIDIMI is 0,
 * and then validated; validation copies CMIMI_RI and MAZHA_RI into ARTIKUJT, and after that
 * SaveAsync refuses to change the document. Store price edits go straight to Stoku_tbl, and each
 * one writes an AuditLog row with "Dyqani=..; Cmimi=.." text that GetStorePriceAuditAsync later
 * filters and parses back. Read methods log errors and return an empty list, null or 1; write
 * methods return a success flag with the exception message.
 */
using Dapper;
using Serilog;
using Bribefen.Infrastructure.Database;
using Bribefen.Domain.Models;
using Bribefen.Application.Session;

namespace Bribefen.Infrastructure.Repositories;

/// <summary>
/// Puna me Çmimoren. Validimi ruan MAZHA/ÇMIMI_I_SHITJES në ARTIKUJT.
/// </summary>
public sealed class PriceListRepository
{
    /// <summary>
    /// The only instance state. The write methods open a connection from it and run all of their
    /// statements in one transaction on that connection.
    /// </summary>
    private readonly DbContext _db;
    public PriceListRepository(DbContext db) => _db = db;

    /// <summary>
    /// Lists up to 500 active articles (STATUSI null or 1), ordered by description and then IDN. A
    /// supplierId of 0 disables the supplier filter, an empty name or code disables those filters,
    /// and a storeId of 0 or less reports stock and price over all stores.
    /// </summary>
    public async Task<List<StorePriceProduct>> SearchStorePriceProductsAsync(int supplierId, string name, string code, int storeId = 0, StorePriceProductFilter filter = StorePriceProductFilter.All)
    {
        try
        {
            // Nulls become "", so the SQL checks @name='' and @code='' turn the filter off instead
            // of comparing against NULL.
            name = (name ?? "").Trim();
            code = (code ?? "").Trim();
            // For one store, at most one Stoku_tbl row joins per article. Otherwise the grouped
            // subquery also gives one row per IDN, with summed stock and the highest store price.
            // For example, stock 3 and 5 with prices 0 and 1.20 give Stock 8 and price 1.20.
            string storeJoin = storeId > 0
                ? "LEFT JOIN Stoku_tbl s ON s.IDN=a.IDN AND s.Dyqani=@storeId "
                : "LEFT JOIN (SELECT IDN, SUM(ISNULL(stoku,0)) AS stoku, MAX(ISNULL([ÇMIMI_I_SHITJES],0)) AS [ÇMIMI_I_SHITJES] FROM Stoku_tbl GROUP BY IDN) s ON s.IDN=a.IDN ";
            // Each fragment starts with AND and is appended after the fixed WHERE conditions.
            // BranchPrice falls back to the main price when the store price is null or 0. So
            // InStockWithoutPrice means stock above 0 with both prices zero, and ChangedFromMain
            // means a store price is set and differs from the main price.
            string storeFilter = filter switch
            {
                StorePriceProductFilter.InStockOnly => "AND ISNULL(s.stoku,0)>0 ",
                StorePriceProductFilter.InStockWithoutPrice => "AND ISNULL(s.stoku,0)>0 AND ISNULL(NULLIF(s.[ÇMIMI_I_SHITJES],0), ISNULL(a.[ÇMIMI_I_SHITJES],0))=0 ",
                StorePriceProductFilter.ChangedFromMain => "AND ISNULL(s.[ÇMIMI_I_SHITJES],0)>0 AND s.[ÇMIMI_I_SHITJES]<>ISNULL(a.[ÇMIMI_I_SHITJES],0) ",
                _ => ""
            };
            // A code matches the primary barcode, the PLU, any BARKODAT barcode, or the IDN when
            // the code parses as a positive integer. Barcode shows the primary barcode, or when
            // that is empty, the BARKODAT row with Primar first and then the lowest ID.
            return (await _db.QueryAsync<StorePriceProduct>(
                "SELECT TOP 500 a.IDN AS Shifra, ISNULL(NULLIF(a.BARKODI_KRYESOR,''), ISNULL(b.BARKODI,'')) AS Barcode, " +
                "ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS Price, " +
                "ISNULL(NULLIF(s.[ÇMIMI_I_SHITJES],0), ISNULL(a.[ÇMIMI_I_SHITJES],0)) AS BranchPrice, ISNULL(s.stoku,0) AS Stock " +
                "FROM ARTIKUJT a " +
                "OUTER APPLY (SELECT TOP 1 BARKODI FROM BARKODAT WHERE IDN=a.IDN ORDER BY ISNULL(Primar,0) DESC, ID) b " +
                storeJoin +
                "WHERE ISNULL(a.STATUSI,1)=1 " +
                "AND (@supplierId=0 OR ISNULL(a.FURNIZUESI,0)=@supplierId) " +
                "AND (@name='' OR a.PERSHKRIMI_I_ARTIKULLIT LIKE @nameLike) " +
                "AND (@code='' OR a.BARKODI_KRYESOR=@code OR a.plu=@code " +
                "     OR EXISTS (SELECT 1 FROM BARKODAT bx WHERE bx.IDN=a.IDN AND bx.BARKODI=@code) " +
                "     OR (@idn>0 AND a.IDN=@idn)) " +
                storeFilter +
                "ORDER BY a.PERSHKRIMI_I_ARTIKULLIT, a.IDN",
                new
                {
                    supplierId, storeId, name, nameLike = "%" + name + "%", code,
                    idn = int.TryParse(code, out var idn) ? idn : 0
                })).ToList();
        }
        catch (Exception ex)
        {
            // A failure looks like an empty result to the caller; only the log tells them apart.
            Log.Error(ex, "PriceListRepository.SearchStorePriceProductsAsync");
            return new();
        }
    }

    /// <summary>
    /// The CROSS JOIN yields one line per active store for the article, even when a store has no
    /// Stoku_tbl row; that store then shows stock 0 and the main price. Price and OriginalPrice
    /// come from the same expression, so every line starts with the two equal. An unknown idn gives
    /// an empty list.
    /// </summary>
    public async Task<List<StorePriceLine>> GetStorePriceLinesAsync(int idn)
    {
        try
        {
            return (await _db.QueryAsync<StorePriceLine>(
                "SELECT d.ID AS StoreId, ISNULL(d.DYQANI,'') AS StoreName, a.IDN AS Shifra, ISNULL(s.stoku,0) AS Stock, " +
                "ISNULL(a.[ÇMIMI_I_SHITJES],0) AS MainPrice, ISNULL(a.BAZA,0) AS BasePrice, ISNULL(a.TVSH,0) AS Vat, " +
                "ISNULL(NULLIF(s.[ÇMIMI_I_SHITJES],0), ISNULL(a.[ÇMIMI_I_SHITJES],0)) AS Price, " +
                "ISNULL(NULLIF(s.[ÇMIMI_I_SHITJES],0), ISNULL(a.[ÇMIMI_I_SHITJES],0)) AS OriginalPrice " +
                "FROM DYQANET_TBL d CROSS JOIN ARTIKUJT a " +
                "LEFT JOIN Stoku_tbl s ON s.Dyqani=d.ID AND s.IDN=a.IDN " +
                "WHERE a.IDN=@idn AND ISNULL(d.Statusi,1)=1 ORDER BY d.ID",
                new { idn })).ToList();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PriceListRepository.GetStorePriceLinesAsync");
            return new();
        }
    }

    public async Task<(bool Ok, string Error)> SaveStorePricesAsync(IReadOnlyList<StorePriceLine> lines)
    {
        // An empty list succeeds without opening a connection.
        if (lines.Count == 0) return (true, "");
        try
        {
            await using var conn = await _db.OpenAsync();
            await using (var tx = await conn.BeginTransactionAsync())
            {
                try
                {
                    // Only lines reporting IsChanged are written.
                    foreach (var x in lines.Where(line => line.IsChanged))
                    {
                        // Updates the article's row for that store. When the store has no row yet,
                        // the insert below creates one with stock 0 and the article's supplier; if
                        // the IDN is not in ARTIKUJT, the INSERT ... SELECT adds nothing.
                        int rows = await conn.ExecuteAsync(
                            "UPDATE Stoku_tbl SET [ÇMIMI_I_SHITJES]=@Price WHERE IDN=@Shifra AND Dyqani=@StoreId",
                            x, tx);
                        if (rows == 0)
                        {
                            await conn.ExecuteAsync(
                                "INSERT INTO Stoku_tbl (IDN,Dyqani,stoku,[ÇMIMI_I_SHITJES],FURNIZUESI) SELECT @Shifra,@StoreId,0,@Price,ISNULL(FURNIZUESI,0) FROM ARTIKUJT WHERE IDN=@Shifra",
                                x, tx);
                        }

                        // One audit row per changed line, keyed by IDN, with the store id inside
                        // the text. Prices use the invariant culture, giving text such as
                        // "Dyqani=3; Cmimi=1.25". The ";" after the store id is what the LIKE
                        // marker in GetStorePriceAuditAsync matches on, and the "." decimal is
                        // what ExtractAuditPrice parses.
                        await conn.ExecuteAsync(
                            "INSERT INTO AuditLog (Tabela,RecordID,Veprimi,VleratVjetra,VleratRe,NdryshimNga) " +
                            "VALUES (@tableName,@recordId,'UPDATE',@oldValues,@newValues,@operatorName)",
                            new
                            {
                                tableName = "Stoku_tbl.ÇMIMI_I_SHITJES",
                                recordId = x.Shifra,
                                oldValues = $"Dyqani={x.StoreId}; Cmimi={x.OriginalPrice.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                                newValues = $"Dyqani={x.StoreId}; Cmimi={x.Price.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                                operatorName = UserSession.Current.Emri
                            }, tx);
                    }

                    await tx.CommitAsync();
                    // AcceptChanges runs only after the commit, so after a failure the lines keep
                    // their edits and can be saved again.
                    foreach (var x in lines) x.AcceptChanges();
                    return (true, "");
                }
                catch (Exception ex)
                {
                    // Rolls back every store update and audit row of this call. The message goes
                    // back to the caller without being logged here.
                    await tx.RollbackAsync();
                    return (false, ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PriceListRepository.SaveStorePricesAsync");
            return (false, ex.Message);
        }
    }

    /// <summary>Kërkim për çmimore sipas emrit, barkodit, PLU-së ose shifrës.</summary>
    public async Task<List<PriceListLine>> SearchProductsAsync(string query, int storeId)
    {
        // A blank query returns nothing without a round trip.
        if (string.IsNullOrWhiteSpace(query)) return new();
        try
        {
            var q = query.Trim();
            // A non-numeric query leaves idnExact at 0, which the @idn>0 guard in the SQL ignores.
            int.TryParse(q, out var idnExact);
            // Text queries search only descriptions. Queries made only of digits also search the
            // primary barcode by prefix, the PLU and IDN exactly, and BARKODAT by exact match or
            // prefix.
            bool allDigits = q.All(char.IsDigit);
            string where = "a.PERSHKRIMI_I_ARTIKULLIT LIKE @contains";
            // Descriptions that start with the query sort before those that only contain it.
            string order = "CASE WHEN a.PERSHKRIMI_I_ARTIKULLIT LIKE @starts THEN 0 ELSE 1 END";
            if (allDigits)
            {
                where += " OR a.BARKODI_KRYESOR LIKE @prefix OR a.plu=@exact OR (@idn>0 AND a.IDN=@idn)" +
                         " OR EXISTS (SELECT 1 FROM BARKODAT bx WHERE bx.IDN=a.IDN AND (bx.BARKODI=@exact OR bx.BARKODI LIKE @prefix))";
                // For digit queries this ranking replaces the one above. For "123", an article
                // whose PLU is "123" ranks 0, and one whose barcode is "12345" ranks 1.
                order = "CASE WHEN a.BARKODI_KRYESOR=@exact OR a.plu=@exact OR a.IDN=@idn THEN 0 ELSE 1 END";
            }
            // The interpolated where and order come only from the fixed strings above; the query
            // text itself is passed as parameters. OldPrice and NewPrice are both the current main
            // price, and Stock is for the given store.
            return (await _db.QueryAsync<PriceListLine>(
                "SELECT TOP 100 a.IDN, " +
                "ISNULL(NULLIF(a.BARKODI_KRYESOR,''), ISNULL(b.BARKODI,'')) AS Barcode, " +
                "ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, " +
                "ISNULL(s.stoku,0) AS Stock, ISNULL(a.BAZA,0) AS BasePrice, ISNULL(a.TVSH,0) AS Vat, " +
                "ISNULL(a.[ÇMIMI_I_SHITJES],0) AS OldPrice, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS NewPrice, ISNULL(a.MAZHA,0) AS Margin " +
                "FROM ARTIKUJT a " +
                "OUTER APPLY (SELECT TOP 1 BARKODI FROM BARKODAT WHERE IDN=a.IDN ORDER BY ISNULL(Primar,0) DESC, ID) b " +
                "LEFT JOIN Stoku_tbl s ON s.IDN=a.IDN AND s.Dyqani=@storeId " +
                $"WHERE ISNULL(a.STATUSI,1)=1 AND ({where}) ORDER BY {order}, a.PERSHKRIMI_I_ARTIKULLIT",
                new
                {
                    storeId, contains = "%" + q + "%", starts = q + "%", prefix = q + "%", exact = q, idn = idnExact
                })).ToList();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PriceListRepository.SearchProductsAsync"); return new();
        }
    }

    /// <summary>Artikujt për importin e çmimeve: barkodi OSE shifra; përputhje e saktë, pa LIKE.</summary>
    public async Task<List<PriceImportProductMatch>> GetProductsForImportAsync(IReadOnlyCollection<string> barcodes, IReadOnlyCollection<int> ids, int storeId)
    {
        // Barcodes are trimmed, blanks are dropped and duplicates are removed ignoring case; ids
        // keep only distinct positive values.
        var barcodeList = barcodes.Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var idList = ids.Where(x => x > 0).Distinct().ToArray();
        // With nothing to look up, no query is run.
        if (barcodeList.Length == 0 && idList.Length == 0) return new();
        // Only one of the two lists can be empty here. That list gets a placeholder so its IN
        // clause still has a value, and since only positive ids are kept, -1 is outside the
        // accepted id range.
        if (barcodeList.Length == 0) barcodeList = ["__NO_BARCODE__"];
        if (idList.Length == 0) idList = [-1];
        try
        {
            // Three UNION ALL branches match on the primary barcode, on BARKODAT barcodes, and on
            // IDN; MatchCode and MatchType record which input matched. No duplicates are removed,
            // so one article can come back several times, for example when an imported barcode is
            // both its primary barcode and a BARKODAT row. Dapper expands IN @barcodes and IN @ids
            // into one parameter per element.
            return (await _db.QueryAsync<PriceImportProductMatch>(
                "SELECT a.IDN, ISNULL(NULLIF(a.BARKODI_KRYESOR,''), ISNULL(b.BARKODI,'')) AS Barcode, " +
                "ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, ISNULL(s.stoku,0) AS Stock, ISNULL(a.BAZA,0) AS BasePrice, " +
                "ISNULL(a.TVSH,0) AS Vat, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS OldPrice, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS NewPrice, " +
                "ISNULL(a.MAZHA,0) AS Margin, a.BARKODI_KRYESOR AS MatchCode, 'Barcode' AS MatchType " +
                "FROM ARTIKUJT a OUTER APPLY (SELECT TOP 1 BARKODI FROM BARKODAT WHERE IDN=a.IDN ORDER BY ISNULL(Primar,0) DESC, ID) b " +
                "LEFT JOIN Stoku_tbl s ON s.IDN=a.IDN AND s.Dyqani=@storeId " +
                "WHERE ISNULL(a.STATUSI,1)=1 AND a.BARKODI_KRYESOR IN @barcodes " +
                "UNION ALL " +
                "SELECT a.IDN, ISNULL(NULLIF(a.BARKODI_KRYESOR,''), bx.BARKODI) AS Barcode, " +
                "ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, ISNULL(s.stoku,0) AS Stock, ISNULL(a.BAZA,0) AS BasePrice, " +
                "ISNULL(a.TVSH,0) AS Vat, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS OldPrice, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS NewPrice, " +
                "ISNULL(a.MAZHA,0) AS Margin, bx.BARKODI AS MatchCode, 'Barcode' AS MatchType " +
                "FROM BARKODAT bx INNER JOIN ARTIKUJT a ON a.IDN=bx.IDN " +
                "LEFT JOIN Stoku_tbl s ON s.IDN=a.IDN AND s.Dyqani=@storeId " +
                "WHERE ISNULL(a.STATUSI,1)=1 AND bx.BARKODI IN @barcodes " +
                "UNION ALL " +
                "SELECT a.IDN, ISNULL(NULLIF(a.BARKODI_KRYESOR,''), ISNULL(b.BARKODI,'')) AS Barcode, " +
                "ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, ISNULL(s.stoku,0) AS Stock, ISNULL(a.BAZA,0) AS BasePrice, " +
                "ISNULL(a.TVSH,0) AS Vat, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS OldPrice, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS NewPrice, " +
                "ISNULL(a.MAZHA,0) AS Margin, CONVERT(NVARCHAR(30),a.IDN) AS MatchCode, 'Shifra' AS MatchType " +
                "FROM ARTIKUJT a OUTER APPLY (SELECT TOP 1 BARKODI FROM BARKODAT WHERE IDN=a.IDN ORDER BY ISNULL(Primar,0) DESC, ID) b " +
                "LEFT JOIN Stoku_tbl s ON s.IDN=a.IDN AND s.Dyqani=@storeId " +
                "WHERE ISNULL(a.STATUSI,1)=1 AND a.IDN IN @ids", new { barcodes = barcodeList, ids = idList, storeId })).ToList();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PriceListRepository.GetProductsForImportAsync"); return new();
        }
    }

    /// <summary>
    /// Returns only validated Cmimorja_tbl rows for the article across all stores, newest first by
    /// DATA and then ID, capped at limit rows.
    /// </summary>
    public async Task<List<PriceHistoryRow>> GetPriceHistoryAsync(int idn, int limit)
    {
        try
        {
            return (await _db.QueryAsync<PriceHistoryRow>(
                "SELECT TOP (@limit) ISNULL(c.DATA,GETDATE()) AS Date, ISNULL(c.NR_FATURES,0) AS Number, ISNULL(c.VITI,0) AS Year, " +
                "ISNULL(d.DYQANI,'') AS StoreName, ISNULL(c.LogedBy,'') AS OperatorName, " +
                "ISNULL(c.CMIMI_VJETR,0) AS OldPrice, ISNULL(c.CMIMI_RI,0) AS NewPrice, ISNULL(c.MAZHA_RI,0) AS Margin " +
                "FROM Cmimorja_tbl c LEFT JOIN DYQANET_TBL d ON d.ID=c.Dyqani " +
                "WHERE c.IDN=@idn AND ISNULL(c.VALIDIMI,0)=1 ORDER BY c.DATA DESC, c.ID DESC",
                new { idn, limit })).ToList();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PriceListRepository.GetPriceHistoryAsync"); return new();
        }
    }

    public async Task<List<StorePriceAuditRow>> GetStorePriceAuditAsync(int idn, int storeId, int limit)
    {
        try
        {
            // Only AuditLog rows written by SaveStorePricesAsync match this Tabela value. The
            // marker ends in ";" so store 3 ("%Dyqani=3;%") does not match "Dyqani=31;". The
            // DYQANET_TBL join uses @storeId, so every row shows the requested store's name.
            return (await _db.QueryAsync<StorePriceAuditRaw>(
                "SELECT TOP (@limit) ISNULL(a.NdryshimNe,GETDATE()) AS Date, ISNULL(a.NdryshimNga,'') AS OperatorName, " +
                "ISNULL(d.DYQANI,'') AS StoreName, ISNULL(a.VleratVjetra,'') AS OldValues, ISNULL(a.VleratRe,'') AS NewValues " +
                "FROM AuditLog a LEFT JOIN DYQANET_TBL d ON d.ID=@storeId " +
                "WHERE a.Tabela='Stoku_tbl.ÇMIMI_I_SHITJES' AND a.RecordID=@idn AND a.VleratRe LIKE @storeMarker " +
                "ORDER BY a.NdryshimNe DESC",
                new { idn, storeId, limit, storeMarker = "%Dyqani=" + storeId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";%" }))
                .Select(x => new StorePriceAuditRow
                {
                    Date = x.Date,
                    OperatorName = x.OperatorName,
                    StoreName = x.StoreName,
                    OldPrice = ExtractAuditPrice(x.OldValues),
                    NewPrice = ExtractAuditPrice(x.NewValues)
                }).ToList();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PriceListRepository.GetStorePriceAuditAsync"); return new();
        }
    }

    /// <summary>
    /// Holds the raw audit text before ExtractAuditPrice turns each value string into a price.
    /// </summary>
    private sealed class StorePriceAuditRaw
    {
        public DateTime Date { get; set; }
        public string OperatorName { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string OldValues { get; set; } = "";
        public string NewValues { get; set; } = "";
    }

    /// <summary>
    /// Finds "Cmimi=" ignoring case and parses up to the next ";" or the end of the string with the
    /// invariant culture. For example, "Dyqani=3; Cmimi=1.25" gives "1.25" and then 1.25m. A
    /// missing marker or unparsable text gives 0.
    /// </summary>
    private static decimal ExtractAuditPrice(string values)
    {
        const string marker = "Cmimi=";
        int start = values.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return 0m;
        start += marker.Length;
        int end = values.IndexOf(';', start);
        string raw = end < 0 ? values[start..] : values[start..end];
        return decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var price) ? price : 0m;
    }

    /// <summary>
    /// The next number is one more than the year's highest NR_FATURES, or 1 when the year has none.
    /// It is only read, not reserved, and an error also returns 1.
    /// </summary>
    public async Task<int> GetNextNumberAsync(int year)
    {
        try
        {
            return await _db.ExecuteScalarAsync<int>("SELECT ISNULL(MAX(NR_FATURES),0)+1 FROM Cmimorja_tbl WHERE VITI=@year", new { year });
        }
        catch (Exception ex) { Log.Error(ex, "PriceListRepository.GetNextNumberAsync"); return 1; }
    }

    /// <summary>
    /// Lines are loaded first, and a document without lines returns null. Discount is (old - new) *
    /// 100 / old, for example old 2.00 and new 1.50 give 25, and it is 0 when the old price is 0.
    /// BasePrice prefers the stored KOSTOJA_VJETR over the current BAZA, and Stock is for the
    /// storeId argument, not the stored Dyqani.
    /// </summary>
    public async Task<PriceListDocument?> GetDocumentAsync(int number, int year, int storeId)
    {
        try
        {
            var lines = (await _db.QueryAsync<PriceListLine>(
                "SELECT c.ID, ROW_NUMBER() OVER(ORDER BY c.ID) AS Nr, c.IDN, " +
                "ISNULL(NULLIF(a.BARKODI_KRYESOR,''), ISNULL(b.BARKODI,'')) AS Barcode, ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Emertimi, " +
                "ISNULL(s.stoku,0) AS Stock, ISNULL(c.KOSTOJA_VJETR, ISNULL(a.BAZA,0)) AS BasePrice, " +
                "ISNULL(c.TVSH,ISNULL(a.TVSH,0)) AS Vat, ISNULL(c.CMIMI_VJETR,0) AS OldPrice, ISNULL(c.CMIMI_RI,0) AS NewPrice, " +
                "ISNULL(c.MAZHA_RI,0) AS Margin, " +
                "CASE WHEN ISNULL(c.CMIMI_VJETR,0)=0 THEN 0 ELSE (c.CMIMI_VJETR-c.CMIMI_RI)*100/c.CMIMI_VJETR END AS Discount, " +
                "ISNULL(c.VALIDIMI,0) AS IsValidated " +
                "FROM Cmimorja_tbl c INNER JOIN ARTIKUJT a ON a.IDN=c.IDN " +
                "OUTER APPLY (SELECT TOP 1 BARKODI FROM BARKODAT WHERE IDN=a.IDN ORDER BY ISNULL(Primar,0) DESC, ID) b " +
                "LEFT JOIN Stoku_tbl s ON s.IDN=a.IDN AND s.Dyqani=@storeId " +
                "WHERE c.NR_FATURES=@number AND c.VITI=@year ORDER BY c.ID",
                new { number, year, storeId })).ToList();
            if (lines.Count == 0) return null;
            // Header fields come from the document's row with the lowest ID. If that lookup
            // returns nothing, a bare document with only the number and year is used.
            var doc = await _db.QueryFirstOrDefaultAsync<PriceListDocument>(
                "SELECT TOP 1 NR_FATURES AS Number, VITI AS Year, ISNULL(DATA,GETDATE()) AS Date, " +
                "ISNULL(ValidFrom,CAST(GETDATE() AS DATE)) AS ValidFrom, ValidTo, " +
                "ISNULL(VALIDIMI,0) AS IsValidated FROM Cmimorja_tbl WHERE NR_FATURES=@number AND VITI=@year ORDER BY ID",
                new { number, year }) ?? new PriceListDocument { Number = number, Year = year };
            doc.Lines = lines;
            return doc;
        }
        catch (Exception ex) { Log.Error(ex, "PriceListRepository.GetDocumentAsync"); return null; }
    }

    /// <summary>
    /// Ruan çmimoren: nëse dokumenti s'është validuar, fshin rreshtat e tij të vjetër
    /// dhe shton rreshtat e rinj te Cmimorja_tbl.
    /// </summary>
    public async Task<(bool Success, string Message, int Number)> SaveAsync(PriceListDocument document, int storeId)
    {
        // An empty document is rejected before any connection is opened.
        if (document.Lines.Count == 0) return (false, "Dokumenti nuk ka artikuj.", 0);
        // Kept so that the catch below can restore the number if the transaction fails.
        var number = document.Number;
        try
        {
            await using var conn = await _db.OpenAsync();
            // Serializable isolation, together with UPDLOCK and HOLDLOCK on the MAX read, keeps
            // two concurrent saves from both taking the same next number.
            await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
            try
            {
                // Only documents without a number (0 or less) get one here; any other number is
                // kept as given.
                if (document.Number <= 0)
                {
                    document.Number = await conn.ExecuteScalarAsync<int>(
                        "SELECT ISNULL(MAX(NR_FATURES),0)+1 FROM Cmimorja_tbl WITH (UPDLOCK,HOLDLOCK) WHERE VITI=@Year", document, tx);
                }
                // If any row of this number and year is validated, the save stops with nothing
                // changed.
                if (await conn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(1) FROM Cmimorja_tbl WHERE NR_FATURES=@Number AND VITI=@Year AND ISNULL(VALIDIMI,0)=1",
                        document, tx) > 0)
                {
                    await tx.RollbackAsync();
                    return (false, "Dokumenti është validuar dhe nuk mund të ndryshohet.", document.Number);
                }
                // The unvalidated document is replaced as a whole: every old row is deleted and
                // the current lines are inserted again, each with VALIDIMI 0, the storeId argument
                // as Dyqani, and dates cut to the day.
                await conn.ExecuteAsync("DELETE FROM Cmimorja_tbl WHERE NR_FATURES=@Number AND VITI=@Year", document, tx);
                foreach (var l in document.Lines)
                {
                    await conn.ExecuteAsync(
                        "INSERT INTO Cmimorja_tbl (IDN,VITI,NR_FATURES,CMIMI_VJETR,CMIMI_RI,KOSTOJA_VJETR,MAZHA_RI,TVSH,DATA,LogedBy,ValidFrom,ValidTo,VALIDIMI,Dyqani) " +
                        "VALUES (@IDN,@Year,@Number,@OldPrice,@NewPrice,@BasePrice,@Margin,@Vat,@Date,@LogedBy,@ValidFrom,@ValidTo,0,@StoreId)",
                        new { l.IDN, document.Year, document.Number, l.OldPrice, l.NewPrice, l.BasePrice, l.Margin, l.Vat,
                              Date = document.Date.Date, LogedBy = UserSession.Current.Emri, ValidFrom = document.ValidFrom.Date,
                              ValidTo = document.ValidTo?.Date, StoreId = storeId }, tx);
                }
                await tx.CommitAsync();
                return (true, "", document.Number);
            }
            // A number taken for a new document is rolled back with it, so the document is given
            // its old number again and a retry numbers it anew instead of rewriting that number.
            catch (Exception ex) { document.Number = number; await tx.RollbackAsync(); return (false, ex.Message, document.Number); }
        }
        catch (Exception ex) { Log.Error(ex, "PriceListRepository.SaveAsync"); return (false, ex.Message, document.Number); }
    }

    /// <summary>
    /// Validation runs in one transaction: mark the rows, then copy their prices into ARTIKUJT, and
    /// roll back if either step fails.
    /// </summary>
    public async Task<(bool Success, string Message)> ValidateAsync(int number, int year)
    {
        try
        {
            await using var conn = await _db.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // Only rows that are not yet validated are updated. Zero rows means the document
                // does not exist or was already validated, so ARTIKUJT is left untouched.
                int rows = await conn.ExecuteAsync("UPDATE Cmimorja_tbl SET VALIDIMI=1 WHERE NR_FATURES=@number AND VITI=@year AND ISNULL(VALIDIMI,0)=0", new { number, year }, tx);
                if (rows == 0)
                {
                    await tx.RollbackAsync();
                    return (false, "Dokumenti nuk u gjet ose është validuar më parë.");
                }

                // Copies CMIMI_RI and MAZHA_RI from every line of the document into the article's
                // main price and margin. Store prices in Stoku_tbl are not changed.
                await conn.ExecuteAsync(
                    @"UPDATE a SET a.MAZHA=c.MAZHA_RI, a.[ÇMIMI_I_SHITJES]=c.CMIMI_RI
                      FROM ARTIKUJT a
                      INNER JOIN Cmimorja_tbl c ON c.IDN=a.IDN
                      WHERE c.NR_FATURES=@number AND c.VITI=@year",
                    new { number, year }, tx);
                await tx.CommitAsync();
                return (true, "");
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                return (false, ex.Message);
            }
        }
        catch (Exception ex) { Log.Error(ex, "PriceListRepository.ValidateAsync"); return (false, ex.Message); }
    }
}
