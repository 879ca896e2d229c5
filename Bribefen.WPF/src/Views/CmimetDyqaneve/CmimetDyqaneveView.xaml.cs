/*
 * Shows and edits each product's sale price per store, with the change history of one store line.
 * On load, the supplier and store filters are filled with a leading blank entry. Kerko searches
 * for products, and selecting a product loads its store lines into _lines. Selecting a line loads
 * its last 50 audit entries, and Ruaj writes the changed lines, then reloads that history. _lines
 * is both the grid's source and the list that saving reads, so edits in the grid are what gets
 * saved.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;

namespace Bribefen.WPF.Views.CmimetDyqaneve;

/// <summary>
/// Çmimi i shitjes i artikullit për secilin dyqan (Stoku_tbl), me historinë e ndryshimeve nga AuditLog.
/// </summary>
public partial class CmimetDyqaneveView : UserControl
{
    private readonly PriceListRepository _repo;
    private readonly SupplierRepository _suppliers;
    private readonly MetadataRepository _metadata;
    /// <summary>
    /// The same list instance is bound to GridDyqanet and passed to SaveStorePricesAsync, which
    /// reads each line's IsChanged flag.
    /// </summary>
    private List<StorePriceLine> _lines = new();
    /// <summary>
    /// Loaded can fire again when the view re-enters the visual tree; this flag keeps the combos
    /// from being refilled.
    /// </summary>
    private bool _loaded;

    public CmimetDyqaneveView()
    {
        InitializeComponent();
        _repo = App.Services.GetRequiredService<PriceListRepository>();
        _suppliers = App.Services.GetRequiredService<SupplierRepository>();
        _metadata = App.Services.GetRequiredService<MetadataRepository>();
        Loaded += View_Loaded;
    }

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            // The blank first entry (ID 0) means every supplier / every store.
            var blank = new LookupItem { ID = 0, Emri = "" };
            // The blank entry is put first, so selecting index 0 below sets both filters to ID 0.
            CmbFurnitori.ItemsSource = new[] { blank }.Concat(await _suppliers.GetLookupAsync()).ToList();
            CmbDyqani.ItemsSource = new[] { blank }.Concat(await _metadata.GetDyqanetAsync()).ToList();
            CmbFurnitori.SelectedIndex = 0;
            CmbDyqani.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Çmimet sipas dyqaneve", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnKerko_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A SelectedValue that is not an int, such as no selection, is sent as 0; the filter
            // combo's item order must follow StorePriceProductFilter, because its index is cast to
            // that enum.
            GridArtikujt.ItemsSource = await _repo.SearchStorePriceProductsAsync(
                CmbFurnitori.SelectedValue is int supplierId ? supplierId : 0,
                TxtEmri.Text, TxtKodi.Text,
                CmbDyqani.SelectedValue is int storeId ? storeId : 0,
                (StorePriceProductFilter)CmbFiltri.SelectedIndex);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Çmimet sipas dyqaneve", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void GridArtikujt_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Cleared first, so the previous product's history is not shown while the new lines load.
        GridHistoria.ItemsSource = null;
        var product = GridArtikujt.SelectedItem as StorePriceProduct;
        // No selected product gives an empty list, which empties the store grid.
        var lines = product is null ? new() : await _repo.GetStorePriceLinesAsync(product.Shifra);
        // A slower answer for an earlier selection must not replace the lines of the current one.
        if (GridArtikujt.SelectedItem != product) return;
        _lines = lines;
        GridDyqanet.ItemsSource = _lines;
    }

    private async void GridDyqanet_SelectionChanged(object sender, SelectionChangedEventArgs e) => await LoadAuditAsync();

    /// <summary>
    /// At most 50 entries are requested; with no line selected the history grid is emptied.
    /// </summary>
    private async Task LoadAuditAsync() =>
        GridHistoria.ItemsSource = GridDyqanet.SelectedItem is StorePriceLine line
            ? await _repo.GetStorePriceAuditAsync(line.Shifra, line.StoreId, 50)
            : null;

    private async void BtnRuaj_Click(object sender, RoutedEventArgs e)
    {
        // Commits a row still being edited, so its new price counts as a change before IsChanged
        // is checked.
        GridDyqanet.CommitEdit(DataGridEditingUnit.Row, true);
        if (!_lines.Any(x => x.IsChanged))
        {
            MessageBox.Show("Nuk ka ndryshime për t'u ruajtur.", "Çmimet sipas dyqaneve", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Disabled so a second click cannot start another save; the finally block re-enables it on
        // every path, including the early return on failure.
        BtnRuaj.IsEnabled = false;
        try
        {
            // Only the changed lines are written; on success the repository marks them unchanged.
            var (ok, error) = await _repo.SaveStorePricesAsync(_lines);
            if (!ok)
            {
                MessageBox.Show(error, "Çmimet sipas dyqaneve", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Reloads the selected line's history after the write.
            await LoadAuditAsync();
            MessageBox.Show("Çmimet u ruajtën.", "Çmimet sipas dyqaneve", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            BtnRuaj.IsEnabled = true;
        }
    }
}
