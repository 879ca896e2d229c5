/*
 * Talks to a remote authentication API over HTTPS to list stores and to log in, sending the
 * configured tenant code as the X-Tenant-Code header on each request. The injected settings gate
 * every call: when API access is disabled or the tenant code is blank, no request is sent, so
 * stores come back empty and login returns a status directly. Login turns HTTP status codes,
 * timeouts and connection failures into ApiLoginStatus values, and ReadErrorMessageAsync supplies
 * the message text. The class owns its HttpClient, so disposing the client releases it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Bribefen.Infrastructure.Services;

public sealed class ApiAuthClient : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly ApiClientSettings _settings;

    public ApiAuthClient(ApiClientSettings settings)
    {
        _settings = settings;
        // BaseAddress always ends in "/" (ApiClientSettings adds it), so relative paths such as
        // "api/v1/auth/login" are appended to it instead of replacing its last segment; it is null
        // when disabled, but no request is sent in that case.
        _httpClient = new HttpClient
        {
            BaseAddress = settings.BaseAddress,
            Timeout = settings.Timeout
        };
    }

    public bool Enabled => _settings.Enabled;
    public string TenantCode => _settings.TenantCode;

    public async Task<IReadOnlyList<ApiStoreOption>> GetStoresAsync(
        CancellationToken cancellationToken = default)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(TenantCode))
            return [];

        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/auth/stores");
        request.Headers.Add("X-Tenant-Code", TenantCode);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // Unlike LoginAsync, this method does not catch errors: a non-success status, a network
        // failure or a timeout reaches the caller as an exception.
        response.EnsureSuccessStatusCode();
        // A JSON body of null yields an empty list instead of null.
        return await response.Content.ReadFromJsonAsync<List<ApiStoreOption>>(cancellationToken) ?? [];
    }

    public async Task<ApiLoginResult> LoginAsync(
        string username,
        string password,
        int shopId,
        CancellationToken cancellationToken = default)
    {
        // The disabled check comes first, so a disabled client reports Error even when no tenant
        // code is set.
        if (!Enabled)
            return new(ApiLoginStatus.Error, null, "API authentication is disabled.");

        if (string.IsNullOrWhiteSpace(TenantCode))
            return new(ApiLoginStatus.TenantNotConfigured, null, "Api:TenantCode is not configured.");

        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/auth/login");
        request.Headers.Add("X-Tenant-Code", TenantCode);
        // The username is trimmed but the password is sent exactly as typed.
        request.Content = JsonContent.Create(new
        {
            username = username.Trim(),
            password,
            shopId
        });

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                var login = await response.Content.ReadFromJsonAsync<ApiLoginResponse>(cancellationToken);
                // A success status without a usable access token is still reported as an Error.
                return login is null || string.IsNullOrWhiteSpace(login.AccessToken)
                    ? new ApiLoginResult(ApiLoginStatus.Error, null, "API returned an invalid login response.")
                    : new ApiLoginResult(ApiLoginStatus.Success, login, "");
            }

            var message = await ReadErrorMessageAsync(response, cancellationToken);
            // Both 400 and 404 are reported as TenantNotConfigured; any status not listed falls
            // back to Error.
            return response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => new ApiLoginResult(ApiLoginStatus.InvalidCredentials, null, message),
                HttpStatusCode.BadRequest or HttpStatusCode.NotFound => new ApiLoginResult(ApiLoginStatus.TenantNotConfigured, null, message),
                HttpStatusCode.PaymentRequired => new ApiLoginResult(ApiLoginStatus.SubscriptionInactive, null, message),
                HttpStatusCode.TooManyRequests => new ApiLoginResult(ApiLoginStatus.RateLimited, null, message),
                _ => new ApiLoginResult(ApiLoginStatus.Error, null, message)
            };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // An HttpClient timeout also raises OperationCanceledException, but with the caller's
            // token not cancelled; this filter reports only that case as Unavailable and lets a
            // real caller cancellation propagate.
            return new ApiLoginResult(ApiLoginStatus.Unavailable, null, "Koha e lidhjes me serverin përfundoi.");
        }
        catch (HttpRequestException)
        {
            return new ApiLoginResult(ApiLoginStatus.Unavailable, null, "Nuk mund të lidhet me serverin online.");
        }
    }

    /// <summary>
    /// Uses the JSON "message" property first, then "detail"; if parsing fails, the root is not an
    /// object or the value is not a string, it falls back to the status code, so a 503 with an HTML
    /// body produces the fixed text containing 503.
    /// </summary>
    private static async Task<string> ReadErrorMessageAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (document.RootElement.TryGetProperty("message", out var message))
                return message.GetString() ?? "Kërkesa nuk u pranua.";
            if (document.RootElement.TryGetProperty("detail", out var detail))
                return detail.GetString() ?? "Kërkesa nuk u pranua.";
        }
        catch
        {
            // Keep a short stable message for non-JSON server errors.
        }

        return $"Serveri ktheu gabimin {(int)response.StatusCode}.";
    }

    public void Dispose()
        => _httpClient.Dispose();
}
