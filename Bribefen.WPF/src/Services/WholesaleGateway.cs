/*
 * Routes each sales-invoice data call either to WholesaleApiService or to WholesaleRepository,
 * based on Online, which is read from the remote service on every call. Most calls pass their
 * arguments straight through to the chosen side. The exceptions are validating and unvalidating:
 * the local side reports their outcome as an (Ok, Error) tuple, while the remote side returns a
 * plain Task. RemoteAsync adapts the remote side to the same tuple, so callers handle both paths
 * alike.
 */
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;

namespace Bribefen.WPF.Services;

/// <summary>
/// The sales-invoice screen's data calls. Each call picks the remote service when Online,
/// otherwise the local repository.
/// </summary>
public sealed class WholesaleGateway
{
    private readonly WholesaleRepository _local;
    private readonly WholesaleApiService _remote;

    public WholesaleGateway(WholesaleRepository local, WholesaleApiService remote)
    {
        _local = local;
        _remote = remote;
    }

    /// <summary>
    /// Evaluated on every call, so switching the client changes the path of later calls only.
    /// </summary>
    public bool Online => _remote.Enabled;

    /// <summary>
    /// With the defaults, both sides get an empty search text, a null year and a limit of 300.
    /// </summary>
    public Task<List<DaljaDocumentHeader>> GetDocumentsAsync(int dyqani, int lloji, bool onlyUnvalidated,
        string search = "", int? year = null, int limit = 300) =>
        Online ? _remote.GetDocumentsAsync(dyqani, lloji, onlyUnvalidated, search, year, limit)
               : _local.GetDocumentsAsync(dyqani, lloji, onlyUnvalidated, search, year, limit);

    public Task<DaljaDocument?> LoadDocumentAsync(int nr, int viti, int dyqani, int lloji) =>
        Online ? _remote.LoadDocumentAsync(nr, viti, dyqani, lloji) : _local.LoadDocumentAsync(nr, viti, dyqani, lloji);

    public Task<decimal> GetStockAsync(int idn, int dyqani) =>
        Online ? _remote.GetStockAsync(idn, dyqani) : _local.GetStockAsync(idn, dyqani);

    public Task<decimal> GetLastPriceAsync(int idn, int bleresiId, int lloji) =>
        Online ? _remote.GetLastPriceAsync(idn, bleresiId, lloji) : _local.GetLastPriceAsync(idn, bleresiId, lloji);

    public Task<decimal> GetLastDiscountAsync(int idn, int bleresiId, int lloji) =>
        Online ? _remote.GetLastDiscountAsync(idn, bleresiId, lloji) : _local.GetLastDiscountAsync(idn, bleresiId, lloji);

    /// <summary>
    /// Both sides return the number the draft was saved under.
    /// </summary>
    public Task<int> SaveDraftAsync(int nr, int viti, DateTime data, int dyqani, int lloji, int? bleresiId, int menyra,
        decimal paguar, int agjentiId, string komenti, List<KasaLinjaShitjes> lines, string logedBy) =>
        Online ? _remote.SaveDraftAsync(nr, viti, data, dyqani, lloji, bleresiId, menyra, paguar, agjentiId, komenti, lines, logedBy)
               : _local.SaveDraftAsync(nr, viti, data, dyqani, lloji, bleresiId, menyra, paguar, agjentiId, komenti, lines, logedBy);

    /// <summary>
    /// The remote call is passed as a lambda, so it starts inside RemoteAsync's try and an
    /// ApiRequestException becomes (false, message) instead of escaping.
    /// </summary>
    public Task<(bool Ok, string Error)> ValidateAsync(int nr, int viti, int dyqani, int lloji, int? bleresiId,
        DateTime data, int menyra, decimal paguar, int agjentiId, string komenti) =>
        Online ? RemoteAsync(() => _remote.ValidateAsync(nr, viti, dyqani, lloji, bleresiId, data, menyra, paguar, agjentiId, komenti))
               : _local.ValidateAsync(nr, viti, dyqani, lloji, bleresiId, data, menyra, paguar, agjentiId, komenti);

    /// <summary>
    /// Same adaptation as ValidateAsync, so both paths return the same tuple shape.
    /// </summary>
    public Task<(bool Ok, string Error)> UnvalidateAsync(int nr, int viti, int dyqani, int lloji) =>
        Online ? RemoteAsync(() => _remote.UnvalidateAsync(nr, viti, dyqani, lloji))
               : _local.UnvalidateAsync(nr, viti, dyqani, lloji);

    public Task<CompanyInfo> GetCompanyInfoAsync() =>
        Online ? _remote.GetCompanyInfoAsync() : _local.GetCompanyInfoAsync();

    public Task<string> GetBuyerPlaceAsync(int buyerId) =>
        Online ? _remote.GetBuyerPlaceAsync(buyerId) : _local.GetBuyerPlaceAsync(buyerId);

    /// <summary>
    /// Only ApiRequestException is turned into a (false, message) result, as the local side
    /// reports failures; any other exception reaches the caller.
    /// </summary>
    private static async Task<(bool Ok, string Error)> RemoteAsync(Func<Task> call)
    {
        // The try covers both starting the call and awaiting it.
        try
        {
            await call();
            // Success carries an empty error text, matching the local side's shape.
            return (true, "");
        }
        catch (ApiRequestException ex)
        {
            // The exception's message becomes the Error text the screen shows.
            return (false, ex.Message);
        }
    }
}
