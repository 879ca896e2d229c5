/*
 * Edits stock transfer documents that move goods from a source store to a different destination
 * store. A document is known by its number, year and source store. Each row is written to
 * TransferRepository as soon as it is added, edited in the grid or deleted, so there is no
 * separate save step. _nr and _viti hold the open document, _rows its rows, and _validated locks
 * entry and grid editing. _loading is set while the code itself changes the combo boxes, so their
 * selection handlers ignore those changes.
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

namespace Bribefen.WPF.Views.Transferet;

public partial class TransferetView : UserControl
{
    private const string ScreenTitle = "Transferet";
    private readonly TransferRepository _repo;
    private readonly WarehouseRepository _warehouses;
    private readonly ObservableCollection<TransferRow> _rows = new();
    private Artikulli? _selected;
    /// <summary>
    /// Stock of the chosen article in the source store, read when it is chosen and copied into the
    /// new row's Stoku.
    /// </summary>
    private decimal _selectedStock;
    /// <summary>
    /// The last row update queued by a grid edit; it starts completed so validating a document with
    /// no edits does not wait.
    /// </summary>
    private Task _saving = Task.CompletedTask;
    /// <summary>
    /// WPF raises Loaded again whenever the control is put back into a visual tree, so this makes
    /// the setup run only once.
    /// </summary>
    private bool _loaded;
    private bool _loading;
    /// <summary>
    /// The open document's number and year; TxtNr and TxtViti can hold other typed values until
    /// Enter loads them.
    /// </summary>
    private int _nr;
    private int _viti = DateTime.Today.Year;
    private bool _validated;

    public TransferetView()
    {
        InitializeComponent();
        _repo = App.Services.GetRequiredService<TransferRepository>();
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
            _loading = true;
            CmbPrej.ItemsSource = stores;
            CmbNe.ItemsSource = stores;
            CmbPrej.SelectedValue = UserSession.Current.DyqaniID;
            TxtViti.Text = DateTime.Today.Year.ToString();
            _loading = false;
            await NewDocumentAsync();
            await RefreshDocumentsAsync();
        }
        catch (Exception ex)
        {
            // Reset here as well, so a failure between setting and clearing it does not leave the
            // selection handlers muted.
            _loading = false;
            MessageBox.Show(ex.Message, ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Gives 0 when nothing is selected; BtnShto_Click rejects a destination of 0.
    /// </summary>
    private int SourceStore => CmbPrej.SelectedValue is int v ? v : 0;
    private int DestinationStore => CmbNe.SelectedValue is int v ? v : 0;
    /// <summary>
    /// An empty, non-numeric or non-positive year such as "-5" falls back to the current year.
    /// </summary>
    private int ReadViti() => int.TryParse(TxtViti.Text.Trim(), out var y) && y > 0 ? y : DateTime.Today.Year;

    private async Task NewDocumentAsync()
    {
        _rows.Clear();
        _validated = false;
        _viti = ReadViti();
        // Numbers run per year and source store.
        _nr = await _repo.GetNextNrAsync(_viti, SourceStore);
        TxtNr.Text = _nr.ToString();
        TxtViti.Text = _viti.ToString();
        DpData.SelectedDate = DateTime.Today;
        ClearEntry();
        UpdateState();
        TxtStatus.Text = "Dokument i ri.";
    }

    private async Task RefreshDocumentsAsync()
    {
        var docs = await _repo.GetDocumentsAsync(ReadViti(), SourceStore);
        _loading = true;
        CmbDokumentet.ItemsSource = docs;
        // Clearing the selection lets choosing the same document again raise SelectionChanged and
        // reload it.
        CmbDokumentet.SelectedIndex = -1;
        _loading = false;
    }

    private async Task<bool> LoadDocumentAsync(int nr, int viti, int sourceStore)
    {
        var rows = await _repo.GetRowsAsync(nr, viti, sourceStore);
        // A document with no rows counts as not found; the boxes go back to the open document,
        // whose _nr and _viti are untouched.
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
        _loading = true;
        // Stores and date come from the first row because they are shared by the whole document;
        // _loading keeps CmbPrej_SelectionChanged from starting a new document here.
        CmbPrej.SelectedValue = rows[0].PrejDyqanit;
        CmbNe.SelectedValue = rows[0].Dyqani;
        DpData.SelectedDate = rows[0].DATA;
        TxtNr.Text = nr.ToString();
        TxtViti.Text = viti.ToString();
        _loading = false;
        ClearEntry();
        UpdateState();
        TxtStatus.Text = _validated ? $"Dokumenti {nr}/{viti} i validuar." : $"Dokumenti {nr}/{viti} i hapur.";
        return true;
    }

    // The stores and the date belong to the whole document, so they can change only while it has no rows.
    private void UpdateState()
    {
        var empty = _rows.Count == 0;
        CmbPrej.IsEnabled = empty;
        CmbNe.IsEnabled = empty;
        DpData.IsEnabled = empty;
        PanelEntry.IsEnabled = !_validated;
        GridRows.IsReadOnly = _validated;
        BtnValido.IsEnabled = !_validated && !empty;
        BtnQValido.IsEnabled = _validated;
    }

    private async void CmbPrej_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changing the source store starts a new document, since numbers and the document list
        // both depend on the source store.
        if (!_loaded || _loading) return;
        await NewDocumentAsync();
        await RefreshDocumentsAsync();
    }

    private async void CmbDokumentet_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || CmbDokumentet.SelectedItem is not TransferDocumentSummary d) return;
        await LoadDocumentAsync(d.NR_I_HYRJES, d.VITI, d.PrejDyqanit);
    }

    private async void DocumentReference_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        if (int.TryParse(TxtNr.Text.Trim(), out var nr) && nr > 0)
            await LoadDocumentAsync(nr, ReadViti(), SourceStore);
        // Runs even when the number is not valid, because a changed year still changes which
        // documents are listed.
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
        // Stock is read for the source store, the one the goods leave.
        _selectedStock = await _repo.GetStockAsync(art.IDN, SourceStore);
        TxtArtikulli.Text = art.PERSHKRIMI_I_ARTIKULLIT;
        TxtStoku.Text = _selectedStock.ToString("N2");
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
        // Enter in the quantity box adds the row, as the add button does.
        BtnShto_Click(sender, e);
    }

    private async void BtnShto_Click(object sender, RoutedEventArgs e)
    {
        if (_validated) return;
        if (_selected is not { } art) { Kerkimi.FocusSearch(); return; }
        var qty = Dec(TxtSasia.Text);
        if (qty <= 0)
        {
            MessageBox.Show("Sasia duhet të jetë më e madhe se zero.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A destination must be chosen and must differ from the source.
        if (DestinationStore <= 0 || DestinationStore == SourceStore)
        {
            MessageBox.Show("Zgjidhni dy dyqane të ndryshme.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Taken now, so a second Enter while this row is being saved adds nothing.
        _selected = null;
        var first = _rows.Count == 0;
        // The repository does not reserve numbers, so a new document takes the next one again
        // right before its first row claims it.
        if (first)
        {
            _viti = ReadViti();
            _nr = await _repo.GetNextNrAsync(_viti, SourceStore);
            TxtNr.Text = _nr.ToString();
        }
        var data = DpData.SelectedDate ?? DateTime.Today;
        // Cost is BAZA when it is positive, otherwise the purchase price.
        var row = new TransferRow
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
            PrejDyqanit = SourceStore,
            Dyqani = DestinationStore
        };
        var id = await _repo.InsertRowAsync(row, _nr, _viti, data, SourceStore, DestinationStore);
        // A non-positive id means the row was not stored; the article is selected again so the
        // same entry can be retried.
        if (id <= 0)
        {
            _selected = art;
            MessageBox.Show("Rreshti nuk u ruajt.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        row.ID = id;
        _rows.Add(row);
        ClearEntry();
        UpdateState();
        // The first row is what makes the document exist, so the list is reloaded to show it.
        if (first) await RefreshDocumentsAsync();
        TxtStatus.Text = $"Dokumenti {_nr}/{_viti}: {_rows.Count} rreshta.";
        Kerkimi.FocusSearch();
    }

    // CellEditEnding fires before the value reaches the row, so the save waits for the binding.
    private void GridRows_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not TransferRow row) return;
        // Only the latest scheduled update is kept in _saving, which BtnValido_Click awaits.
        Dispatcher.BeginInvoke(() => _saving = _repo.UpdateRowAsync(row), DispatcherPriority.Background);
    }

    private async void BtnFshi_Click(object sender, RoutedEventArgs e)
    {
        if (_validated) return;
        if (GridRows.SelectedItem is not TransferRow row)
        {
            MessageBox.Show("Zgjidhni rreshtin që dëshironi të fshini.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show("A jeni të sigurt që dëshironi ta fshini rreshtin e selektuar?", ScreenTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The row is deleted in the repository before it leaves the grid.
        await _repo.DeleteRowAsync(row.ID);
        _rows.Remove(row);
        UpdateState();
        // With its last row gone the document no longer exists, so the list is reloaded without
        // it.
        if (_rows.Count == 0) await RefreshDocumentsAsync();
    }

    private async void BtnValido_Click(object sender, RoutedEventArgs e)
    {
        if (_validated || _rows.Count == 0) return;
        // Committing the cell and then the row pushes an unfinished edit into its TransferRow and
        // raises CellEditEnding, which queues that row's save.
        GridRows.CommitEdit(DataGridEditingUnit.Cell, true);
        GridRows.CommitEdit(DataGridEditingUnit.Row, true);
        if (MessageBox.Show("A jeni i sigurt që dëshironi ta validoni dokumentin?", ScreenTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Waits for the last queued row update so validation works on the edited values.
        await _saving;
        var (ok, message) = await _repo.ValidateAsync(_nr, _viti, SourceStore);
        if (!ok)
        {
            MessageBox.Show(message, ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Reloading picks up the validated flags, which locks the entry panel and the grid through
        // UpdateState.
        if (await LoadDocumentAsync(_nr, _viti, SourceStore))
            TxtStatus.Text = $"Dokumenti {_nr}/{_viti} u validua.";
    }

    private async void BtnQValido_Click(object sender, RoutedEventArgs e)
    {
        if (!_validated) return;
        if (!ConfirmUnvalidate(this, ScreenTitle)) return;
        var (ok, message) = await _repo.UnvalidateAsync(_nr, _viti, SourceStore);
        if (!ok)
        {
            MessageBox.Show(message, ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Reloaded so the cleared validation flags unlock the document again.
        if (await LoadDocumentAsync(_nr, _viti, SourceStore))
            TxtStatus.Text = $"Dokumenti {_nr}/{_viti} u Q'Validua.";
    }
}
