/*
 * Keeps one free-text instruction note per supplier. A read returns an empty string rather than
 * null when the id is invalid, when no row or a NULL column exists, or when the query fails. A
 * write trims the text, then updates or inserts it. Write errors are logged and rethrown.
 */
using Serilog;
using Bribefen.Infrastructure.Database;
using Bribefen.Application.Session;

namespace Bribefen.Infrastructure.Repositories;

public sealed class InvoiceSupplierInstructionRepository
{
    private readonly DbContext _db;

    public InvoiceSupplierInstructionRepository(DbContext db)
    {
        _db = db;
    }

    public async Task<string> GetInstructionsAsync(int supplierId)
    {
        if (supplierId <= 0)
            return "";

        try
        {
            var instructions = await _db.ExecuteScalarAsync<string?>(
                "SELECT TOP 1 Instructions FROM InvoiceSupplierInstructions WHERE SupplierId=@supplierId",
                new { supplierId });
            // A missing row and a NULL column both come back as an empty string.
            return instructions ?? "";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InvoiceSupplierInstructionRepository.GetInstructionsAsync");
            return "";
        }
    }

    /// <summary>
    /// A null instructions argument throws on Trim inside the try, so it is logged and rethrown.
    /// Surrounding whitespace is dropped: "  ok " is stored as "ok", and whitespace-only text is
    /// stored as an empty string.
    /// </summary>
    public async Task UpsertInstructionsAsync(int supplierId, string instructions)
    {
        if (supplierId <= 0)
            return;

        try
        {
            await _db.ExecuteAsync(
                "IF EXISTS (SELECT 1 FROM InvoiceSupplierInstructions WHERE SupplierId=@SupplierId) " +
                "BEGIN " +
                "  UPDATE InvoiceSupplierInstructions SET " +
                "    Instructions=@Instructions, UpdatedAt=GETDATE(), UpdatedBy=@UpdatedBy " +
                "  WHERE SupplierId=@SupplierId " +
                "END ELSE BEGIN " +
                "  INSERT INTO InvoiceSupplierInstructions " +
                "    (SupplierId, Instructions, CreatedBy, UpdatedBy) " +
                "  VALUES (@SupplierId, @Instructions, @UpdatedBy, @UpdatedBy) " +
                "END",
                new
                {
                    SupplierId = supplierId,
                    Instructions = instructions.Trim(),
                    UpdatedBy = UserSession.Current.Emri
                });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InvoiceSupplierInstructionRepository.UpsertInstructionsAsync");
            throw;
        }
    }
}
