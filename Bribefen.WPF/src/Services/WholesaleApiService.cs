/*
 * Wraps the authenticated API client for the sales-invoice endpoints: listing and loading
 * documents, per-line stock, last price and last discount, saving drafts, validating and
 * unvalidating. Documents are addressed as {year}/{number} in the path, with store and document
 * type in the query. When the client returns nothing, lookups fall back to 0m, an empty list, an
 * empty CompanyInfo or an empty place. SaveDraftAsync throws when no number comes back. Validate
 * and unvalidate discard their response, so their failures reach the caller only as exceptions
 * from the client.
 */
using Bribefen.Domain.Models;

namespace Bribefen.WPF.Services;

/// <summary>
/// Server-backed calls for sales invoices (Dalja e Mallit): documents, prices and stock for a line,
/// saving, validating and unvalidating.
/// </summary>
public sealed class WholesaleApiService
{
    /// <summary>
    /// The shared client; every request and the Enabled flag go through it.
    /// </summary>
    private readonly AuthenticatedApiClient _api;

    public WholesaleApiService(AuthenticatedApiClient api) => _api = api;

    public bool Enabled => _api.Enabled;

    /// <summary>
    /// A bool is lowercased because bool.ToString gives "True"; a null year interpolates as
    /// nothing, so for example year null and limit 300 send "...&amp;year=&amp;limit=300".
    /// </summary>
    public async Task<List<DaljaDocumentHeader>> GetDocumentsAsync(int storeId, int documentType, bool onlyUnvalidated,
        string search, int? year, int limit)
        => await _api.GetAsync<List<DaljaDocumentHeader>>(
            $"api/v1/wholesale/documents?storeId={storeId}&documentType={documentType}&onlyUnvalidated={onlyUnvalidated.ToString().ToLowerInvariant()}&search={Uri.EscapeDataString(search)}&year={year}&limit={limit}") ?? [];

    /// <summary>
    /// The year comes before the number in the path; a null answer is passed on as null.
    /// </summary>
    public Task<DaljaDocument?> LoadDocumentAsync(int number, int year, int storeId, int documentType)
        => _api.GetAsync<DaljaDocument>($"api/v1/wholesale/documents/{year}/{number}?storeId={storeId}&documentType={documentType}");

    /// <summary>
    /// A missing answer reads as 0m, so "no stock row" and "zero stock" look the same to the
    /// caller.
    /// </summary>
    public async Task<decimal> GetStockAsync(int productId, int storeId)
        => (await _api.GetAsync<ValueDto>($"api/v1/wholesale/stock?productId={productId}&storeId={storeId}"))?.Value ?? 0m;

    /// <summary>
    /// The customer and the document type together scope which earlier price is returned.
    /// </summary>
    public async Task<decimal> GetLastPriceAsync(int productId, int customerId, int documentType)
        => (await _api.GetAsync<ValueDto>($"api/v1/wholesale/last-price?productId={productId}&customerId={customerId}&documentType={documentType}"))?.Value ?? 0m;

    public async Task<decimal> GetLastDiscountAsync(int productId, int customerId, int documentType)
        => (await _api.GetAsync<ValueDto>($"api/v1/wholesale/last-discount?productId={productId}&customerId={customerId}&documentType={documentType}"))?.Value ?? 0m;

    /// <summary>Returns the number the draft was saved under.</summary>
    public async Task<int> SaveDraftAsync(int number, int year, DateTime date, int storeId, int documentType, int? customerId,
        int paymentMethodId, decimal paid, int agentId, string comment, List<KasaLinjaShitjes> lines, string logedBy)
    {
        // The server may store the draft under a number other than the one passed in; callers
        // should use the returned one.
        var dto = await _api.PostAsync<DraftDto, NumberDto>("api/v1/wholesale/documents",
            new DraftDto(number, year, date, storeId, documentType, customerId, paymentMethodId, paid, agentId, comment, lines, logedBy));
        return dto?.Number ?? throw new InvalidOperationException("Serveri nuk ktheu dokumentin e ruajtur.");
    }

    /// <summary>
    /// The response is typed as object and dropped; WholesaleGateway turns a failure into an (Ok,
    /// Error) result.
    /// </summary>
    public Task ValidateAsync(int number, int year, int storeId, int documentType, int? customerId, DateTime date,
        int paymentMethodId, decimal paid, int agentId, string comment)
        => _api.PostAsync<ValidateDto, object>(
            $"api/v1/wholesale/documents/{year}/{number}/validate?storeId={storeId}&documentType={documentType}",
            new ValidateDto(customerId, date, paymentMethodId, paid, agentId, comment));

    /// <summary>
    /// Everything the request needs is in the URL, so the body is an empty object.
    /// </summary>
    public Task UnvalidateAsync(int number, int year, int storeId, int documentType)
        => _api.PostAsync<object, object>(
            $"api/v1/wholesale/documents/{year}/{number}/unvalidate?storeId={storeId}&documentType={documentType}", new { });

    /// <summary>
    /// A missing answer yields a default CompanyInfo rather than null.
    /// </summary>
    public async Task<CompanyInfo> GetCompanyInfoAsync()
        => await _api.GetAsync<CompanyInfo>("api/v1/wholesale/company") ?? new CompanyInfo();

    public async Task<string> GetBuyerPlaceAsync(int customerId)
        => (await _api.GetAsync<PlaceDto>($"api/v1/wholesale/customers/{customerId}/place"))?.Place ?? "";

    /// <summary>
    /// Shared by the stock, last-price and last-discount requests.
    /// </summary>
    private sealed record ValueDto(decimal Value);
    private sealed record NumberDto(int Number);
    private sealed record PlaceDto(string Place);
    private sealed record DraftDto(int Number, int Year, DateTime Date, int StoreId, int DocumentType, int? CustomerId,
        int PaymentMethodId, decimal Paid, int AgentId, string Comment, List<KasaLinjaShitjes> Lines, string LogedBy);
    private sealed record ValidateDto(int? CustomerId, DateTime Date, int PaymentMethodId, decimal Paid, int AgentId, string Comment);
}
