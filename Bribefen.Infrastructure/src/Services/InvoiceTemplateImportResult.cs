/*
 * Holds a scanned invoice with flags for whether a saved template was used or saved.
 */
using Bribefen.Domain.Models;

namespace Bribefen.Infrastructure.Services;

public sealed class InvoiceTemplateImportResult
{
    public ScannedInvoice Invoice { get; init; } = new();
    public bool UsedSavedTemplate { get; init; }
    public bool SavedTemplate { get; init; }
}
