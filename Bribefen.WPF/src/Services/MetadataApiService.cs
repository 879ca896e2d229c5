/*
 * Loads and creates the product metadata lookups (groups, units, VAT rates, generic names,
 * classifiers and product types) through the authenticated API client. Each public method supplies
 * only an endpoint path and passes its optional cancellation token to one of two private helpers.
 * Reads map the server's Id/Name pairs into LookupItem objects. Creates post just a name and
 * return the new id. A null response becomes an empty list or 0. VAT rates and product types have
 * read methods only.
 */
using Bribefen.Domain.Models;

namespace Bribefen.WPF.Services;

public sealed class MetadataApiService(AuthenticatedApiClient api)
{
    public bool Enabled => api.Enabled;

    public Task<List<LookupItem>> GetGrupetAsync(CancellationToken cancellationToken = default) => this.GetLookupAsync("api/v1/metadata/groups", cancellationToken);

    public Task<List<LookupItem>> GetNjesiteAsync(CancellationToken cancellationToken = default) => this.GetLookupAsync("api/v1/metadata/units", cancellationToken);

    public Task<List<LookupItem>> GetTVSHAsync(CancellationToken cancellationToken = default) => this.GetLookupAsync("api/v1/metadata/vat-rates", cancellationToken);

    public Task<List<LookupItem>> GetGjenerikAsync(CancellationToken cancellationToken = default) => this.GetLookupAsync("api/v1/metadata/generic-names", cancellationToken);

    public Task<List<LookupItem>> GetKlasifikatoriAsync(CancellationToken cancellationToken = default) => this.GetLookupAsync("api/v1/metadata/classifiers", cancellationToken);

    public Task<List<LookupItem>> GetLlojeteArtikujveAsync(CancellationToken cancellationToken = default) => this.GetLookupAsync("api/v1/metadata/product-types", cancellationToken);

    public Task<int> AddGrupiAsync(string name, CancellationToken cancellationToken = default) => this.AddLookupAsync("api/v1/metadata/groups", name, cancellationToken);

    public Task<int> AddNjesiaAsync(string name, CancellationToken cancellationToken = default) => this.AddLookupAsync("api/v1/metadata/units", name, cancellationToken);

    /// <summary>
    /// Klasifikatori1 posts to the generic-names endpoint and Klasifikatori2 to the classifiers
    /// endpoint, matching GetGjenerikAsync and GetKlasifikatoriAsync respectively.
    /// </summary>
    public Task<int> AddKlasifikatori1Async(string name, CancellationToken cancellationToken = default) => this.AddLookupAsync("api/v1/metadata/generic-names", name, cancellationToken);

    public Task<int> AddKlasifikatori2Async(string name, CancellationToken cancellationToken = default) => this.AddLookupAsync("api/v1/metadata/classifiers", name, cancellationToken);

    private async Task<List<LookupItem>> GetLookupAsync(string path, CancellationToken cancellationToken)
    {
        // A null response becomes an empty list, so the mapping below always runs.
        var rows = await api.GetAsync<List<LookupDto>>(path, cancellationToken) ?? [];
        // Server fields Id and Name are copied to the LookupItem properties ID and Emri; no other
        // LookupItem properties are set here.
        return rows.Select(row => new LookupItem { ID = row.Id, Emri = row.Name }).ToList();
    }

    private async Task<int> AddLookupAsync(string path, string name, CancellationToken cancellationToken)
    {
        // Only the name is posted. Unlike the expense lookups, no store id is sent, so these
        // lookups are not scoped to a store.
        var result = await api.PostAsync<LookupCreateDto, LookupDto>(path, new LookupCreateDto(name), cancellationToken);
        // 0 is returned when the response is null.
        return result?.Id ?? 0;
    }

    /// <summary>
    /// These private DTOs carry the API's JSON shape and stay hidden from callers, who only see
    /// LookupItem and ids.
    /// </summary>
    private sealed record LookupDto(int Id, string Name);
    private sealed record LookupCreateDto(string Name);
}
