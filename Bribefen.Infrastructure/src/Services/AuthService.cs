/*
 * Checks a username and password against the operator record from AuthRepository: first that the
 * record exists, then that it is active, then that the SHA-256 hex of the password matches the
 * stored value. Each failed check is logged and returns its own LoginResult. On success it picks
 * the store to use, looks up its name and starts the process-wide UserSession.
 */
using System.Security.Cryptography;
using System.Text;
using Serilog;
using Bribefen.Application.Session;
using Bribefen.Infrastructure.Repositories;

namespace Bribefen.Infrastructure.Services;

public sealed class AuthService
{
    private readonly AuthRepository _repo;
    public AuthService(AuthRepository repo) => _repo = repo;

    public async Task<LoginResult> LoginAsync(string username, string password, int dyqaniId = 0)
    {
        var op = await _repo.GetByUsernameAsync(username);
        if (op is null)
        {
            Log.Warning("Login failed — user not found: {Username}", username);
            return LoginResult.UserNotFound;
        }
        if (!op.Aktiv)
        {
            Log.Warning("Login failed — user inactive: {Username}", username);
            return LoginResult.Inactive;
        }

        var hash = Sha256(password);
        Log.Debug("Login check for: {Username}", username);
        // The hash is compared ignoring case, so stored uppercase hex also matches the lowercase
        // output of Sha256.
        if (!string.Equals(op.shifra, hash, StringComparison.OrdinalIgnoreCase))
        {
            Log.Warning("Login failed — wrong password for: {Username}", username);
            return LoginResult.WrongPassword;
        }

        // The operator's assigned store wins when it is positive; for example, with op.dyqani 0
        // and dyqaniId 3, the session uses store 3.
        var effectiveDyqani = op.dyqani > 0 ? op.dyqani : dyqaniId;
        var dyqani = await _repo.GetDyqaniAsync(effectiveDyqani);
        // If no store record is found, the session still starts, with the name shown as "—".
        UserSession.Login(op.ID, op.Emri_dhe_Mbiemri, effectiveDyqani,
                          dyqani?.DYQANI ?? "—", op.Roli, op.PasiQvalido);
        Log.Information("Login OK: {Username} (Dyqani={Dyqani})", username, dyqani?.DYQANI);
        return LoginResult.Success;
    }

    public void Logout() => UserSession.Logout();

    public static string Sha256(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // Produces 64 lowercase hex characters from the UTF-8 bytes of the input.
        return Convert.ToHexStringLower(bytes);
    }
}
