/*
 * Stores and reads back a scanned invoice as JSON, keyed by a supplier id and a file hash. A read
 * that fails is logged and returned as a miss (null). A write or delete that fails is logged and
 * rethrown to the caller. Each write stamps the current session user's Emri into UpdatedBy, and
 * also into CreatedBy when a new row is inserted.
 */
using System.Text.Json;
using Serilog;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Database;
using Bribefen.Application.Session;

namespace Bribefen.Infrastructure.Repositories;

public sealed class InvoiceImportCacheRepository
{
    private readonly DbContext _db;

    public InvoiceImportCacheRepository(DbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns null without querying when supplierId is 0 or negative, or the hash is blank. If
    /// several rows share the pair, the highest ID wins.
    /// </summary>
    public async Task<ScannedInvoice?> GetByFileHashAsync(int supplierId, string fileHash)
    {
        if (supplierId <= 0 || string.IsNullOrWhiteSpace(fileHash))
            return null;

        try
        {
            var json = await _db.ExecuteScalarAsync<string?>(
                "SELECT TOP 1 InvoiceJson FROM InvoiceImportCache WHERE SupplierId=@supplierId AND FileHash=@fileHash ORDER BY ID DESC",
                new { supplierId, fileHash });
            // A null or blank column reads as a miss. JSON that fails to deserialize throws, and
            // the catch below turns that into null as well.
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<ScannedInvoice>(json);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InvoiceImportCacheRepository.GetByFileHashAsync");
            return null;
        }
    }

    /// <summary>
    /// The invoice must be non-null, because InvoiceNumber is read while the parameters are built.
    /// A null invoice throws inside the try, so it is logged and rethrown. An invalid key returns
    /// silently.
    /// </summary>
    public async Task UpsertAsync(int supplierId, string fileHash, string fileName, ScannedInvoice invoice)
    {
        if (supplierId <= 0 || string.IsNullOrWhiteSpace(fileHash))
            return;

        try
        {
            // The existence check and the update or insert run as one batch. The update rewrites
            // every row that matches the supplier and hash pair.
            await _db.ExecuteAsync(
                "IF EXISTS (SELECT 1 FROM InvoiceImportCache WHERE SupplierId=@SupplierId AND FileHash=@FileHash) " +
                "BEGIN " +
                "  UPDATE InvoiceImportCache SET " +
                "    FileName=@FileName, InvoiceNumber=@InvoiceNumber, InvoiceJson=@InvoiceJson, " +
                "    UpdatedAt=GETDATE(), UpdatedBy=@UpdatedBy " +
                "  WHERE SupplierId=@SupplierId AND FileHash=@FileHash " +
                "END ELSE BEGIN " +
                "  INSERT INTO InvoiceImportCache " +
                "    (SupplierId, FileHash, FileName, InvoiceNumber, InvoiceJson, CreatedBy, UpdatedBy) " +
                "  VALUES " +
                "    (@SupplierId, @FileHash, @FileName, @InvoiceNumber, @InvoiceJson, @UpdatedBy, @UpdatedBy) " +
                "END",
                new
                {
                    SupplierId = supplierId,
                    FileHash = fileHash,
                    FileName = fileName,
                    InvoiceNumber = invoice.InvoiceNumber,
                    InvoiceJson = JsonSerializer.Serialize(invoice),
                    UpdatedBy = UserSession.Current.Emri
                });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InvoiceImportCacheRepository.UpsertAsync");
            throw;
        }
    }

    /// <summary>
    /// Removes every cached invoice for the supplier. An id of 0 or less is a no-op.
    /// </summary>
    public async Task DeleteForSupplierAsync(int supplierId)
    {
        if (supplierId <= 0)
            return;

        try
        {
            await _db.ExecuteAsync("DELETE FROM InvoiceImportCache WHERE SupplierId=@supplierId", new { supplierId });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InvoiceImportCacheRepository.DeleteForSupplierAsync");
            throw;
        }
    }
}
