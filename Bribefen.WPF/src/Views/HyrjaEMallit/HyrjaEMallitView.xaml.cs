/*
 * Runs the entry screen for a purchase document, either domestic or import depending on the
 * constructor argument. Rows live in an observable collection bound to the grid. They arrive by
 * live search, by barcode, or by importing a supplier invoice file, and each row is recalculated
 * through HyrjaRow.Recalc with the document's VAT exemption and, for imports, the customs and
 * transport percentages. Saving goes through the gateway, which returns the document number and
 * the stored rows that replace the grid's rows; validating saves first and then locks the view,
 * and unvalidating unlocks it. The current number, year, validated flag and _loading guard are
 * shared by all handlers.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Bribefen.Application.Session;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;
using Bribefen.Infrastructure.Services;
using Bribefen.WPF.Helpers;
using Bribefen.WPF.Services;
using Bribefen.WPF.Views.Artikujt;

using static Bribefen.WPF.Views.DaljaMallit.DaljaMallitView;
using static Bribefen.WPF.Views.StockDocumentHelpers;

namespace Bribefen.WPF.Views.HyrjaEMallit;

/// <summary>Purchase entry: 1 domestic purchase ("Blerje Vendore"), 2 import ("Blerje Import").</summary>
public partial class HyrjaEMallitView : UserControl
{
    /// <summary>
    /// Only the two purchase types are possible here, and it is passed to each document call on the
    /// gateway so this view reads and writes one type.
    /// </summary>
    private readonly int _documentType;
    private readonly string _title;
    private readonly StockEntryGateway _gateway;
    private readonly ProductRepository _products;
    private readonly SupplierRepository _suppliers;
    private readonly WarehouseRepository _warehouses;
    private readonly StoreApiService _storeApi;
    private readonly InvoiceImportService _invoiceImport;
    private readonly InvoiceTemplateImportService _templateImport;
    private readonly InvoiceImportCacheRepository _importCache;
    private readonly InvoiceSupplierInstructionRepository _instructions;
    /// <summary>
    /// Items source of the grid; it is cleared and refilled when a document is loaded and after
    /// each save.
    /// </summary>
    private readonly ObservableCollection<HyrjaRow> _rows = new();
    /// <summary>
    /// Filled once at start-up; a loaded document's supplier is appended when missing so the
    /// combo's SelectedValue can find it.
    /// </summary>
    private readonly ObservableCollection<Furnitori> _supplierList = new();
    // Imported invoice lines that matched no article, kept for the new-article draft.
    private readonly Dictionary<HyrjaRow, ScannedInvoiceLine> _newArticleLines = new();
    /// <summary>
    /// Loaded can fire again when the control re-enters the visual tree, so this keeps the lists
    /// and the reset from running twice.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// True while fields are filled in code, so the recalculation and search handlers ignore the
    /// change events this raises.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while the drafts combo is reloaded, so clearing its selection does not open a document.
    /// </summary>
    private bool _suppressDrafts;
    /// <summary>
    /// True when any loaded row is validated or after a successful validation; it blocks adding,
    /// deleting and importing and drives SetReadOnly.
    /// </summary>
    private bool _isValidated;
    /// <summary>
    /// 0 means the document has no number yet; after a save it holds the number the gateway
    /// returned.
    /// </summary>
    private int _currentNr;
    private int _currentViti = DateTime.Today.Year;
    /// <summary>
    /// Read once by InitializeAsync and then reset to 0.
    /// </summary>
    private int _pendingNr;
    private int _pendingViti;

    public HyrjaEMallitView(int documentType)
    {
        InitializeComponent();
        // Any value other than the import type falls back to the domestic type.
        _documentType = documentType == StockEntryRepository.ImportPurchaseType ? StockEntryRepository.ImportPurchaseType : StockEntryRepository.DomesticPurchaseType;
        _title = _documentType == StockEntryRepository.ImportPurchaseType ? "Blerje Import" : "Blerje Vendore";
        _gateway = App.Services.GetRequiredService<StockEntryGateway>();
        _products = App.Services.GetRequiredService<ProductRepository>();
        _suppliers = App.Services.GetRequiredService<SupplierRepository>();
        _warehouses = App.Services.GetRequiredService<WarehouseRepository>();
        _storeApi = App.Services.GetRequiredService<StoreApiService>();
        _invoiceImport = App.Services.GetRequiredService<InvoiceImportService>();
        _templateImport = App.Services.GetRequiredService<InvoiceTemplateImportService>();
        _importCache = App.Services.GetRequiredService<InvoiceImportCacheRepository>();
        _instructions = App.Services.GetRequiredService<InvoiceSupplierInstructionRepository>();
        TxtTitulli.Text = _title;
        // Import documents keep the margin, so the sale price follows it and is not typed.
        PanelImport.Visibility = _documentType == StockEntryRepository.ImportPurchaseType ? Visibility.Visible : Visibility.Collapsed;
        ColCmimiShitjes.IsReadOnly = _documentType == StockEntryRepository.ImportPurchaseType;
        GridHyrja.ItemsSource = _rows;
        CmbFurnitori.ItemsSource = _supplierList;
        // Start-up waits for Loaded, so a RequestDocument call made between construction and
        // loading is still honoured.
        Loaded += async (_, _) => await InitializeAsync();
    }

    /// <summary>Opens the given document once the view has loaded.</summary>
    public void RequestDocument(int nrHyrjes, int viti)
    {
        // Only InitializeAsync reads these, so the request takes effect when made before the
        // view's first load.
        _pendingNr = nrHyrjes;
        _pendingViti = viti;
    }

    private async Task InitializeAsync()
    {
        if (_initialized) return;
        _initialized = true;
        try
        {
            // Stores come from the store API when it is enabled, otherwise from the local
            // warehouses; either way the session's store is preselected.
            CmbDyqani.ItemsSource = await (_storeApi.Enabled ? _storeApi.GetAllAsync() : _warehouses.GetAllAsync());
            CmbDyqani.SelectedValue = UserSession.Current.DyqaniID;
            CmbMenyra.ItemsSource = await _gateway.GetPaymentMethodsAsync();
            foreach (var f in await _suppliers.SearchAsync("", true)) _supplierList.Add(f);
            // Runs after the payment methods are bound, so the reset can select the first method.
            ResetToNew();
            await RefreshDraftsAsync();
            if (_pendingNr > 0)
            {
                // The pending number is copied and cleared before loading, so it is used only
                // once; a missing year means the current one.
                var nr = _pendingNr;
                _pendingNr = 0;
                await LoadDocumentAsync(nr, _pendingViti > 0 ? _pendingViti : DateTime.Today.Year);
            }
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Falls back to the session's store when nothing or a non-positive value is selected.
    /// </summary>
    private int SelectedDyqani => CmbDyqani.SelectedValue is int v && v > 0 ? v : UserSession.Current.DyqaniID;
    /// <summary>
    /// 0 means no supplier; callers that need one check for a value of 0 or less.
    /// </summary>
    private int SelectedFurnitori => CmbFurnitori.SelectedValue is int v ? v : 0;

    /// <summary>The supplier's invoice: quantity times the price after both discounts, with VAT unless exempt.</summary>
    private decimal InvoiceValue => Math.Round(_rows.Sum(r => r.SASIA * r.Qmimi_Baze * (1 - r.RABATI / 100m) * (1 - r.ExRabati / 100m)
        * (ChkPerjashtuar.IsChecked == true ? 1m : 1 + r.TVSH / 100m)), 2);

    /// <summary>
    /// Row prices always include VAT. Import documents switch on makzim and read both percentages
    /// from their text boxes; domestic documents pass 0 for both.
    /// </summary>
    private void RecalcRow(HyrjaRow r) => HyrjaRow.Recalc(r, inclTVSH: true, tvshPerjashtuar: ChkPerjashtuar.IsChecked == true,
        makzim: _documentType == StockEntryRepository.ImportPurchaseType,
        doganaPct: _documentType == StockEntryRepository.ImportPurchaseType ? Dec(TxtDoganaPct.Text) : 0m,
        transportPct: _documentType == StockEntryRepository.ImportPurchaseType ? Dec(TxtTransportPct.Text) : 0m);

    private void ResetToNew()
    {
        // Held true so the checkbox and percentage resets below do not trigger a recalculation of
        // every row.
        _loading = true;
        _currentNr = 0;
        _currentViti = DateTime.Today.Year;
        _isValidated = false;
        _rows.Clear();
        _newArticleLines.Clear();
        TxtNr.Text = "0";
        TxtViti.Text = _currentViti.ToString();
        DpData.SelectedDate = DateTime.Today;
        CmbFurnitori.SelectedIndex = -1;
        CmbFurnitori.Text = "";
        TxtNrFatures.Text = "";
        TxtKomenti.Text = "";
        ChkPerjashtuar.IsChecked = false;
        TxtDoganaPct.Text = "0";
        TxtTransportPct.Text = "0";
        // Picks the first payment method when any exist.
        CmbMenyra.SelectedIndex = CmbMenyra.Items.Count > 0 ? 0 : -1;
        TxtPaguar.Text = "0";
        _loading = false;
        // Called after _loading is cleared so the grid and the total of 0 show the empty document.
        RefreshGrid();
        SetReadOnly(false);
        SetStatus("Dokument i ri.");
    }

    private async Task RefreshDraftsAsync()
    {
        _suppressDrafts = true;
        try
        {
            // Reloads the drafts combo with the gateway's document list for this document type.
            CmbPavaliduara.ItemsSource = await _gateway.GetDocumentsAsync(true, "", null, 300, _documentType);
            // Clearing the selection inside the suppressed block keeps SelectionChanged from
            // loading a document; the finally restores the flag even when the query fails.
            CmbPavaliduara.SelectedIndex = -1;
        }
        finally { _suppressDrafts = false; }
    }

    private async Task LoadDocumentAsync(int nr, int viti)
    {
        var rows = await _gateway.GetRowsAsync(nr, viti, _documentType);
        // An unknown number leaves the current document and view state untouched.
        if (rows.Count == 0)
        {
            MessageBox.Show($"Dokumenti {nr}/{viti} nuk u gjet.", _title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var payment = await _gateway.GetDocumentPaymentAsync(nr, viti, _documentType);
        // The header fields are taken from the first row.
        var first = rows[0];
        // The supplier is fetched and added only when it is missing from the list, so the combo
        // can show it.
        if (first.FURNITORI > 0 && _supplierList.All(f => f.ID != first.FURNITORI)
            && await _suppliers.GetByIdAsync(first.FURNITORI) is { } supplier)
            _supplierList.Add(supplier);

        _loading = true;
        try
        {
            _currentNr = nr;
            _currentViti = viti;
            // One validated row is enough to treat the whole document as validated and lock it.
            _isValidated = rows.Any(r => r.VALIDIMI);
            TxtNr.Text = nr.ToString();
            TxtViti.Text = viti.ToString();
            DpData.SelectedDate = first.DATA;
            // A row without a store keeps the current selection.
            CmbDyqani.SelectedValue = first.Dyqani > 0 ? first.Dyqani : SelectedDyqani;
            CmbFurnitori.SelectedValue = first.FURNITORI;
            TxtNrFatures.Text = first.NR_I_FATURES ?? "";
            TxtKomenti.Text = first.Komenti ?? "";
            ChkPerjashtuar.IsChecked = first.HyrjePerjashtuar;
            // Stored customs and transport are amounts per row; a percentage above 0 would replace them.
            TxtDoganaPct.Text = "0";
            TxtTransportPct.Text = "0";
            CmbMenyra.SelectedValue = payment.Menyra;
            TxtPaguar.Text = payment.Paguar.ToString("N2");
            _rows.Clear();
            // Loaded rows are new objects, so imported invoice lines kept for earlier rows no
            // longer apply.
            _newArticleLines.Clear();
            foreach (var r in rows) _rows.Add(r);
        }
        finally { _loading = false; }

        // Runs after _loading is cleared, so the total and the lock reflect the loaded rows.
        RefreshGrid();
        SetReadOnly(_isValidated);
        SetStatus(_isValidated ? $"Dokumenti {nr}/{viti} i validuar." : $"Dokumenti {nr}/{viti} i hapur.");
    }

    private void SetReadOnly(bool locked)
    {
        PanelDokumenti.IsEnabled = !locked;
        GridHyrja.IsReadOnly = locked;
        BtnRuaj.IsEnabled = !locked;
        BtnValido.IsEnabled = !locked;
        // The unvalidate button works the opposite way from save and validate: enabled only while
        // locked.
        BtnQValido.IsEnabled = locked;
    }

    private void RefreshGrid()
    {
        // A pending cell edit is committed first; Items.Refresh is skipped when the commit fails
        // because WPF refuses a refresh during an open edit. The total is recomputed either way.
        if (GridHyrja.CommitEdit(DataGridEditingUnit.Row, true)) GridHyrja.Items.Refresh();
        TxtVlera.Text = InvoiceValue.ToString("N2");
    }

    private void GridHyrja_CellEditEnding(object? s, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits and items that are not rows are ignored.
        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not HyrjaRow row) return;
        // The column is known only inside this event, so it is captured before the deferred work.
        var marginEdited = e.Column == ColMazha;
        // The edited value reaches the row after this event, so the row is recalculated afterwards.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // A row without a sale price takes it from its margin, so a typed margin sets the price.
            if (marginEdited) row.CmimiShitjes = 0;
            RecalcRow(row);
            RefreshGrid();
        }));
    }

    // VAT-exempt flag and the import percentages apply to every row.
    private void Recalc_Changed(object s, RoutedEventArgs e)
    {
        // Checked before the element exists because XAML can raise these events during
        // InitializeComponent, before the named fields are set.
        if (_loading || TxtVlera is null) return;
        foreach (var r in _rows) RecalcRow(r);
        RefreshGrid();
    }

    // Product search
    private async void TxtKerko_TextChanged(object s, TextChangedEventArgs e)
    {
        if (_loading) return;
        var q = TxtKerko.Text.Trim();
        // Fewer than two characters or no supplier hides the result list instead of searching.
        if (q.Length < 2 || SelectedFurnitori <= 0) { BrdArtikuj.Visibility = Visibility.Collapsed; return; }
        // The search is limited to the selected supplier's articles.
        ShowArticles(await _products.SearchForPurchaseLiveAsync(q, SelectedFurnitori));
    }

    private async void TxtKerko_PreviewKeyDown(object s, KeyEventArgs e)
    {
        // Down moves focus into the visible results at the first item.
        if (e.Key == Key.Down && BrdArtikuj.Visibility == Visibility.Visible && GridArtikuj.Items.Count > 0)
        {
            e.Handled = true;
            GridArtikuj.SelectedIndex = 0;
            GridArtikuj.Focus();
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter skips the list and adds directly by code.
            await AddByCodeAsync(TxtKerko.Text.Trim());
        }
        else if (e.Key == Key.Escape) BrdArtikuj.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Lookup order is the supplier's scanned code, then any article's main barcode, then a search:
    /// one hit is added at once, several are listed, and none shows a message.
    /// </summary>
    private async Task AddByCodeAsync(string q)
    {
        if (string.IsNullOrWhiteSpace(q)) return;
        if (SelectedFurnitori <= 0)
        {
            MessageBox.Show("Zgjedhni furnitorin!", _title, MessageBoxButton.OK, MessageBoxImage.Warning);
            CmbFurnitori.Focus();
            return;
        }
        // A scanned code of this supplier's article first, then any article's main barcode.
        var art = await _products.FindForPurchaseByBarcodeAsync(q, SelectedFurnitori) ?? await _products.FindByPrimaryBarcodeFastAsync(q);
        if (art is not null) { AddArticle(art); return; }
        var list = await _products.SearchForPurchaseAsync(q, SelectedFurnitori);
        if (list.Count == 1) { AddArticle(list[0]); return; }
        // An empty list hides the results panel before the not-found message.
        ShowArticles(list);
        if (list.Count == 0)
            MessageBox.Show("Artikulli nuk u gjet: " + q, _title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ShowArticles(List<Artikulli> list)
    {
        GridArtikuj.ItemsSource = list;
        BrdArtikuj.Visibility = list.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void GridArtikuj_MouseDoubleClick(object s, MouseButtonEventArgs e) => await PickArticleAsync();

    private async void GridArtikuj_PreviewKeyDown(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; await PickArticleAsync(); }
        else if (e.Key == Key.Escape) { BrdArtikuj.Visibility = Visibility.Collapsed; TxtKerko.Focus(); }
    }

    // A picked article is read again in full: the live search results carry no stock.
    private async Task PickArticleAsync()
    {
        if (GridArtikuj.SelectedItem is Artikulli a)
            AddArticle(await _products.GetForPurchaseByIdAsync(a.IDN) ?? a);
    }

    private void AddArticle(Artikulli a)
    {
        // A validated document takes no new rows.
        if (_isValidated) return;
        // An article already on the document raises that row's quantity by 1 instead of adding a
        // second row.
        var row = _rows.FirstOrDefault(r => r.IDN == a.IDN);
        if (row is not null)
        {
            row.SASIA += 1;
            RecalcRow(row);
        }
        else
        {
            // A new row starts at quantity 1 with the article's purchase price and both discounts.
            row = ApplyArticle(new HyrjaRow
            {
                LlojiDokumentit = _documentType, SASIA = 1,
                Qmimi_Baze = a.CmimiiBlerjes, RABATI = a.RABATI, ExRabati = a.ExRabati
            }, a);
            _rows.Add(row);
        }
        RefreshGrid();
        BrdArtikuj.Visibility = Visibility.Collapsed;
        TxtKerko.Text = "";
        GridHyrja.SelectedItem = row;
        GridHyrja.ScrollIntoView(row);
        // Focus returns to the search box so the next code can be scanned.
        TxtKerko.Focus();
    }

    /// <summary>Puts the article on the row: identity, stock, expenses, margin and sale price; VAT only when the row has none.</summary>
    private HyrjaRow ApplyArticle(HyrjaRow r, Artikulli a)
    {
        r.IDN = a.IDN;
        r.Bar = a.BARKODI_KRYESOR;
        r.Emertimi = a.PERSHKRIMI_I_ARTIKULLIT;
        r.Njesia = a.NJESIA;
        r.NjesiaEmri = a.NjesiaEmri ?? "";
        r.Stoku = a.Stoku;
        r.ShpenzimetVarse = a.ShpenzVar;
        r.MAZHA = a.MAZHA;
        r.CmimiShitjes = a.CmimiShitjes;
        // Imported rows already carry the invoice's VAT, so an article's rate only fills rows with
        // none; a line at 8% stays 8% even if the article has 18%.
        if (r.TVSH <= 0) r.TVSH = a.TVSH;
        RecalcRow(r);
        return r;
    }

    private async void BtnFshi_Click(object s, RoutedEventArgs e)
    {
        if (_isValidated || GridHyrja.SelectedItem is not HyrjaRow row) return;
        if (MessageBox.Show($"Fshi rreshtin \"{row.Emertimi}\"?", _title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // Rows already stored (ID above 0) are deleted in the database at once, not at the
            // next save; unsaved rows are only removed from the grid.
            if (row.ID > 0) await _gateway.DeleteRowAsync(row.ID, _documentType);
            _rows.Remove(row);
            // Also drops any kept invoice line, so the dictionary holds no removed rows.
            _newArticleLines.Remove(row);
            RefreshGrid();
        }
        catch (Exception ex) { ShowError(ex); }
    }

    // Supplier invoice import
    private async void BtnImporto_Click(object s, RoutedEventArgs e)
    {
        // Importing needs an open document and a supplier, because the template, cache and
        // instructions are all chosen per supplier.
        if (_isValidated) return;
        if (SelectedFurnitori <= 0)
        {
            MessageBox.Show("Zgjedhni furnitorin para importit të faturës.", _title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "Zgjidh faturën e furnitorit",
            Filter = "Faturat (*.csv;*.txt;*.tsv;*.json;*.pdf;*.png;*.jpg;*.jpeg;*.webp;*.gif;*.svg)|*.csv;*.txt;*.tsv;*.json;*.pdf;*.png;*.jpg;*.jpeg;*.webp;*.gif;*.svg|Të gjithë fajllat (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true) return;
        IsEnabled = false;
        try
        {
            SetStatus("Duke lexuar faturën...");
            var invoice = await ReadInvoiceAsync(dialog.FileName);
            // The invoice number and date replace the typed ones only when the invoice provides
            // them.
            if (!string.IsNullOrWhiteSpace(invoice.InvoiceNumber)) TxtNrFatures.Text = invoice.InvoiceNumber;
            if (invoice.InvoiceDate is { } date) DpData.SelectedDate = date;
            var unmatched = 0;
            foreach (var line in invoice.Lines)
            {
                // Imported rows are appended to any rows already on the document; rows left with
                // IDN 0 are counted as unmatched.
                var row = await RowFromLineAsync(line);
                if (row.IDN == 0) unmatched++;
                _rows.Add(row);
            }
            RefreshGrid();
            // The invoice's own total, when read, is shown so it can be compared with the computed
            // value.
            SetStatus($"U importuan {invoice.Lines.Count} rreshta, {unmatched} pa artikull (Shifra 0)."
                + (invoice.TotalWithVat is { } total ? $" Totali në faturë: {total:N2}." : ""));
        }
        catch (Exception ex) { SetStatus(""); ShowError(ex); }
        finally { IsEnabled = true; }
    }

    /// <summary>CSV-like files through the supplier's column template; other files from the cache or the reader service.</summary>
    private async Task<ScannedInvoice> ReadInvoiceAsync(string path)
    {
        // The supplier is read once, so the template, cache and extraction all use the same one.
        var supplierId = SelectedFurnitori;
        // A supplier column template is tried first; a non-null result is used without hashing or
        // extraction.
        var fromTemplate = await _templateImport.TryExtractAsync(path, supplierId, (CmbFurnitori.SelectedItem as Furnitori)?.EMRI_I_KOMPANIS ?? "");
        if (fromTemplate is not null) return fromTemplate.Invoice;

        // The cache key is the SHA-256 of the file bytes as hex, so the same file for the same
        // supplier is read from the cache whatever its name or path.
        var hash = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path)));
        if (await _importCache.GetByFileHashAsync(supplierId, hash) is { } cached) return cached;
        // Extraction receives the supplier's stored instructions, and its result is cached under
        // the hash before being returned.
        var invoice = await _invoiceImport.ExtractAsync(path, await _instructions.GetInstructionsAsync(supplierId));
        await _importCache.UpsertAsync(supplierId, hash, Path.GetFileName(path), invoice);
        return invoice;
    }

    /// <summary>Articles enter as pieces: a package line becomes its pieces at the package price divided.</summary>
    private async Task<HyrjaRow> RowFromLineAsync(ScannedInvoiceLine line)
    {
        // A package size of 0 or less counts as 1. Example: 3 packages of 12 at 24.00 become 36
        // pieces at 2.0000.
        var perPackage = line.UnitsPerPackage > 0 ? line.UnitsPerPackage : 1;
        var row = new HyrjaRow
        {
            LlojiDokumentit = _documentType,
            Bar = string.IsNullOrWhiteSpace(line.Barcode) ? line.ProductCode : line.Barcode,
            Emertimi = line.Description,
            SASIA = line.Quantity * perPackage,
            Qmimi_Baze = Math.Round(line.UnitPrice / perPackage, 4),
            RABATI = line.DiscountPercent,
            ExRabati = line.ExtraDiscountPercent,
            TVSH = line.VatPercent
        };
        // Tries the barcode, then the product code, each with an exact lookup and then a broader
        // one; the first article found is applied and keeps the invoice's quantity, price,
        // discounts and VAT.
        foreach (var code in new[] { line.Barcode, line.ProductCode }.Where(c => !string.IsNullOrWhiteSpace(c)))
        {
            var art = await _products.FindExactForInvoiceImportAsync(code) ?? await _products.FindByBarcodeOrCodeAsync(code);
            if (art is not null) return ApplyArticle(row, art);
        }
        RecalcRow(row);
        // No article matched, so the row is recalculated here and its invoice line kept for
        // BtnArtikullRi_Click.
        _newArticleLines[row] = line;
        return row;
    }

    // An imported row with no article becomes a new article on the article card.
    private async void BtnArtikullRi_Click(object s, RoutedEventArgs e)
    {
        // Only rows without an article (IDN 0) can start a new article.
        if (GridHyrja.SelectedItem is not HyrjaRow row || row.IDN > 0)
        {
            MessageBox.Show("Zgjidhni një rresht pa artikull (Shifra 0).", _title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The line may be absent; the draft then takes the barcode from the row and an empty plu.
        _newArticleLines.TryGetValue(row, out var line);
        // The draft carries the row's recalculated prices, so the new article starts from the
        // invoice's figures; a package size above 1 becomes PAKETIMI.
        var draft = new Artikulli
        {
            PERSHKRIMI_I_ARTIKULLIT = row.Emertimi,
            BARKODI_KRYESOR = line?.Barcode ?? row.Bar,
            plu = line?.ProductCode ?? "",
            FURNIZUESI = SelectedFurnitori,
            CmimiiBlerjes = row.Qmimi_Baze,
            RABATI = row.RABATI,
            ExRabati = row.ExRabati,
            ShpenzVar = row.ShpenzimetVarse,
            BAZA = row.Kostoja,
            MAZHA = row.MAZHA,
            TVSH = row.TVSH,
            CmimiShitjes = row.CmimiShitjes,
            PAKETIMI = line is { UnitsPerPackage: > 1 } ? line.UnitsPerPackage : 1,
            STOKU_MINIMAL = 1
        };
        try
        {
            var view = new ArtikujtView();
            var win = new Window
            {
                Title = "Artikull i ri", Content = view, Width = 1000, Height = 720,
                Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // When the article is saved, the row takes it, read again in full, and the kept line
            // is dropped before the window closes.
            view.ArticleSaved += async (_, saved) =>
            {
                ApplyArticle(row, await _products.GetForPurchaseByIdAsync(saved.IDN) ?? saved);
                _newArticleLines.Remove(row);
                RefreshGrid();
                win.Close();
            };
            // The draft is filled in before the dialog is shown.
            await view.PrepareNewFromInvoiceAsync(draft);
            win.ShowDialog();
        }
        catch (Exception ex) { ShowError(ex); }
    }

    // Document actions
    private async void BtnIRi_Click(object s, RoutedEventArgs e)
    {
        // Asks whenever an unvalidated document has rows, whether or not they were saved.
        if (_rows.Count > 0 && !_isValidated &&
            MessageBox.Show("Ke ndryshime të paruajtura. Vazhdo me dokument të ri?", _title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        ResetToNew();
        try { await RefreshDraftsAsync(); }
        catch (Exception ex) { ShowError(ex); }
    }

    // Saving, validating and importing keep the view disabled while they run, so a second click
    // cannot take another number or add the rows twice.
    private async void BtnRuaj_Click(object s, RoutedEventArgs e)
    {
        IsEnabled = false;
        try { await SaveDocumentAsync(true); }
        catch (Exception ex) { ShowError(ex); }
        finally { IsEnabled = true; }
    }

    private async Task<bool> SaveDocumentAsync(bool showMessage)
    {
        // Commits any pending cell edit so the save sees the typed value.
        RefreshGrid();
        if (SelectedFurnitori <= 0)
        {
            MessageBox.Show("Zgjedhni furnitorin!", _title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        if (_rows.Count == 0)
        {
            MessageBox.Show("Shto të paktën një artikull.", _title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Every row needs an article; rows left at IDN 0 stop the save.
        if (_rows.Any(r => r.IDN <= 0))
        {
            MessageBox.Show("Disa rreshta nuk kanë artikull (Shifra 0). Krijoni artikullin e ri ose fshini rreshtin.", _title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // A stored document keeps its year; a new one takes the typed year when it is a positive
        // number, otherwise the current year ("abc" gives the current year).
        var viti = _currentNr > 0 ? _currentViti : int.TryParse(TxtViti.Text.Trim(), out var y) && y > 0 ? y : DateTime.Today.Year;
        var invoice = TxtNrFatures.Text.Trim();
        // The current document is passed so it is not reported as its own duplicate; when the same
        // invoice is found elsewhere the user may still continue.
        if (await _gateway.FindDuplicateSupplierInvoiceAsync(invoice, SelectedFurnitori, _currentNr, viti, _documentType) is int other &&
            MessageBox.Show($"Fatura {invoice} e këtij furnitori është regjistruar edhe te hyrja {other}/{viti}. Vazhdo?", _title,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return false;

        var result = await _gateway.SaveAsync(_currentNr, viti, DpData.SelectedDate ?? DateTime.Today, SelectedFurnitori, SelectedDyqani,
            invoice, TxtKomenti.Text.Trim(), ChkPerjashtuar.IsChecked == true, _documentType, _rows.ToList());
        // A gateway refusal is shown and returns false, which also stops validation.
        if (!result.Ok)
        {
            MessageBox.Show(result.Message, _title, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        // The gateway's number and year are adopted, so a new document becomes the stored one.
        _currentNr = result.EntryNumber;
        _currentViti = result.Year;
        TxtNr.Text = _currentNr.ToString();
        TxtViti.Text = _currentViti.ToString();
        var saved = result.Rows.ToList();
        _rows.Clear();
        // The stored rows replace the grid's rows, so later deletes can remove them by ID.
        foreach (var r in saved) _rows.Add(r);
        RefreshGrid();
        await RefreshDraftsAsync();
        if (showMessage)
            MessageBox.Show("Dokumenti u ruajt me sukses!", _title, MessageBoxButton.OK, MessageBoxImage.Information);
        SetStatus($"Dokumenti {_currentNr}/{_currentViti} u ruajt.");
        return true;
    }

    private async void BtnValido_Click(object s, RoutedEventArgs e)
    {
        // The document is saved without a message first; a failed save stops validation before the
        // gateway is called.
        if (_isValidated) return;
        if (MessageBox.Show("A jeni i sigurt që dëshironi ta validoni dokumentin?", _title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        IsEnabled = false;
        try
        {
            if (!await SaveDocumentAsync(false)) return;
            // Validation receives the on-screen invoice total, the payment method, the paid amount
            // and the price-change checkbox.
            var result = await _gateway.ValidateAsync(_currentNr, _currentViti, SelectedDyqani, SelectedFurnitori,
                DpData.SelectedDate ?? DateTime.Today, InvoiceValue, CmbMenyra.SelectedValue as int?, Dec(TxtPaguar.Text),
                ChkNdryshoCmimet.IsChecked == true, _documentType);
            if (!result.Ok)
            {
                MessageBox.Show(result.Message, _title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Locking happens only after the gateway succeeds; on failure the document stays
            // editable.
            _isValidated = true;
            SetReadOnly(true);
            await RefreshDraftsAsync();
            SetStatus($"Dokumenti {_currentNr}/{_currentViti} u validua.");
        }
        catch (Exception ex) { ShowError(ex); }
        finally { IsEnabled = true; }
    }

    private async void BtnQValido_Click(object s, RoutedEventArgs e)
    {
        // Needs a stored, validated document and the user's confirmation.
        if (_currentNr <= 0 || !_isValidated || !ConfirmUnvalidate(this, _title)) return;
        try
        {
            var result = await _gateway.UnvalidateAsync(_currentNr, _currentViti, SelectedDyqani, _documentType);
            if (!result.Ok)
            {
                MessageBox.Show(result.Message, _title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            _isValidated = false;
            SetReadOnly(false);
            await RefreshDraftsAsync();
            SetStatus($"Dokumenti {_currentNr}/{_currentViti} u Q'Validua.");
        }
        catch (Exception ex) { ShowError(ex); }
    }

    // Opening documents
    private async void DocumentReference_PreviewKeyDown(object s, KeyEventArgs e)
    {
        // Enter in the number or year field opens that document; an unreadable year means the
        // current year, and a non-positive number is ignored.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var viti = int.TryParse(TxtViti.Text.Trim(), out var y) ? y : DateTime.Today.Year;
        if (!int.TryParse(TxtNr.Text.Trim(), out var nr) || nr <= 0) return;
        try { await LoadDocumentAsync(nr, viti); }
        catch (Exception ex) { ShowError(ex); }
    }

    private async void CmbPavaliduara_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made while the list is reloaded and any item that is not a
        // draft header.
        if (_suppressDrafts || CmbPavaliduara.SelectedItem is not HyrjaDraftHeader d) return;
        try { await LoadDocumentAsync(d.NR_I_HYRJES, d.VITI); }
        catch (Exception ex) { ShowError(ex); }
    }

    // Validated documents by entry number ("132/2026") or the supplier's invoice number.
    private async void BtnKerko_Click(object s, RoutedEventArgs e)
    {
        var q = DlgHelper.ShowInput("Nr. i hyrjes (p.sh. 132/2026) ose nr. i faturës së furnitorit:", "Kërko dokumentin e validuar", "",
            Window.GetWindow(this));
        if (string.IsNullOrWhiteSpace(q)) return;
        try
        {
            var found = await _gateway.FindValidatedDocumentsAsync(q.Trim(), 0, 0, _documentType);
            if (found.Count == 0)
            {
                MessageBox.Show("Nuk u gjet asnjë dokument i validuar.", _title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A single match opens directly; several are offered in a picker.
            var pick = found.Count == 1 ? found[0] : PickDocument(found);
            if (pick is not null) await LoadDocumentAsync(pick.NR_I_HYRJES, pick.VITI);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private HyrjaDraftHeader? PickDocument(List<HyrjaDraftHeader> list)
    {
        // The first document is preselected, so Enter opens it right away.
        var box = new ListBox { ItemsSource = list, Margin = new Thickness(8), SelectedIndex = 0 };
        var win = new Window
        {
            Title = "Dokumentet e validuara", Content = box, Width = 560, Height = 360,
            Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Setting DialogResult closes the window, so a double click or Enter picks the selected
        // item; closing it any other way returns null.
        box.MouseDoubleClick += (_, _) => win.DialogResult = true;
        box.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) win.DialogResult = true; };
        return win.ShowDialog() == true ? box.SelectedItem as HyrjaDraftHeader : null;
    }

    // Printed document with the company header.
    private async void BtnPrinto_Click(object s, RoutedEventArgs e)
    {
        if (_rows.Count == 0)
        {
            MessageBox.Show("Dokumenti nuk ka rreshta.", _title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // Without stored company data, an empty CompanyInfo still lets the document print.
            var company = await _gateway.GetCompanyInfoAsync() ?? new CompanyInfo();
            var doc = new FlowDocument { FontFamily = new FontFamily("Tahoma"), FontSize = 10, PagePadding = new Thickness(40) };
            doc.Blocks.Add(ParagraphText(company.KOMPANIA, 16, FontWeights.Bold, TextAlignment.Center));
            doc.Blocks.Add(ParagraphText($"{company.Adresa}   Tel: {company.Tel}   NRB: {company.NR_BIZNESIT}   TVSH: {company.NRTVSH}", 9, FontWeights.Normal, TextAlignment.Center));
            doc.Blocks.Add(ParagraphText($"{_title} {_currentNr}/{_currentViti}", 13, FontWeights.Bold, TextAlignment.Left));
            doc.Blocks.Add(ParagraphText($"Furnitori: {CmbFurnitori.Text}   Nr. i faturës: {TxtNrFatures.Text}   Data: {DpData.SelectedDate ?? DateTime.Today:dd/MM/yyyy}   Dyqani: {CmbDyqani.Text}", 10, FontWeights.Normal, TextAlignment.Left));

            // Eight column widths match the eight headers and the eight cells per row.
            var table = CreateTable(95, 215, 50, 65, 45, 65, 40, 70);
            AddCells(table, true, new[] { "Barkodi", "Emërtimi", "Sasia", "Çmimi", "Rab.%", "Kostoja", "TVSH", "Çmimi shitjes" }
                .Select(h => Cell(h, header: true)).ToArray());
            foreach (var r in _rows)
                AddCells(table, false, Cell(r.Bar), Cell(r.Emertimi), Cell(r.SASIA.ToString("N2"), align: TextAlignment.Right),
                    Cell(r.Qmimi_Baze.ToString("N4"), align: TextAlignment.Right), Cell(r.RABATI.ToString("N2"), align: TextAlignment.Right),
                    Cell(r.Kostoja.ToString("N4"), align: TextAlignment.Right), Cell(r.TVSH.ToString("N0"), align: TextAlignment.Right),
                    Cell(r.CmimiShitjes.ToString("N2"), align: TextAlignment.Right));
            doc.Blocks.Add(table);
            // The printed value is the same InvoiceValue shown on screen and sent on validation.
            doc.Blocks.Add(ParagraphText($"Vlera e faturës: {InvoiceValue:N2}   Komenti: {TxtKomenti.Text}", 11, FontWeights.Bold, TextAlignment.Right));

            new Window
            {
                Title = $"{_title} {_currentNr}/{_currentViti}", Width = 900, Height = 650,
                Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new FlowDocumentScrollViewer { Document = doc, IsToolBarVisible = true }
            }.ShowDialog();
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private void SetStatus(string text) => TxtStatus.Text = text;

    /// <summary>
    /// Only the exception message is shown, under the document title.
    /// </summary>
    private void ShowError(Exception ex) =>
        MessageBox.Show(ex.Message, _title, MessageBoxButton.OK, MessageBoxImage.Error);

}
