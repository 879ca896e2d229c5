using Bribefen.Domain.Models;

namespace Bribefen.WPF.Services;

/// <summary>
/// Outcome of saving a purchase document: the number and year it was saved under and its rows as
/// stored (new rows carry their IDs).
/// </summary>
public sealed record PurchaseSaveClientResult(
    bool Ok,
    string Message,
    int EntryNumber,
    int Year,
    IReadOnlyList<HyrjaRow> Rows);
