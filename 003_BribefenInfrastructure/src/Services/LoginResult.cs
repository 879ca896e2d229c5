namespace Bribefen.Infrastructure.Services;

/// <summary>
/// Outcome of a local sign-in. AuthService and its callers name the same outcomes differently,
/// so each pair shares one value.
/// </summary>
public enum LoginResult
{
    OK,
    Success = OK,
    UserNotFound,
    OperatorNotFound = UserNotFound,
    Inactive,
    Disabled = Inactive,
    WrongPassword
}
