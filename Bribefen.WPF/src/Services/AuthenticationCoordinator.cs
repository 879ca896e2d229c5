/*
 * Routes a login either to the local AuthService or to the API, depending on whether API
 * authentication is enabled. Each outcome is turned into an AuthenticationResult carrying a
 * user-facing message. Only a successful API login fills the static UserSession and stores the
 * token in ApiSessionStore, which is persisted to disk only when remember is true.
 */
using Bribefen.Application.Session;
using Bribefen.Infrastructure.Services;

namespace Bribefen.WPF.Services;

public sealed class AuthenticationCoordinator
{
    public AuthenticationCoordinator(
        ApiAuthClient apiAuth, AuthService localAuth, ApiSessionStore sessionStore)
    {
        _apiAuth = apiAuth;
        _localAuth = localAuth;
        _sessionStore = sessionStore;
    }

    private readonly ApiAuthClient _apiAuth;
    private readonly AuthService _localAuth;
    private readonly ApiSessionStore _sessionStore;

    public bool UsesApi => _apiAuth.Enabled;

    public async Task<AuthenticationResult> LoginAsync(
        string username, string password, int shopId, bool remember,
        CancellationToken cancellationToken = default)
    {
        if (!UsesApi)
        {
            var local = await _localAuth.LoginAsync(username, password, shopId);
            return local switch
            {
                LoginResult.Success => new(true, ""),
                LoginResult.UserNotFound => new(false, "Operatori nuk u gjet në sistem."),
                LoginResult.WrongPassword => new(false, "Fjalëkalimi është i gabuar."),
                LoginResult.Inactive => new(false, "Llogaria është joaktive."),
                _ => new(false, "Gabim gjatë kyçjes.")
            };
        }

        var api = await _apiAuth.LoginAsync(username, password, shopId, cancellationToken);
        // A Success status that carries no response body is still treated as a failure. Its
        // message then comes from the default arm, using the server message or the generic online
        // error.
        if (api.Status != ApiLoginStatus.Success || api.Response is not { } response)
        {
            var message = api.Status switch
            {
                ApiLoginStatus.InvalidCredentials => "Operatori ose fjalëkalimi është i gabuar.",
                ApiLoginStatus.TenantNotConfigured => "Kompania nuk është konfiguruar në server.",
                ApiLoginStatus.SubscriptionInactive => "Abonimi i kompanisë nuk është aktiv.",
                ApiLoginStatus.RateLimited => "Ka shumë tentativa. Provoni përsëri pas një minute.",
                ApiLoginStatus.ValidationError => api.Message,
                _ => string.IsNullOrWhiteSpace(api.Message) ? "Gabim gjatë kyçjes online." : api.Message
            };
            return new(false, message);
        }

        UserSession.Login(response.OperatoriId, response.Emri, response.DyqaniId,
            response.Dyqani, response.Roli, "");
        // The stored tenant code comes from the auth client rather than the response. Storing
        // happens after UserSession.Login, so if the session write throws, the user session has
        // already been set.
        _sessionStore.Set(response, _apiAuth.TenantCode, remember);
        return new(true, "");
    }
}
