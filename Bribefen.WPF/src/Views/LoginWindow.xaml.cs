/*
 * Runs the login window: once it loads, it fills the store list and then restores a remembered
 * store and username from a per-user DPAPI-encrypted file. The store list comes from the API
 * client when that client is enabled, otherwise from the local repository. Clicking the button or
 * pressing Enter runs one login attempt through the authentication coordinator. On success the
 * remembered values are saved or deleted and this window is replaced by the shell; on failure the
 * message is shown and the password cleared. The password itself is never written to the file.
 */
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Bribefen.Infrastructure.Repositories;
using Bribefen.Infrastructure.Services;
using Bribefen.WPF.Services;

namespace Bribefen.WPF.Views;

public partial class LoginWindow : Window
{
    // Encrypted per-user store in %APPDATA% (DPAPI → only this Windows account can read it)
    private static readonly string CredFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bribefen6", "login.dat");

    public LoginWindow()
    {
        InitializeComponent();
        // Stores are loaded first so that setting SelectedValue from the remembered store id can
        // find a matching item.
        Loaded += async (_, _) => { await LoadDyqanetAsync(); LoadRemembered(); };
    }

    private async Task LoadDyqanetAsync()
    {
        var api = App.Services.GetRequiredService<ApiAuthClient>();
        if (api.Enabled)
        {
            // The API and the repository expose different property names, so display and value
            // paths are set in each branch alongside ItemsSource.
            CmbDyqani.DisplayMemberPath = "Name";
            CmbDyqani.SelectedValuePath = "Id";
            CmbDyqani.ItemsSource = await api.GetStoresAsync();
        }
        else
        {
            var repo = App.Services.GetRequiredService<AuthRepository>();
            CmbDyqani.DisplayMemberPath = "DYQANI";
            CmbDyqani.SelectedValuePath = "ID";
            CmbDyqani.ItemsSource = (await repo.GetAllDyqanetAsync()).ToList();
        }
        CmbDyqani.SelectedIndex = 0;
    }

    private void LoadRemembered()
    {
        var creds = TryReadCreds();
        if (creds is null) return;
        // A saved id of 0 means no store was chosen, so the default first store stays selected.
        if (creds.DyqaniId > 0) CmbDyqani.SelectedValue = creds.DyqaniId;
        TxtUsername.Text = creds.Username ?? "";
        ChkRemember.IsChecked = true;
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e) => await TryLoginAsync();

    private async void Txt_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await TryLoginAsync();
    }

    private async Task TryLoginAsync()
    {
        TxtError.Text = string.Empty;
        // Disabled for the whole attempt so a second click or Enter cannot start a parallel login;
        // the finally block re-enables it even after an exception.
        BtnLogin.IsEnabled = false;
        try
        {
            var coordinator = App.Services.GetRequiredService<AuthenticationCoordinator>();
            // A missing or non-integer selection is sent as store id 0.
            int dyqaniId = CmbDyqani.SelectedValue is int v ? v : 0;
            string username = TxtUsername.Text.Trim();
            string password = TxtPassword.Password;
            bool remember = ChkRemember.IsChecked == true;

            var auth = await coordinator.LoginAsync(username, password, dyqaniId, remember);
            if (auth.Succeeded)
            {
                if (remember) SaveCreds(new SavedCreds { DyqaniId = dyqaniId, Username = username });
                else DeleteCreds();
                // The shell is opened before this window closes.
                var shell = new ShellWindow();
                shell.Show();
                Close();
            }
            else
            {
                TxtError.Text = auth.Message;
                TxtPassword.Clear();
                TxtPassword.Focus();
            }
        }
        catch (Exception ex)
        {
            TxtError.Text = "Gabim: " + ex.Message;
        }
        finally
        {
            BtnLogin.IsEnabled = true;
        }
    }

    // ── DPAPI-encrypted credential cache ──────────────────────────────────────
    private sealed class SavedCreds
    {
        public int DyqaniId { get; set; }
        public string Username { get; set; } = "";
    }

    private static SavedCreds? TryReadCreds()
    {
        try
        {
            if (!File.Exists(CredFile)) return null;
            var cipher = File.ReadAllBytes(CredFile);
            // CurrentUser scope means a file written by another Windows account fails to decrypt,
            // and the catch below turns that into null.
            var json = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SavedCreds>(Encoding.UTF8.GetString(json));
        }
        catch { return null; }   // corrupt/foreign file → just show an empty form
    }

    private static void SaveCreds(SavedCreds creds)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CredFile)!);
            var cipher = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(creds), null,
                DataProtectionScope.CurrentUser);
            // Overwrites any earlier saved file.
            File.WriteAllBytes(CredFile, cipher);
        }
        catch { /* non-critical */ }
    }

    private static void DeleteCreds()
    {
        try { if (File.Exists(CredFile)) File.Delete(CredFile); } catch { /* non-critical */ }
    }
}
