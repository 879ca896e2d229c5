namespace Bribefen.WPF.Services;

/// <summary>
/// The signed-in online session, kept in memory and, when remembered, in the encrypted session file.
/// </summary>
public sealed record ApiSession(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    string TenantCode,
    int OperatoriId,
    int DyqaniId,
    string OperatorName,
    string StoreName,
    int Role);

/// <summary>Outcome of a sign-in; Message says why it failed.</summary>
public sealed record AuthenticationResult(bool Succeeded, string Message);
