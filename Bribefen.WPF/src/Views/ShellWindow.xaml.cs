/*
 * Hosts the program's screens as ModuleHost panels on the Desk canvas and manages them as windows
 * of their own. A menu item's Tag picks the screen in CreateScreen, and Open_Click wraps it in a
 * host placed at a cascading offset, wiring the host's requests to BringToFront, Minimize,
 * Maximize, Restore and CloseHost. _zIndex and _restoreBounds are shared by those handlers, and a
 * resize of the desk refits the hosts that report being maximized. Closing the window and logging
 * out both close the owned till windows first and stop if any of them stays open.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Bribefen.Application.Session;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;
using Bribefen.Infrastructure.Services;
using Bribefen.WPF.Services;
using Bribefen.WPF.Views.Artikujt;
using Bribefen.WPF.Views.Bleresit;
using Bribefen.WPF.Views.CmimetDyqaneve;
using Bribefen.WPF.Views.Cmimorja;
using Bribefen.WPF.Views.DaljaMallit;
using Bribefen.WPF.Views.DaljetInterne;
using Bribefen.WPF.Views.Dyqanet;
using Bribefen.WPF.Views.Furnitoret;
using Bribefen.WPF.Views.HyrjaEMallit;
using Bribefen.WPF.Views.ImportimiArtikujve;
using Bribefen.WPF.Views.Kartelat;
using Bribefen.WPF.Views.Kasa;
using Bribefen.WPF.Views.KorrigjimiStokut;
using Bribefen.WPF.Views.NderrimiTVSH;
using Bribefen.WPF.Views.Porosite;
using Bribefen.WPF.Views.Reports;
using Bribefen.WPF.Views.Shpenzimet;
using Bribefen.WPF.Views.Transferet;

namespace Bribefen.WPF.Views;

/// <summary>
/// The main window: its menu opens each screen in a ModuleHost on the desk canvas (the till in a
/// window of its own), and it keeps the hosts' z-order, minimized list and maximized sizes.
/// </summary>
public partial class ShellWindow : Window
{
    /// <summary>
    /// Holds a host's bounds from before Maximize; an entry lasts until Restore or CloseHost
    /// removes it.
    /// </summary>
    private readonly Dictionary<ModuleHost, Rect> _restoreBounds = [];
    /// <summary>
    /// Only ever increases, so every host brought to the front gets a higher z-index than all the
    /// others.
    /// </summary>
    private int _zIndex;

    public ShellWindow()
    {
        InitializeComponent();
        TxtSession.Text = $"Operatori: {UserSession.Current.Emri}    Dyqani: {UserSession.Current.DyqaniEmri}";
    }

    /// <summary>
    /// Each call creates a new screen instance; a Tag with no matching key throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static UserControl CreateScreen(string key) => key switch
    {
        "Artikujt" => new ArtikujtView(),
        "Bleresit" => new BleresitView(),
        "Furnitoret" => new FurnitoretView(),
        "Dyqanet" => new DyqanetView(),
        "ImportimiArtikujve" => new ImportimiArtikujveView(),
        "DaljaMallit" => new DaljaMallitView(),
        "BlerjeVendore" => new HyrjaEMallitView(StockEntryRepository.DomesticPurchaseType),
        "BlerjeImport" => new HyrjaEMallitView(StockEntryRepository.ImportPurchaseType),
        "Porosite" => new PorositeView(),
        "Transferet" => new TransferetView(),
        "DaljetInterne" => new DaljetInterneView(),
        "KorrigjimiStokut" => new KorrigjimiStokutView(),
        "Cmimorja" => new CmimorjaView(),
        "CmimetDyqaneve" => new CmimetDyqaneveView(),
        "NderrimiTVSH" => new NderrimiTVSHView(),
        "KartelaBleresit" => new KartelaView(),
        "KartelaFurnitorit" => new KartelaView(LedgerKind.Furnitori),
        "Shpenzimet" => new ShpenzimetView(),
        "Raportet" => new RaportetView(),
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, null)
    };

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        var item = (MenuItem)sender;
        // The size is clamped between the floor and the cap, e.g. a desk 1500 wide gives 1180 and
        // one 300 wide gives 340.
        var host = new ModuleHost
        {
            // New hosts cascade over the desk, each a little lower and further right than the one before.
            Width = Math.Max(340, Math.Min(1180, Desk.ActualWidth - 20)),
            Height = Math.Max(200, Math.Min(780, Desk.ActualHeight - 20))
        };
        // The offset cycles 0, 24, … 168 with the number of children on the desk, so the ninth
        // host lands back at 0; minimized hosts still count because they stay on the desk.
        var offset = 24 * (Desk.Children.Count % 8);
        Canvas.SetLeft(host, offset);
        Canvas.SetTop(host, offset);
        // Underscores are removed from the menu header because WPF uses them to mark access keys.
        host.Setup(item.Header.ToString()!.Replace("_", ""), CreateScreen((string)item.Tag));
        host.BringToFrontRequested += (_, _) => BringToFront(host);
        host.MinimizeRequested += (_, _) => Minimize(host);
        host.MaximizeRequested += (_, _) => Maximize(host);
        host.RestoreRequested += (_, _) => Restore(host);
        host.CloseRequested += (_, _) => CloseHost(host);
        Desk.Children.Add(host);
        // A new host opens on top and becomes the active one.
        BringToFront(host);
    }

    /// <summary>
    /// Each click opens another till window; because the shell owns it, CloseOwnedWindows reaches
    /// it on logout and on exit.
    /// </summary>
    private void Kasa_Click(object sender, RoutedEventArgs e) =>
        new KasaWindow { Owner = this, Title = "Kasa — BRIBEFEN 6.0", WindowState = WindowState.Maximized }.Show();

    private void BringToFront(ModuleHost host)
    {
        Panel.SetZIndex(host, ++_zIndex);
        // Every host but this one is marked inactive.
        foreach (var other in Desk.Children.OfType<ModuleHost>()) other.SetActive(other == host);
    }

    /// <summary>A minimized host is hidden and gets a button with its title in the bottom bar that brings it back.</summary>
    private void Minimize(ModuleHost host)
    {
        host.Visibility = Visibility.Collapsed;
        // Tag points back to the host so CloseHost can find and remove this button if the host is
        // closed while minimized.
        var button = new Button { Content = host.ModuleTitle, Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(8, 1, 8, 1), Tag = host };
        button.Click += (_, _) =>
        {
            MinimizedBar.Children.Remove(button);
            host.Visibility = Visibility.Visible;
            BringToFront(host);
        };
        MinimizedBar.Children.Add(button);
    }

    private void Maximize(ModuleHost host)
    {
        // Saves the current position and size so Restore can put them back after the host fills
        // the desk.
        _restoreBounds[host] = new Rect(Canvas.GetLeft(host), Canvas.GetTop(host), host.Width, host.Height);
        FitToDesk(host);
        BringToFront(host);
    }

    private void Restore(ModuleHost host)
    {
        // A host that was never maximized has no saved bounds, and restoring it does nothing.
        if (!_restoreBounds.Remove(host, out var bounds)) return;
        Canvas.SetLeft(host, bounds.Left);
        Canvas.SetTop(host, bounds.Top);
        host.Width = bounds.Width;
        host.Height = bounds.Height;
    }

    private void FitToDesk(ModuleHost host)
    {
        Canvas.SetLeft(host, 0);
        Canvas.SetTop(host, 0);
        // The same 340 by 200 floor used in Open_Click keeps the host usable on a very small desk.
        host.Width = Math.Max(340, Desk.ActualWidth);
        host.Height = Math.Max(200, Desk.ActualHeight);
    }

    private void Desk_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        foreach (var host in Desk.Children.OfType<ModuleHost>().Where(h => h.IsMaximized)) FitToDesk(host);
    }

    /// <summary>Removes the host; a report preview inside it gives up its prepared report.</summary>
    private void CloseHost(ModuleHost host)
    {
        Desk.Children.Remove(host);
        _restoreBounds.Remove(host);
        // The matching buttons are copied to a list first, because removing them while enumerating
        // the bar's children would break the enumeration.
        foreach (var button in MinimizedBar.Children.OfType<Button>().Where(b => b.Tag == host).ToList())
            MinimizedBar.Children.Remove(button);
        foreach (var preview in Descendants<FastReportPreviewControl>(host)) preview.DisposeReport();
    }

    private static IEnumerable<T> Descendants<T>(DependencyObject root)
    {
        // GetChildren can also return plain content such as strings; only DependencyObjects are
        // searched, depth first.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is T match) yield return match;
            foreach (var inner in Descendants<T>(child)) yield return inner;
        }
    }

    /// <summary>
    /// The till window is closed first; while it still holds a sale it refuses, and so do the
    /// logout and closing the program.
    /// </summary>
    private bool CloseOwnedWindows()
    {
        // The owned windows are copied before closing because each close changes OwnedWindows; a
        // window that cancels its own closing stays, so the count is then not zero.
        foreach (var window in OwnedWindows.Cast<Window>().ToList()) window.Close();
        return OwnedWindows.Count == 0;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The shell stays open while a till window refuses to close.
        e.Cancel = !CloseOwnedWindows();
        base.OnClosing(e);
    }

    /// <summary>Signs out and returns to the login window.</summary>
    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (!CloseOwnedWindows()) return;
        // Each host is closed through CloseHost so report previews release their reports before
        // the session ends.
        foreach (var host in Desk.Children.OfType<ModuleHost>().ToList()) CloseHost(host);
        App.Services.GetRequiredService<AuthService>().Logout();
        // The stored API session is cleared only when the API client is enabled.
        if (App.Services.GetRequiredService<ApiClientSettings>().Enabled)
            App.Services.GetRequiredService<ApiSessionStore>().Clear();
        // The login window is opened before Close; by then no owned window remains, so the Closing
        // check does not cancel it.
        new LoginWindow().Show();
        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();
}
