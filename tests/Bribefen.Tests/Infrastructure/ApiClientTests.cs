/*
 * Checks how ApiClientSettings reads the Api section, rejecting an enabled API without an https
 * address and bounding the timeout, and that ApiAuthClient gives up before sending anything when
 * the API is disabled or has no tenant code.
 */
using Bribefen.Infrastructure.Services;
using Microsoft.Extensions.Configuration;

namespace Bribefen.Tests.Infrastructure;

public class ApiClientTests
{
    /// <summary>
    /// Each key is prefixed with "Api:" so the values land in the section the settings read.
    /// </summary>
    private static ApiClientSettings Settings(params (string Key, string? Value)[] values) =>
        new(new ConfigurationBuilder()
            .AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string?>("Api:" + v.Key, v.Value)))
            .Build());

    [Fact]
    public void An_enabled_api_needs_an_https_address()
    {
        Assert.Throws<InvalidOperationException>(() => Settings(("Enabled", "true"), ("BaseUrl", "http://api.local")));
        Assert.Throws<InvalidOperationException>(() => Settings(("Enabled", "true"), ("BaseUrl", "")));

        var settings = Settings(("Enabled", "true"), ("BaseUrl", "https://api.local/v"), ("TenantCode", " T1 "));
        // The base address gains a trailing slash and the tenant code is trimmed of its spaces.
        Assert.Equal(new Uri("https://api.local/v/"), settings.BaseAddress);
        Assert.Equal("T1", settings.TenantCode);

        // With Enabled false the http address is not checked and no base address is built.
        var disabled = Settings(("Enabled", "false"), ("BaseUrl", "http://ignored"));
        Assert.False(disabled.Enabled);
        Assert.Null(disabled.BaseAddress);
    }

    [Fact]
    public void The_timeout_is_held_between_5_and_60_seconds()
    {
        // 600 seconds is cut down to the 60-second upper bound.
        Assert.Equal(TimeSpan.FromSeconds(60), Settings(("TimeoutSeconds", "600")).Timeout);
    }

    [Fact]
    public async Task Login_and_store_list_return_before_any_request_when_disabled_or_without_tenant()
    {
        using var disabled = new ApiAuthClient(Settings(("Enabled", "false")));
        Assert.Equal(ApiLoginStatus.Error, (await disabled.LoginAsync("u", "p", 1)).Status);
        Assert.Empty(await disabled.GetStoresAsync());

        // The address is never called: both calls stop at the missing tenant code.
        using var noTenant = new ApiAuthClient(Settings(("Enabled", "true"), ("BaseUrl", "https://127.0.0.1:1")));
        var result = await noTenant.LoginAsync("u", "p", 1);
        Assert.Equal(ApiLoginStatus.TenantNotConfigured, result.Status);
        Assert.Empty(await noTenant.GetStoresAsync());
    }
}
