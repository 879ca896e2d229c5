/*
 * Moves store records between the desktop model and a remote "api/v1/stores" resource through the
 * injected API client. Reads turn each returned StoreDto into a DyqaniModel. Writes turn the model
 * into an upsert record that carries no ID. Enabled mirrors the client's own flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bribefen.Infrastructure.Repositories;

namespace Bribefen.WPF.Services
{
    public sealed class StoreApiService
    {
        private readonly AuthenticatedApiClient _api;

        public StoreApiService(AuthenticatedApiClient api)
        {
            _api = api;
        }

        public bool Enabled => _api.Enabled;

        public async Task<List<DyqaniModel>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            // A null response becomes an empty list, so callers get an empty result rather than
            // null.
            var rows = await _api.GetAsync<List<StoreDto>>("api/v1/stores", cancellationToken) ?? new List<StoreDto>();
            return rows.Select(Map).ToList();
        }

        public async Task<int> InsertAsync(DyqaniModel store, CancellationToken cancellationToken = default)
        {
            var created = await _api.PostAsync<StoreUpsertDto, StoreDto>("api/v1/stores", Map(store), cancellationToken);
            // Yields 0 when the POST returns no body, so callers must treat 0 as "no ID assigned".
            return created?.Id ?? 0;
        }

        /// <summary>
        /// The store's ID travels only in the URL, because the request body has no ID field.
        /// </summary>
        public Task UpdateAsync(DyqaniModel store, CancellationToken cancellationToken = default)
            => _api.PutAsync($"api/v1/stores/{store.ID}", Map(store), cancellationToken);

        private static DyqaniModel Map(StoreDto store) => new()
        {
            ID = store.Id,
            DYQANI = store.Name,
            VENDI = store.City,
            ADRESA = store.Address,
            Statusi = store.Active,
            Projekt = store.IsProject
        };

        /// <summary>
        /// These positional arguments must stay in the record's field order, or values land in the
        /// wrong fields.
        /// </summary>
        private static StoreUpsertDto Map(DyqaniModel store)
            => new(store.DYQANI, store.VENDI, store.ADRESA, store.Statusi, store.Projekt);

        private sealed record StoreDto(
            int Id,
            string Name,
            string City,
            string Address,
            bool Active,
            bool IsProject);

        private sealed record StoreUpsertDto(
            string Name,
            string City,
            string Address,
            bool Active,
            bool IsProject);
    }
}
