/*
 * Wraps the authenticated API client for the till's sales endpoints: lookups, payment methods,
 * parked carts, parking and saving a sale. Each method builds a relative URL, escaping free text
 * with Uri.EscapeDataString, and sends it through the shared client, with private records as the
 * request and response bodies. When a lookup gets no body back it falls back to a default: 1 for
 * the next invoice number, 0 for the parked count, or an empty list. Parking and saving throw
 * InvalidOperationException when the server's answer carries no ID or number.
 */
using Bribefen.Domain.Models;

namespace Bribefen.WPF.Services;

/// <summary>
/// Server-backed calls of the till: product lookups, payment methods, parked carts and saving a sale.
/// </summary>
public sealed class SalesApiService
{
    /// <summary>
    /// The one client every call goes through; Enabled reflects its state.
    /// </summary>
    private readonly AuthenticatedApiClient _api;

    public SalesApiService(AuthenticatedApiClient api) => _api = api;

    /// <summary>
    /// Read from the client on each access, so SalesGateway's Online check follows the client
    /// without keeping its own copy.
    /// </summary>
    public bool Enabled => _api.Enabled;

    /// <summary>
    /// A null answer from the client gives number 1.
    /// </summary>
    public async Task<int> GetNextNrFaturesAsync(int storeId, int year)
        => (await _api.GetAsync<NumberDto>($"api/v1/sales/next-number?storeId={storeId}&year={year}"))?.Number ?? 1;

    /// <summary>A 204 (no product with that code) comes back as null, like the local lookup.</summary>
    public Task<Artikulli?> GetByBarcodeAsync(string barcode, int storeId)
        => _api.GetAsync<Artikulli>($"api/v1/sales/products/by-code?code={Uri.EscapeDataString(barcode)}&storeId={storeId}");

    /// <summary>
    /// The search text is escaped, so a query such as "a&amp;b" stays one parameter instead of
    /// splitting the query string; a null answer becomes an empty list.
    /// </summary>
    public async Task<List<Artikulli>> SearchForPosAsync(string search, int storeId)
        => await _api.GetAsync<List<Artikulli>>($"api/v1/sales/products?search={Uri.EscapeDataString(search)}&storeId={storeId}") ?? [];

    /// <summary>Opens the connection to the server ahead of the first scan; a failure here is ignored.</summary>
    public async Task WarmUpAsync(int storeId)
    {
        // The parked-count request serves only to make a first round trip; its result is
        // discarded.
        try { await GetParkedSalesCountAsync(storeId); }
        catch { /* the next real call reports the error */ }
    }

    public async Task<List<LookupItem>> GetPaymentMethodsAsync()
        => await _api.GetAsync<List<LookupItem>>("api/v1/sales/payment-methods") ?? [];

    public async Task<List<ParkedSaleSummary>> GetParkedSalesAsync(int storeId)
        => await _api.GetAsync<List<ParkedSaleSummary>>($"api/v1/sales/parked?storeId={storeId}") ?? [];

    public async Task<int> GetParkedSalesCountAsync(int storeId)
        => (await _api.GetAsync<NumberDto>($"api/v1/sales/parked/count?storeId={storeId}"))?.Number ?? 0;

    /// <summary>
    /// Duplicate IDs are dropped before sending, so {a, a, b} is posted as [a, b]; ids must not be
    /// null, because Distinct throws on null.
    /// </summary>
    public async Task<List<ParkedSaleCart>> GetParkedSaleCartsAsync(IEnumerable<Guid> ids, int storeId)
        => await _api.PostAsync<IdsDto, List<ParkedSaleCart>>($"api/v1/sales/parked/carts?storeId={storeId}", new IdsDto(ids.Distinct().ToList())) ?? [];

    public async Task<Guid> ParkSaleAsync(int storeId, int operatorId, string operatorName, int? customerId, string customerName,
        DateTime date, decimal discount, List<KasaLinjaShitjes> lines, IReadOnlyCollection<Guid>? sourceParkedSaleIds)
    {
        // A null sourceParkedSaleIds is sent as an empty collection, so the body always carries
        // the field.
        var dto = await _api.PostAsync<ParkDto, ParkedDto>("api/v1/sales/parked",
            new ParkDto(storeId, operatorId, operatorName, customerId, customerName, date, discount, lines, sourceParkedSaleIds ?? []));
        // Unlike the lookups, a missing answer is an error here, because the caller needs the new
        // parked sale's ID.
        return dto?.Id ?? throw new InvalidOperationException("Serveri nuk ktheu shitjen e parkuar.");
    }

    /// <summary>Returns the receipt number the server saved the sale under.</summary>
    public async Task<int> SaveSaleAsync(int invoiceNumber, int year, DateTime date, int storeId, int? customerId,
        decimal discount, int paymentMethodId, bool isFiscal, decimal cash, List<KasaLinjaShitjes> lines,
        string logedBy, IReadOnlyCollection<Guid>? sourceParkedSaleIds)
    {
        // As with parking, null source IDs are sent as an empty collection.
        var dto = await _api.PostAsync<SaleDto, NumberDto>("api/v1/sales",
            new SaleDto(invoiceNumber, year, date, storeId, customerId, discount, paymentMethodId, isFiscal, cash,
                lines, logedBy, sourceParkedSaleIds ?? []));
        // The returned number comes from the server, so callers should use it rather than the
        // invoiceNumber they passed in.
        return dto?.Number ?? throw new InvalidOperationException("Serveri nuk ktheu numrin e paragonit.");
    }

    /// <summary>
    /// Shared by the next-number request, the parked count and the sale response.
    /// </summary>
    private sealed record NumberDto(int Number);
    private sealed record IdsDto(List<Guid> Ids);
    private sealed record ParkedDto(Guid Id);
    private sealed record ParkDto(int StoreId, int OperatorId, string OperatorName, int? CustomerId, string CustomerName,
        DateTime Date, decimal Discount, List<KasaLinjaShitjes> Lines, IReadOnlyCollection<Guid> SourceParkedSaleIds);
    private sealed record SaleDto(int InvoiceNumber, int Year, DateTime Date, int StoreId, int? CustomerId, decimal Discount,
        int PaymentMethodId, bool IsFiscal, decimal Cash, List<KasaLinjaShitjes> Lines, string LogedBy,
        IReadOnlyCollection<Guid> SourceParkedSaleIds);
}
