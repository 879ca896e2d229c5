/*
 * Wraps the expense endpoints of the authenticated API client: lookups, the next document number,
 * row queries by date range and store, creating types and partners, and a batch save. Every call
 * goes through the one injected client. Null responses are replaced by defaults: empty lists, 1
 * for document numbers and 0 for new ids. Only SaveAsync catches ApiRequestException; the other
 * methods have no catch, so client exceptions reach their callers.
 */
using System.Net.Http.Json;
using Bribefen.Domain.Models;

namespace Bribefen.WPF.Services;

public sealed class ExpenseApiService(AuthenticatedApiClient api)
{
    public bool Enabled => api.Enabled;

    public Task<List<LookupItem>> GetExpenseTypesAsync(int shopId) => this.GetLookupAsync($"api/v1/expenses/types?storeId={shopId}");

    public Task<List<LookupItem>> GetPartnersAsync() => this.GetLookupAsync("api/v1/expenses/partners");

    public Task<List<LookupItem>> GetPaymentMethodsAsync() => this.GetLookupAsync("api/v1/expenses/payment-methods");

    public async Task<int> GetNextDocumentNumberAsync()
    {
        var result = await api.GetAsync<NextNumberDto>("api/v1/expenses/next-number");
        // A null response falls back to 1, so numbering starts at the first document.
        return result?.DocumentNumber ?? 1;
    }

    public async Task<List<ExpenseRow>> GetRowsAsync(DateTime from, DateTime to, int shopId)
    {
        // Both bounds are formatted as year-month-day only, so any time of day is dropped from the
        // query.
        var query = $"api/v1/expenses?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}&storeId={shopId}";
        return await api.GetAsync<List<ExpenseRow>>(query) ?? [];
    }

    public async Task<int> AddExpenseTypeAsync(string name, int shopId)
    {
        var result = await api.PostAsync<LookupCreateDto, LookupDto>("api/v1/expenses/types", new LookupCreateDto(name, shopId));
        // 0 is returned when the response is null.
        return result?.Id ?? 0;
    }

    public async Task<int> AddPartnerAsync(string name)
    {
        // Partners are not tied to a store, so 0 is sent as the store id.
        var result = await api.PostAsync<LookupCreateDto, LookupDto>("api/v1/expenses/partners", new LookupCreateDto(name, 0));
        return result?.Id ?? 0;
    }

    /// <summary>
    /// Sends changed rows and the ids to delete in one request, then returns the server's next
    /// document number for the caller to continue with.
    /// </summary>
    public async Task<(bool Success, string ErrorMessage, int NextDocumentNumber)> SaveAsync(IReadOnlyCollection<ExpenseRow> rows, IReadOnlyCollection<int> deletedIds, int shopId)
    {
        try
        {
            var result = await api.PostAsync<SaveRequestDto, SaveResponseDto>("api/v1/expenses", new SaveRequestDto(shopId, rows, deletedIds));
            return (true, "", result?.NextDocumentNumber ?? 1);
        }
        catch (ApiRequestException ex)
        {
            // An API error becomes a failed tuple carrying the exception message, and the number
            // falls back to 1.
            return (false, ex.Message, 1);
        }
    }

    private async Task<List<LookupItem>> GetLookupAsync(string path)
    {
        // Deserialises straight into LookupItem, unlike the metadata service, which maps through a
        // DTO first.
        return await api.GetAsync<List<LookupItem>>(path) ?? [];
    }

    private sealed record NextNumberDto(int DocumentNumber);
    private sealed record LookupDto(int Id, string Name);
    private sealed record LookupCreateDto(string Name, int StoreId);
    private sealed record SaveResponseDto(int NextDocumentNumber);
    private sealed record SaveRequestDto(int StoreId, IReadOnlyCollection<ExpenseRow> Rows, IReadOnlyCollection<int> DeletedIds);
}
