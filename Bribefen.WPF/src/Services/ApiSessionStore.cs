/*
 * Holds the signed-in API session in memory and can keep it across restarts in a per-user file
 * under local application data, encrypted with DPAPI for the current Windows user. The constructor
 * loads that file and clears an expired session, Set replaces the session and writes or deletes
 * the file according to persist, and Clear drops both.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bribefen.Infrastructure.Services;

namespace Bribefen.WPF.Services;

public sealed class ApiSessionStore
{
    public ApiSession? Current { get; private set; }

    public ApiSessionStore()
    {
        Current = TryRead();
        // A null Current makes the lifted comparison false, so only a loaded session that has
        // expired is cleared, which also deletes its file.
        if (Current?.ExpiresAt <= DateTimeOffset.UtcNow) Clear();
    }

    public void Set(ApiLoginResponse response, string tenantCode, bool persist)
    {
        Current = new ApiSession(
            response.AccessToken, response.ExpiresAt, tenantCode, response.OperatoriId, response.DyqaniId,
            response.Emri, response.Dyqani, response.Roli);
        // Without persist, any file from an earlier remembered login is deleted so that it cannot
        // be reloaded on the next start.
        if (persist) Write(Current); else DeleteFile();
    }

    public void Clear()
    {
        Current = null;
        DeleteFile();
    }

    private static readonly string SessionFile =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIBEFEN", "Bribefen6", "api-session.dat");

    private static ApiSession? TryRead()
    {
        try
        {
            if (!File.Exists(SessionFile)) return null;
            var encrypted = File.ReadAllBytes(SessionFile);
            var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
            var session = JsonSerializer.Deserialize<ApiSession>(json);
            // A file that decrypts but has non-positive ids or blank names is ignored but kept on
            // disk. A decryption or parse failure goes to the catch and deletes the file.
            return session is { OperatoriId: > 0, DyqaniId: > 0 }
                   && !string.IsNullOrWhiteSpace(session.OperatorName)
                   && !string.IsNullOrWhiteSpace(session.StoreName)
                ? session : null;
        }
        catch { DeleteFile(); return null; }
    }

    private static void Write(ApiSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SessionFile)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(session);
        var encrypted = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(SessionFile, encrypted);
    }

    private static void DeleteFile()
    {
        try { if (File.Exists(SessionFile)) File.Delete(SessionFile); } catch { }
    }
}
