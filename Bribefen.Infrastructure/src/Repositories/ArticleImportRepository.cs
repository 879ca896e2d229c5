/*
 * Imports selected, valid article rows as one stock-entry document inside a single serializable
 * transaction, reusing products found by barcode and creating the rest. FindExistingBarcodesAsync
 * is a separate read that maps trimmed barcodes to product IDs from both the main-barcode column
 * of ARTIKUJT and the BARKODAT table, in batches. ImportAsync checks its arguments, reserves the
 * next document number for the year and document type, then for each row resolves or inserts the
 * product and writes one HYRJA_E_MALLIT line. Any failure rolls the whole document back, so no
 * partial document or orphan product remains.
 */
using System.Data.Common;
using System.Data;
using System.Linq;
using Dapper;
using Serilog;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;
using Bribefen.Application.Session;

namespace Bribefen.Infrastructure.Repositories;

public sealed class ArticleImportRepository
{
    private readonly DbContext _db;
    public ArticleImportRepository(DbContext db) => _db = db;

    /// <summary>
    /// Returns a case-insensitive map from stored barcode to product ID. Input with no usable codes
    /// returns an empty map without querying, and query errors are logged and rethrown.
    /// </summary>
    public async Task<Dictionary<string,int>> FindExistingBarcodesAsync(IEnumerable<string> barcodes)
    {
        var result = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        // Blank entries are dropped, the rest trimmed and deduplicated ignoring case, e.g. [" A1",
        // "a1", ""] becomes ["A1"].
        var codes = barcodes.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        try
        {
            // Dapper expands the list parameter into one SQL parameter per item, so batches of 500
            // keep each IN list bounded.
            foreach (var chunk in codes.Chunk(500))
            {
                // A code that appears in both tables, or on several products, comes back once with
                // its lowest IDN.
                const string sql = """
SELECT Code AS Barcode, MIN(IDN) AS IDN
FROM (
  SELECT BARKODI_KRYESOR AS Code, IDN FROM ARTIKUJT WHERE BARKODI_KRYESOR IN @codes
  UNION ALL
  SELECT BARKODI AS Code, IDN FROM BARKODAT WHERE BARKODI IN @codes
) x
WHERE Code IS NOT NULL
GROUP BY Code
""";
                var rows = await _db.QueryAsync<BarcodeMatch>(sql, new { codes = chunk });
                // The indexer overwrites, so a later row whose barcode equals an earlier key
                // ignoring case replaces that IDN.
                foreach (var row in rows) result[row.Barcode] = row.IDN;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ArticleImportRepository.FindExistingBarcodesAsync");
            throw;
        }
        return result;
    }

    public async Task<ArticleImportResult> ImportAsync(IReadOnlyCollection<ArticleImportRow> sourceRows, int supplierId, int storeId, int documentType, DateTime date)
    {
        // Only rows that are both selected and valid are imported, and their count becomes
        // ImportedRows.
        var rows = sourceRows.Where(x => x.Selected && x.IsValid).ToList();
        if (rows.Count == 0) throw new InvalidOperationException("Nuk ka rreshta validë për import.");
        if (supplierId <= 0) throw new InvalidOperationException("Zgjidhni furnitorin.");
        if (storeId <= 0) throw new InvalidOperationException("Zgjidhni filialen / projektin.");
        if (documentType is not StockEntryRepository.DomesticPurchaseType and not StockEntryRepository.ImportPurchaseType) throw new InvalidOperationException("Zgjidhni llojin e blerjes.");

        await using var conn = await _db.OpenAsync();
        // Serializable isolation plus UPDLOCK,HOLDLOCK on the MAX read keeps the range locked
        // until commit, so a concurrent import for the same year and type waits instead of taking
        // the same number.
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            int year = date.Year;
            // Lines with no document type count as type 1, and numbering starts at 1, e.g. a
            // current maximum of 41 gives 42.
            int documentNumber = await conn.ExecuteScalarAsync<int>(
                """
SELECT ISNULL(MAX(NR_I_HYRJES),0)+1
FROM HYRJA_E_MALLIT WITH (UPDLOCK,HOLDLOCK)
WHERE VITI=@year AND ISNULL(LlojiDokumentit,1)=@documentType
""", new { year, documentType }, tx);

            var result = new ArticleImportResult { DocumentNumber = documentNumber, Year = year, ImportedRows = rows.Count };

            foreach (var row in rows)
            {
                // Without an explicit base price it is derived, e.g. purchase 100, discounts 10%
                // and 5%, costs 2, customs 3: 100 × 0.9 × 0.95 + 2 + 3 = 90.5.
                decimal basePrice = row.BasePrice > 0 ? row.BasePrice : row.PurchasePrice * (1 - row.Discount / 100m) * (1 - row.ExtraDiscount / 100m) + row.VariableCosts + row.Customs;
                // Without an explicit sale price, margin 20% and VAT 18% on 90.5 give 90.5 × 1.2 ×
                // 1.18 = 128.148, with no rounding here.
                decimal salePrice = row.SalePrice > 0 ? row.SalePrice : basePrice * (1 + row.Margin / 100m) * (1 + row.Vat / 100m);

                int productId = row.ExistingProductId;
                if (productId <= 0 && !string.IsNullOrWhiteSpace(row.Barcode))
                {
                    // The main barcode on ARTIKUJT wins over a BARKODAT entry, then the lowest
                    // IDN. Because this runs in the same transaction, a later row with a barcode
                    // inserted earlier in this import finds that new product.
                    productId = await conn.ExecuteScalarAsync<int?>(
                        """
SELECT TOP 1 IDN
FROM (
  SELECT IDN, 0 AS SortOrder FROM ARTIKUJT WITH (UPDLOCK,HOLDLOCK) WHERE BARKODI_KRYESOR=@Barcode
  UNION ALL
  SELECT IDN, 1 AS SortOrder FROM BARKODAT WITH (UPDLOCK,HOLDLOCK) WHERE BARKODI=@Barcode
) x
ORDER BY SortOrder, IDN
""", new { row.Barcode }, tx) ?? 0;
                }

                string productName;
                int unitId;
                if (productId > 0)
                {
                    // QueryFirstAsync throws when no ARTIKUJT row has this ID, which aborts and
                    // rolls back the whole import.
                    var existing = await conn.QueryFirstAsync<ExistingProduct>("SELECT ISNULL(PERSHKRIMI_I_ARTIKULLIT,'') AS Name, ISNULL(NJESIA,0) AS UnitId FROM ARTIKUJT WHERE IDN=@productId", new { productId }, tx);
                    productName = existing.Name;
                    // The product's stored unit wins, and the row's unit is used only when the
                    // stored one is null or zero.
                    unitId = existing.UnitId > 0 ? existing.UnitId : row.UnitId;
                    // Counted per row, so two rows for the same product count twice.
                    result.ExistingProducts++;
                }
                else
                {
                    // New products are saved as status 1, with packaging defaulting to 1 when the
                    // row gives zero or less.
                    productId = await conn.ExecuteScalarAsync<int>(
                        """
INSERT INTO ARTIKUJT (PERSHKRIMI_I_ARTIKULLIT,BARKODI_KRYESOR,NJESIA,FURNIZUESI,[ÇMIMI_FURNIZUES],RABATI,ExtraRabati,Shpenzimet_Varse,Dogana,BAZA,MAZHA,TVSH,[ÇMIMI_I_SHITJES],PAKETIMI,STOKU_MINIMAL,STATUSI,plu,LogedBy,EntryDate)
VALUES (@Name,@Barcode,@UnitId,@SupplierId,@PurchasePrice,@Discount,@ExtraDiscount,@VariableCosts,@Customs,@BasePrice,@Margin,@Vat,@SalePrice,@Packaging,@MinimumStock,1,@Plu,@LogedBy,GETDATE());
SELECT CAST(SCOPE_IDENTITY() AS INT);
""", new {
                            row.Name, row.Barcode, row.UnitId, SupplierId=supplierId, row.PurchasePrice, row.Discount, row.ExtraDiscount,
                            row.VariableCosts, row.Customs, BasePrice=basePrice, row.Margin, row.Vat, SalePrice=salePrice,
                            Packaging=row.Packaging <= 0 ? 1m : row.Packaging, row.MinimumStock, row.Plu,
                            LogedBy=UserSession.Current.Emri
                        }, tx);

                    // The barcode is also stored as primary in BARKODAT so lookups through either
                    // table find the product.
                    if (!string.IsNullOrWhiteSpace(row.Barcode))
                        await conn.ExecuteAsync("INSERT INTO BARKODAT(IDN,BARKODI,Primar) VALUES(@productId,@Barcode,1)", new { productId, row.Barcode }, tx);
                    productName = row.Name;
                    unitId = row.UnitId;
                    result.NewProducts++;
                }

                // One stock line per row, with the date cut to the day and a unit of zero sent as
                // NULL.
                await conn.ExecuteAsync(
                    """
INSERT INTO HYRJA_E_MALLIT (IDN,Bar,Emertimi,Njesia,FURNITORI,NR_I_HYRJES,VITI,DATA,Dyqani,SASIA,Qmimi_Baze,RABATI,ExtraRabati,Transporti,Korrekcion,Dogana,Kostoja,MAZHA,TVSH,[ÇMIMI_I_SHITJES],VALIDIMI,NR_I_FATURES,LlojiDokumentit,LogedBy,EntryDate)
VALUES (@ProductId,@Barcode,@ProductName,@UnitId,@SupplierId,@DocumentNumber,@Year,@Date,@StoreId,@Quantity,@PurchasePrice,@Discount,@ExtraDiscount,@VariableCosts,0,@Customs,@BasePrice,@Margin,@Vat,@SalePrice,0,'',@DocumentType,@LogedBy,GETDATE())
""", new {
                        ProductId=productId, row.Barcode, ProductName=productName, UnitId=unitId > 0 ? (object)unitId : DBNull.Value,
                        SupplierId=supplierId, DocumentNumber=documentNumber, Year=year, Date=date.Date, StoreId=storeId,
                        row.Quantity, row.PurchasePrice, row.Discount, row.ExtraDiscount, row.VariableCosts, row.Customs, BasePrice=basePrice,
                        row.Margin, row.Vat, SalePrice=salePrice, DocumentType=documentType, LogedBy=UserSession.Current.Emri
                    }, tx);
            }

            // Commit happens only after every row is written, releasing the number lock.
            await tx.CommitAsync();
            return result;
        }
        catch
        {
            // Rollback discards the reserved number and any products inserted so far.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Column aliases in the queries match these property names so Dapper can map them.
    /// </summary>
    private sealed class BarcodeMatch { public int IDN { get; set; } public string Barcode { get; set; } = ""; }
    private sealed class ExistingProduct { public string Name { get; set; } = ""; public int UnitId { get; set; } }
}
