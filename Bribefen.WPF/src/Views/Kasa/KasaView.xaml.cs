/*
 * Runs a point-of-sale cart for the session's store. Text typed in the search box is looked up
 * first as a barcode and then as a name. A picked article becomes a line in `_lines`, which the
 * cart grid shows and whose changes drive `UpdateTotals`. Parking or saving first commits any grid
 * edit, then sends copies of the lines and of `_sourceParkedIds` to `SalesGateway`. After that the
 * cart is cleared and the next receipt number and parked count are read again. The parked-sales
 * dialog either replaces the cart or merges into it, and the sales it used are recorded in
 * `_sourceParkedIds`.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Bribefen.Application.Session;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;
using Bribefen.WPF.Services;

namespace Bribefen.WPF.Views.Kasa;

public partial class KasaView : UserControl
{
    private const string Caption = "Kasa";
    private readonly SalesGateway _sales;
    private readonly CustomerRepository _customers;
    private readonly ObservableCollection<KasaLinjaShitjes> _lines = [];
    // Parked sales the cart was opened or merged from; the next park or save deletes them.
    private readonly List<Guid> _sourceParkedIds = [];
    /// <summary>
    /// Null means no customer; only `SetCustomer` changes it, together with the name and the
    /// discount box.
    /// </summary>
    private int? _bleresiId;
    private string _bleresiEmri = "";
    /// <summary>
    /// Receipt number shown in `TxtNr` and proposed to `SaveSaleAsync`; it is read again after
    /// load, park and save.
    /// </summary>
    private int _nextNr;
    /// <summary>
    /// `Loaded` can fire again when the control re-enters the visual tree, so warm-up and the
    /// payment list run only the first time.
    /// </summary>
    private bool _loaded;

    public KasaView()
    {
        InitializeComponent();
        _sales = App.Services.GetRequiredService<SalesGateway>();
        _customers = App.Services.GetRequiredService<CustomerRepository>();
        _lines.CollectionChanged += Lines_CollectionChanged;
        GridShporta.ItemsSource = _lines;
        TxtLirimi.Text = "0";
        Loaded += View_Loaded;
    }

    /// <summary>KasaWindow refuses to close while this is true.</summary>
    public bool HasItems => _lines.Count > 0;

    private static int Dyqani => UserSession.Current.DyqaniID;
    /// <summary>
    /// Lirimi is a percentage: 10 scales amounts by 0.9, and text that cannot be read counts as 0.
    /// </summary>
    private decimal Lirimi => ReadDecimal(TxtLirimi.Text) ?? 0;
    // Same rounding as SaveSaleAsync: the shop discount applies to the gross and to the VAT.
    private decimal Total => Math.Round(_lines.Sum(l => l.Total) * (1 - Lirimi / 100m), 2);

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            // Any failure here is shown, and focus still moves to the search box afterwards.
            await _sales.WarmUpAsync(Dyqani);
            CmbMenyra.ItemsSource = await _sales.GetMenyratPageses();
            // Preselecting the first payment method lets a save pass the payment check without a
            // choice, unless the list is empty.
            if (CmbMenyra.Items.Count > 0) CmbMenyra.SelectedIndex = 0;
            await RefreshNumbersAsync();
        }
        catch (Exception ex) { ShowError(ex); }
        TxtKerko.Focus();
    }

    private async Task RefreshNumbersAsync()
    {
        // Numbering is per store and per calendar year.
        _nextNr = await _sales.GetNextNrFaturesAsync(Dyqani, DateTime.Today.Year);
        TxtNr.Text = _nextNr.ToString();
        BtnParkuara.Content = $"Të parkuara ({await _sales.GetParkedSalesCountAsync(Dyqani)})";
    }

    private async void TxtKerko_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Down arrow moves into the result grid with its first row selected, so the keyboard can
        // pick a match.
        if (e.Key == Key.Down && GridArtikuj.Items.Count > 0)
        {
            GridArtikuj.Focus();
            GridArtikuj.SelectedIndex = 0;
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var q = TxtKerko.Text.Trim();
        if (q.Length == 0) return;
        try
        {
            // A scanned barcode is added at once; otherwise the text is searched as a name.
            var article = await _sales.GetByBarcodeAsync(q, Dyqani);
            List<Artikulli> results = article is not null ? [article] : await _sales.SearchForPosAsync(q, Dyqani);
            // One match is added at once; none hides the grid and shows a message; several are
            // listed for picking.
            if (results.Count == 1)
            {
                AddArticle(results[0]);
                return;
            }
            GridArtikuj.ItemsSource = results;
            GridArtikuj.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (results.Count == 0)
                MessageBox.Show("Artikulli nuk u gjet: " + q, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private void GridArtikuj_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridArtikuj.SelectedItem is Artikulli a) AddArticle(a);
    }

    private void GridArtikuj_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && GridArtikuj.SelectedItem is Artikulli a)
        {
            AddArticle(a);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape hides the results and returns to typing.
            GridArtikuj.Visibility = Visibility.Collapsed;
            TxtKerko.Focus();
        }
    }

    private void AddArticle(Artikulli a)
    {
        // Each new line starts at quantity 1, and its price equals the selling price; the stock at
        // this moment is kept in `StokuPara`.
        AddOrMerge(new KasaLinjaShitjes
        {
            IDN = a.IDN, Barkodi = a.BARKODI_KRYESOR, Emertimi = a.PERSHKRIMI_I_ARTIKULLIT,
            Njesia = a.NJESIA, NjesiaEmri = a.NjesiaEmri ?? "", GrupiMallit = a.GrupiMallit, Kompleti = a.Kompleti,
            Sasia = 1, Cmimi = a.CmimiShitjes, CmimiShitjes = a.CmimiShitjes, CmimiShumice = a.CmimiShumice,
            TVSH = a.TVSH, BAZA = a.BAZA, StokuPara = a.Stoku
        });
        // The search is cleared and refocused so the next scan can follow straight away.
        GridArtikuj.Visibility = Visibility.Collapsed;
        TxtKerko.Clear();
        TxtKerko.Focus();
    }

    // A line with the same terms as one already in the cart only raises that line's quantity.
    private void AddOrMerge(KasaLinjaShitjes line)
    {
        // Example: a line with quantity 2 and an equal-terms incoming line with quantity 1 leave a
        // single line with quantity 3.
        var same = _lines.FirstOrDefault(l => KasaCartMergeRules.SameTerms(l, line));
        if (same is not null) same.Sasia += line.Sasia;
        else _lines.Add(line);
    }

    private void BtnFshi_Click(object sender, RoutedEventArgs e)
    {
        CommitGrid();
        if (GridShporta.SelectedItem is KasaLinjaShitjes line) _lines.Remove(line);
    }

    private void BtnBleresi_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new BleresitPickerDialog(_customers) { Owner = Window.GetWindow(this) };
        // Nothing changes unless the dialog returns true with a customer selected.
        if (dlg.ShowDialog() == true && dlg.SelectedBleresi is { } b)
            SetCustomer(b.ID, b.EMRI_I_KOMPANIS, b.Zbritja);
    }

    // The customer's Zbritja becomes the shop discount; it can still be typed over.
    private void SetCustomer(int? id, string emri, decimal lirimi)
    {
        _bleresiId = id;
        _bleresiEmri = emri;
        TxtBleresi.Text = emri;
        // "0.##" writes 5.50 as "5.5" and 0 as "0".
        TxtLirimi.Text = lirimi.ToString("0.##");
    }

    private async void BtnParko_Click(object sender, RoutedEventArgs e)
    {
        CommitGrid();
        if (_lines.Count == 0)
        {
            MessageBox.Show("Shporta është bosh.", Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The view is disabled while parking or saving, so nothing scanned meanwhile is lost when the cart clears.
        IsEnabled = false;
        try
        {
            Renumber();
            // The collection expressions pass new collections, so `ClearCart` emptying the fields
            // afterwards does not affect what was sent.
            await _sales.ParkSaleAsync(Dyqani, UserSession.Current.OperatoriID, UserSession.Current.Emri,
                _bleresiId, _bleresiEmri, DateTime.Today, Lirimi, [.. _lines], [.. _sourceParkedIds]);
            ClearCart();
            TxtStatus.Text = "Shitja u parkua.";
            // Reads the parked count again so the button shows the new sale.
            await RefreshNumbersAsync();
        }
        catch (Exception ex) { ShowError(ex); }
        finally { IsEnabled = true; TxtKerko.Focus(); }
    }

    private async void BtnParkuara_Click(object sender, RoutedEventArgs e)
    {
        CommitGrid();
        try
        {
            // Sales the cart already came from are left out, so they cannot be merged in twice.
            var sales = (await _sales.GetParkedSalesAsync(Dyqani)).Where(s => !_sourceParkedIds.Contains(s.ID)).ToList();
            // The current lines go along so the dialog can preview a merge against them.
            var dlg = new ParkedSalesDialog(sales, _sales, Dyqani, [.. _lines]) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            if (dlg.Action == ParkedSalesAction.Open)
            {
                // Replacing the cart asks for confirmation only when the cart has lines.
                if (_lines.Count > 0 && MessageBox.Show("Shporta aktuale do të zëvendësohet. Vazhdo?", Caption,
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                var cart = dlg.SelectedCarts[0];
                // `ClearCart` also empties `_sourceParkedIds`, so after an open only the opened
                // sale is recorded below.
                ClearCart();
                // The parked header restores the customer, the customer's name and the discount.
                SetCustomer(cart.Header.BleresiID, cart.Header.BleresiEmri, cart.Header.Lirimi);
                foreach (var line in cart.Lines) _lines.Add(line);
            }
            else
            {
                // Merging keeps the current customer and discount and folds each line in by the
                // merge rules.
                foreach (var line in dlg.SelectedCarts.SelectMany(c => c.Lines)) AddOrMerge(line);
            }
            // Runs after the `ClearCart` of an open, so the recorded IDs survive until the next
            // park or save deletes those sales.
            _sourceParkedIds.AddRange(dlg.SelectedSales.Select(s => s.ID));
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private async void BtnRuaj_Click(object sender, RoutedEventArgs e)
    {
        CommitGrid();
        if (_lines.Count == 0)
        {
            MessageBox.Show("Shporta është bosh.", Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The selected value must be an int; with no selection the save stops here.
        if (CmbMenyra.SelectedValue is not int menyra)
        {
            MessageBox.Show("Zgjidhni mënyrën e pagesës.", Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Nothing typed as paid counts as the exact total.
        var kesh = ReadDecimal(TxtKesh.Text) ?? Total;
        var today = DateTime.Today;
        IsEnabled = false;
        try
        {
            // `SaveSaleAsync` returns the number the receipt was stored under, and that number is
            // shown in the status.
            var nr = await _sales.SaveSaleAsync(_nextNr, today.Year, today, Dyqani, _bleresiId, Lirimi, menyra,
                ChkFiskal.IsChecked == true, kesh, [.. _lines], UserSession.Current.Emri, [.. _sourceParkedIds]);
            ClearCart();
            TxtStatus.Text = $"Paragoni nr. {nr} u ruajt.";
            await RefreshNumbersAsync();
        }
        catch (Exception ex) { ShowError(ex); }
        finally { IsEnabled = true; TxtKerko.Focus(); }
    }

    private void ClearCart()
    {
        // Clearing raises `CollectionChanged`, so the totals drop to zero.
        _lines.Clear();
        _sourceParkedIds.Clear();
        // Resets the customer and sets the discount box back to 0.
        SetCustomer(null, "", 0);
        TxtKesh.Clear();
        TxtKerko.Focus();
    }

    // Parked lines are stored and read back in Nr order, so Nr follows the cart's order.
    private void Renumber()
    {
        for (int i = 0; i < _lines.Count; i++) _lines[i].Nr = i + 1;
    }

    // Commits a quantity or discount still being typed, so it counts in totals, park and save.
    private void CommitGrid()
    {
        // The cell is committed before the row, so a value still in the editor reaches the line
        // first.
        GridShporta.CommitEdit(DataGridEditingUnit.Cell, true);
        GridShporta.CommitEdit(DataGridEditingUnit.Row, true);
    }

    private void Lines_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Grid edits raise PropertyChanged on the line, so the totals follow them.
        if (e.NewItems is not null)
            foreach (KasaLinjaShitjes line in e.NewItems)
                line.PropertyChanged += (_, _) => UpdateTotals();
        UpdateTotals();
    }

    private void Totals_TextChanged(object sender, TextChangedEventArgs e) => UpdateTotals();

    private void UpdateTotals()
    {
        var total = Total;
        TxtTotali.Text = total.ToString("N2");
        // VAT is scaled by the same discount factor as the total.
        TxtTvsh.Text = Math.Round(_lines.Sum(l => l.TVSHVlera) * (1 - Lirimi / 100m), 2).ToString("N2");
        // Change is paid minus total, floored at zero. Paid 200 against 180 gives 20.00; paid 150
        // gives 0.00; an empty box gives 0.00.
        TxtKusuri.Text = Math.Max(0, (ReadDecimal(TxtKesh.Text) ?? total) - total).ToString("N2");
    }

    private static decimal? ReadDecimal(string text)
        => Cmimorja.CmimorjaView.TryDecimal(text, out var value) ? value : null;

    private static void ShowError(Exception ex)
        => MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
}
