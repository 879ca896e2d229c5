/*
 * Immutable records describing an API login: the token and its expiry, operator and store fields,
 * a status wrapper, and a store choice.
 */
namespace Bribefen.Infrastructure.Services;

public sealed record ApiLoginResponse(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    int OperatoriId,
    string Emri,
    int DyqaniId,
    string Dyqani,
    int Roli);

/// <summary>
/// Response defaults to null and Message to empty, so a result can be built from a status alone.
/// </summary>
public sealed record ApiLoginResult(
    ApiLoginStatus Status,
    ApiLoginResponse? Response = null,
    string Message = "");

public sealed record ApiStoreOption(
    int Id,
    string Name);
