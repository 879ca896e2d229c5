/*
 * Wraps the authenticated API client to list, search, read, save, validate, unvalidate and delete
 * purchase documents and their rows through endpoints under api/v1/purchases. Each method builds a
 * relative URL in which year and entry number form the document path and documentType travels as a
 * query parameter, then maps JSON to domain models. Private records at the end define the request
 * and response shapes. GetRowsAsync, GetPaymentMethodsAsync and GetDocumentPaymentAsync turn a
 * null response into an empty list or a default object.
 */
using System.Net.Http.Json;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;

namespace Bribefen.WPF.Services;

/// <summary>
/// Server-backed document-level calls for purchase documents.
/// </summary>
public sealed class StockEntryApiService
{
    private readonly AuthenticatedApiClient _api;

    public StockEntryApiService(AuthenticatedApiClient api) => _api = api;

    public bool Enabled => _api.Enabled;

    /// <summary>
    /// bool.ToString gives "True", so it is lowercased to send "true"/"false"; a null year renders
    /// as an empty value, for example "&amp;year=&amp;limit=50".
    /// </summary>
    public Task<List<HyrjaDraftHeader>> GetDocumentsAsync(bool onlyUnvalidated, string? search, int? year, int limit, int documentType)
        => _api.GetAsync<List<HyrjaDraftHeader>>($"api/v1/purchases/documents?onlyUnvalidated={onlyUnvalidated.ToString().ToLowerInvariant()}&search={Uri.EscapeDataString(search ?? "")}&year={year}&limit={limit}&documentType={documentType}")!;

    public Task<List<HyrjaDraftHeader>> FindValidatedDocumentsAsync(string? query, int year, int supplierId, int documentType)
        => _api.GetAsync<List<HyrjaDraftHeader>>($"api/v1/purchases/validated-search?query={Uri.EscapeDataString(query ?? "")}&year={year}&supplierId={supplierId}&documentType={documentType}")!;

    public async Task<List<HyrjaRow>> GetRowsAsync(int entryNumber, int year, int documentType)
        => await _api.GetAsync<List<HyrjaRow>>($"api/v1/purchases/documents/{year}/{entryNumber}/rows?documentType={documentType}") ?? [];

    public async Task<List<LookupItem>> GetPaymentMethodsAsync()
        => await _api.GetAsync<List<LookupItem>>("api/v1/purchases/payment-methods") ?? [];

    public async Task<PurchasePaymentInfo> GetDocumentPaymentAsync(int entryNumber, int year, int documentType)
    {
        var dto = await _api.GetAsync<PaymentDto>($"api/v1/purchases/documents/{year}/{entryNumber}/payment?documentType={documentType}");
        // A null response yields a default PurchasePaymentInfo; otherwise PaymentMethodId maps to
        // Menyra and Paid to Paguar.
        return dto is null ? new() : new PurchasePaymentInfo { Menyra = dto.PaymentMethodId, Paguar = dto.Paid };
    }

    public async Task<int?> FindDuplicateSupplierInvoiceAsync(string? invoiceNumber, int supplierId, int entryNumber, int year, int documentType)
    {
        // Every free-text value is escaped with Uri.EscapeDataString so spaces, ampersands or
        // slashes cannot split the query string; a missing value is sent empty.
        string url = $"api/v1/purchases/duplicate-supplier-invoice?invoiceNumber={Uri.EscapeDataString(invoiceNumber ?? "")}&supplierId={supplierId}&entryNumber={entryNumber}&year={year}&documentType={documentType}";
        var dto = await _api.GetAsync<DuplicateDto>(url);
        // Null when either the response or its EntryNumber is null; otherwise the entry number the
        // server reports.
        return dto?.EntryNumber;
    }

    public async Task<PurchaseSaveClientResult> SaveAsync(int entryNumber, int year, DateTime date, int supplierId,
        int storeId, string invoiceNumber, string comment, bool vatExempt, int documentType,
        IReadOnlyList<HyrjaRow> rows)
    {
        // rows.ToList() copies the read-only list into the List that SaveDto requires.
        var dto = await _api.PostAsync<SaveDto, SaveResponseDto>("api/v1/purchases/documents",
            new SaveDto(entryNumber, year, date, supplierId, storeId, invoiceNumber, comment, vatExempt, documentType, rows.ToList()));
        // On a null response the result is marked failed with a fixed message and carries the
        // caller's own entry number, year and rows, so nothing sent is lost; on success the
        // server's entry number, year and rows replace them.
        return dto is null
            ? new PurchaseSaveClientResult(false, "Serveri nuk ktheu dokumentin e ruajtur.", entryNumber, year, rows)
            : new PurchaseSaveClientResult(true, "", dto.EntryNumber, dto.Year, dto.Rows);
    }

    /// <summary>
    /// The response is typed as object and discarded; only completion matters to callers.
    /// </summary>
    public Task ValidateAsync(int entryNumber, int year, int documentType, decimal invoiceValue, int? paymentMethodId, decimal paid, bool updatePrices)
        => _api.PostAsync<ValidateDto, object>(
            $"api/v1/purchases/documents/{year}/{entryNumber}/validate?documentType={documentType}",
            new ValidateDto(invoiceValue, paymentMethodId, paid, updatePrices));

    /// <summary>
    /// PostAsync takes a body, so an empty anonymous object is sent.
    /// </summary>
    public Task UnvalidateAsync(int entryNumber, int year, int documentType)
        => _api.PostAsync<object, object>($"api/v1/purchases/documents/{year}/{entryNumber}/unvalidate?documentType={documentType}", new { });

    /// <summary>
    /// Rows are addressed by their own id alone, without entry number or year.
    /// </summary>
    public Task DeleteRowAsync(int id, int documentType) => _api.SendDeleteAsync($"api/v1/purchases/rows/{id}?documentType={documentType}");

    /// <summary>
    /// Property names here become the JSON field names the server receives, under the serializer's
    /// naming policy.
    /// </summary>
    private sealed record SaveDto(int EntryNumber, int Year, DateTime Date, int SupplierId, int StoreId,
        string? SupplierInvoiceNumber, string? Comment, bool VatExempt, int DocumentType, List<HyrjaRow> Rows);
    private sealed record SaveResponseDto(int EntryNumber, int Year, List<HyrjaRow> Rows);
    private sealed record ValidateDto(decimal InvoiceValue, int? PaymentMethodId, decimal Paid, bool UpdatePrices);
    private sealed record PaymentDto(int PaymentMethodId, decimal Paid);
    /// <summary>
    /// EntryNumber is nullable so the server can report that no duplicate exists.
    /// </summary>
    private sealed record DuplicateDto(int? EntryNumber);
}
