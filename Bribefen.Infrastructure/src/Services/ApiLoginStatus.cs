namespace Bribefen.Infrastructure.Services;

/// <summary>Outcome of an online sign-in.</summary>
public enum ApiLoginStatus
{
    Success,
    Error,
    TenantNotConfigured,
    InvalidCredentials,
    SubscriptionInactive,
    RateLimited,
    Unavailable,
    ValidationError
}
