/*
 * Sends each stock-entry operation either to the remote API service or to the local repository,
 * choosing per call by whether the remote service is enabled. Most reads, row deletion and saves
 * pass their arguments straight through, but company info always comes from the local repository.
 * Remote validation and unvalidation turn an ApiRequestException into a failed (Ok, Message)
 * tuple, the same shape the local repository returns. Local saves number a new document and copy
 * the header values onto every row before storing it.
 */
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;

namespace Bribefen.WPF.Services;

public sealed class StockEntryGateway
{
    private readonly StockEntryRepository _local;
    private readonly StockEntryApiService _remote;

    public StockEntryGateway(StockEntryRepository local, StockEntryApiService remote)
    {
        _local = local;
        _remote = remote;
    }

    /// <summary>
    /// Read again on every call, so a change in the remote service's Enabled value applies to the
    /// next operation.
    /// </summary>
    public bool Online => _remote.Enabled;

    public Task<List<HyrjaDraftHeader>> GetDocumentsAsync(bool drafts, string? search, int? year, int limit, int type) =>
        Online ? _remote.GetDocumentsAsync(drafts, search, year, limit, type) : _local.GetDocumentsAsync(drafts, search, year, limit, type);

    public Task<List<HyrjaDraftHeader>> FindValidatedDocumentsAsync(string? query, int viti = 0, int furnitorId = 0, int documentType = StockEntryRepository.DomesticPurchaseType) =>
        Online ? _remote.FindValidatedDocumentsAsync(query, viti, furnitorId, documentType) : _local.FindValidatedDocumentsAsync(query, viti, furnitorId, documentType);

    public Task<List<HyrjaRow>> GetRowsAsync(int entry, int year, int type) =>
        Online ? _remote.GetRowsAsync(entry, year, type) : _local.GetRowsAsync(entry, year, type);

    public Task<List<LookupItem>> GetPaymentMethodsAsync() =>
        Online ? _remote.GetPaymentMethodsAsync() : _local.GetPaymentMethodsAsync();

    public Task<PurchasePaymentInfo> GetDocumentPaymentAsync(int entry, int year, int type) =>
        Online ? _remote.GetDocumentPaymentAsync(entry, year, type) : _local.GetDocumentPaymentAsync(entry, year, type);

    public Task<int?> FindDuplicateSupplierInvoiceAsync(string? invoice, int supplier, int entry, int year, int type) =>
        Online ? _remote.FindDuplicateSupplierInvoiceAsync(invoice, supplier, entry, year, type) : _local.FindDuplicateSupplierInvoiceAsync(invoice, supplier, entry, year, type);

    public Task DeleteRowAsync(int id, int type) =>
        Online ? _remote.DeleteRowAsync(id, type) : _local.DeleteRowAsync(id, type);

    /// <summary>
    /// There is no remote branch here, so company info is read locally even when the gateway is
    /// online.
    /// </summary>
    public Task<CompanyInfo?> GetCompanyInfoAsync() => _local.GetCompanyInfoAsync();

    /// <summary>
    /// The remote path receives only entry, year, type, value, payment, paid and updatePrices, so
    /// store, supplier and date matter only to local validation.
    /// </summary>
    public Task<(bool Ok, string Message)> ValidateAsync(int entry, int year, int store, int supplier, DateTime date, decimal value, int? payment, decimal paid, bool updatePrices, int type) =>
        Online
            ? ValidateRemoteAsync(entry, year, type, value, payment, paid, updatePrices)
            : _local.ValidateAsync(entry, year, store, supplier, date, value, payment, paid, updatePrices, type);

    public Task<(bool Ok, string Message)> UnvalidateAsync(int entry, int year, int store, int type) =>
        Online
            ? UnvalidateRemoteAsync(entry, year, type)
            : _local.UnvalidateAsync(entry, year, store, type);

    public async Task<PurchaseSaveClientResult> SaveAsync(int entry, int year, DateTime date, int supplier, int store, string? invoice, string? comment, bool vatExempt, int type, List<HyrjaRow> rows)
    {
        if (Online)
        {
            return await _remote.SaveAsync(entry, year, date, supplier, store, invoice, comment, vatExempt, type, rows);
        }

        // Zero marks a new document, so the next entry number for this year and type is fetched
        // before any row is written, and every row shares it.
        if (entry == 0)
        {
            entry = await _local.GetNextNrHyrjesAsync(year, type);
        }

        // Each row's header fields are overwritten in place, so all rows end up with the
        // document's supplier, store, date and invoice whatever they held before.
        foreach (var row in rows)
        {
            row.FURNITORI = supplier;
            row.NR_I_HYRJES = entry;
            row.VITI = year;
            row.DATA = date;
            row.Dyqani = store;
            row.NR_I_FATURES = invoice;
            row.Komenti = comment;
            row.HyrjePerjashtuar = vatExempt;
            row.LlojiDokumentit = type;
            // A zero ID marks a row not yet stored; the ID returned by the insert is written back
            // so a later save updates the row instead of inserting it again. An insert that
            // returns 0 stored nothing, so the save is reported as failed.
            if (row.ID == 0)
            {
                row.ID = await _local.InsertRowAsync(row);
                // Rows stored before this one stay stored, and the rows after it are skipped.
                if (row.ID == 0) return new PurchaseSaveClientResult(false, "Rreshti nuk u ruajt.", entry, year, rows);
            }
            else
            {
                await _local.UpdateRowAsync(row);
            }
        }

        // The returned list is the caller's own list, whose rows now hold their stored IDs and the
        // entry number that was used.
        return new PurchaseSaveClientResult(true, "", entry, year, rows);
    }

    /// <summary>
    /// Only ApiRequestException becomes a failed result, and its message is passed on; any other
    /// exception propagates to the caller.
    /// </summary>
    private async Task<(bool Ok, string Message)> ValidateRemoteAsync(int entry, int year, int type, decimal value, int? payment, decimal paid, bool updatePrices)
    {
        try
        {
            await _remote.ValidateAsync(entry, year, type, value, payment, paid, updatePrices);
            return (true, "");
        }
        catch (ApiRequestException ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Follows the same pattern as remote validation: success gives an empty message, and an
    /// ApiRequestException gives its message.
    /// </summary>
    private async Task<(bool Ok, string Message)> UnvalidateRemoteAsync(int entry, int year, int type)
    {
        try
        {
            await _remote.UnvalidateAsync(entry, year, type);
            return (true, "");
        }
        catch (ApiRequestException ex)
        {
            return (false, ex.Message);
        }
    }
}
