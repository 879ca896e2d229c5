/*
 * Routes each till data call either to the server-backed SalesApiService or to the local
 * SalesRepository, based on Online, which is read from the remote service on every call. The two
 * sides are called with the same arguments in the same order, so both must keep matching
 * signatures. The gateway holds no state of its own beyond the two references, so a change in the
 * client's Enabled state takes effect from the next call on. A call that has already started stays
 * on the side it picked.
 */
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;

namespace Bribefen.WPF.Services;

/// <summary>
/// The till's data calls. Each call picks the remote service when Online, otherwise the local
/// repository.
/// </summary>
public sealed class SalesGateway
{
    private readonly SalesRepository _local;
    private readonly SalesApiService _remote;

    public SalesGateway(SalesRepository local, SalesApiService remote)
    {
        _local = local;
        _remote = remote;
    }

    /// <summary>
    /// Not cached: each method checks it at the moment it is called.
    /// </summary>
    public bool Online => _remote.Enabled;

    public Task<int> GetNextNrFaturesAsync(int dyqani, int viti) =>
        Online ? _remote.GetNextNrFaturesAsync(dyqani, viti) : _local.GetNextNrFaturesAsync(dyqani, viti);

    public Task<Artikulli?> GetByBarcodeAsync(string barkod, int dyqani) =>
        Online ? _remote.GetByBarcodeAsync(barkod, dyqani) : _local.GetByBarcodeAsync(barkod, dyqani);

    public Task<List<Artikulli>> SearchForPosAsync(string q, int dyqani) =>
        Online ? _remote.SearchForPosAsync(q, dyqani) : _local.SearchForPosAsync(q, dyqani);

    /// <summary>
    /// On the remote side a failed warm-up is swallowed; the local side's behavior is its own.
    /// </summary>
    public Task WarmUpAsync(int dyqani) =>
        Online ? _remote.WarmUpAsync(dyqani) : _local.WarmUpAsync(dyqani);

    /// <summary>
    /// The remote method has a different name from the local one but the same result type.
    /// </summary>
    public Task<List<LookupItem>> GetMenyratPageses() =>
        Online ? _remote.GetPaymentMethodsAsync() : _local.GetMenyratPageses();

    public Task<List<ParkedSaleSummary>> GetParkedSalesAsync(int dyqani) =>
        Online ? _remote.GetParkedSalesAsync(dyqani) : _local.GetParkedSalesAsync(dyqani);

    public Task<int> GetParkedSalesCountAsync(int dyqani) =>
        Online ? _remote.GetParkedSalesCountAsync(dyqani) : _local.GetParkedSalesCountAsync(dyqani);

    public Task<List<ParkedSaleCart>> GetParkedSaleCartsAsync(IEnumerable<Guid> parkedSaleIds, int dyqani) =>
        Online ? _remote.GetParkedSaleCartsAsync(parkedSaleIds, dyqani) : _local.GetParkedSaleCartsAsync(parkedSaleIds, dyqani);

    /// <summary>
    /// sourceParkedSaleIds defaults to null; the remote side turns null into an empty list before
    /// sending.
    /// </summary>
    public Task<Guid> ParkSaleAsync(int dyqani, int operatoriId, string operatori, int? bleresiId, string bleresiEmri,
        DateTime data, decimal lirimi, List<KasaLinjaShitjes> lines, IReadOnlyCollection<Guid>? sourceParkedSaleIds = null) =>
        Online
            ? _remote.ParkSaleAsync(dyqani, operatoriId, operatori, bleresiId, bleresiEmri, data, lirimi, lines, sourceParkedSaleIds)
            : _local.ParkSaleAsync(dyqani, operatoriId, operatori, bleresiId, bleresiEmri, data, lirimi, lines, sourceParkedSaleIds);

    /// <summary>
    /// Both sides return the number the sale was stored under, which callers should use instead of
    /// nrFatures.
    /// </summary>
    public Task<int> SaveSaleAsync(int nrFatures, int viti, DateTime data, int dyqani, int? bleresiId, decimal lirimi,
        int menyraPageses, bool isFiscal, decimal kesh, List<KasaLinjaShitjes> lines, string logedBy,
        IReadOnlyCollection<Guid>? sourceParkedSaleIds = null) =>
        Online
            ? _remote.SaveSaleAsync(nrFatures, viti, data, dyqani, bleresiId, lirimi, menyraPageses, isFiscal, kesh, lines, logedBy, sourceParkedSaleIds)
            : _local.SaveSaleAsync(nrFatures, viti, data, dyqani, bleresiId, lirimi, menyraPageses, isFiscal, kesh, lines, logedBy, sourceParkedSaleIds);
}
