/*
 * Reads the "Api" configuration section once into immutable settings for ApiAuthClient, and fails
 * at construction if API access is enabled without a valid HTTPS base URL.
 */
using Microsoft.Extensions.Configuration;

namespace Bribefen.Infrastructure.Services;

public sealed class ApiClientSettings
{
    public ApiClientSettings(IConfiguration configuration)
    {
        var section = configuration.GetSection("Api");
        Enabled = bool.TryParse(section["Enabled"], out var enabled) && enabled;
        TenantCode = section["TenantCode"]?.Trim() ?? "";

        var baseUrl = section["BaseUrl"]?.Trim();
        if (Enabled && (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException("Api:BaseUrl must be a valid HTTPS address.");

        _ = int.TryParse(section["TimeoutSeconds"], out var timeoutSeconds);
        BaseAddress = Enabled ? new Uri(baseUrl!.TrimEnd('/') + "/") : null;
        // A missing or invalid value parses as 0 and is clamped to 5 seconds; 120 becomes 60.
        Timeout = TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 5, 60));
    }

    public bool Enabled { get; }
    public Uri? BaseAddress { get; }
    public string TenantCode { get; }
    public TimeSpan Timeout { get; }
}
