/*
 * Wraps an authenticated HTTP client to search, read, create, update and activate or deactivate
 * customers through REST endpoints under api/v1/customers. Each public method builds a path, calls
 * the client, and converts between private wire records and the Bleresi model with the two Map
 * overloads. Enabled simply reports the client's own flag.
 */
using System.Net;
using System.Text.Json;
using Bribefen.Domain.Models;

namespace Bribefen.WPF.Services;

public sealed class CustomerApiService
{
    private readonly AuthenticatedApiClient api;
    public CustomerApiService(AuthenticatedApiClient api) => this.api = api;
    public bool Enabled => api.Enabled;

    public async Task<List<Bleresi>> SearchAsync(string search, bool activeOnly, CancellationToken cancellationToken = default)
    {
        // The search text is URI-escaped so spaces or '&' cannot break the query, and
        // bool.ToString gives "True" or "False", lowered here to "true" or "false".
        var path = $"api/v1/customers?search={Uri.EscapeDataString(search)}&activeOnly={activeOnly.ToString().ToLowerInvariant()}";
        // A null response body becomes an empty list, so callers get an empty result rather than
        // null.
        var rows = await api.GetAsync<List<CustomerDto>>(path, cancellationToken) ?? [];
        return rows.Select(Map).ToList();
    }

    public async Task<Bleresi?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        try
        {
            var row = await api.GetAsync<CustomerDto>($"api/v1/customers/{id}", cancellationToken);
            return row is null ? null : Map(row);
        }
        catch (ApiRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            // Only a 404 is turned into null; an ApiRequestException with any other status code
            // still propagates.
            return null;
        }
    }

    public async Task<int> InsertAsync(Bleresi customer, CancellationToken cancellationToken = default)
    {
        var created = await api.PostAsync<CustomerUpsertDto, CustomerDto>("api/v1/customers", Map(customer), cancellationToken);
        // A null response body yields 0 instead of a new id.
        return created?.Id ?? 0;
    }

    /// <summary>
    /// The id travels in the URL because the upsert record has no Id field.
    /// </summary>
    public Task UpdateAsync(Bleresi customer, CancellationToken cancellationToken = default)
        => api.PutAsync($"api/v1/customers/{customer.ID}", Map(customer), cancellationToken);

    /// <summary>
    /// The body carries just the Active flag, sent to the customer's active sub-resource.
    /// </summary>
    public Task SetActiveAsync(int id, bool active, CancellationToken cancellationToken = default)
        => api.PutAsync($"api/v1/customers/{id}/active", new ActiveStatusDto(active), cancellationToken);

    /// <summary>
    /// Copies every CustomerDto field, including the loyalty points and tier that the upsert record
    /// lacks.
    /// </summary>
    private static Bleresi Map(CustomerDto value) => new()
    {
        ID = value.Id,
        EMRI_I_KOMPANIS = value.CompanyName,
        PRONARI = value.Owner,
        nr_i_biznesit = value.BusinessNumber,
        TEL = value.Phone,
        Adresa = value.Address,
        BANKA = value.Bank,
        XHEROLLOGARIA = value.BankAccount,
        Vendi = value.CityId,
        Dyqani = value.StoreId,
        Zbritja = value.Discount,
        BonusKartela = value.LoyaltyCard,
        LoyaltyPoints = value.LoyaltyPoints,
        LoyaltyTier = value.LoyaltyTier,
        AgjentiID = value.AgentId,
        Aktiv = value.Active
    };

    /// <summary>
    /// Leaves out ID, LoyaltyPoints and LoyaltyTier, so inserts and updates never send those
    /// values.
    /// </summary>
    private static CustomerUpsertDto Map(Bleresi value) => new(
        value.EMRI_I_KOMPANIS,
        value.PRONARI,
        value.nr_i_biznesit,
        value.TEL,
        value.Adresa,
        value.BANKA,
        value.XHEROLLOGARIA,
        value.Vendi,
        value.Dyqani,
        value.Zbritja,
        value.BonusKartela,
        value.AgjentiID,
        value.Aktiv);

    private sealed record CustomerDto(
        int Id,
        string? CompanyName,
        string? Owner,
        string? BusinessNumber,
        string? Phone,
        string? Address,
        string? Bank,
        string? BankAccount,
        int CityId,
        int StoreId,
        decimal Discount,
        string? LoyaltyCard,
        decimal LoyaltyPoints,
        int LoyaltyTier,
        int AgentId,
        bool Active);

    private sealed record CustomerUpsertDto(
        string? CompanyName,
        string? Owner,
        string? BusinessNumber,
        string? Phone,
        string? Address,
        string? Bank,
        string? BankAccount,
        int CityId,
        int StoreId,
        decimal Discount,
        string? LoyaltyCard,
        int AgentId,
        bool Active);

    private sealed record ActiveStatusDto(bool Active);
}
