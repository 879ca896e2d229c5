/*
 * Connects the product screens to a REST API under api/v1/products, using the injected
 * AuthenticatedApiClient, and converts between the domain type Artikulli and the private records
 * that match the JSON. Each public method builds a relative URL, calls one of the client's Get,
 * Post, Put or Delete helpers, and maps any response back into domain objects. The two static Map
 * overloads handle conversion in each direction. The class holds no state besides the client, so
 * its methods can be called in any order.
 */
using System.Net.Http.Json;
using System.Threading;
using Bribefen.Domain.Models;

namespace Bribefen.WPF.Services;

public sealed class ProductApiService
{
    /// <summary>
    /// Every request and the Enabled flag go through this client, so its authentication and base
    /// address apply to all calls.
    /// </summary>
    private readonly AuthenticatedApiClient api;

    public ProductApiService(AuthenticatedApiClient api)
    {
        this.api = api;
    }

    public bool Enabled => api.Enabled;

    public async Task<List<Artikulli>> SearchAsync(
        string search = "",
        bool activeOnly = true,
        int supplierId = 0,
        CancellationToken cancellationToken = default)
    {
        // The search text is escaped so that input like "a&b" is sent as "a%26b" and cannot add
        // query parameters. The flag is lowercased because bool.ToString returns "True" or
        // "False". Uri.EscapeDataString throws when search is null.
        var url =
            $"api/v1/products?search={Uri.EscapeDataString(search)}&activeOnly={activeOnly.ToString().ToLowerInvariant()}&supplierId={supplierId}";
        // A null response becomes an empty list, so callers get an empty list rather than null.
        var rows = await api.GetAsync<List<ProductDto>>(url, cancellationToken) ?? new();
        return rows.Select(Map).ToList();
    }

    public async Task<List<Artikulli>> SearchLightAsync(string search, CancellationToken cancellationToken = default)
    {
        // Unlike SearchAsync, search has no default here and nothing else is sent, but it is
        // escaped in the same way.
        var url = "api/v1/products/light?search=" + Uri.EscapeDataString(search);
        var rows = await api.GetAsync<List<ProductDto>>(url, cancellationToken) ?? new();
        return rows.Select(Map).ToList();
    }

    public async Task<Artikulli?> GetByIdAsync(int idn, CancellationToken cancellationToken = default)
    {
        var row = await api.GetAsync<ProductDto>($"api/v1/products/{idn}", cancellationToken);
        // A null response gives null instead of an exception, so callers must handle a missing
        // product.
        return row is null ? null : Map(row);
    }

    public async Task<int> InsertAsync(Artikulli product, CancellationToken cancellationToken = default)
    {
        var result = await api.PostAsync<ProductUpsertDto, ProductDto>(
            "api/v1/products",
            Map(product),
            cancellationToken);
        // Returns the Idn the server puts in its response, or 0 when the response is null, so 0
        // means no id was received.
        return result?.Idn ?? 0;
    }

    public Task UpdateAsync(Artikulli product, CancellationToken cancellationToken = default)
    {
        // The upsert body has no Idn field, so product.IDN in the path is the only thing that
        // identifies the row to update.
        return api.PutAsync($"api/v1/products/{product.IDN}", Map(product), cancellationToken);
    }

    public Task SetActiveAsync(int idn, bool active, CancellationToken cancellationToken = default)
    {
        // Sends just the flag instead of the whole product, so other fields are left out of this
        // request.
        return api.PutAsync($"api/v1/products/{idn}/active", new ActiveStatusDto(active), cancellationToken);
    }

    public async Task<List<BarkodaRow>> GetBarcodatAsync(int idn, CancellationToken cancellationToken = default)
    {
        var rows = await api.GetAsync<List<ProductBarcodeDto>>(
            $"api/v1/products/{idn}/barcodes",
            cancellationToken) ?? new();
        // Only the barcode text and the primary flag are copied, and a null response has already
        // become an empty list.
        return rows.Select(row => new BarkodaRow
        {
            Barkodi = row.Barcode,
            Primar = row.Primary,
        }).ToList();
    }

    public Task AddBarcodeAsync(int idn, string barcode, bool isPrimary, CancellationToken cancellationToken = default)
    {
        // The response type is object and the result is discarded, so only success or failure of
        // the call matters.
        return api.PostAsync<ProductBarcodeUpsertDto, object>(
            $"api/v1/products/{idn}/barcodes",
            new ProductBarcodeUpsertDto(barcode, isPrimary),
            cancellationToken);
    }

    public Task DeleteBarcodeAsync(int idn, string barcode, CancellationToken cancellationToken = default)
    {
        // The barcode is escaped because it is a path segment here, so a character like '/' cannot
        // split the route.
        return api.SendDeleteAsync($"api/v1/products/{idn}/barcodes/{Uri.EscapeDataString(barcode)}", cancellationToken);
    }

    public async Task<string?> FindProductByBarcodeAsync(
        string barcode,
        int excludeIdn,
        CancellationToken cancellationToken = default)
    {
        // excludeIdn is passed to the server so the given product can be left out of the ownership
        // lookup. The method returns the owner's name, or null when the response is null.
        var url = $"api/v1/products/barcodes/owner?barcode={Uri.EscapeDataString(barcode)}&excludeIdn={excludeIdn}";
        var result = await api.GetAsync<ProductBarcodeOwnerDto>(url, cancellationToken);
        return result?.ProductName;
    }

    public async Task<string> GenerateBarcodeAsync(CancellationToken cancellationToken = default)
    {
        // The empty anonymous object is serialized as {} because the POST needs a body. A null
        // response gives an empty string.
        var result = await api.PostAsync<object, GeneratedBarcodeDto>(
            "api/v1/products/barcodes/generate",
            new { },
            cancellationToken);
        return result?.Barcode ?? "";
    }

    /// <summary>
    /// Description is copied into both PERSHKRIMI_I_ARTIKULLIT and Pershkrimi2, so the two fields
    /// start out equal after a load.
    /// </summary>
    private static Artikulli Map(ProductDto value)
    {
        return new Artikulli
        {
            IDN = value.Idn,
            PERSHKRIMI_I_ARTIKULLIT = value.Description,
            Pershkrimi2 = value.Description,
            BARKODI_KRYESOR = value.PrimaryBarcode,
            NJESIA = value.UnitId,
            NjesiaEmri = value.UnitName,
            GrupiMallit = value.GroupId,
            GrupiEmri = value.GroupName,
            FURNIZUESI = value.SupplierId,
            FurnizuesiEmri = value.SupplierName,
            CmimiiBlerjes = value.PurchasePrice,
            RABATI = value.Discount,
            BAZA = value.BaseCost,
            MAZHA = value.Margin,
            TVSH = value.Vat,
            CmimiShitjes = value.SalePrice,
            CmimiShumice = value.WholesalePrice,
            PAKETIMI = value.PackageQuantity,
            Kompleti = value.BulkQuantity,
            Pesha = value.Weight,
            STOKU_MINIMAL = value.MinimumStock,
            LlojiArtikullit = value.ProductTypeId,
            LlojiEmri = value.ProductTypeName,
            EmriGj = value.GenericNameId,
            Klasifikatori = value.ClassifierId,
            ExRabati = value.ExtraDiscount,
            ShpenzVar = value.VariableExpenses,
            Dogana = value.Customs,
            Stoku = value.Stock,
            plu = value.Plu,
            STATUSI = value.Active,
        };
    }

    /// <summary>
    /// IDN, the display names, Pershkrimi2 and Stoku are not sent because ProductUpsertDto has no
    /// place for them. The arguments are positional and must follow the record's order, in which
    /// ExtraDiscount, VariableExpenses and Customs come before BaseCost. Swapping two decimals
    /// would still compile but send wrong values.
    /// </summary>
    private static ProductUpsertDto Map(Artikulli value)
    {
        return new ProductUpsertDto(
            value.PERSHKRIMI_I_ARTIKULLIT,
            value.BARKODI_KRYESOR,
            value.NJESIA,
            value.GrupiMallit,
            value.FURNIZUESI,
            value.CmimiiBlerjes,
            value.RABATI,
            value.ExRabati,
            value.ShpenzVar,
            value.Dogana,
            value.BAZA,
            value.MAZHA,
            value.TVSH,
            value.CmimiShitjes,
            value.CmimiShumice,
            value.PAKETIMI,
            value.Kompleti,
            value.Pesha,
            value.STOKU_MINIMAL,
            value.LlojiArtikullit,
            value.EmriGj,
            value.Klasifikatori,
            value.plu,
            value.STATUSI);
    }

    /// <summary>
    /// Response shape. The parameter names become the JSON property names, so renaming one stops
    /// that value from being read.
    /// </summary>
    private sealed record ProductDto(
        int Idn,
        string Description,
        string PrimaryBarcode,
        int UnitId,
        string UnitName,
        int GroupId,
        string GroupName,
        int SupplierId,
        string SupplierName,
        decimal PurchasePrice,
        decimal Discount,
        decimal BaseCost,
        decimal Margin,
        decimal Vat,
        decimal SalePrice,
        decimal WholesalePrice,
        decimal PackageQuantity,
        int BulkQuantity,
        decimal Weight,
        int MinimumStock,
        int ProductTypeId,
        string ProductTypeName,
        int GenericNameId,
        int ClassifierId,
        decimal ExtraDiscount,
        decimal VariableExpenses,
        decimal Customs,
        decimal Stock,
        string Plu,
        bool Active);

    /// <summary>
    /// Request body for insert and update. It leaves out Idn, the read-only names and Stock, and
    /// its parameter order is not the same as ProductDto's.
    /// </summary>
    private sealed record ProductUpsertDto(
        string Description,
        string PrimaryBarcode,
        int UnitId,
        int GroupId,
        int SupplierId,
        decimal PurchasePrice,
        decimal Discount,
        decimal ExtraDiscount,
        decimal VariableExpenses,
        decimal Customs,
        decimal BaseCost,
        decimal Margin,
        decimal Vat,
        decimal SalePrice,
        decimal WholesalePrice,
        decimal PackageQuantity,
        int BulkQuantity,
        decimal Weight,
        int MinimumStock,
        int ProductTypeId,
        int GenericNameId,
        int ClassifierId,
        string Plu,
        bool Active);

    /// <summary>
    /// Has the same shape as ProductBarcodeUpsertDto, but one is used for reading and the other for
    /// writing.
    /// </summary>
    private sealed record ProductBarcodeDto(string Barcode, bool Primary);
    private sealed record ProductBarcodeUpsertDto(string Barcode, bool Primary);
    private sealed record ProductBarcodeOwnerDto(string ProductName);
    private sealed record GeneratedBarcodeDto(string Barcode);
    private sealed record ActiveStatusDto(bool Active);
}
