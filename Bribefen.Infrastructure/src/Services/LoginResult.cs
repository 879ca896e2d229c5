namespace Bribefen.Infrastructure.Services;

/// <summary>Outcome of a local sign-in.</summary>
public enum LoginResult
{
    Success,
    UserNotFound,
    Inactive,
    WrongPassword
}
