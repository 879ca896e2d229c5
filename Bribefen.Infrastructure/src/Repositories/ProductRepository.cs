/*
 * Reads and writes ARTIKUJT article rows and their BARKODAT barcode rows through Dapper over one
 * shared DbContext. Read methods build their SQL from constant column lists and join clauses.
 * SearchAsync and GetByIdAsync use the full set, and the purchase lookups use the narrower
 * purchase sets through QueryPurchaseAsync or QueryPurchaseLiveAsync, which add the active-status
 * and FURNIZUESI filters. Searches try a cheap exact match first and widen to prefix and then
 * contains LIKE matching only when the earlier step returned nothing. Most reads log an exception
 * and return an empty list or null, but the duplicate-name check, the barcode writes and
 * DeleteAsync rethrow, and InsertAsync and UpdateAsync have no catch at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using Dapper;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;
using Serilog;

namespace Bribefen.Infrastructure.Repositories
{
    /// <summary>
    /// Stateless apart from the injected connection wrapper, so one instance can serve any number
    /// of calls; Map supplies the parameter object shared by InsertAsync and UpdateAsync.
    /// </summary>
    public sealed class ProductRepository
    {
        /// <summary>
        /// Every query in the class runs through this instance, which the constructor stores
        /// unchanged.
        /// </summary>
        private readonly DbContext _db;

        /// <summary>
        /// ISNULL gives every nullable column a default so Dapper can map each alias onto an
        /// Artikulli property by name: 0 for numbers, '' for text, and 1 for STATUSI and PAKETIMI.
        /// An alias renamed here stops filling its property.
        /// </summary>
        private const string SelectCols  = "a.IDN, a.PERSHKRIMI_I_ARTIKULLIT, ISNULL(a.BARKODI_KRYESOR,'') AS BARKODI_KRYESOR, ISNULL(a.NJESIA,0) AS NJESIA, ISNULL(n.Njesia,'') AS NjesiaEmri, ISNULL(a.GrupiMallit,0) AS GrupiMallit, ISNULL(g.Grupi,'') AS GrupiEmri, ISNULL(a.FURNIZUESI,0) AS FURNIZUESI, ISNULL(f.EMRI_I_KOMPANIS,'') AS FurnizuesiEmri, ISNULL(a.[ÇMIMI_FURNIZUES],0) AS CmimiiBlerjes, ISNULL(a.RABATI,0) AS RABATI, ISNULL(a.BAZA,0) AS BAZA, ISNULL(a.MAZHA,0) AS MAZHA, ISNULL(a.TVSH,0) AS TVSH, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS CmimiShitjes, ISNULL(a.[ÇMIMI_ME_SHUMICE],0) AS CmimiShumice, ISNULL(a.Kompleti,0) AS Kompleti, ISNULL(a.STOKU_MINIMAL,0) AS STOKU_MINIMAL, ISNULL(a.STATUSI,1) AS STATUSI, ISNULL(a.plu,'') AS plu, ISNULL(a.Dogana,0) AS Dogana, ISNULL(a.Shpenzimet_Varse,0) AS ShpenzVar, ISNULL(a.ExtraRabati,0) AS ExRabati, ISNULL(a.PAKETIMI,1) AS PAKETIMI, ISNULL(a.Pesha,0) AS Pesha, ISNULL(a.LlojiArtikullit,0) AS LlojiArtikullit, ISNULL(lt.Emri,'') AS LlojiEmri, ISNULL(a.EmriGj,0) AS EmriGj, ISNULL(a.Klasifikatori,0) AS Klasifikatori, ISNULL(a.PERSHKRIMI_I_ARTIKULLIT,'') AS Pershkrimi2, ISNULL(s.stoku,0) AS Stoku";
        /// <summary>
        /// The LEFT JOINs keep articles that lack a unit, group, supplier or type row. The derived
        /// table sums Stoku_tbl per IDN before joining, so each article still yields one row; rows
        /// of 5 and 3 for one IDN give Stoku 8.
        /// </summary>
        private const string FromJoins   = "FROM ARTIKUJT a LEFT JOIN NjesitMatese n ON n.ID = a.NJESIA LEFT JOIN GrupetEMallrave g ON g.ID = a.GrupiMallit LEFT JOIN FURNITORET f ON f.ID = a.FURNIZUESI LEFT JOIN LlojeteArtikujvetbl lt ON lt.ID = a.LlojiArtikullit LEFT JOIN (SELECT IDN, SUM(ISNULL(stoku,0)) AS stoku FROM Stoku_tbl GROUP BY IDN) s ON s.IDN = a.IDN";
        /// <summary>
        /// NULLIF turns an empty BARKODI_KRYESOR into NULL so the barcode chosen in bkd replaces
        /// it; an article with '' and a BARKODAT row gets that row's code. Wholesale price,
        /// Kompleti, minimum stock and the type columns are not selected, so those properties keep
        /// their defaults.
        /// </summary>
        private const string PurchaseSearchCols = "a.IDN, a.PERSHKRIMI_I_ARTIKULLIT, ISNULL(NULLIF(a.BARKODI_KRYESOR,''), ISNULL(bkd.BARKODI,'')) AS BARKODI_KRYESOR, ISNULL(a.NJESIA,0) AS NJESIA, ISNULL(n.Njesia,'') AS NjesiaEmri, ISNULL(a.GrupiMallit,0) AS GrupiMallit, ISNULL(g.Grupi,'') AS GrupiEmri, ISNULL(a.FURNIZUESI,0) AS FURNIZUESI, ISNULL(f.EMRI_I_KOMPANIS,'') AS FurnizuesiEmri, ISNULL(a.[ÇMIMI_FURNIZUES],0) AS CmimiiBlerjes, ISNULL(a.RABATI,0) AS RABATI, ISNULL(a.BAZA,0) AS BAZA, ISNULL(a.MAZHA,0) AS MAZHA, ISNULL(a.TVSH,0) AS TVSH, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS CmimiShitjes, ISNULL(a.Dogana,0) AS Dogana, ISNULL(a.Shpenzimet_Varse,0) AS ShpenzVar, ISNULL(a.ExtraRabati,0) AS ExRabati, ISNULL(a.PAKETIMI,1) AS PAKETIMI, ISNULL(a.Pesha,0) AS Pesha, ISNULL(st.Stoku,0) AS Stoku";
        /// <summary>
        /// The first OUTER APPLY picks one barcode per article, Primar rows first with a NULL flag
        /// counted as 0, then the lowest ID. The second sums stock per article, and with no stock
        /// rows the NULL sum becomes 0 through the column list.
        /// </summary>
        private const string PurchaseSearchJoins = "FROM ARTIKUJT a LEFT JOIN NjesitMatese n ON n.ID = a.NJESIA LEFT JOIN GrupetEMallrave g ON g.ID = a.GrupiMallit LEFT JOIN FURNITORET f ON f.ID = a.FURNIZUESI OUTER APPLY (SELECT TOP 1 b.BARKODI FROM BARKODAT b WHERE b.IDN = a.IDN ORDER BY ISNULL(b.Primar,0) DESC, b.ID) bkd OUTER APPLY (SELECT SUM(ISNULL(s.stoku,0)) AS Stoku FROM Stoku_tbl s WHERE s.IDN = a.IDN) st";
        /// <summary>
        /// Same columns as the purchase set without the supplier name, and Stoku is the constant 0,
        /// so live results never show real stock.
        /// </summary>
        private const string PurchaseLiveSearchCols = "a.IDN, a.PERSHKRIMI_I_ARTIKULLIT, ISNULL(NULLIF(a.BARKODI_KRYESOR,''), ISNULL(bkd.BARKODI,'')) AS BARKODI_KRYESOR, ISNULL(a.NJESIA,0) AS NJESIA, ISNULL(n.Njesia,'') AS NjesiaEmri, ISNULL(a.GrupiMallit,0) AS GrupiMallit, ISNULL(g.Grupi,'') AS GrupiEmri, ISNULL(a.FURNIZUESI,0) AS FURNIZUESI, ISNULL(a.[ÇMIMI_FURNIZUES],0) AS CmimiiBlerjes, ISNULL(a.RABATI,0) AS RABATI, ISNULL(a.BAZA,0) AS BAZA, ISNULL(a.MAZHA,0) AS MAZHA, ISNULL(a.TVSH,0) AS TVSH, ISNULL(a.[ÇMIMI_I_SHITJES],0) AS CmimiShitjes, ISNULL(a.Dogana,0) AS Dogana, ISNULL(a.Shpenzimet_Varse,0) AS ShpenzVar, ISNULL(a.ExtraRabati,0) AS ExRabati, ISNULL(a.PAKETIMI,1) AS PAKETIMI, ISNULL(a.Pesha,0) AS Pesha, CAST(0 AS DECIMAL(18,3)) AS Stoku";
        /// <summary>
        /// Drops the supplier and stock lookups, so each live row costs only the unit, group and
        /// barcode lookups.
        /// </summary>
        private const string PurchaseLiveSearchJoins = "FROM ARTIKUJT a LEFT JOIN NjesitMatese n ON n.ID = a.NJESIA LEFT JOIN GrupetEMallrave g ON g.ID = a.GrupiMallit OUTER APPLY (SELECT TOP 1 b.BARKODI FROM BARKODAT b WHERE b.IDN = a.IDN ORDER BY ISNULL(b.Primar,0) DESC, b.ID) bkd";

        public ProductRepository(DbContext db) => _db = db;

        /// <summary>
        /// Blank q returns up to 500 rows sorted by PERSHKRIMI_I_ARTIKULLIT. An integer q first
        /// tries an exact IDN match and returns that single row. Otherwise, including when no
        /// article has that IDN, a contains search runs over PERSHKRIMI_I_ARTIKULLIT,
        /// BARKODI_KRYESOR, plu and BARKODAT. A furnitorId of 0 or less means no supplier filter,
        /// and activeOnly false swaps in an always-true clause. Any exception gives an empty list.
        /// </summary>
        public async Task<List<Artikulli>> SearchAsync(string q = "", bool activeOnly = true,
                                                        int furnitorId = 0)
        {
            try
            {
                // A NULL STATUSI counts as active, here and in every other active-only query in
                // the class.
                var active   = activeOnly ? "(a.STATUSI = 1 OR a.STATUSI IS NULL)" : "1=1";
                var furnCls  = furnitorId > 0 ? " AND a.FURNIZUESI = @furnitorId" : "";

                if (string.IsNullOrWhiteSpace(q))
                {
                    var sql = $"SELECT TOP 500 {SelectCols} {FromJoins} WHERE {active}{furnCls} ORDER BY a.PERSHKRIMI_I_ARTIKULLIT";
                    return (await _db.QueryAsync<Artikulli>(sql, new { furnitorId })).ToList();
                }

                // int.TryParse accepts surrounding whitespace, so " 42" is tried as IDN 42 even
                // though q itself is not trimmed.
                if (int.TryParse(q, out int qInt))
                {
                    var byIdn = await _db.QueryFirstOrDefaultAsync<Artikulli>(
                        $"SELECT {SelectCols} {FromJoins} WHERE {active}{furnCls} AND a.IDN = @idnVal",
                        new { idnVal = qInt, furnitorId });
                    // A miss falls through, so "123" can still match barcodes or names containing
                    // 123.
                    if (byIdn != null) return new List<Artikulli> { byIdn };
                }

                // The OUTER APPLY returns a row only when some extra barcode matches, which is
                // what bk.IDN IS NOT NULL tests; TOP 1 inside it keeps an article with several
                // matching barcodes from appearing more than once.
                var sql2 = $@"SELECT TOP 500 {SelectCols} {FromJoins} OUTER APPLY (SELECT TOP 1 IDN FROM BARKODAT WHERE IDN = a.IDN AND BARKODI LIKE @q) bk WHERE " + active + furnCls + @" AND (  a.PERSHKRIMI_I_ARTIKULLIT LIKE @q   OR a.BARKODI_KRYESOR      LIKE @q   OR a.plu                  LIKE @q   OR bk.IDN IS NOT NULL) ORDER BY a.PERSHKRIMI_I_ARTIKULLIT";
                return (await _db.QueryAsync<Artikulli>(sql2, new { q = "%" + q + "%", furnitorId })).ToList();
            }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.SearchAsync"); return new(); }
        }

        /// <summary>
        /// Needs a positive furnitorId and non-blank q, otherwise it returns an empty list without
        /// a query. The trimmed query goes through exact IDN, exact code, prefix and contains
        /// steps, and the first step with rows wins. Each step returns at most 80 active articles
        /// of that supplier.
        /// </summary>
        public async Task<List<Artikulli>> SearchForPurchaseAsync(string q, int furnitorId)
        {
            if (furnitorId <= 0 || string.IsNullOrWhiteSpace(q)) return new List<Artikulli>();
            var query = q.Trim();

            try
            {
                // Leading zeros are accepted, so "00123" is tried as IDN 123.
                if (int.TryParse(query, out int idn))
                {
                    var byExactIdn = await QueryPurchaseAsync(furnitorId,
                        "a.IDN = @idnVal",
                        p => p.Add("idnVal", idn),
                        "a.IDN");
                    if (byExactIdn.Count > 0) return byExactIdn;
                }

                // Exact match on the primary barcode, plu or any extra barcode; several articles
                // sharing a code are all returned.
                var byExactCode = await QueryPurchaseAsync(furnitorId,
                    @"a.BARKODI_KRYESOR = @exact
                           OR a.plu = @exact
                           OR EXISTS (SELECT 1 FROM BARKODAT bk WHERE bk.IDN = a.IDN AND bk.BARKODI = @exact)",
                    p => p.Add("exact", query),
                    "a.PERSHKRIMI_I_ARTIKULLIT");
                if (byExactCode.Count > 0) return byExactCode;

                // Ordering places articles whose PERSHKRIMI_I_ARTIKULLIT starts with the query
                // ahead of those that matched only on a code, each group sorted alphabetically.
                var byPrefix = await QueryPurchaseAsync(furnitorId,
                    @"a.PERSHKRIMI_I_ARTIKULLIT LIKE @prefix
                           OR a.BARKODI_KRYESOR LIKE @prefix
                           OR a.plu LIKE @prefix
                           OR EXISTS (SELECT 1 FROM BARKODAT bk WHERE bk.IDN = a.IDN AND bk.BARKODI LIKE @prefix)",
                    p => p.Add("prefix", query + "%"),
                    "CASE WHEN a.PERSHKRIMI_I_ARTIKULLIT LIKE @prefix THEN 0 ELSE 1 END, a.PERSHKRIMI_I_ARTIKULLIT");
                // The contains step runs only for queries of three or more characters. For "ab"
                // with no prefix match the empty prefix list is returned, while "abc" goes on to
                // the contains step.
                if (byPrefix.Count > 0 || query.Length < 3) return byPrefix;

                return await QueryPurchaseAsync(furnitorId,
                    @"a.PERSHKRIMI_I_ARTIKULLIT LIKE @contains
                           OR a.BARKODI_KRYESOR LIKE @contains
                           OR a.plu LIKE @contains
                           OR EXISTS (SELECT 1 FROM BARKODAT bk WHERE bk.IDN = a.IDN AND bk.BARKODI LIKE @contains)",
                    p => p.Add("contains", "%" + query + "%"),
                    "a.PERSHKRIMI_I_ARTIKULLIT");
            }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.SearchForPurchaseAsync"); return new(); }
        }

        /// <summary>
        /// Same guards and exact-IDN step as SearchForPurchaseAsync, then only the prefix step,
        /// with no exact-code or contains step. It returns at most 50 rows, with Stoku always 0 and
        /// no supplier name.
        /// </summary>
        public async Task<List<Artikulli>> SearchForPurchaseLiveAsync(string q, int furnitorId)
        {
            if (furnitorId <= 0 || string.IsNullOrWhiteSpace(q)) return new List<Artikulli>();
            var query = q.Trim();

            try
            {
                if (int.TryParse(query, out int idn))
                {
                    var byExactIdn = await QueryPurchaseLiveAsync(furnitorId,
                        "a.IDN = @idnVal",
                        p => p.Add("idnVal", idn),
                        "a.IDN");
                    if (byExactIdn.Count > 0) return byExactIdn;
                }

                return await QueryPurchaseLiveAsync(furnitorId,
                    @"a.PERSHKRIMI_I_ARTIKULLIT LIKE @prefix
                           OR a.BARKODI_KRYESOR LIKE @prefix
                           OR a.plu LIKE @prefix
                           OR EXISTS (SELECT 1 FROM BARKODAT bk WHERE bk.IDN = a.IDN AND bk.BARKODI LIKE @prefix)",
                    p => p.Add("prefix", query + "%"),
                    "CASE WHEN a.PERSHKRIMI_I_ARTIKULLIT LIKE @prefix THEN 0 ELSE 1 END, a.PERSHKRIMI_I_ARTIKULLIT");
            }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.SearchForPurchaseLiveAsync"); return new(); }
        }

        /// <summary>
        /// Returns an article only when exactly one active article of the supplier matches the
        /// trimmed code exactly. Two articles sharing the code give null, the same as none, so the
        /// ORDER BY never changes the outcome. A blank code or non-positive furnitorId returns null
        /// without a query.
        /// </summary>
        public async Task<Artikulli?> FindForPurchaseByBarcodeAsync(string barcode, int furnitorId)
        {
            if (furnitorId <= 0 || string.IsNullOrWhiteSpace(barcode)) return null;
            try
            {
                var rows = await QueryPurchaseAsync(furnitorId,
                    @"a.BARKODI_KRYESOR = @barcode
                           OR a.plu = @barcode
                           OR EXISTS (SELECT 1 FROM BARKODAT bk WHERE bk.IDN = a.IDN AND bk.BARKODI = @barcode)",
                    p => p.Add("barcode", barcode.Trim()),
                    "CASE WHEN a.BARKODI_KRYESOR = @barcode THEN 0 ELSE 1 END, a.PERSHKRIMI_I_ARTIKULLIT");
                return rows.Count == 1 ? rows[0] : null;
            }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.FindForPurchaseByBarcodeAsync"); return null; }
        }

        /// <summary>
        /// Checks only BARKODI_KRYESOR, with no supplier filter and no extra barcodes. When several
        /// active articles share it, the first by PERSHKRIMI_I_ARTIKULLIT is returned.
        /// </summary>
        public async Task<Artikulli?> FindByPrimaryBarcodeFastAsync(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return null;
            try
            {
                var code = barcode.Trim();
                var sql = $@"SELECT TOP 1 {PurchaseSearchCols}
{PurchaseSearchJoins}
WHERE (a.STATUSI = 1 OR a.STATUSI IS NULL)
  AND a.BARKODI_KRYESOR = @barcode
ORDER BY a.PERSHKRIMI_I_ARTIKULLIT";
                return await _db.QueryFirstOrDefaultAsync<Artikulli>(sql, new { barcode = code });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ProductRepository.FindByPrimaryBarcodeFastAsync");
                return null;
            }
        }

        /// <summary>
        /// Resolves the trimmed code to an IDN by priority: primary barcode, then plu, then an
        /// extra barcode, and finally the code itself read as a positive integer IDN. Each lookup
        /// is active-only and ties go to the lowest IDN, or for extra barcodes to the Primar row
        /// and then the lowest row ID. The chosen IDN is loaded through GetForPurchaseByIdAsync,
        /// which repeats the active check.
        /// </summary>
        public async Task<Artikulli?> FindExactForInvoiceImportAsync(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            try
            {
                var query = code.Trim();
                var idn = await _db.ExecuteScalarAsync<int?>(
                    @"SELECT TOP 1 a.IDN
                      FROM ARTIKUJT a
                      WHERE (a.STATUSI = 1 OR a.STATUSI IS NULL)
                        AND a.BARKODI_KRYESOR = @code
                      ORDER BY a.IDN",
                    new { code = query });

                // Runs only when no active article has the code as primary barcode.
                if (!idn.HasValue)
                {
                    idn = await _db.ExecuteScalarAsync<int?>(
                        @"SELECT TOP 1 a.IDN
                          FROM ARTIKUJT a
                          WHERE (a.STATUSI = 1 OR a.STATUSI IS NULL)
                            AND a.plu = @code
                          ORDER BY a.IDN",
                        new { code = query });
                }

                // Runs only when neither the primary barcode nor plu matched.
                if (!idn.HasValue)
                {
                    idn = await _db.ExecuteScalarAsync<int?>(
                        @"SELECT TOP 1 bk.IDN
                          FROM BARKODAT bk
                          INNER JOIN ARTIKUJT a ON a.IDN = bk.IDN
                          WHERE (a.STATUSI = 1 OR a.STATUSI IS NULL)
                            AND bk.BARKODI = @code
                          ORDER BY ISNULL(bk.Primar,0) DESC, bk.ID",
                        new { code = query });
                }

                // Only a code no lookup matched is taken as an IDN, and only when positive: "4711"
                // becomes IDN 4711, while "0" or "-5" give null. An IDN with no active article
                // also ends as null.
                if (!idn.HasValue && int.TryParse(query, out int idnParsed) && idnParsed > 0)
                    idn = idnParsed;

                return idn.HasValue ? await GetForPurchaseByIdAsync(idn.Value) : null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ProductRepository.FindExactForInvoiceImportAsync");
                return null;
            }
        }

        /// <summary>
        /// Matches the trimmed code exactly or in normalized form against the primary barcode, plu
        /// and extra barcodes, without a supplier filter. The C# side keeps only letters and
        /// digits, while the SQL side strips only spaces, hyphens and dots. "400-123.45" normalizes
        /// to "40012345" and matches a stored "400 123 45", but not a stored "400/12345". Exact
        /// primary matches rank first, then exact plu, then the rest by PERSHKRIMI_I_ARTIKULLIT.
        /// </summary>
        public async Task<Artikulli?> FindByBarcodeOrCodeAsync(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            try
            {
                var query = code.Trim();
                var normalized = NormalizeLookupCode(query);
                var sql = $@"SELECT TOP 1 {PurchaseSearchCols} {PurchaseSearchJoins} WHERE (a.STATUSI = 1 OR a.STATUSI IS NULL) AND (a.BARKODI_KRYESOR = @code OR a.plu = @code OR REPLACE(REPLACE(REPLACE(ISNULL(a.BARKODI_KRYESOR,''),' ',''),'-',''),'.','') = @normalizedCode OR REPLACE(REPLACE(REPLACE(ISNULL(a.plu,''),' ',''),'-',''),'.','') = @normalizedCode OR EXISTS (SELECT 1 FROM BARKODAT bk WHERE bk.IDN = a.IDN AND     (bk.BARKODI = @code OR REPLACE(REPLACE(REPLACE(ISNULL(bk.BARKODI,''),' ',''),'-',''),'.','') = @normalizedCode))) ORDER BY CASE WHEN a.BARKODI_KRYESOR = @code THEN 0 WHEN a.plu = @code THEN 1 ELSE 2 END, a.PERSHKRIMI_I_ARTIKULLIT";
                return await _db.QueryFirstOrDefaultAsync<Artikulli>(sql, new { code = query, normalizedCode = normalized });
            }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.FindByBarcodeOrCodeAsync"); return null; }
        }

        /// <summary>
        /// Keeps characters for which char.IsLetterOrDigit is true, including non-Latin letters;
        /// "AB-12 3" becomes "AB123", and a code of only punctuation becomes "".
        /// </summary>
        private static string NormalizeLookupCode(string code)
            => new string(code.Where(char.IsLetterOrDigit).ToArray());

        private async Task<List<Artikulli>> QueryPurchaseAsync(int furnitorId, string predicate,
            Action<DynamicParameters> configure, string orderBy)
        {
            var p = new DynamicParameters();
            p.Add("furnitorId", furnitorId);
            // Every parameter named in predicate or orderBy must be added here, or the query fails
            // and the calling method's catch returns an empty result.
            configure(p);

            // The parentheses around the predicate keep its OR branches inside the active and
            // supplier filters; without them, one matching OR branch would bypass both.
            var sql = $@"SELECT TOP 80 {PurchaseSearchCols}
{PurchaseSearchJoins}
WHERE (a.STATUSI = 1 OR a.STATUSI IS NULL)
  AND a.FURNIZUESI = @furnitorId
  AND ({predicate})
ORDER BY {orderBy}";
            return (await _db.QueryAsync<Artikulli>(sql, p)).ToList();
        }

        /// <summary>
        /// Works like QueryPurchaseAsync, but with the live column and join sets and a cap of 50
        /// rows.
        /// </summary>
        private async Task<List<Artikulli>> QueryPurchaseLiveAsync(int furnitorId, string predicate,
            Action<DynamicParameters> configure, string orderBy)
        {
            var p = new DynamicParameters();
            p.Add("furnitorId", furnitorId);
            configure(p);

            var sql = $@"SELECT TOP 50 {PurchaseLiveSearchCols}
{PurchaseLiveSearchJoins}
WHERE (a.STATUSI = 1 OR a.STATUSI IS NULL)
  AND a.FURNIZUESI = @furnitorId
  AND ({predicate})
ORDER BY {orderBy}";
            return (await _db.QueryAsync<Artikulli>(sql, p)).ToList();
        }

        /// <summary>
        /// Active-only and without a supplier filter, so an inactive or missing IDN gives null; an
        /// exception also gives null after logging.
        /// </summary>
        public async Task<Artikulli?> GetForPurchaseByIdAsync(int idn)
        {
            try
            {
                var sql = $@"SELECT {PurchaseSearchCols}
{PurchaseSearchJoins}
WHERE (a.STATUSI = 1 OR a.STATUSI IS NULL)
  AND a.IDN = @idn";
                return await _db.QueryFirstOrDefaultAsync<Artikulli>(sql, new { idn });
            }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.GetForPurchaseByIdAsync"); return null; }
        }

        /// <summary>
        /// Selects only IDN and PERSHKRIMI_I_ARTIKULLIT, so every other property of the returned
        /// articles keeps its default. q is used untrimmed in both patterns.
        /// </summary>
        public async Task<List<Artikulli>> SearchLightAsync(string q)
        {
            if (string.IsNullOrWhiteSpace(q)) return [];
            try
            {
                // First try: name starts with q (index prefix search — fast)
                var prefixed = (await _db.QueryAsync<Artikulli>(
                    @"SELECT TOP 200 a.IDN, a.PERSHKRIMI_I_ARTIKULLIT
                      FROM   ARTIKUJT a
                      WHERE  (a.STATUSI = 1 OR a.STATUSI IS NULL)
                        AND  a.PERSHKRIMI_I_ARTIKULLIT LIKE @q
                      ORDER BY a.PERSHKRIMI_I_ARTIKULLIT",
                    new { q = q + "%" })).ToList();

                if (prefixed.Count > 0) return prefixed;

                // Fallback: contains search (catches partial words inside the name)
                return (await _db.QueryAsync<Artikulli>(
                    @"SELECT TOP 200 a.IDN, a.PERSHKRIMI_I_ARTIKULLIT
                      FROM   ARTIKUJT a
                      WHERE  (a.STATUSI = 1 OR a.STATUSI IS NULL)
                        AND  a.PERSHKRIMI_I_ARTIKULLIT LIKE @q
                      ORDER BY a.PERSHKRIMI_I_ARTIKULLIT",
                    new { q = "%" + q + "%" })).ToList();
            }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.SearchLightAsync"); return []; }
        }

        /// <summary>
        /// Uses the full column set with no status filter, returning null when no row has the IDN
        /// or when the query fails.
        /// </summary>
        public async Task<Artikulli?> GetByIdAsync(int idn)
        {
            try
            {
                var sql = $"SELECT {SelectCols} {FromJoins} WHERE a.IDN = @idn";
                return await _db.QueryFirstOrDefaultAsync<Artikulli>(sql, new { idn });
            }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.GetByIdAsync"); return null; }
        }

        /// <summary>
        /// Lists an article's extra barcodes, Primar ones first and then by row ID, with NULL text
        /// read as '' and a NULL flag as 0. An exception gives an empty list.
        /// </summary>
        public async Task<List<BarkodaRow>> GetBarcodatAsync(int idn)
        {
            try
            {
                return (await _db.QueryAsync<BarkodaRow>(
                    "SELECT ISNULL(BARKODI,'') AS Barkodi, ISNULL(Primar,0) AS Primar FROM BARKODAT WHERE IDN=@idn ORDER BY Primar DESC, ID",
                    new { idn })).ToList();
            }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.GetBarcodatAsync"); return new(); }
        }

        /// <summary>
        /// Reads MAX(ID) of BARKODAT plus one and writes nothing: an empty table gives "1", a
        /// highest ID of 41 gives "42". A failure returns "".
        /// </summary>
        public async Task<string> GenerateBarcodeAsync()
        {
            try
            {
                // Use max barcode row ID + 1
                var nextId = await _db.ExecuteScalarAsync<int>(
                    "SELECT ISNULL(MAX(ID), 0) + 1 FROM BARKODAT");
                return nextId.ToString();
            }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.GenerateBarcodeAsync"); return ""; }
        }

        /// <summary>
        /// Counts rows whose PERSHKRIMI_I_ARTIKULLIT equals name exactly under the column's
        /// collation, inactive rows included, skipping excludeIdn so an edited article does not
        /// match itself. Unlike the lookups, a failure is rethrown instead of returning false.
        /// </summary>
        public async Task<bool> DuplicateNameExistsAsync(string name, int excludeIdn)
        {
            try
            {
                var count = await _db.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM ARTIKUJT WHERE PERSHKRIMI_I_ARTIKULLIT=@name AND IDN<>@excludeIdn",
                    new { name, excludeIdn });
                return count > 0;
            }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.DuplicateNameExistsAsync"); throw; }
        }

        /// <summary>
        /// The INSERT and SCOPE_IDENTITY run in one batch, so the new IDN is returned from the same
        /// scope, and a NULL result becomes 0. EntryDate is set by the server. There is no catch,
        /// so database errors reach the caller unlogged.
        /// </summary>
        public async Task<int> InsertAsync(Artikulli a)
        {
            const string sql = @"
INSERT INTO ARTIKUJT (PERSHKRIMI_I_ARTIKULLIT, BARKODI_KRYESOR, NJESIA, GrupiMallit, FURNIZUESI, 
  [ÇMIMI_FURNIZUES], RABATI, ExtraRabati, Shpenzimet_Varse, Dogana, BAZA, MAZHA, TVSH, 
  [ÇMIMI_I_SHITJES], [ÇMIMI_ME_SHUMICE], Kompleti, PAKETIMI, Pesha, STOKU_MINIMAL, 
  LlojiArtikullit, EmriGj, Klasifikatori, 
  STATUSI, plu, LogedBy, EntryDate)
VALUES (@PERSHKRIMI, @BARKODI, @NJESIA, @GRUPI, @FURNIZUESI, 
  @CMIMI_BLERJES, @RABATI, @EX_RABATI, @SHPENZ_VAR, @DOGANA, @BAZA, @MAZHA, @TVSH, 
  @CMIMI_SHITJES, @CMIMI_SHUMICE, @KOMPLETI, @PAKETIMI, @PESHA, @STOKU_MIN, 
  @LLOJI, @EMRI_GJ, @KLASIFIKATORI, 
  @STATUSI, @PLU, @LOGED, GETDATE());
SELECT CAST(SCOPE_IDENTITY() AS INT);";
            return (int?)(await _db.ExecuteScalarAsync<object>(sql, Map(a))) ?? 0;
        }

        /// <summary>
        /// Overwrites every listed column of the row with the given IDN, leaving EntryDate alone.
        /// An IDN that matches no row updates nothing and raises nothing, and errors reach the
        /// caller unlogged.
        /// </summary>
        public async Task UpdateAsync(Artikulli a)
        {
            const string sql = @"
UPDATE ARTIKUJT SET PERSHKRIMI_I_ARTIKULLIT=@PERSHKRIMI, BARKODI_KRYESOR=@BARKODI,
  NJESIA=@NJESIA, GrupiMallit=@GRUPI, FURNIZUESI=@FURNIZUESI,
  [ÇMIMI_FURNIZUES]=@CMIMI_BLERJES, RABATI=@RABATI, ExtraRabati=@EX_RABATI,
  Shpenzimet_Varse=@SHPENZ_VAR, Dogana=@DOGANA, BAZA=@BAZA, MAZHA=@MAZHA, TVSH=@TVSH,
  [ÇMIMI_I_SHITJES]=@CMIMI_SHITJES, [ÇMIMI_ME_SHUMICE]=@CMIMI_SHUMICE,
  Kompleti=@KOMPLETI, PAKETIMI=@PAKETIMI, Pesha=@PESHA, STOKU_MINIMAL=@STOKU_MIN,
  LlojiArtikullit=@LLOJI, EmriGj=@EMRI_GJ, Klasifikatori=@KLASIFIKATORI,
  STATUSI=@STATUSI, plu=@PLU, LogedBy=@LOGED
WHERE IDN=@IDN";
            await _db.ExecuteAsync(sql, Map(a));
        }

        public async Task AddBarcodeAsync(int idn, string barkodi, bool isPrimar)
        {
            try
            {
                // The insert-or-update is keyed on IDN plus barcode text. Setting one barcode
                // primary does not clear Primar on the article's other barcodes. A database error
                // reaches the caller.
                await _db.ExecuteAsync(
                    @"IF EXISTS (SELECT 1 FROM BARKODAT WHERE IDN=@idn AND BARKODI=@barkodi)
                        UPDATE BARKODAT SET Primar=@isPrimar WHERE IDN=@idn AND BARKODI=@barkodi
                      ELSE
                        INSERT INTO BARKODAT (IDN, BARKODI, Primar) VALUES (@idn, @barkodi, @isPrimar)",
                    new { idn, barkodi, isPrimar });
            }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.AddBarcodeAsync"); throw; }
        }

        /// <summary>
        /// Returns the PERSHKRIMI_I_ARTIKULLIT of some other article, active or not, whose primary
        /// or extra barcode equals barkodi. Plu is not checked. Null means no such article or a
        /// failed query.
        /// </summary>
        public async Task<string?> FindProductByBarcodeAsync(string barkodi, int excludeIdn)
        {
            try
            {
                return await _db.QueryFirstOrDefaultAsync<string>(
                    @"SELECT TOP 1 a.PERSHKRIMI_I_ARTIKULLIT FROM ARTIKUJT a WHERE a.IDN <> @excludeIdn AND (
  a.BARKODI_KRYESOR = @barkodi
  OR EXISTS (SELECT 1 FROM BARKODAT bk WHERE bk.IDN = a.IDN AND bk.BARKODI = @barkodi))",
                    new { barkodi, excludeIdn });
            }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.FindProductByBarcodeAsync"); return null; }
        }

        /// <summary>
        /// Removes the BARKODAT row matching both IDN and text, leaving BARKODI_KRYESOR unchanged.
        /// A pair with no row deletes nothing, and errors are logged and rethrown.
        /// </summary>
        public async Task DeleteBarcodeAsync(int idn, string barkodi)
        {
            try { await _db.ExecuteAsync("DELETE FROM BARKODAT WHERE IDN=@idn AND BARKODI=@barkodi", new { idn, barkodi }); }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.DeleteBarcodeAsync"); throw; }
        }

        public async Task DeleteAsync(int idn)
        {
            // Deletion only sets status 0. The row stays, active-only searches skip it, and
            // GetByIdAsync still finds it. A database error reaches the caller.
            try { await _db.ExecuteAsync("UPDATE ARTIKUJT SET STATUSI=0 WHERE IDN=@idn", new { idn }); }
            catch (Exception ex) { Log.Error(ex, "ProductRepository.DeleteAsync"); throw; }
        }

        /// <summary>
        /// Property names must match the @ placeholders in both InsertAsync and UpdateAsync. A 0 in
        /// NJESIA, GrupiMallit, FURNIZUESI, LlojiArtikullit, EmriGj or Klasifikatori is sent as
        /// NULL, so GrupiMallit 0 is stored as NULL, and SelectCols reads it back as 0. LOGED comes
        /// from UserSession.Current, so a user session must exist before either write runs.
        /// </summary>
        private static object Map(Artikulli a) => new
        {
            a.IDN,
            PERSHKRIMI =    a.PERSHKRIMI_I_ARTIKULLIT,
            BARKODI =       a.BARKODI_KRYESOR,
            NJESIA =       a.NJESIA       == 0 ? (object?)null : a.NJESIA,
            GRUPI =        a.GrupiMallit  == 0 ? (object?)null : a.GrupiMallit,
            FURNIZUESI =   a.FURNIZUESI   == 0 ? (object?)null : a.FURNIZUESI,
            CMIMI_BLERJES = a.CmimiiBlerjes, a.RABATI, EX_RABATI = a.ExRabati, SHPENZ_VAR = a.ShpenzVar,
            a.Dogana, a.BAZA, a.MAZHA, a.TVSH,
            CMIMI_SHITJES = a.CmimiShitjes, CMIMI_SHUMICE = a.CmimiShumice, a.Kompleti, a.PAKETIMI, a.Pesha,
            STOKU_MIN =     a.STOKU_MINIMAL,
            LLOJI =        a.LlojiArtikullit == 0 ? (object?)null : a.LlojiArtikullit,
            EMRI_GJ =      a.EmriGj          == 0 ? (object?)null : a.EmriGj,
            KLASIFIKATORI= a.Klasifikatori   == 0 ? (object?)null : a.Klasifikatori,
            a.STATUSI, a.plu,
            LOGED = Bribefen.Application.Session.UserSession.Current.Emri
        };
    }
}
