/*
 * Sends each expense read, lookup insert and save either to the remote API service or to the local
 * repository. The choice is made per call from the remote service's Enabled flag, so no other
 * state is kept besides the two injected stores. Only saving adds logic of its own, building its
 * result tuple on the local path.
 */
using Bribefen.Infrastructure.Repositories;

namespace Bribefen.WPF.Services;

public sealed class ExpenseGateway
{
    private readonly ExpenseRepository _local;
    private readonly ExpenseApiService _remote;

    public ExpenseGateway(ExpenseRepository local, ExpenseApiService remote)
    {
        _local = local;
        _remote = remote;
    }

    /// <summary>
    /// Read fresh on every call, so a change to Enabled takes effect on the next call, and a
    /// sequence such as reading a document number and then saving can touch different stores.
    /// </summary>
    public bool Online => _remote.Enabled;

    public Task<List<Bribefen.Domain.Models.LookupItem>> GetExpenseTypesAsync(int shopId) =>
        Online ? _remote.GetExpenseTypesAsync(shopId) : _local.GetExpenseTypesAsync(shopId);

    public Task<List<Bribefen.Domain.Models.LookupItem>> GetPartnersAsync() =>
        Online ? _remote.GetPartnersAsync() : _local.GetPartnersAsync();

    public Task<List<Bribefen.Domain.Models.LookupItem>> GetPaymentMethodsAsync() =>
        Online ? _remote.GetPaymentMethodsAsync() : _local.GetPaymentMethodsAsync();

    public Task<int> GetNextDocumentNumberAsync() =>
        Online ? _remote.GetNextDocumentNumberAsync() : _local.GetNextDocumentNumberAsync();

    public Task<List<Bribefen.Domain.Models.ExpenseRow>> GetRowsAsync(DateTime from, DateTime to, int shopId) =>
        Online ? _remote.GetRowsAsync(from, to, shopId) : _local.GetRowsAsync(from, to, shopId);

    public Task<int> AddExpenseTypeAsync(string name, int shopId) =>
        Online ? _remote.AddExpenseTypeAsync(name, shopId) : _local.AddExpenseTypeAsync(name, shopId);

    public Task<int> AddPartnerAsync(string name) =>
        Online ? _remote.AddPartnerAsync(name) : _local.AddPartnerAsync(name);

    /// <summary>
    /// The remote path returns its tuple unchanged; shopId is used only there, as the local save
    /// takes no shop.
    /// </summary>
    public async Task<(bool success, string message, int nextDocumentNumber)> SaveAsync(
        IReadOnlyCollection<Bribefen.Domain.Models.ExpenseRow> rows,
        IReadOnlyCollection<int> deletedIds,
        int shopId)
    {
        if (Online)
            return await _remote.SaveAsync(rows, deletedIds, shopId);

        var local = await _local.SaveAsync(rows, deletedIds);
        // On a failed local save the returned next number is 1, not a fresh count, so callers
        // should check success before using it; on success the number is read after the save so it
        // reflects rows just written.
        var next = local.Ok ? await _local.GetNextDocumentNumberAsync() : 1;
        return (local.Ok, local.Message, next);
    }
}
