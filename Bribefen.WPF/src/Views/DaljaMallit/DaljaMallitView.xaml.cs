/*
 * Code-behind for a WPF screen that builds, saves, validates and prints sales documents of a
 * retail or wholesale type for one store. Products are found by barcode or text search, edited in
 * an entry panel and added as lines to an observable collection bound to the main grid; every
 * change to those lines ends in a totals recalculation. Saving, validating, reversing validation
 * and loading go through the wholesale gateway, which works by document number, year, store and
 * type. Flags such as _loading and _suppressEntry mute event handlers while the code writes into
 * the controls itself. A printout is assembled as an A4 FlowDocument from the current header,
 * lines and totals.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using Bribefen.Domain.Models;
using Bribefen.WPF.Services;
using Bribefen.WPF.Views.Kasa;
using Bribefen.Application.Session;
using Bribefen.Infrastructure.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace Bribefen.WPF.Views.DaljaMallit;

public partial class DaljaMallitView : UserControl
{
    /// <summary>
    /// Lines of the open document, bound to GridDalja in the constructor; saving sends a copy of
    /// this list, and the totals and printout read it directly.
    /// </summary>
    private readonly ObservableCollection<KasaLinjaShitjes> _rows = new();
    private readonly SalesGateway _sales;
    private readonly WholesaleGateway _repo;
    private readonly CustomerRepository _customers;
    private readonly CustomerApiService _customerApi;
    private readonly WarehouseRepository _warehouses;
    private readonly StoreApiService _storeApi;
    private readonly MetadataRepository _agents;
    /// <summary>
    /// Product picked from search and shown in the entry panel; it stays null until a product is
    /// chosen and is cleared after a line is added, so adding needs a fresh pick each time.
    /// </summary>
    private Artikulli? _selectedProduct;
    /// <summary>
    /// Buyer of the open document; saving and validating refuse to run while it is null, and the
    /// last-price and last-discount lookups only run when it is set.
    /// </summary>
    private Bleresi? _selectedBleresi;
    /// <summary>
    /// Set while the view fills controls itself (startup, document load, writing a buyer name) so
    /// text and selection handlers ignore those changes; InitializeAsync also uses it to avoid
    /// running twice at once.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Raised only while RefreshUnvalidatedAsync swaps the combo's items, so the selection change
    /// that causes does not load a document.
    /// </summary>
    private bool _suppressUnvalidatedSelection;
    /// <summary>
    /// Mutes Entry_Changed while several entry boxes are written in a row, so the net price is
    /// computed once at the end.
    /// </summary>
    private bool _suppressEntry;
    /// <summary>
    /// Number of the open document; 0 means it has not been saved yet, which keeps the sale type
    /// editable and Print disabled.
    /// </summary>
    private int _currentNr;
    private int _currentViti = DateTime.Today.Year;
    private bool _isValidated;
    /// <summary>
    /// Document asked for through RequestDocument; InitializeAsync opens it once the view has
    /// loaded and then resets _pendingNr to 0.
    /// </summary>
    private int _pendingNr;
    private int _pendingViti;
    private int _pendingLloji;

    public DaljaMallitView()
    {
        InitializeComponent();
        // Dependencies come from the application's service provider; GetRequiredService throws if
        // any one is not registered.
        _sales = App.Services.GetRequiredService<SalesGateway>();
        _repo = App.Services.GetRequiredService<WholesaleGateway>();
        _customers = App.Services.GetRequiredService<CustomerRepository>();
        _customerApi = App.Services.GetRequiredService<CustomerApiService>();
        _warehouses = App.Services.GetRequiredService<WarehouseRepository>();
        _storeApi = App.Services.GetRequiredService<StoreApiService>();
        _agents = App.Services.GetRequiredService<MetadataRepository>();
        GridDalja.ItemsSource = _rows;
        // Startup work runs on Loaded, not here, because it is async and needs the controls to be
        // in place.
        Loaded += async (_, _) => await InitializeAsync();
    }

    /// <summary>
    /// Only stores the request. Nothing loads here; InitializeAsync reads these values the next
    /// time Loaded fires, and a number of 0 or less means no document is opened.
    /// </summary>
    public void RequestDocument(int nrFatures, int viti, int llojiDokumentit)
    {
        _pendingNr = nrFatures;
        _pendingViti = viti;
        _pendingLloji = llojiDokumentit;
    }

    private async Task InitializeAsync()
    {
        // Guards against a second Loaded firing while startup is still awaiting.
        if (_loading) return;
        _loading = true;
        try
        {
            CmbDyqani.ItemsSource = await LoadStoresAsync();
            CmbDyqani.SelectedValue = UserSession.Current.DyqaniID;

            CmbMenyra.ItemsSource = await _sales.GetMenyratPageses();
            // Picks the first payment method if any exist, otherwise leaves the combo empty (-1).
            CmbMenyra.SelectedIndex = CmbMenyra.Items.Count > 0 ? 0 : -1;
            // The agent list is only filled when the gateway is offline; otherwise the agent combo
            // keeps no items.
            if (!_repo.Online) CmbAgjenti.ItemsSource = await _agents.GetAgjentetAsync();

            // Index 2 maps to the wholesale type, because SelectedDocumentType treats only index 1
            // as retail. With _loading set, the combo's SelectionChanged handler skips its
            // refresh, which is why RefreshUnvalidatedAsync is called explicitly below.
            CmbLlojiShitjes.SelectedIndex = 2;

            TxtRegjistruarNga.Text = UserSession.Current.Emri;
            ResetToNew();
            await RefreshUnvalidatedAsync();
            // A pending request is honoured after the reset so that ResetToNew cannot wipe the
            // loaded document; a year of 0 or less falls back to the current year.
            if (_pendingNr > 0)
            {
                var nr = _pendingNr;
                var viti = _pendingViti > 0 ? _pendingViti : DateTime.Today.Year;
                // Switches the sale type to match the requested document before loading, since
                // LoadDocumentAsync queries with SelectedDocumentType.
                CmbLlojiShitjes.SelectedIndex = _pendingLloji == WholesaleRepository.RetailDocumentType ? 1 : 2;
                // Cleared before the load so a later Loaded event does not reopen the same
                // document.
                _pendingNr = 0;
                TxtViti.Text = viti.ToString();
                TxtNrDaljes.Text = nr.ToString();
                await LoadDocumentAsync(nr, viti);
            }
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Falls back to the session store when the combo is empty or holds 0 or a negative value, so
    /// queries always get a store ID.
    /// </summary>
    private int SelectedDyqani => CmbDyqani.SelectedValue is int v && v > 0 ? v : UserSession.Current.DyqaniID;
    /// <summary>
    /// Returns 0 when no payment method is selected or the value is not a positive int.
    /// </summary>
    private int SelectedMenyra => CmbMenyra.SelectedValue is int v && v > 0 ? v : 0;
    private int SelectedDocumentType => CmbLlojiShitjes.SelectedIndex == 1
        ? WholesaleRepository.RetailDocumentType
        : WholesaleRepository.WholesaleDocumentType;

    /// <summary>
    /// Each of these three helpers picks the API service when it is enabled and the local
    /// repository otherwise, so callers never check the mode themselves.
    /// </summary>
    private Task<List<DyqaniModel>> LoadStoresAsync() => _storeApi.Enabled
        ? _storeApi.GetAllAsync()
        : _warehouses.GetAllAsync();

    private Task<List<Bleresi>> SearchCustomersAsync(string search) => _customerApi.Enabled
        ? _customerApi.SearchAsync(search, true)
        : _customers.SearchAsync(search, true);

    private Task<Bleresi?> GetCustomerByIdAsync(int id) => _customerApi.Enabled
        ? _customerApi.GetByIdAsync(id)
        : _customers.GetByIdAsync(id);

    /// <summary>
    /// Puts every header field, the lines and the totals back to an empty unsaved document and
    /// unlocks editing; it does not reload the unvalidated list, so callers do that afterwards.
    /// </summary>
    private void ResetToNew()
    {
        _currentNr = 0;
        _currentViti = DateTime.Today.Year;
        _isValidated = false;
        _selectedProduct = null;
        _selectedBleresi = null;
        _rows.Clear();
        TxtNrDaljes.Text = "0";
        TxtViti.Text = _currentViti.ToString();
        DpData.SelectedDate = DateTime.Today;
        TxtBleresi.Text = "";
        TxtPaguar.Text = "0";
        TxtKomenti.Text = "";
        TxtAfatiPageses.Text = "0";
        CmbAgjenti.SelectedValue = null;
        // ClearEntryPanel also resets _selectedProduct, and RefreshTotals then shows zeros for the
        // emptied line list.
        ClearEntryPanel();
        RefreshTotals();
        SetReadOnly(false);
        UpdateSaleTypeEnabled();
        SetStatus("Dokument i ri.");
        TxtKerko.Focus();
    }

    private async Task RefreshUnvalidatedAsync()
    {
        // Lists the unvalidated documents for the current store and sale type; the third argument
        // is the same only-unvalidated switch that the document picker passes.
        var unvalidated = await _repo.GetDocumentsAsync(SelectedDyqani, SelectedDocumentType, true, "", null, 300);
        _suppressUnvalidatedSelection = true;
        try
        {
            CmbFaturatPavaliduara.ItemsSource = unvalidated;
            // The list is shown with nothing selected, so the user has to pick a document to load
            // it.
            CmbFaturatPavaliduara.SelectedIndex = -1;
        }
        finally
        {
            _suppressUnvalidatedSelection = false;
        }
    }

    // Product search
    private async void TxtKerko_TextChanged(object s, TextChangedEventArgs e)
    {
        if (_loading) return;
        var q = TxtKerko.Text.Trim();
        // Searches start at two characters; shorter text hides the result popup instead of
        // querying.
        if (q.Length < 2) { BrdArtikuj.Visibility = Visibility.Collapsed; return; }

        // Results are awaited per keystroke, so a slower earlier query can finish after a later
        // one and overwrite its results.
        var results = PrepareArticleSearchResults(await _sales.SearchForPosAsync(q, SelectedDyqani));
        GridArtikuj.ItemsSource = results;
        BrdArtikuj.Visibility = results.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async void TxtKerko_PreviewKeyDown(object s, KeyEventArgs e)
    {
        // Up and Down move through the result popup only while it is visible and has items;
        // otherwise MoveArticleSelection returns false and the key reaches the text box.
        if (e.Key == Key.Down && MoveArticleSelection(1, focusGrid: true))
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up && MoveArticleSelection(-1, focusGrid: true))
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter runs the exact-barcode lookup first, then the text search.
            await SearchAndFillProductAsync(TxtKerko.Text.Trim());
        }
        else if (e.Key == Key.Escape)
        {
            BrdArtikuj.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Resolves typed text to a product: an exact barcode match fills the entry panel straight
    /// away; otherwise a text search with a single hit fills it too, and two or more hits are shown
    /// in the popup to choose from.
    /// </summary>
    private async Task SearchAndFillProductAsync(string q)
    {
        if (string.IsNullOrWhiteSpace(q)) return;

        var byBarcode = await _sales.GetByBarcodeAsync(q, SelectedDyqani);
        if (byBarcode is not null)
        {
            await FillEntryFromProductAsync(byBarcode);
            return;
        }

        var results = PrepareArticleSearchResults(await _sales.SearchForPosAsync(q, SelectedDyqani));
        if (results.Count == 1)
            await FillEntryFromProductAsync(results[0]);
        else
        {
            GridArtikuj.ItemsSource = results;
            BrdArtikuj.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Only an empty result gets a message; several hits just open the popup.
            if (results.Count == 0)
                MessageBox.Show("Artikulli nuk u gjet: " + q, "Nuk u gjet",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void GridArtikuj_MouseDoubleClick(object s, MouseButtonEventArgs e)
    {
        if (GridArtikuj.SelectedItem is Artikulli a)
            await FillEntryFromProductAsync(a);
    }

    private async void GridArtikuj_PreviewKeyDown(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            e.Handled = MoveArticleSelection(1, focusGrid: true);
        }
        else if (e.Key == Key.Up)
        {
            e.Handled = MoveArticleSelection(-1, focusGrid: true);
        }
        else if (e.Key == Key.Enter && GridArtikuj.SelectedItem is Artikulli a)
        {
            e.Handled = true;
            await FillEntryFromProductAsync(a);
        }
        else if (e.Key == Key.Escape)
        {
            BrdArtikuj.Visibility = Visibility.Collapsed;
            TxtKerko.Focus();
        }
    }

    /// <summary>
    /// Moves the popup selection by delta and reports whether it did. With no selection, Down
    /// starts at the first row and Up at the last; otherwise the index is clamped, e.g. 5 rows,
    /// index 4 plus 1 stays at 4, and index 0 minus 1 stays at 0.
    /// </summary>
    private bool MoveArticleSelection(int delta, bool focusGrid)
    {
        if (BrdArtikuj.Visibility != Visibility.Visible || GridArtikuj.Items.Count == 0)
            return false;

        var index = GridArtikuj.SelectedIndex;
        var next = index < 0
            ? (delta < 0 ? GridArtikuj.Items.Count - 1 : 0)
            : Math.Clamp(index + delta, 0, GridArtikuj.Items.Count - 1);

        GridArtikuj.SelectedIndex = next;
        // Setting CurrentItem as well as SelectedIndex keeps the grid's keyboard position on the
        // same row, so later arrow keys handled by the grid itself continue from there.
        GridArtikuj.CurrentItem = GridArtikuj.Items[next];
        GridArtikuj.ScrollIntoView(GridArtikuj.SelectedItem);
        if (focusGrid)
        {
            GridArtikuj.Focus();
            Keyboard.Focus(GridArtikuj);
        }
        return true;
    }

    /// <summary>
    /// Loads stock for the chosen store and fills the entry panel with quantity 1, the product's
    /// tax rate, a price and a discount, then moves focus to the quantity box ready for typing.
    /// </summary>
    private async Task FillEntryFromProductAsync(Artikulli art)
    {
        _selectedProduct = art;
        var stock = await _repo.GetStockAsync(art.IDN, SelectedDyqani);
        var tvsh = art.TVSH;
        var listPrice = GetProductSalePrice(art);
        // The buyer's last price is used only when the checkbox is ticked and a buyer is chosen; a
        // result of 0 or less, or skipping the lookup, falls back to the list price, e.g. last
        // price 0 with list price 12.50 gives 12.50.
        var price = ChkCmimiFundit.IsChecked == true && _selectedBleresi is not null
            ? await _repo.GetLastPriceAsync(art.IDN, _selectedBleresi.ID, SelectedDocumentType)
            : 0;
        if (price <= 0) price = listPrice;
        // The last discount follows the same rule but has no fallback, so it stays 0 when
        // unchecked or without a buyer.
        var rabatiFundit = ChkRabatiFundit.IsChecked == true && _selectedBleresi is not null
            ? await _repo.GetLastDiscountAsync(art.IDN, _selectedBleresi.ID, SelectedDocumentType)
            : 0;

        _suppressEntry = true;
        TxtIdn.Text = art.IDN.ToString();
        TxtBar.Text = art.BARKODI_KRYESOR;
        TxtEmertimi.Text = art.PERSHKRIMI_I_ARTIKULLIT;
        TxtNjesia.Text = art.NjesiaEmri;
        TxtStoku.Text = stock.ToString("N2");
        TxtSasia.Text = "1";
        TxtTVSH.Text = tvsh.ToString("N2");
        TxtQmimi.Text = price.ToString("N2");
        TxtRabati.Text = rabatiFundit.ToString("N2");
        TxtExtraRabati.Text = "0";
        _suppressEntry = false;

        // The boxes were filled with Entry_Changed muted, so it is called once here to show the
        // net price; it does not use its arguments, so null is passed for the event args.
        Entry_Changed(this, null!);
        PanelEntry.Visibility = Visibility.Visible;
        BrdArtikuj.Visibility = Visibility.Collapsed;
        TxtKerko.Text = "";
        TxtSasia.Focus();
        TxtSasia.SelectAll();
    }

    /// <summary>
    /// Single place that decides the price shown in search results and used as the entry fallback;
    /// it currently returns the product's sale price unchanged.
    /// </summary>
    private static decimal GetProductSalePrice(Artikulli art)
    {
        return art.CmimiShitjes;
    }

    /// <summary>
    /// Writes the list price onto each result in place and returns the same list, so the popup can
    /// bind to it.
    /// </summary>
    private List<Artikulli> PrepareArticleSearchResults(List<Artikulli> list)
    {
        foreach (var row in list)
        {
            row.CmimiNeListe = GetProductSalePrice(row);
        }

        return list;
    }

    // Entry total recalculation
    private void Entry_Changed(object s, TextChangedEventArgs e)
    {
        // Shows the unit price after both discounts, which compound rather than add: price 100,
        // discount 10 and extra 5 give 100 × 0.90 = 90, then 90 × 0.95 = 85.50, not 85.00.
        // Unparsable boxes count as 0.
        if (_suppressEntry) return;
        var qmimi  = Dec(TxtQmimi.Text);
        var rabati = Dec(TxtRabati.Text);
        var extra  = Dec(TxtExtraRabati.Text);
        var neto = qmimi * (1 - rabati / 100m);
        neto     = neto  * (1 - extra  / 100m);
        TxtQmimiPasRab.Text = neto.ToString("N2");
    }

    // Keyboard Enter traversal
    private void Entry_PreviewKeyDown(object s, KeyEventArgs e)
    {
        // Numpad plus adds the line from any entry box; Enter walks quantity, price, discount,
        // extra discount, and from the last box (or any other sender) adds the line.
        if (e.Key == Key.Add) { e.Handled = true; BtnShto_Click(s, e); return; }
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        if      (s == TxtSasia)  FocusEntryBox(TxtQmimi);
        else if (s == TxtQmimi)  FocusEntryBox(TxtRabati);
        else if (s == TxtRabati) FocusEntryBox(TxtExtraRabati);
        else BtnShto_Click(s, e);
    }

    private static void FocusEntryBox(TextBox box)
    {
        box.Focus();
        box.SelectAll();
    }

    private void BtnShto_Click(object s, RoutedEventArgs e)
    {
        // Lines cannot be added to a validated document or without a chosen product; the latter
        // sends focus back to the search box.
        if (_isValidated) return;
        if (_selectedProduct is null) { TxtKerko.Focus(); return; }
        var qty = Dec(TxtSasia.Text);
        var qmimi = Dec(TxtQmimi.Text);
        // Dec turns unparsable text into 0, so this check also rejects empty or non-numeric
        // quantity and price.
        if (qty <= 0 || qmimi <= 0)
        {
            MessageBox.Show("Sasia dhe çmimi duhet të jenë më të mëdha se 0.", "Vërejtje",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var tvsh = Dec(TxtTVSH.Text);
        var rabati = Dec(TxtRabati.Text);
        var extraRabati = Dec(TxtExtraRabati.Text);
        // A product already on the document with the same price, both discounts and tax rate is
        // merged by adding to its quantity; any difference in those values starts a new line, e.g.
        // the same item at 10.00 and at 9.50 gives two lines.
        var existing = _rows.FirstOrDefault(r => r.IDN == _selectedProduct.IDN
            && r.Cmimi == qmimi && r.Rabati == rabati && r.ExtraRabati == extraRabati && r.TVSH == tvsh);
        if (existing is not null) existing.Sasia += qty;
        else _rows.Add(new KasaLinjaShitjes
        {
            Nr = _rows.Count + 1,
            IDN = _selectedProduct.IDN,
            Barkodi = _selectedProduct.BARKODI_KRYESOR,
            Emertimi = TxtEmertimi.Text.Trim(),
            Njesia = _selectedProduct.NJESIA,
            NjesiaEmri = _selectedProduct.NjesiaEmri,
            GrupiMallit = _selectedProduct.GrupiMallit,
            Sasia = qty,
            Cmimi = qmimi,
            CmimiShitjes = qmimi,
            CmimiShumice = qmimi,
            Kompleti = _selectedProduct.Kompleti,
            Rabati = rabati,
            ExtraRabati = extraRabati,
            TVSH = tvsh,
            BAZA = _selectedProduct.BAZA,
            StokuPara = Dec(TxtStoku.Text)
        });
        // The grid is refreshed as a whole so a quantity changed in place on a merged line is
        // redrawn, and totals and the sale-type lock follow.
        RefreshGrid();
        ClearEntryPanel();
        TxtKerko.Focus();
        UpdateSaleTypeEnabled();
    }

    /// <summary>
    /// Empties and hides the entry panel with Entry_Changed muted, so the net price box is written
    /// directly as 0.
    /// </summary>
    private void ClearEntryPanel()
    {
        _selectedProduct = null;
        _suppressEntry = true;
        TxtIdn.Text = "";
        TxtBar.Text = "";
        TxtEmertimi.Text = "";
        TxtNjesia.Text  = "";
        TxtStoku.Text   = "";
        TxtSasia.Text   = "0";
        TxtTVSH.Text    = "0";
        TxtQmimi.Text   = "0";
        TxtRabati.Text  = "0";
        TxtExtraRabati.Text = "0";
        TxtQmimiPasRab.Text = "0";
        PanelEntry.Visibility = Visibility.Collapsed;
        _suppressEntry = false;
    }

    private void GridDalja_CellEditEnding(object s, DataGridCellEditEndingEventArgs e)
    {
        // Totals are recalculated later on the dispatcher, not here, because CellEditEnding fires
        // before the edited value reaches the row object.
        QueueGridEditRefresh();
    }

    private void GridDalja_CurrentCellChanged(object sender, EventArgs e)
    {
        QueueGridEditRefresh();
    }

    private void QueueGridEditRefresh()
    {
        // Background priority lets the pending edit commit first, so RefreshTotals reads the new
        // value.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(RefreshTotals));
    }

    private void GridDalja_PreviewKeyDown(object s, KeyEventArgs e)
    {
        // Delete removes the selected line unless the document is validated or the key comes from
        // a text box inside a cell being edited, where Delete should edit the text.
        if (e.Key != Key.Delete || _isValidated) return;
        if (IsTextEditSource(e.OriginalSource)) return;
        if (GridDalja.SelectedItem is not KasaLinjaShitjes row) return;
        e.Handled = true;
        _rows.Remove(row);
        RenumberRows();
        RefreshGrid();
        UpdateSaleTypeEnabled();
    }

    /// <summary>
    /// Walks up the visual tree from the key's source and reports true at the first TextBoxBase
    /// ancestor, including the source itself.
    /// </summary>
    private static bool IsTextEditSource(object source)
    {
        var current = source as DependencyObject;
        while (current is not null)
        {
            if (current is TextBoxBase)
                return true;
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// Common refresh after lines change: renumber from 1, redraw, recalculate totals and update
    /// the sale-type lock.
    /// </summary>
    private void RefreshGrid()
    {
        RenumberRows();
        GridDalja.Items.Refresh();
        RefreshTotals();
        UpdateSaleTypeEnabled();
    }

    private void RenumberRows()
    {
        for (var i = 0; i < _rows.Count; i++)
            _rows[i].Nr = i + 1;
    }

    /// <summary>
    /// The null check covers TextChanged handlers that fire during InitializeComponent, before
    /// every named control is assigned.
    /// </summary>
    private void RefreshTotals()
    {
        if (TxtVleraPaTvsh is null) return;
        var vleraPaTvsh = _rows.Sum(r => r.VleraPaTvsh);
        var tvsh = _rows.Sum(r => r.TVSHVlera);
        var vleraMeTvsh = _rows.Sum(r => r.VleraMeTvsh);
        // The discount total counts only the first discount on list price, quantity × price ×
        // discount / 100; the extra discount is not included here.
        var rabati = _rows.Sum(r => r.Sasia * r.Cmimi * r.Rabati / 100m);
        var mazha = _rows.Sum(r => r.MazhaVlera);
        var paguar = Dec(TxtPaguar.Text);
        TxtVleraPaTvsh.Text = vleraPaTvsh.ToString("N2");
        TxtTvshja.Text = tvsh.ToString("N2");
        TxtTotalMeTvsh.Text = vleraMeTvsh.ToString("N2");
        TxtTotalRabati.Text = rabati.ToString("N2");
        TxtTotalMazha.Text = mazha.ToString("N2");
        // Change owed is payment minus total with tax, never below 0: paid 50 on a total of 42.30
        // gives 7.70, paid 40 gives 0.00.
        TxtKusuri.Text = Math.Max(0, paguar - vleraMeTvsh).ToString("N2");
    }

    private void TotalsInput_Changed(object s, TextChangedEventArgs e)
    {
        RefreshTotals();
    }

    private async void TxtBleresi_TextChanged(object s, TextChangedEventArgs e)
    {
        if (_loading) return;
        var q = TxtBleresi.Text.Trim();
        // Buyer search also starts at two characters; choosing a buyer writes the name with
        // _loading set, so it does not trigger a new search.
        if (q.Length < 2) { BrdBleresit.Visibility = Visibility.Collapsed; return; }
        var results = await SearchCustomersAsync(q);
        GridBleresit.ItemsSource = results;
        BrdBleresit.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TxtBleresi_PreviewKeyDown(object s, KeyEventArgs e)
    {
        // Down only moves into the result grid when it has rows, always selecting the first one.
        if (e.Key == Key.Down && GridBleresit.Items.Count > 0)
        {
            e.Handled = true;
            GridBleresit.SelectedIndex = 0;
            GridBleresit.Focus();
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            SelectBleresiFromGrid();
        }
        else if (e.Key == Key.Escape)
        {
            BrdBleresit.Visibility = Visibility.Collapsed;
        }
    }

    private void GridBleresit_MouseDoubleClick(object s, MouseButtonEventArgs e)
    {
        SelectBleresiFromGrid();
    }

    private void GridBleresit_PreviewKeyDown(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            SelectBleresiFromGrid();
        }
        else if (e.Key == Key.Escape)
        {
            BrdBleresit.Visibility = Visibility.Collapsed;
            TxtBleresi.Focus();
        }
    }

    /// <summary>
    /// Enter or double-click with no row selected does nothing.
    /// </summary>
    private void SelectBleresiFromGrid()
    {
        if (GridBleresit.SelectedItem is not Bleresi b)
            return;

        SelectBleresi(b);
    }

    /// <summary>
    /// Only the buyer is stored; products already on the document keep their prices, since
    /// last-price lookups run when a product is picked.
    /// </summary>
    private void SelectBleresi(Bleresi b)
    {
        _selectedBleresi = b;
        _loading = true;
        TxtBleresi.Text = b.EMRI_I_KOMPANIS;
        _loading = false;
        BrdBleresit.Visibility = Visibility.Collapsed;
        TxtKerko.Focus();
    }

    /// <summary>
    /// Builds a modal buyer picker in code, used when the customer API is enabled. The search box
    /// queries on each change, Enter or double-click accepts the selected row, and Escape closes
    /// without a choice.
    /// </summary>
    private async Task ShowOnlineCustomerPickerAsync()
    {
        Bleresi? selected = null;
        var win = new Window { Title = "Zgjedhe Bleresin", Owner = Window.GetWindow(this), Width = 720, Height = 430, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var root = new DockPanel { Margin = new Thickness(8) };
        var search = new TextBox { Height = 24, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(search, Dock.Top);
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            Columns =
            {
                new DataGridTextColumn { Header = "Emri i Kompanise", Binding = new System.Windows.Data.Binding("EMRI_I_KOMPANIS"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) },
                new DataGridTextColumn { Header = "NRF", Binding = new System.Windows.Data.Binding("nr_i_biznesit"), Width = 150 },
                new DataGridTextColumn { Header = "Telefoni", Binding = new System.Windows.Data.Binding("TEL"), Width = 130 }
            }
        };

        async Task SearchOnlineAsync()
        {
            var list = await SearchCustomersAsync(search.Text.Trim());
            grid.ItemsSource = list;
            // The first row is preselected only when nothing is selected yet, so Enter right after
            // typing accepts the top hit.
            if (list.Count > 0 && grid.SelectedIndex < 0) grid.SelectedIndex = 0;
        }

        // Setting DialogResult closes the modal window; without a selected row the window stays
        // open.
        void Select()
        {
            selected = grid.SelectedItem as Bleresi;
            if (selected is not null)
                win.DialogResult = true;
        }

        search.TextChanged += async (_, _) => await SearchOnlineAsync();
        search.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Down && grid.Items.Count > 0)
            {
                e.Handled = true;
                grid.SelectedIndex = 0;
                grid.Focus();
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Select();
            }
            else if (e.Key == Key.Escape)
            {
                win.Close();
            }
        };
        grid.MouseDoubleClick += (_, _) => Select();
        grid.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Select();
            }
            else if (e.Key == Key.Escape)
            {
                win.Close();
            }
        };
        win.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) win.Close();
        };
        root.Children.Add(search);
        root.Children.Add(grid);
        win.Content = root;

        // The list is filled with an empty search before the window opens, so rows show without
        // typing.
        await SearchOnlineAsync();
        // The buyer is applied only when the dialog closed with a result and a row was chosen;
        // Escape leaves the current buyer unchanged.
        if (win.ShowDialog() == true && selected is not null)
            SelectBleresi(selected);
    }

    private async void BtnBleresi_Click(object s, RoutedEventArgs e)
    {
        // With the API enabled the in-code picker is used; otherwise the picker dialog searches
        // the local customer repository.
        if (_customerApi.Enabled)
        {
            await ShowOnlineCustomerPickerAsync();
            return;
        }

        var win = new BleresitPickerDialog(_customers)
        {
            Owner = Window.GetWindow(this)
        };

        if (win.ShowDialog() == true && win.SelectedBleresi is not null)
            SelectBleresi(win.SelectedBleresi);
    }

    private async void BtnIRi_Click(object s, RoutedEventArgs e)
    {
        // Asks for confirmation only when an unvalidated document has lines; a validated or empty
        // one is replaced without asking.
        if (_rows.Count > 0 && !_isValidated &&
            MessageBox.Show("Ke ndryshime të paruajtura. Vazhdo me dokument të ri?", "Kujdes",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        ResetToNew();
        await RefreshUnvalidatedAsync();
    }

    private async void BtnRuaje_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // Errors from saving are shown as a message rather than escaping this async void
            // handler.
            await SaveDraftAsync(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Gabim", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnValido_Click(object s, RoutedEventArgs e)
    {
        if (_isValidated) return;
        try
        {
            if (MessageBox.Show("A jeni i sigurt që dëshironi ta validoni dokumentin?", "Konfirmim",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // The buyer check runs after the confirmation, so the user confirms before being told
            // a buyer is missing.
            if (_selectedBleresi is null)
            {
                MessageBox.Show("Zgjedhni Bleresin!", "Info", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtBleresi.Focus();
                return;
            }

            // Validation always saves first without a success message; a return of 0 means a check
            // in SaveDraftAsync stopped it, and that method has already shown the reason.
            var savedNr = await SaveDraftAsync(false);
            if (savedNr <= 0) return;
            // Uses _currentNr as updated by the save, so a document that was new until now is
            // validated under its assigned number.
            var result = await _repo.ValidateAsync(_currentNr, _currentViti, SelectedDyqani, SelectedDocumentType,
                _selectedBleresi?.ID, DpData.SelectedDate ?? DateTime.Today, SelectedMenyra,
                Dec(TxtPaguar.Text), CmbAgjenti.SelectedValue is int ag ? ag : 0, TxtKomenti.Text.Trim());
            if (!result.Ok)
            {
                MessageBox.Show(result.Error, "Gabim", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Only a successful result locks the view and drops the document from the unvalidated
            // list.
            _isValidated = true;
            SetReadOnly(true);
            await RefreshUnvalidatedAsync();
            SetStatus($"Dokumenti {_currentNr}/{_currentViti} u validua.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Gabim", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnQValido_Click(object s, RoutedEventArgs e)
    {
        // Reversing validation needs a saved document number, a confirmation and a typed value
        // that matches the session's value exactly.
        if (_currentNr <= 0) return;
        if (MessageBox.Show("A jeni i sigurt që dëshironi ta Q'Validoni dokumentin?",
                "Konfirmim", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        var pasi = string.IsNullOrWhiteSpace(UserSession.Current.PasiQvalido) ? "123" : UserSession.Current.PasiQvalido;
        var input = Helpers.DlgHelper.ShowInput("Jepni numrin identifikues?", "Kujdes!", "", Window.GetWindow(this));
        // The comparison is ordinal, so case and every character must match.
        if (!string.Equals(input, pasi, StringComparison.Ordinal))
        {
            MessageBox.Show("Numri është i gabuar!", "Vërejtje", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // On success the document is editable again and reappears in the unvalidated list.
        var result = await _repo.UnvalidateAsync(_currentNr, _currentViti, SelectedDyqani, SelectedDocumentType);
        if (!result.Ok)
        {
            MessageBox.Show(result.Error, "Gabim", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        _isValidated = false;
        SetReadOnly(false);
        await RefreshUnvalidatedAsync();
        SetStatus($"Dokumenti {_currentNr}/{_currentViti} u Q'Validua.");
    }

    /// <summary>
    /// Commits pending grid edits, checks for lines and a buyer, reads number and year from the
    /// header boxes, saves through the gateway and adopts the number it returns. Returns 0 when a
    /// check fails; exceptions from the gateway reach the caller.
    /// </summary>
    private async Task<int> SaveDraftAsync(bool showMessage)
    {
        CommitGridEdits();
        if (_rows.Count == 0)
        {
            MessageBox.Show("Shto të paktën një artikull.", "Vërejtje",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return 0;
        }

        if (_selectedBleresi is null)
        {
            MessageBox.Show("Zgjedhni Bleresin!", "Info", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtBleresi.Focus();
            return 0;
        }

        // An unparsable or non-positive year falls back to the current year.
        _currentViti = int.TryParse(TxtViti.Text.Trim(), out var viti) && viti > 0 ? viti : DateTime.Today.Year;
        // An unparsable or non-positive number keeps _currentNr, e.g. "abc" on a new document
        // keeps 0 while "15" uses 15.
        _currentNr = int.TryParse(TxtNrDaljes.Text.Trim(), out var nr) && nr > 0 ? nr : _currentNr;

        // The lines are passed as a new list from ToList, not the bound collection itself.
        var savedNr = await _repo.SaveDraftAsync(
            _currentNr,
            _currentViti,
            DpData.SelectedDate ?? DateTime.Today,
            SelectedDyqani,
            SelectedDocumentType,
            _selectedBleresi?.ID,
            SelectedMenyra,
            Dec(TxtPaguar.Text),
            CmbAgjenti.SelectedValue is int ag ? ag : 0,
            TxtKomenti.Text.Trim(),
            _rows.ToList(),
            UserSession.Current.Emri);
        // The gateway's number replaces the local one and is written back to the header, so a
        // number assigned on first save shows up and later saves reuse it.
        _currentNr = savedNr;
        TxtNrDaljes.Text = _currentNr.ToString();
        TxtViti.Text = _currentViti.ToString();
        await RefreshUnvalidatedAsync();
        // Once the document has a number, the sale type becomes locked.
        UpdateSaleTypeEnabled();

        if (showMessage)
            MessageBox.Show("Dokumenti u ruajt me sukses!", "Info",
                MessageBoxButton.OK, MessageBoxImage.Information);
        SetStatus($"Dokumenti {_currentNr}/{_currentViti} u ruajt.");
        return savedNr;
    }

    /// <summary>
    /// Commits the cell first, then the row, so a value still being typed in the grid is included
    /// in the save.
    /// </summary>
    private void CommitGridEdits()
    {
        GridDalja.CommitEdit(DataGridEditingUnit.Cell, true);
        GridDalja.CommitEdit(DataGridEditingUnit.Row, true);
    }

    private async void BtnKerkoFaturen_Click(object s, RoutedEventArgs e)
    {
        // Text that is not an int gives the current year; a positive document number loads
        // directly, anything else opens the picker over documents of that year.
        var viti = int.TryParse(TxtViti.Text.Trim(), out var year) ? year : DateTime.Today.Year;
        if (int.TryParse(TxtNrDaljes.Text.Trim(), out var nr) && nr > 0)
        {
            await LoadDocumentAsync(nr, viti);
            return;
        }
        await ShowDocumentPickerAsync(false);
    }

    private async void CmbFaturatPavaliduara_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised while loading or while RefreshUnvalidatedAsync swaps
        // the items.
        if (_loading || _suppressUnvalidatedSelection)
            return;
        if (CmbFaturatPavaliduara.SelectedItem is not DaljaDocumentHeader doc)
            return;
        await LoadDocumentAsync(doc.NrFatures, doc.Viti);
    }

    /// <summary>
    /// Builds a modal document picker for the current store and sale type; the shown callers always
    /// pass false, so it lists validated and unvalidated documents of the header year.
    /// </summary>
    private async Task ShowDocumentPickerAsync(bool onlyUnvalidated)
    {
        var win = new Window
        {
            Title = onlyUnvalidated ? "Faturat e pavaliduara" : "Kerko Faturen",
            Owner = Window.GetWindow(this),
            Width = 760,
            Height = 430,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var root = new DockPanel { Margin = new Thickness(8) };
        var search = new TextBox { Height = 24, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(search, Dock.Top);
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            Columns =
            {
                new DataGridTextColumn { Header = "Nr", Binding = new System.Windows.Data.Binding("NrFatures"), Width = 70 },
                new DataGridTextColumn { Header = "Viti", Binding = new System.Windows.Data.Binding("Viti"), Width = 70 },
                new DataGridTextColumn { Header = "Data", Binding = new System.Windows.Data.Binding("Data") { StringFormat = "dd/MM/yyyy" }, Width = 100 },
                new DataGridTextColumn { Header = "Bleresi", Binding = new System.Windows.Data.Binding("BleresiEmri"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) },
                new DataGridTextColumn { Header = "Vlera", Binding = new System.Windows.Data.Binding("VleraMeTvsh") { StringFormat = "N2" }, Width = 90 },
                new DataGridCheckBoxColumn { Header = "Valid", Binding = new System.Windows.Data.Binding("Validimi"), Width = 60 }
            }
        };

        async Task SearchAsync()
        {
            // With onlyUnvalidated the year filter is null, which the gateway call receives for
            // every year; otherwise the header year, or the current year when it does not parse.
            var viti = onlyUnvalidated ? (int?)null : (int.TryParse(TxtViti.Text.Trim(), out var y) ? y : DateTime.Today.Year);
            grid.ItemsSource = await _repo.GetDocumentsAsync(SelectedDyqani, SelectedDocumentType, onlyUnvalidated, search.Text.Trim(), viti, 300);
        }

        // The window is closed before the load starts, so the load runs after the modal dialog has
        // returned.
        async void LoadSelected()
        {
            if (grid.SelectedItem is not DaljaDocumentHeader d) return;
            win.Close();
            await LoadDocumentAsync(d.NrFatures, d.Viti);
        }

        search.TextChanged += async (_, _) => await SearchAsync();
        search.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Down && grid.Items.Count > 0)
            {
                e.Handled = true;
                grid.SelectedIndex = 0;
                grid.Focus();
            }
            else if (e.Key == Key.Escape) win.Close();
        };
        grid.MouseDoubleClick += (_, _) => LoadSelected();
        grid.PreviewKeyDown += (_, e) =>
        {
            // Enter only acts on a document row; with nothing selected it passes through.
            if (e.Key == Key.Enter && grid.SelectedItem is DaljaDocumentHeader)
            {
                e.Handled = true;
                LoadSelected();
            }
            else if (e.Key == Key.Escape) win.Close();
        };
        win.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };

        root.Children.Add(search);
        root.Children.Add(grid);
        win.Content = root;
        // Results load once before the window opens; typing then searches again on every change.
        await SearchAsync();
        win.ShowDialog();
    }

    /// <summary>
    /// Fetches by number, year, current store and sale type and shows a message when nothing
    /// matches, leaving the open document untouched.
    /// </summary>
    private async Task LoadDocumentAsync(int nr, int viti)
    {
        var doc = await _repo.LoadDocumentAsync(nr, viti, SelectedDyqani, SelectedDocumentType);
        if (doc is null)
        {
            MessageBox.Show($"Fatura {nr}/{viti} nuk u gjet.", "Nuk u gjet",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // _loading keeps the combo and text handlers quiet while the header is filled; otherwise
        // the payment combo would overwrite the paid amount with the old total and the buyer box
        // would start a search.
        _loading = true;
        try
        {
            _currentNr = doc.NrFatures;
            _currentViti = doc.Viti;
            _isValidated = doc.Validimi;
            TxtNrDaljes.Text = doc.NrFatures.ToString();
            TxtViti.Text = doc.Viti.ToString();
            DpData.SelectedDate = doc.Data;
            // Keeps the current store when the document has none stored (0 or less).
            CmbDyqani.SelectedValue = doc.Dyqani > 0 ? doc.Dyqani : SelectedDyqani;
            CmbMenyra.SelectedValue = doc.MenyraPageses;
            CmbAgjenti.SelectedValue = doc.AgjentiID;
            TxtPaguar.Text = doc.Paguar.ToString("N2");
            TxtKomenti.Text = doc.Komenti;
            _rows.Clear();
            foreach (var row in doc.Lines)
                _rows.Add(row);
            // The buyer is fetched by ID; an ID of 0 or less, or a missing customer, leaves no
            // buyer and an empty name box.
            _selectedBleresi = doc.Bleresi > 0 ? await GetCustomerByIdAsync(doc.Bleresi) : null;
            TxtBleresi.Text = _selectedBleresi?.EMRI_I_KOMPANIS ?? "";
        }
        finally
        {
            _loading = false;
        }

        // Runs after the flag is cleared so totals, numbering, the lock state and the sale-type
        // switch reflect the loaded document.
        RefreshGrid();
        SetReadOnly(_isValidated);
        UpdateSaleTypeEnabled();
        SetStatus(doc.Validimi ? $"Dokumenti {nr}/{viti} i validuar." : $"Dokumenti {nr}/{viti} i hapur.");
    }

    /// <summary>
    /// Enter in the number or year box does the same as the search button: load by number, or open
    /// the picker when the number is not positive.
    /// </summary>
    private async void DocumentReference_PreviewKeyDown(object s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var viti = int.TryParse(TxtViti.Text.Trim(), out var year) ? year : DateTime.Today.Year;
        if (int.TryParse(TxtNrDaljes.Text.Trim(), out var nr) && nr > 0)
            await LoadDocumentAsync(nr, viti);
        else await ShowDocumentPickerAsync(false);
    }

    /// <summary>
    /// Locks or unlocks every editing control of a validated document; the sale type is handled
    /// separately by UpdateSaleTypeEnabled.
    /// </summary>
    private void SetReadOnly(bool locked)
    {
        GridDalja.IsReadOnly = locked;
        TxtKerko.IsEnabled = !locked;
        TxtBleresi.IsEnabled = !locked;
        BtnBleresi.IsEnabled = !locked;
        CmbDyqani.IsEnabled = !locked;
        ChkPaTvsh.IsEnabled = !locked;
        DpData.IsEnabled = !locked;
        TxtPaguar.IsReadOnly = locked;
        TxtKomenti.IsReadOnly = locked;
        BtnRuaje.IsEnabled = !locked;
        BtnValido.IsEnabled = !locked;
        // Reverse validation stays available on a locked document and on any saved one.
        BtnQValido.IsEnabled = locked || _currentNr > 0;
        PanelEntry.IsEnabled = !locked;
        UpdateSaleTypeEnabled();
    }

    /// <summary>
    /// The sale type can only change on an unsaved, unvalidated document without lines; the null
    /// check covers calls made before the combo is created.
    /// </summary>
    private void UpdateSaleTypeEnabled()
    {
        if (CmbLlojiShitjes is null)
            return;
        CmbLlojiShitjes.IsEnabled = !_isValidated && _rows.Count == 0 && _currentNr <= 0;
    }

    /// <summary>
    /// A new sale type reloads the unvalidated list for that type; changes made during loading are
    /// skipped.
    /// </summary>
    private async void CmbLlojiShitjes_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (_loading)
            return;
        await RefreshUnvalidatedAsync();
    }

    /// <summary>
    /// Choosing a payment method fills the paid amount with the current total including tax.
    /// </summary>
    private void CmbMenyra_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (_loading || TxtTotalMeTvsh is null)
            return;
        TxtPaguar.Text = TxtTotalMeTvsh.Text;
    }

    /// <summary>
    /// Needs a saved document with lines; it loads company details and the buyer's place, builds
    /// the invoice and shows it in a modal viewer with its toolbar.
    /// </summary>
    private async void BtnPrint_Click(object s, RoutedEventArgs e)
    {
        if (_currentNr <= 0 || _rows.Count == 0)
        {
            MessageBox.Show("Hapni ose ruani dokumentin para shikimit të faturës.", "Fatura",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var company = await _repo.GetCompanyInfoAsync();
        var buyerPlace = _selectedBleresi is null ? "" : await _repo.GetBuyerPlaceAsync(_selectedBleresi.ID);
        var document = BuildSalesInvoiceDocument(company, buyerPlace);
        var win = new Window
        {
            Title = $"Fatura {_currentNr}/{_currentViti}",
            Owner = Window.GetWindow(this),
            Width = 900,
            Height = 650,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new FlowDocumentScrollViewer
            {
                Document = document,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                IsToolBarVisible = true
            }
        };
        win.ShowDialog();
    }

    /// <summary>
    /// Lays out the invoice top to bottom: company lines, buyer and document box, line table,
    /// comment and totals, signature row. ChkPaTvsh drops the VAT number and the tax column and
    /// hides the pre-tax and tax totals.
    /// </summary>
    private FlowDocument BuildSalesInvoiceDocument(CompanyInfo company, string buyerPlace)
    {
        var doc = A4Document();

        doc.Blocks.Add(ParagraphText(company.KOMPANIA, 17, FontWeights.Bold, TextAlignment.Center));
        doc.Blocks.Add(ParagraphText((company.Adresa + "   Tel: " + company.Tel).Trim(), 9, FontWeights.Normal, TextAlignment.Center));
        // Trim only removes trailing spaces here, since both strings begin with the fixed label.
        var registrationText = ChkPaTvsh.IsChecked == true
            ? ("NRB: " + company.NR_BIZNESIT).Trim()
            : ("NRB: " + company.NR_BIZNESIT + "   TVSH: " + company.NRTVSH).Trim();
        doc.Blocks.Add(ParagraphText(registrationText, 9, FontWeights.Normal, TextAlignment.Center));
        doc.Blocks.Add(Spacer(8));

        var header = CreateTable(445, 230);
        // The left cell describes the buyer, falling back to the typed name when no buyer is
        // selected; the right cell shows number, date, store and payment method, all in bold
        // through the title flag.
        AddCells(header, false,
            CellLines(new[] { "Blerësi", _selectedBleresi?.EMRI_I_KOMPANIS ?? TxtBleresi.Text.Trim(), "NRF: " + _selectedBleresi?.nr_i_biznesit, "Adresa: " + (_selectedBleresi?.Adresa + " " + buyerPlace).Trim(), "Tel: " + _selectedBleresi?.TEL }, true),
            CellLines(new[] { "FATURË", $"Nr: {_currentNr}/{_currentViti}", "Data: " + (DpData.SelectedDate ?? DateTime.Today).ToString("dd/MM/yyyy"), "Dyqani: " + CmbDyqani.Text, "Mënyra pagesës: " + CmbMenyra.Text }, true, TextAlignment.Right, true));
        doc.Blocks.Add(header);
        doc.Blocks.Add(Spacer(8));

        // Both layouts total 689 units of width: without the tax column the name column grows from
        // 220 to 245 and the value column from 63 to 83, taking the 45 freed by the dropped
        // column.
        var table = ChkPaTvsh.IsChecked == true
            ? CreateTable(25, 92, 245, 42, 54, 58, 45, 45, 83)
            : CreateTable(25, 92, 220, 42, 54, 58, 45, 45, 45, 63);

        if (ChkPaTvsh.IsChecked == true)
            AddCells(table, true,
                Cell("Nr", true, TextAlignment.Center), Cell("Barkodi", true), Cell("Emërtimi", true),
                Cell("Njësia", true, TextAlignment.Center), Cell("Sasia", true, TextAlignment.Right),
                Cell("Çmimi", true, TextAlignment.Right), Cell("Rab.%", true, TextAlignment.Right),
                Cell("Ex.%", true, TextAlignment.Right), Cell("Vlera", true, TextAlignment.Right));
        else
            AddCells(table, true,
                Cell("Nr", true, TextAlignment.Center), Cell("Barkodi", true), Cell("Emërtimi", true),
                Cell("Njësia", true, TextAlignment.Center), Cell("Sasia", true, TextAlignment.Right),
                Cell("Çmimi", true, TextAlignment.Right), Cell("Rab.%", true, TextAlignment.Right),
                Cell("Ex.%", true, TextAlignment.Right), Cell("TVSH", true, TextAlignment.Right),
                Cell("Vlera", true, TextAlignment.Right));

        // Each line shows the discounted unit price, the discount rates and the value with tax,
        // read from the line model.
        foreach (var row in _rows)
        {
            if (ChkPaTvsh.IsChecked == true)
            {
                AddCells(table, false,
                    Cell(row.Nr.ToString(), false, TextAlignment.Center),
                    Cell(row.Barkodi),
                    Cell(row.Emertimi),
                    Cell(row.NjesiaEmri, false, TextAlignment.Center),
                    Cell(row.Sasia.ToString("N2"), false, TextAlignment.Right),
                    Cell(row.CmimiMeRabat.ToString("N2"), false, TextAlignment.Right),
                    Cell(row.Rabati.ToString("N2"), false, TextAlignment.Right),
                    Cell(row.ExtraRabati.ToString("N2"), false, TextAlignment.Right),
                    Cell(row.VleraMeTvsh.ToString("N2"), false, TextAlignment.Right));
            }
            else
            {
                AddCells(table, false,
                    Cell(row.Nr.ToString(), false, TextAlignment.Center),
                    Cell(row.Barkodi),
                    Cell(row.Emertimi),
                    Cell(row.NjesiaEmri, false, TextAlignment.Center),
                    Cell(row.Sasia.ToString("N2"), false, TextAlignment.Right),
                    Cell(row.CmimiMeRabat.ToString("N2"), false, TextAlignment.Right),
                    Cell(row.Rabati.ToString("N2"), false, TextAlignment.Right),
                    Cell(row.ExtraRabati.ToString("N2"), false, TextAlignment.Right),
                    Cell(row.TVSH.ToString("N2"), false, TextAlignment.Right),
                    Cell(row.VleraMeTvsh.ToString("N2"), false, TextAlignment.Right));
            }
        }
        doc.Blocks.Add(table);
        doc.Blocks.Add(Spacer(8));

        // Two columns, 430 + 245 = 675, the same overall width as the buyer and document box
        // above.
        var footer = CreateTable(430, 245);
        AddCells(footer, false,
            CellLines(new[] { "Komenti: " + TxtKomenti.Text.Trim(), "Afati i pagesës: " + TxtAfatiPageses.Text.Trim(), "Regjistruar nga: " + TxtRegjistruarNga.Text.Trim() }, false),
            BuildTotalsCell(ChkPaTvsh.IsChecked == true));
        doc.Blocks.Add(footer);
        // A taller spacer leaves room above the three signature lines.
        doc.Blocks.Add(Spacer(34));

        var sign = CreateTable(220, 220, 220);
        AddCells(sign, false,
            CellLines(new[] { "____________________", "Pranoi" }, false, TextAlignment.Center),
            CellLines(new[] { "____________________", "Dorëzoi" }, false, TextAlignment.Center),
            CellLines(new[] { "____________________", "Arkëtari" }, false, TextAlignment.Center));
        doc.Blocks.Add(sign);

        return doc;
    }

    /// <summary>
    /// Builds the totals as a nested two-column table inside a borderless cell so it sits in the
    /// footer's right column; 126 + 88 = 214 fits in its 245. Values are copied from the totals
    /// boxes as displayed.
    /// </summary>
    private TableCell BuildTotalsCell(bool hideTvsh)
    {
        var table = CreateTable(126, 88);
        // With hideTvsh set, only discount, paid and amount due are listed.
        if (!hideTvsh)
        {
            AddCells(table, false, Cell("Vlera pa TVSH", false, TextAlignment.Right), Cell(TxtVleraPaTvsh.Text, false, TextAlignment.Right));
            AddCells(table, false, Cell("TVSH-ja", false, TextAlignment.Right), Cell(TxtTvshja.Text, false, TextAlignment.Right));
        }
        AddCells(table, false, Cell("Rabati", false, TextAlignment.Right), Cell(TxtTotalRabati.Text, false, TextAlignment.Right));
        AddCells(table, false, Cell("Paguar", false, TextAlignment.Right), Cell(Dec(TxtPaguar.Text).ToString("N2"), false, TextAlignment.Right));
        AddCells(table, true, Cell("Vlera për pagesë", true, TextAlignment.Right), Cell(TxtTotalMeTvsh.Text, true, TextAlignment.Right));
        return new TableCell(table) { BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0) };
    }

    /// <summary>An A4 page in Tahoma 10, as the printouts use.</summary>
    internal static FlowDocument A4Document() => new()
    {
        FontFamily = new FontFamily("Tahoma"),
        FontSize = 10,
        PageWidth = 793,
        PageHeight = 1122,
        PagePadding = new Thickness(42, 34, 42, 34),
        ColumnWidth = 709,
        Background = Brushes.White
    };

    /// <summary>
    /// Adds one fixed-width column per argument and a single row group; AddCells always appends to
    /// that first group.
    /// </summary>
    internal static Table CreateTable(params double[] widths)
    {
        var table = new Table { CellSpacing = 0 };
        foreach (var width in widths)
            table.Columns.Add(new TableColumn { Width = new GridLength(width) });
        table.RowGroups.Add(new TableRowGroup());
        return table;
    }

    /// <summary>
    /// Appends one row with the given cells; header rows get a grey background.
    /// </summary>
    internal static void AddCells(Table table, bool header, params TableCell[] cells)
    {
        var row = new TableRow();
        foreach (var cell in cells)
            row.Cells.Add(cell);
        if (header) row.Background = Brushes.Gainsboro;
        table.RowGroups[0].Rows.Add(row);
    }

    /// <summary>
    /// Wraps text in a cell with tight paragraph spacing; null text becomes an empty run, header
    /// cells are bold at 8.5 points and body cells normal at 8.
    /// </summary>
    internal static TableCell Cell(string text, bool header = false, TextAlignment align = TextAlignment.Left, bool border = true)
    {
        return new TableCell(new Paragraph(new Run(text ?? ""))
        {
            Margin = new Thickness(0),
            TextAlignment = align,
            LineHeight = 12
        })
        {
            BorderBrush = border ? Brushes.Gray : Brushes.Transparent,
            BorderThickness = border ? new Thickness(0.5) : new Thickness(0),
            FontWeight = header ? FontWeights.Bold : FontWeights.Normal,
            FontSize = header ? 8.5 : 8,
            Padding = new Thickness(3, 2, 3, 2)
        };
    }

    /// <summary>
    /// Joins lines in one paragraph with line breaks, dropping null or whitespace-only entries; the
    /// first line shown is bold, and with title set every line is bold and the size rises from 9 to
    /// 11.
    /// </summary>
    private static TableCell CellLines(IEnumerable<string> lines, bool border, TextAlignment align = TextAlignment.Left, bool title = false)
    {
        var paragraph = new Paragraph { Margin = new Thickness(0), TextAlignment = align, LineHeight = 14 };
        var first = true;
        foreach (var line in lines.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            // The break goes before each line except the first, so no blank line appears at the
            // top.
            if (!first) paragraph.Inlines.Add(new LineBreak());
            paragraph.Inlines.Add(new Run(line) { FontWeight = first || title ? FontWeights.Bold : FontWeights.Normal });
            first = false;
        }

        // Borderless cells get no padding so they line up with the page edge.
        return new TableCell(paragraph)
        {
            BorderBrush = border ? Brushes.Gray : Brushes.Transparent,
            BorderThickness = border ? new Thickness(0.5) : new Thickness(0),
            FontSize = title ? 11 : 9,
            Padding = border ? new Thickness(6, 5, 6, 5) : new Thickness(0)
        };
    }

    /// <summary>
    /// Centred or aligned single-line paragraph used for the company heading lines; null text
    /// becomes an empty run.
    /// </summary>
    internal static Paragraph ParagraphText(string text, double size, FontWeight weight, TextAlignment align) => new(new Run(text ?? ""))
    {
        FontSize = size,
        FontWeight = weight,
        TextAlignment = align,
        Margin = new Thickness(0, 1, 0, 1)
    };

    /// <summary>
    /// An empty run with a fixed line height gives a vertical gap of that height between blocks.
    /// </summary>
    private static Paragraph Spacer(double height) => new(new Run(""))
    {
        Margin = new Thickness(0),
        LineHeight = height
    };

    private void SetStatus(string text) => TxtStatus.Text = text;

    /// <summary>
    /// Every numeric box in the view is read through this; anything TryDecimal rejects counts as 0.
    /// </summary>
    internal static decimal Dec(string text) => Cmimorja.CmimorjaView.TryDecimal(text, out var v) ? v : 0;
}
