/*
 * Moves supplier records between the app's Furnitori model and a REST API under api/v1/suppliers,
 * using the injected AuthenticatedApiClient for every call. Each public method builds a route,
 * maps the Furnitori to or from a private record type, and hands the request to the client.
 * Enabled simply reports the client's flag.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Bribefen.Domain.Models;

namespace Bribefen.WPF.Services;

public sealed class SupplierApiService
{
    private readonly AuthenticatedApiClient _api;

    public SupplierApiService(AuthenticatedApiClient api) => _api = api;
    public bool Enabled => _api.Enabled;

    public async Task<List<Furnitori>> SearchAsync(string search, bool activeOnly, CancellationToken cancellationToken = default)
    {
        // Uri.EscapeDataString keeps spaces or "&" in the search text from breaking the query, and
        // throws on a null search. The boolean is lowercased because ToString gives "True" or
        // "False".
        var route = $"api/v1/suppliers?search={Uri.EscapeDataString(search)}&activeOnly={activeOnly.ToString().ToLowerInvariant()}";
        // A null body becomes an empty list, so callers get an empty result rather than null.
        var response = await _api.GetAsync<List<SupplierDto>>(route, cancellationToken) ?? [];
        return response.Select(Map).ToList();
    }

    /// <summary>
    /// Gives back the Id the server assigned, or 0 if the client returns null.
    /// </summary>
    public async Task<int> InsertAsync(Furnitori supplier, CancellationToken cancellationToken = default)
        => (await _api.PostAsync<SupplierUpsertDto, SupplierDto>("api/v1/suppliers", Map(supplier), cancellationToken))?.Id ?? 0;

    /// <summary>
    /// The Id goes only in the route, because the upsert body has no Id field.
    /// </summary>
    public Task UpdateAsync(Furnitori supplier, CancellationToken cancellationToken = default)
        => _api.PutAsync($"api/v1/suppliers/{supplier.ID}", Map(supplier), cancellationToken);

    public Task SetActiveAsync(int id, bool active, CancellationToken cancellationToken = default)
        => _api.PutAsync($"api/v1/suppliers/{id}/active", new ActiveStatusDto(active), cancellationToken);

    private static Furnitori Map(SupplierDto value) => new()
    {
        ID = value.Id,
        EMRI_I_KOMPANIS = value.CompanyName,
        PRONARI = value.Owner,
        nr_i_biznesit = value.BusinessNumber,
        NRF = value.FiscalNumber,
        FJTVSH = value.OutsideVat ? "1" : "0",
        NRTVSH = value.VatNumber,
        BANKA = value.Bank,
        XHEROLLOGARIA = value.BankAccount,
        TEL = value.Phone,
        ADRESA = value.Address,
        Vendi = value.City,
        Aktiv = value.Active,
    };

    /// <summary>
    /// FJTVSH counts as true only for "1", "True" or "true". Anything else, including null, maps to
    /// false, so "1" becomes true and comes back as "1".
    /// </summary>
    private static SupplierUpsertDto Map(Furnitori value)
        => new(value.EMRI_I_KOMPANIS, value.PRONARI, value.nr_i_biznesit, value.NRF,
            value.FJTVSH is "1" or "True" or "true", value.NRTVSH, value.BANKA, value.XHEROLLOGARIA,
            value.TEL, value.ADRESA, value.Vendi, value.Aktiv);

    private sealed record SupplierDto(int Id, string CompanyName, string Owner, string BusinessNumber,
        string FiscalNumber, bool OutsideVat, string VatNumber, string Bank, string BankAccount,
        string Phone, string Address, string City, bool Active);

    private sealed record SupplierUpsertDto(string CompanyName, string Owner, string BusinessNumber, string FiscalNumber,
        bool OutsideVat, string VatNumber, string Bank, string BankAccount, string Phone, string Address, string City, bool Active);

    private sealed record ActiveStatusDto(bool Active);
}
