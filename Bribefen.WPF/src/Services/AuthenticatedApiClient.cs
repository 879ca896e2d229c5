/*
 * Sends JSON requests to the configured base address, each carrying the tenant code header and the
 * bearer token of the current ApiSessionStore session. The four public methods all funnel into
 * SendAsync. Every failure surfaces as ApiRequestException with a status code and a readable
 * message, so callers handle a locally detected expired session and a server rejection the same
 * way. The client owns a single HttpClient, which is released when the client is disposed.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Bribefen.Infrastructure.Services;

namespace Bribefen.WPF.Services;

public sealed class AuthenticatedApiClient : IDisposable
{
    public AuthenticatedApiClient(ApiClientSettings settings, ApiSessionStore sessionStore)
    {
        _settings = settings;
        _sessionStore = sessionStore;
        _httpClient = new HttpClient
        {
            BaseAddress = _settings.BaseAddress,
            Timeout = _settings.Timeout
        };
    }

    private readonly HttpClient _httpClient;
    private readonly ApiClientSettings _settings;
    private readonly ApiSessionStore _sessionStore;

    public bool Enabled => _settings.Enabled;

    public Task<T?> GetAsync<T>(string path, CancellationToken cancellationToken = default) =>
        SendAsync<T>(HttpMethod.Get, path, null, cancellationToken);

    public Task<T?> PostAsync<TRequest, T>(
        string path, TRequest body, CancellationToken cancellationToken = default) =>
        SendAsync<T>(HttpMethod.Post, path, body, cancellationToken);

    public async Task PutAsync<TRequest>(
        string path, TRequest body, CancellationToken cancellationToken = default) =>
        await SendAsync<object?>(HttpMethod.Put, path, body, cancellationToken);

    public async Task SendDeleteAsync(string path, CancellationToken cancellationToken = default) =>
        await SendAsync<object?>(HttpMethod.Delete, path, null, cancellationToken);

    private async Task<T?> SendAsync<T>(
        HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        if (!Enabled) throw new InvalidOperationException("API access is disabled.");
        var session = _sessionStore.Current;
        // No request is sent in this case. Unauthorized is raised locally, so callers can treat a
        // missing or expired token like a server 401 and prompt for a new login.
        if (session == null || session.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new ApiRequestException(HttpStatusCode.Unauthorized, "Sesioni ka skaduar. Kyçuni përsëri.");

        using var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-Tenant-Code", _settings.TenantCode);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        // GET and DELETE pass a null body, so those requests go out with no content at all.
        if (body != null) request.Content = JsonContent.Create(body);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var message = await ReadErrorAsync(response, cancellationToken);
            throw new ApiRequestException(response.StatusCode, message);
        }
        // A 204 response returns default without reading the body, which is null for reference
        // types. PutAsync and SendDeleteAsync use object? and discard whatever is returned.
        return response.StatusCode == HttpStatusCode.NoContent
            ? default : await response.Content.ReadFromJsonAsync<T>(cancellationToken);
    }

    /// <summary>
    /// Takes the string in "message" first, then the one in "detail". A body that is not JSON, a
    /// root that is not an object, or a property that is not a string throws inside the try and
    /// falls through to the status text. For example, a 503 with an HTML body yields a message
    /// containing 503. A property that holds JSON null gives the generic rejection text instead.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(content);
            if (doc.RootElement.TryGetProperty("message", out var msg))
                return msg.GetString() ?? "Kërkesa nuk u pranua.";
            if (doc.RootElement.TryGetProperty("detail", out var problem))
                return problem.GetString() ?? "Kërkesa nuk u pranua.";
        }
        catch { }
        return $"Serveri ktheu gabimin {(int)response.StatusCode}.";
    }

    public void Dispose() => _httpClient.Dispose();
}

public sealed class ApiRequestException : Exception
{
    public ApiRequestException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
