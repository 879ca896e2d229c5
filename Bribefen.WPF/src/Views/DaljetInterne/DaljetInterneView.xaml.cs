/*
 * Edits internal-exit stock documents row by row, with no separate save step. Each added row is
 * inserted at once through InternalExitRepository and appears in _rows only once it has an ID. A
 * cell commit queues an update, and a delete removes the row from the database before removing it
 * from the grid. _nr and _viti identify the open document, and _validated locks editing. _loading
 * mutes the combo handlers while code sets their values. Validating and unvalidating go through
 * the repository, then reload the document, so the screen shows the stored state.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Bribefen.Application.Session;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;
using Microsoft.Extensions.DependencyInjection;
using static Bribefen.WPF.Views.DaljaMallit.DaljaMallitView;
using static Bribefen.WPF.Views.StockDocumentHelpers;

namespace Bribefen.WPF.Views.DaljetInterne;

public partial class DaljetInterneView : UserControl
{
    /// <summary>
    /// Used as every message box caption and handed to the search box for its own messages.
    /// </summary>
    private const string ScreenTitle = "Daljet Interne";
    private readonly InternalExitRepository _repo;
    private readonly WarehouseRepository _warehouses;
    /// <summary>
    /// Bound to GridRows; holds only rows that already have a database ID.
    /// </summary>
    private readonly ObservableCollection<InternalExitRow> _rows = new();
    /// <summary>
    /// The product waiting for a quantity; null means nothing is chosen.
    /// </summary>
    private Artikulli? _selected;
    /// <summary>
    /// Stock in the selected store, read when the product was chosen and copied into the new row.
    /// </summary>
    private decimal _selectedStock;
    /// <summary>
    /// The most recent row update started by a cell commit; validation awaits it before running.
    /// </summary>
    private Task _saving = Task.CompletedTask;
    private bool _loaded;
    /// <summary>
    /// While true, the store and document-list SelectionChanged handlers return at once, so values
    /// set by code trigger no reloads.
    /// </summary>
    private bool _loading;
    private int _nr;
    private int _viti = DateTime.Today.Year;
    /// <summary>
    /// True when any row of the open document is validated; UpdateState then locks entry and the
    /// grid.
    /// </summary>
    private bool _validated;

    public DaljetInterneView()
    {
        InitializeComponent();
        _repo = App.Services.GetRequiredService<InternalExitRepository>();
        _warehouses = App.Services.GetRequiredService<WarehouseRepository>();
        Kerkimi.ScreenTitle = ScreenTitle;
        GridRows.ItemsSource = _rows;
        Loaded += View_Loaded;
    }

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            var stores = await _warehouses.GetAllAsync();
            var types = await _repo.GetDocumentTypesAsync();
            // Set only after both lookups have returned, around the lines that assign the combos.
            _loading = true;
            CmbDyqani.ItemsSource = stores;
            CmbDyqani.SelectedValue = UserSession.Current.DyqaniID;
            CmbLloji.ItemsSource = types;
            CmbLloji.SelectedIndex = 0;
            TxtViti.Text = DateTime.Today.Year.ToString();
            _loading = false;
            // Runs after the year text is set, because NewDocumentAsync reads it, and before the
            // list refresh, which uses the store just selected.
            await NewDocumentAsync();
            await RefreshDocumentsAsync();
        }
        catch (Exception ex)
        {
            // Reset here too, so a failure between setting and clearing it does not leave the
            // handlers muted.
            _loading = false;
            MessageBox.Show(ex.Message, ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 0 when nothing is selected; adding a row refuses a store of 0.
    /// </summary>
    private int Store => CmbDyqani.SelectedValue is int v ? v : 0;
    private int DocumentType => CmbLloji.SelectedValue is int v ? v : 0;
    /// <summary>
    /// Non-numeric, zero or negative text, for example "abc" or "-5", falls back to the current
    /// year.
    /// </summary>
    private int ReadViti() => int.TryParse(TxtViti.Text.Trim(), out var y) && y > 0 ? y : DateTime.Today.Year;

    private async Task NewDocumentAsync()
    {
        _rows.Clear();
        _validated = false;
        _viti = ReadViti();
        // Numbers run per year over all stores.
        _nr = await _repo.GetNextNrAsync(_viti);
        TxtNr.Text = _nr.ToString();
        TxtViti.Text = _viti.ToString();
        DpData.SelectedDate = DateTime.Today;
        TxtArsyeja.Text = "";
        ClearEntry();
        UpdateState();
        TxtStatus.Text = "Dokument i ri.";
    }

    private async Task RefreshDocumentsAsync()
    {
        // The list follows the year typed in the box and the selected store, not the open
        // document's values.
        var docs = await _repo.GetDocumentsAsync(ReadViti(), Store);
        _loading = true;
        CmbDokumentet.ItemsSource = docs;
        // Nothing is shown as chosen, and _loading keeps this reset from loading a document.
        CmbDokumentet.SelectedIndex = -1;
        _loading = false;
    }

    private async Task<bool> LoadDocumentAsync(int nr, int viti)
    {
        var rows = await _repo.GetRowsAsync(nr, viti);
        // A document exists only through its rows, so a number with no rows counts as not found,
        // and the boxes go back to the document still open.
        if (rows.Count == 0)
        {
            MessageBox.Show($"Dokumenti {nr}/{viti} nuk u gjet.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            TxtNr.Text = _nr.ToString();
            TxtViti.Text = _viti.ToString();
            return false;
        }
        _nr = nr;
        _viti = viti;
        _rows.Clear();
        foreach (var row in rows) _rows.Add(row);
        // One validated row is enough to treat the whole document as validated.
        _validated = rows.Any(r => r.VALIDIMI);
        // Muted so setting the store below does not refresh the document list.
        _loading = true;
        // The document's header fields are read from its first row.
        CmbDyqani.SelectedValue = rows[0].Dyqani;
        CmbLloji.SelectedValue = rows[0].LlojiDokumentit;
        DpData.SelectedDate = rows[0].DATA;
        TxtArsyeja.Text = rows[0].Arsyeja;
        TxtNr.Text = nr.ToString();
        TxtViti.Text = viti.ToString();
        _loading = false;
        ClearEntry();
        UpdateState();
        TxtStatus.Text = _validated ? $"Dokumenti {nr}/{viti} i validuar." : $"Dokumenti {nr}/{viti} i hapur.";
        return true;
    }

    // The store, type, date and reason belong to the whole document, so they can change only while it has no rows.
    private void UpdateState()
    {
        var empty = _rows.Count == 0;
        CmbDyqani.IsEnabled = empty;
        CmbLloji.IsEnabled = empty;
        DpData.IsEnabled = empty;
        TxtArsyeja.IsEnabled = empty;
        // Validated documents lock entry and the grid; Valido also needs at least one row, and
        // unvalidating is offered only once validated.
        PanelEntry.IsEnabled = !_validated;
        GridRows.IsReadOnly = _validated;
        BtnValido.IsEnabled = !_validated && !empty;
        BtnQValido.IsEnabled = _validated;
    }

    private async void CmbDyqani_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes before the first load has finished and those made by code.
        if (!_loaded || _loading) return;
        await RefreshDocumentsAsync();
    }

    private async void CmbDokumentet_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection (index -1) is not an InternalExitDocumentSummary, so it loads
        // nothing.
        if (_loading || CmbDokumentet.SelectedItem is not InternalExitDocumentSummary d) return;
        await LoadDocumentAsync(d.NR_DOKUMENTIT, d.VITI);
    }

    private async void DocumentReference_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // A number that is not a positive integer skips loading; a failed load restores the boxes
        // itself.
        if (int.TryParse(TxtNr.Text.Trim(), out var nr) && nr > 0)
            await LoadDocumentAsync(nr, ReadViti());
        // Refreshed either way, so the list matches the year just typed.
        await RefreshDocumentsAsync();
    }

    private async void BtnIRi_Click(object sender, RoutedEventArgs e)
    {
        await NewDocumentAsync();
        await RefreshDocumentsAsync();
        Kerkimi.FocusSearch();
    }

    private async void Kerkimi_ProductChosen(object? sender, Artikulli art)
    {
        _selected = art;
        // Stock of the store selected at this moment; it is stored on the row when the row is
        // added.
        _selectedStock = await _repo.GetStockAsync(art.IDN, Store);
        TxtArtikulli.Text = art.PERSHKRIMI_I_ARTIKULLIT;
        TxtStoku.Text = _selectedStock.ToString("N2");
        // Defaults the quantity to 1 and selects it, so typing replaces it.
        TxtSasia.Text = "1";
        TxtSasia.Focus();
        TxtSasia.SelectAll();
    }

    private void ClearEntry()
    {
        _selected = null;
        TxtArtikulli.Text = "";
        TxtStoku.Text = "";
        TxtSasia.Text = "";
        Kerkimi.HideResults();
    }

    private void TxtSasia_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Enter in the quantity box adds the row just as the button does.
        BtnShto_Click(sender, e);
    }

    private async void BtnShto_Click(object sender, RoutedEventArgs e)
    {
        if (_validated) return;
        // With no product chosen, focus goes back to the search box instead.
        if (_selected is not { } art) { Kerkimi.FocusSearch(); return; }
        var qty = Dec(TxtSasia.Text);
        if (qty <= 0)
        {
            MessageBox.Show("Sasia duhet të jetë më e madhe se zero.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (Store <= 0)
        {
            MessageBox.Show("Zgjidhni dyqanin.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Taken now, so a second Enter while this row is being saved adds nothing.
        _selected = null;
        var first = _rows.Count == 0;
        // The repository does not reserve numbers, so a new document takes the next one again
        // right before its first row claims it.
        if (first)
        {
            // The year is re-read too, so a year typed after opening the blank document applies to
            // its first row.
            _viti = ReadViti();
            _nr = await _repo.GetNextNrAsync(_viti);
            TxtNr.Text = _nr.ToString();
        }
        // With no date, today is used; .Date drops the time part.
        var data = DpData.SelectedDate ?? DateTime.Today;
        // The cost is BAZA when it is positive, otherwise the purchase price; for example, BAZA 0
        // and CmimiiBlerjes 2.50 give 2.50.
        var row = new InternalExitRow
        {
            IDN = art.IDN,
            Bar = art.BARKODI_KRYESOR,
            Emertimi = art.PERSHKRIMI_I_ARTIKULLIT,
            Njesia = art.NJESIA,
            NjesiaEmri = art.NjesiaEmri ?? "",
            DATA = data.Date,
            Stoku = _selectedStock,
            SASIA = qty,
            Kostoja = art.BAZA > 0 ? art.BAZA : art.CmimiiBlerjes,
            CmimiShitjes = art.CmimiShitjes,
            TVSH = art.TVSH,
            Dyqani = Store,
            LlojiDokumentit = DocumentType,
            Arsyeja = TxtArsyeja.Text.Trim()
        };
        // An ID of 0 or less means the insert failed.
        var id = await _repo.InsertRowAsync(row, _nr, _viti, data, Store, DocumentType);
        if (id <= 0)
        {
            // The product is restored so the user can retry without searching again.
            _selected = art;
            MessageBox.Show("Rreshti nuk u ruajt.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        row.ID = id;
        _rows.Add(row);
        ClearEntry();
        UpdateState();
        // Only after its first row is the document stored, so only then does it join the list.
        if (first) await RefreshDocumentsAsync();
        TxtStatus.Text = $"Dokumenti {_nr}/{_viti}: {_rows.Count} rreshta.";
        Kerkimi.FocusSearch();
    }

    // CellEditEnding fires before the value reaches the row, so the save waits for the binding.
    private void GridRows_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not InternalExitRow row) return;
        // Background priority runs the update after the binding has written the edited value into
        // the row; the document type is taken from the combo at that time.
        Dispatcher.BeginInvoke(() => _saving = _repo.UpdateRowAsync(row, DocumentType), DispatcherPriority.Background);
    }

    private async void BtnFshi_Click(object sender, RoutedEventArgs e)
    {
        if (_validated) return;
        if (GridRows.SelectedItem is not InternalExitRow row)
        {
            MessageBox.Show("Zgjidhni rreshtin që dëshironi të fshini.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show("A jeni të sigurt që dëshironi ta fshini rreshtin e selektuar?", ScreenTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Deleted from the database first; the grid drops the row afterwards.
        await _repo.DeleteRowAsync(row.ID);
        _rows.Remove(row);
        UpdateState();
        // Without rows the document no longer exists, so it leaves the list, and UpdateState
        // unlocks the header fields.
        if (_rows.Count == 0) await RefreshDocumentsAsync();
    }

    private async void BtnValido_Click(object sender, RoutedEventArgs e)
    {
        if (_validated || _rows.Count == 0) return;
        // Committing the cell and then the row queues the update for any edit in progress; the
        // modal confirmation below keeps the dispatcher running, so that update can start before
        // _saving is awaited.
        GridRows.CommitEdit(DataGridEditingUnit.Cell, true);
        GridRows.CommitEdit(DataGridEditingUnit.Row, true);
        if (MessageBox.Show("A jeni i sigurt që dëshironi ta validoni dokumentin?", ScreenTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        await _saving;
        // The document is identified by number and year only.
        var (ok, message) = await _repo.ValidateAsync(_nr, _viti);
        if (!ok)
        {
            MessageBox.Show(message, ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The reload picks up the validated flags and relocks the screen; the status text is then
        // replaced.
        if (await LoadDocumentAsync(_nr, _viti))
            TxtStatus.Text = $"Dokumenti {_nr}/{_viti} u validua.";
    }

    private async void BtnQValido_Click(object sender, RoutedEventArgs e)
    {
        if (!_validated) return;
        if (!ConfirmUnvalidate(this, ScreenTitle)) return;
        var (ok, message) = await _repo.UnvalidateAsync(_nr, _viti);
        if (!ok)
        {
            MessageBox.Show(message, ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The reload clears the validated state from the stored rows and unlocks editing.
        if (await LoadDocumentAsync(_nr, _viti))
            TxtStatus.Text = $"Dokumenti {_nr}/{_viti} u Q'Validua.";
    }
}
