/*
 * Edits stock-count correction documents, each identified by a number and a year. The user picks
 * an article through `Kerkimi` and types the counted quantity. The row is inserted into the
 * repository at once, and grid edits are saved as each cell commits. A document can also be filled
 * with every zero-stock article or built from a date's validated entries. `_nr`, `_viti` and
 * `_validated` describe the open document, and `UpdateState` turns them into which controls work.
 * Validation waits for the last grid save, and both validating and unvalidating reload the
 * document from the repository.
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
using static Bribefen.WPF.Views.StockDocumentHelpers;

namespace Bribefen.WPF.Views.KorrigjimiStokut;

public partial class KorrigjimiStokutView : UserControl
{
    private const string ScreenTitle = "Korrigjimi i Stokut";
    private readonly StockCorrectionRepository _repo;
    private readonly WarehouseRepository _warehouses;
    private readonly SupplierRepository _suppliers;
    private readonly MetadataRepository _metadata;
    private readonly ObservableCollection<StockCorrectionRow> _rows = new();
    /// <summary>
    /// Null means nothing is ready to add; it is set only after the article's stock has been read.
    /// </summary>
    private Artikulli? _selected;
    private decimal _selectedStock;
    /// <summary>
    /// Latest row update started by a grid edit; it starts completed and is awaited before
    /// validation.
    /// </summary>
    private Task _saving = Task.CompletedTask;
    private bool _loaded;
    /// <summary>
    /// The open document's number and year; when a typed document is not found, the text boxes are
    /// reset from these.
    /// </summary>
    private int _nr;
    private int _viti = DateTime.Today.Year;
    /// <summary>
    /// True when any loaded row is validated; it locks entry, deletion and grid editing.
    /// </summary>
    private bool _validated;

    public KorrigjimiStokutView()
    {
        InitializeComponent();
        _repo = App.Services.GetRequiredService<StockCorrectionRepository>();
        _warehouses = App.Services.GetRequiredService<WarehouseRepository>();
        _suppliers = App.Services.GetRequiredService<SupplierRepository>();
        _metadata = App.Services.GetRequiredService<MetadataRepository>();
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
            CmbDyqani.ItemsSource = await _warehouses.GetAllAsync();
            // Starts on the session's store.
            CmbDyqani.SelectedValue = UserSession.Current.DyqaniID;
            // The blank entry (ID 0) means no supplier or group filter when seeding by date.
            var furnitoret = await _suppliers.GetLookupAsync();
            furnitoret.Insert(0, new LookupItem { ID = 0, Emri = "" });
            CmbFurnitori.ItemsSource = furnitoret;
            CmbFurnitori.SelectedIndex = 0;
            var grupet = await _metadata.GetGrupetAsync();
            grupet.Insert(0, new LookupItem { ID = 0, Emri = "" });
            CmbGrupi.ItemsSource = grupet;
            CmbGrupi.SelectedIndex = 0;
            TxtViti.Text = DateTime.Today.Year.ToString();
            await NewDocumentAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private int Store => CmbDyqani.SelectedValue is int v ? v : 0;
    /// <summary>
    /// Unreadable or non-positive text falls back to the current year: "abc" and "0" both give this
    /// year.
    /// </summary>
    private int ReadViti() => int.TryParse(TxtViti.Text.Trim(), out var y) && y > 0 ? y : DateTime.Today.Year;

    private async Task NewDocumentAsync()
    {
        // Only the screen is cleared; nothing is deleted in the repository.
        _rows.Clear();
        _validated = false;
        _viti = ReadViti();
        // The number is only shown here; `TakeNumberIfNewAsync` may replace it before the first
        // row is stored.
        _nr = await _repo.GetNextNrAsync(_viti);
        TxtNr.Text = _nr.ToString();
        TxtViti.Text = _viti.ToString();
        DpData.SelectedDate = DateTime.Today;
        ClearEntry();
        UpdateState();
        TxtStatus.Text = "Dokument i ri.";
    }

    private async Task<bool> LoadDocumentAsync(int nr, int viti, string? notFound = null)
    {
        var rows = await _repo.GetRowsAsync(nr, viti);
        if (rows.Count == 0)
        {
            // A caller's message replaces the default one; the boxes go back to the document that
            // stays open.
            MessageBox.Show(notFound ?? $"Dokumenti {nr}/{viti} nuk u gjet.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            TxtNr.Text = _nr.ToString();
            TxtViti.Text = _viti.ToString();
            return false;
        }
        _nr = nr;
        _viti = viti;
        _rows.Clear();
        foreach (var row in rows) _rows.Add(row);
        // A single validated row marks the whole document as validated.
        _validated = rows.Any(r => r.VALIDIMI);
        // The store is taken from the first row.
        CmbDyqani.SelectedValue = rows[0].Dyqani;
        TxtNr.Text = nr.ToString();
        TxtViti.Text = viti.ToString();
        ClearEntry();
        UpdateState();
        TxtStatus.Text = _validated ? $"Dokumenti {nr}/{viti} i validuar." : $"Dokumenti {nr}/{viti} i hapur: {rows.Count} rreshta.";
        return true;
    }

    // The store and the date belong to the whole document, so they can change only while it has no rows.
    private void UpdateState()
    {
        var empty = _rows.Count == 0;
        CmbDyqani.IsEnabled = empty;
        DpData.IsEnabled = empty;
        PanelEntry.IsEnabled = !_validated;
        BtnStokuZero.IsEnabled = !_validated;
        GridRows.IsReadOnly = _validated;
        // Validate needs rows and an unvalidated document; Q'Valido is possible only once the
        // document is validated.
        BtnValido.IsEnabled = !_validated && !empty;
        BtnQValido.IsEnabled = _validated;
    }

    private async void DocumentReference_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await OpenTypedDocumentAsync();
    }

    private async void BtnHap_Click(object sender, RoutedEventArgs e) => await OpenTypedDocumentAsync();

    private async Task OpenTypedDocumentAsync()
    {
        // Only a positive number opens a document, and the year is read from its box.
        if (int.TryParse(TxtNr.Text.Trim(), out var nr) && nr > 0)
            await LoadDocumentAsync(nr, ReadViti());
    }

    private async void BtnIRi_Click(object sender, RoutedEventArgs e)
    {
        await NewDocumentAsync();
        Kerkimi.FocusSearch();
    }

    // The repository does not reserve numbers, so a document with no rows yet takes the next one
    // again right before its first rows claim it.
    private async Task TakeNumberIfNewAsync()
    {
        // Once rows exist, the number is fixed.
        if (_rows.Count > 0) return;
        _viti = ReadViti();
        _nr = await _repo.GetNextNrAsync(_viti);
        TxtNr.Text = _nr.ToString();
    }

    // The article is taken only once its stock is read, so a failed read leaves the earlier
    // article and its stock together.
    private async void Kerkimi_ProductChosen(object? sender, Artikulli art)
    {
        // Stock is read for the store selected at this moment.
        _selectedStock = await _repo.GetStockAsync(art.IDN, Store);
        _selected = art;
        TxtArtikulli.Text = art.PERSHKRIMI_I_ARTIKULLIT;
        TxtStoku.Text = _selectedStock.ToString("N2");
        TxtSasia.Text = "";
        TxtSasia.Focus();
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
        BtnShto_Click(sender, e);
    }

    // The counted quantity is what the user types; the difference to stock follows from it.
    private async void BtnShto_Click(object sender, RoutedEventArgs e)
    {
        if (_validated) return;
        if (_selected is not { } art) { Kerkimi.FocusSearch(); return; }
        // The count must parse and be zero or more; zero is allowed.
        if (!Cmimorja.CmimorjaView.TryDecimal(TxtSasia.Text, out var counted)
            || counted < 0)
        {
            MessageBox.Show("Shkruani sasinë e numëruar.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtSasia.Focus();
            return;
        }
        if (Store <= 0)
        {
            MessageBox.Show("Zgjidhni dyqanin.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Taken now, so a second Enter while this row is being saved adds nothing.
        _selected = null;
        // Fetches a number only when the document has no rows yet.
        await TakeNumberIfNewAsync();
        var row = new StockCorrectionRow
        {
            IDN = art.IDN,
            Bar = art.BARKODI_KRYESOR,
            Emertimi = art.PERSHKRIMI_I_ARTIKULLIT,
            Njesia = art.NJESIA,
            NjesiaEmri = art.NjesiaEmri ?? "",
            Dyqani = Store,
            Kostoja = art.BAZA > 0 ? art.BAZA : art.CmimiiBlerjes,
            CmimiShitjes = art.CmimiShitjes,
            StokuAktual = _selectedStock,
            SASIAREGJISTRIM = counted
        };
        // With no date picked, today is used.
        var id = await _repo.InsertRowAsync(row, _nr, _viti, Store, DpData.SelectedDate ?? DateTime.Today);
        // An ID of zero or less means the row was not stored; the article is restored so Enter can
        // retry.
        if (id <= 0)
        {
            _selected = art;
            MessageBox.Show("Rreshti nuk u ruajt.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The ID is needed later by `UpdateRowAsync` and `DeleteRowAsync`.
        row.ID = id;
        _rows.Add(row);
        ClearEntry();
        UpdateState();
        TxtStatus.Text = $"Dokumenti {_nr}/{_viti}: {_rows.Count} rreshta.";
        Kerkimi.FocusSearch();
    }

    // CellEditEnding fires before the value reaches the row, so the save waits for the binding;
    // the refresh, once the row's edit is committed, shows the new difference.
    private void GridRows_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not StockCorrectionRow row) return;
        Dispatcher.BeginInvoke(() =>
        {
            // Only the most recent update is kept in `_saving`.
            _saving = _repo.UpdateRowAsync(row);
            // The grid refreshes only if the row commit succeeds.
            if (GridRows.CommitEdit(DataGridEditingUnit.Row, true)) GridRows.Items.Refresh();
        }, DispatcherPriority.Background);
    }

    private async void BtnFshi_Click(object sender, RoutedEventArgs e)
    {
        if (_validated) return;
        if (GridRows.SelectedItem is not StockCorrectionRow row)
        {
            MessageBox.Show("Zgjidhni rreshtin që dëshironi të fshini.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show("A jeni të sigurt që dëshironi ta fshini rreshtin e selektuar?", ScreenTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The row is deleted in the repository before being removed from the list; removing the
        // last row re-enables the store and date.
        await _repo.DeleteRowAsync(row.ID);
        _rows.Remove(row);
        UpdateState();
    }

    private async void BtnStokuZero_Click(object sender, RoutedEventArgs e)
    {
        if (_validated) return;
        if (Store <= 0)
        {
            MessageBox.Show("Zgjidhni dyqanin.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show("Të shtohen në dokument të gjithë artikujt aktivë me stok zero në këtë dyqan?", ScreenTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        await TakeNumberIfNewAsync();
        // Seeds into the current document; a failure leaves the screen as it was.
        var (ok, error) = await _repo.SeedZeroStockAsync(Store, _nr, _viti, DpData.SelectedDate ?? DateTime.Today);
        if (!ok)
        {
            MessageBox.Show(error, ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The reload shows all rows of the document; the custom message appears only if it still
        // has none.
        await LoadDocumentAsync(_nr, _viti, "Nuk u gjet asnjë artikull me stok zero.");
    }

    // Builds a new document from the items of the validated entries of the store on the date in
    // the header; each row starts with the counted quantity equal to stock.
    private async void BtnSipasDates_Click(object sender, RoutedEventArgs e)
    {
        if (Store <= 0)
        {
            MessageBox.Show("Zgjidhni dyqanin.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var viti = ReadViti();
        // The blank entry gives 0, meaning no filter.
        var furnitori = CmbFurnitori.SelectedValue is int f ? f : 0;
        var grupi = CmbGrupi.SelectedValue is int g ? g : 0;
        // The repository creates the document and returns its number; 0 means nothing matched.
        var (ok, error, nr) = await _repo.SeedByDateAsync(Store, viti, DpData.SelectedDate ?? DateTime.Today, furnitori, grupi);
        if (!ok)
        {
            MessageBox.Show(error, ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (nr == 0)
        {
            MessageBox.Show("Nuk u gjet asnjë hyrje e validuar në këtë datë.", ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Opens the new document in the year used for seeding.
        await LoadDocumentAsync(nr, viti);
    }

    private async void BtnValido_Click(object sender, RoutedEventArgs e)
    {
        if (_validated || _rows.Count == 0) return;
        // Pending cell and row edits are committed first, so their saves are started before
        // validation.
        GridRows.CommitEdit(DataGridEditingUnit.Cell, true);
        GridRows.CommitEdit(DataGridEditingUnit.Row, true);
        if (MessageBox.Show("A jeni i sigurt që dëshironi ta validoni dokumentin?", ScreenTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Waits for the last grid save, so validation sees the edited quantities.
        await _saving;
        var (ok, error) = await _repo.ValidateAsync(_nr, _viti);
        if (!ok)
        {
            MessageBox.Show(error, ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The reload brings the validated flags in; the status is set only if the document still
        // has rows.
        if (await LoadDocumentAsync(_nr, _viti))
            TxtStatus.Text = $"Dokumenti {_nr}/{_viti} u validua.";
    }

    private async void BtnQValido_Click(object sender, RoutedEventArgs e)
    {
        if (!_validated) return;
        // Nothing happens unless the user confirms.
        if (!ConfirmUnvalidate(this, ScreenTitle)) return;
        var (ok, error) = await _repo.UnvalidateAsync(_nr, _viti);
        if (!ok)
        {
            MessageBox.Show(error, ScreenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The reload clears `_validated` from the rows, and editing is enabled again.
        if (await LoadDocumentAsync(_nr, _viti))
            TxtStatus.Text = $"Dokumenti {_nr}/{_viti} u Q'Validua.";
    }
}
