namespace Bribefen.Infrastructure.Services;

/// <summary>
/// Outcome of an online sign-in. The client and its callers name the same outcomes differently,
/// so each pair shares one value.
/// </summary>
public enum ApiLoginStatus
{
    Success,
    Error,
    TenantNotConfigured,
    UnknownTenant = TenantNotConfigured,
    InvalidCredentials,
    SubscriptionInactive,
    SubscriptionExpired = SubscriptionInactive,
    RateLimited,
    Unavailable,
    ValidationError
}
