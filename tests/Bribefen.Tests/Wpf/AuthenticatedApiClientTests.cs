/*
 * Checks that AuthenticatedApiClient refuses a call with an ApiRequestException carrying 401 when
 * the session store holds no session or one whose expiry has passed, before any request leaves.
 */
using System.Net;
using Bribefen.Infrastructure.Services;
using Bribefen.WPF.Services;
using Microsoft.Extensions.Configuration;

namespace Bribefen.Tests.Wpf;

public class AuthenticatedApiClientTests
{
    [Fact]
    public async Task A_missing_or_expired_session_is_refused_with_401_before_any_request()
    {
        // The address is never called: the session check comes first.
        var settings = new ApiClientSettings(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["Api:Enabled"] = "true", ["Api:BaseUrl"] = "https://127.0.0.1:1" }).Build());
        var store = new ApiSessionStore();
        using var client = new AuthenticatedApiClient(settings, store);

        // Clear leaves the store with no session, the first refused case.
        store.Clear();
        var none = await Assert.ThrowsAsync<ApiRequestException>(() => client.GetAsync<object>("api/v1/stores"));
        Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);

        // The expiry lies one minute in the past, so this stored session counts as expired.
        store.Set(new ApiLoginResponse("token", DateTimeOffset.UtcNow.AddMinutes(-1), 1, "Op", 1, "D", 1), "T", persist: false);
        var expired = await Assert.ThrowsAsync<ApiRequestException>(() => client.GetAsync<object>("api/v1/stores"));
        Assert.Equal(HttpStatusCode.Unauthorized, expired.StatusCode);
    }
}
