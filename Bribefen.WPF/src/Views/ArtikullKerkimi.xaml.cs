using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace Bribefen.WPF.Views;

/// <summary>
/// Product search box of the stock document screens (transfers, internal exits, stock correction):
/// Enter tries the barcode or code first, then searches the names; one hit is chosen at once,
/// several are listed below the box to pick from with Enter or a double-click.
/// </summary>
public partial class ArtikullKerkimi : UserControl
{
    private readonly ProductRepository _products;

    public ArtikullKerkimi()
    {
        InitializeComponent();
        _products = App.Services.GetRequiredService<ProductRepository>();
    }

    /// <summary>Caption of the "not found" message: the title of the screen that holds the box.</summary>
    public string ScreenTitle { get; set; } = "";

    public event EventHandler<Artikulli>? ProductChosen;

    public void FocusSearch() => TxtKerko.Focus();

    public void HideResults() => PopArtikuj.IsOpen = false;

    private async void TxtKerko_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { HideResults(); return; }
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var q = TxtKerko.Text.Trim();
        if (q.Length == 0) return;
        var art = await _products.FindByBarcodeOrCodeAsync(q);
        if (art is not null) { Choose(art); return; }
        var list = await _products.SearchAsync(q);
        if (list.Count == 1) { Choose(list[0]); return; }
        if (list.Count == 0)
        {
            MessageBox.Show("Artikulli nuk u gjet: " + q, ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        GridArtikuj.ItemsSource = list;
        PopArtikuj.IsOpen = true;
        GridArtikuj.SelectedIndex = 0;
        // The list is shown in the popup's own window, so it takes the focus once that window is up.
        _ = Dispatcher.BeginInvoke(() => GridArtikuj.Focus(), DispatcherPriority.Input);
    }

    private void GridArtikuj_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridArtikuj.SelectedItem is Artikulli a) Choose(a);
    }

    private void GridArtikuj_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && GridArtikuj.SelectedItem is Artikulli a)
        {
            e.Handled = true;
            Choose(a);
        }
        else if (e.Key == Key.Escape)
        {
            HideResults();
            TxtKerko.Focus();
        }
    }

    private void Choose(Artikulli art)
    {
        HideResults();
        TxtKerko.Text = "";
        ProductChosen?.Invoke(this, art);
    }
}
