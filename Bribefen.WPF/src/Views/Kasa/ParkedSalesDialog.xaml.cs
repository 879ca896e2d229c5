/*
 * Lets the cashier pick parked sales to open or to merge into the current cart. The list is a
 * collection view filtered by the search text. Every selection change loads and previews the
 * products of the selected sales. `LoadCartsAsync` fetches only carts not yet in `_cartCache`, so
 * the preview and the final choice share one fetch. `CompleteAsync` checks the selection and loads
 * the carts. For a merge it also needs a confirmed preview, and only then does it set `Action`,
 * `SelectedSales` and `SelectedCarts` and close with `DialogResult` true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Bribefen.Domain.Models;
using Bribefen.WPF.Services;

namespace Bribefen.WPF.Views.Kasa;

public partial class ParkedSalesDialog : Window
{
    readonly SalesGateway _repository;
    readonly int _dyqani;
    readonly IReadOnlyList<KasaLinjaShitjes> _currentCart;
    /// <summary>
    /// Carts by parked-sale ID, filled only by `LoadCartsAsync` and kept for the dialog's lifetime.
    /// </summary>
    readonly Dictionary<Guid, ParkedSaleCart> _cartCache = [];
    readonly System.ComponentModel.ICollectionView _salesView;
    /// <summary>
    /// Increased by each preview request; a load whose number is no longer current discards its
    /// result.
    /// </summary>
    int _previewVersion;
    /// <summary>
    /// Blocks a second completion, such as a double-click during a button's load, until the first
    /// one finishes.
    /// </summary>
    bool _completing;

    public ParkedSalesAction Action { get; private set; }
    public IReadOnlyList<ParkedSaleSummary> SelectedSales { get; private set; } = [];
    public IReadOnlyList<ParkedSaleCart> SelectedCarts { get; private set; } = [];

    public ParkedSalesDialog(IReadOnlyList<ParkedSaleSummary> sales, SalesGateway repository, int dyqani,
        IReadOnlyList<KasaLinjaShitjes> currentCart)
    {
        InitializeComponent();
        _repository = repository;
        _dyqani = dyqani;
        _currentCart = currentCart;
        _salesView = System.Windows.Data.CollectionViewSource.GetDefaultView(sales);
        _salesView.Filter = MatchesSearch;
        GridSales.ItemsSource = _salesView;
        // Selecting the first sale raises `SelectionChanged`, so its products show when the dialog
        // opens.
        if (sales.Count > 0) GridSales.SelectedIndex = 0;
        Loaded += (_, _) => TxtSearch.Focus();
    }

    bool MatchesSearch(object item)
    {
        if (item is not ParkedSaleSummary sale) return false;
        string search = TxtSearch.Text.Trim();
        // An empty search shows every sale; otherwise the customer name or the operator must
        // contain the text, ignoring case.
        return search.Length == 0
            || sale.BleresiEmri.Contains(search, StringComparison.OrdinalIgnoreCase)
            || sale.Operatori.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => _salesView?.Refresh();

    async void GridSales_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => await UpdateProductPreviewAsync();

    async void BtnOpen_Click(object sender, RoutedEventArgs e) => await CompleteAsync(ParkedSalesAction.Open);
    async void BtnMerge_Click(object sender, RoutedEventArgs e) => await CompleteAsync(ParkedSalesAction.Merge);
    async void GridSales_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await CompleteAsync(ParkedSalesAction.Open);

    async Task CompleteAsync(ParkedSalesAction action)
    {
        if (_completing) return;
        var selected = GridSales.SelectedItems.Cast<ParkedSaleSummary>().ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("Zgjidhni së paku një shitje të parkuar.", "Vërejtje", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Open takes exactly one sale; merging takes one or more.
        if (action == ParkedSalesAction.Open && selected.Count != 1)
        {
            MessageBox.Show("Për Hap zgjidhni vetëm një shitje. Për disa shitje përdorni Bashko.",
                "Vërejtje", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _completing = true;
        BtnOpen.IsEnabled = false;
        BtnMerge.IsEnabled = false;
        try
        {
            var carts = await LoadCartsAsync(selected);
            if (action == ParkedSalesAction.Merge)
            {
                // The preview combines the current cart with all lines of the selected carts;
                // cancelling it leaves this dialog open.
                var preview = KasaCartMergeRules.BuildPreview(_currentCart, carts.SelectMany(cart => cart.Lines));
                if (!new ParkedMergePreviewDialog(preview) { Owner = this }.ShowDialog().GetValueOrDefault())
                    return;
            }

            // Results are set only on success, and assigning `DialogResult` closes the window.
            Action = action;
            SelectedSales = selected;
            SelectedCarts = carts;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Produktet nuk mund të ngarkohen:\n" + ex.Message, "Gabim", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs after success and after errors alike, re-enabling the buttons.
            _completing = false;
            BtnOpen.IsEnabled = true;
            BtnMerge.IsEnabled = true;
        }
    }

    async Task UpdateProductPreviewAsync()
    {
        // Example: two quick selection changes start versions 1 and 2; when load 1 finishes
        // `_previewVersion` is 2, so it returns without touching the grid.
        int version = ++_previewVersion;
        var selected = GridSales.SelectedItems.Cast<ParkedSaleSummary>().ToList();
        if (selected.Count == 0)
        {
            GridProducts.ItemsSource = null;
            TxtPreviewStatus.Text = "";
            return;
        }

        TxtPreviewStatus.Text = "Duke ngarkuar...";
        try
        {
            var carts = await LoadCartsAsync(selected);
            if (version != _previewVersion) return;
            var lines = carts.SelectMany(cart => cart.Lines).ToList();
            GridProducts.ItemsSource = lines;
            TxtPreviewStatus.Text = $"{lines.Count} rreshta";
        }
        catch (Exception ex)
        {
            if (version == _previewVersion)
            {
                GridProducts.ItemsSource = null;
                TxtPreviewStatus.Text = ex.Message;
            }
        }
    }

    async Task<List<ParkedSaleCart>> LoadCartsAsync(IReadOnlyCollection<ParkedSaleSummary> selected)
    {
        // Only the uncached IDs are fetched, in a single call.
        var missing = selected.Select(sale => sale.ID).Where(id => !_cartCache.ContainsKey(id)).ToArray();
        if (missing.Length > 0)
        {
            foreach (var cart in await _repository.GetParkedSaleCartsAsync(missing, _dyqani))
                _cartCache[cart.Header.ID] = cart;
        }
        // Carts come back in selection order; an ID the repository did not return throws
        // `KeyNotFoundException`, which both callers catch.
        return selected.Select(sale => _cartCache[sale.ID]).ToList();
    }
}
