/*
 * Provides a screen for entering expense rows into a grid and saving them together as one numbered
 * document. On first load it fetches shops, partners, payment methods, VAT rates and the next
 * document number at the same time, then loads the expense types for the chosen shop. Rows come
 * from the entry fields or from a date search and are held in an in-memory collection bound to the
 * grid. Removed rows that already have an ID are remembered until a save sends them along with the
 * current rows. The selected shop drives type loading, searching and saving.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Bribefen.Application.Session;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;
using Bribefen.WPF.Helpers;
using Bribefen.WPF.Services;

namespace Bribefen.WPF.Views.Shpenzimet;

public partial class ShpenzimetView : UserControl
{
    private readonly ExpenseGateway _repository;
    private readonly MetadataRepository _metadata;
    private readonly MetadataApiService _metadataApi;
    private readonly StoreApiService _storeApi;
    /// <summary>
    /// Bound as the grid's ItemsSource, so adding or removing rows here updates the grid directly,
    /// and totals are always summed from it.
    /// </summary>
    private readonly ObservableCollection<ExpenseRow> _rows = [];
    /// <summary>
    /// Holds IDs of stored rows removed from the grid; it is cleared only by a new search or a
    /// successful save, so a failed save keeps them for the next attempt.
    /// </summary>
    private readonly HashSet<int> _deletedIds = [];
    /// <summary>
    /// WPF can raise Loaded more than once, for example when the control is re-added to a visual
    /// tree, so this flag makes the one-time setup run only on the first event.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Stamped on every row added through the entry fields and replaced after each successful save.
    /// </summary>
    private int _currentDocumentNumber;

    public ShpenzimetView()
    {
        InitializeComponent();
        _repository = App.Services.GetRequiredService<ExpenseGateway>();
        _metadata = App.Services.GetRequiredService<MetadataRepository>();
        _metadataApi = App.Services.GetRequiredService<MetadataApiService>();
        _storeApi = App.Services.GetRequiredService<StoreApiService>();
        ExpenseGrid.ItemsSource = _rows;
        Loaded += View_Loaded;
    }

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        var today = DateTime.Today;
        SearchFromDate.SelectedDate = today;
        SearchToDate.SelectedDate = today;
        EntryDate.SelectedDate = today;
        PaymentDate.SelectedDate = today;

        try
        {
            var shopsTask = LoadShopsAsync();
            var partnersTask = _repository.GetPartnersAsync();
            var paymentsTask = _repository.GetPaymentMethodsAsync();
            var vatTask = LoadVatRatesAsync();
            var nextNumberTask = _repository.GetNextDocumentNumberAsync();
            // All five requests are started before awaiting, so they run concurrently; if any of
            // them fails, WhenAll throws and the catch below shows the message, leaving the combos
            // unfilled. Reading Result afterwards does not block.
            await Task.WhenAll(shopsTask, partnersTask, paymentsTask, vatTask, nextNumberTask);

            ShopCombo.ItemsSource = shopsTask.Result;
            // Selects the session's shop. If that shop is not in the list, the first shop is
            // chosen so that SelectedShopId points at a listed shop. The handler is detached
            // meanwhile, so these selections do not load the expense types.
            ShopCombo.SelectionChanged -= Shop_SelectionChanged;
            ShopCombo.SelectedValue = UserSession.Current.DyqaniID;
            if (ShopCombo.SelectedIndex < 0 && shopsTask.Result.Count > 0)
                ShopCombo.SelectedIndex = 0;
            ShopCombo.SelectionChanged += Shop_SelectionChanged;
            // Only managers can switch shops; other users stay on the shop chosen above.
            ShopCombo.IsEnabled = UserSession.Current.IsManager;

            PartnerCombo.ItemsSource = partnersTask.Result;
            PaymentCombo.ItemsSource = paymentsTask.Result;

            var vatRates = vatTask.Result.ToList();
            // Adds a 0% entry with ID 0 when the list lacks one. AddExpense treats a selected
            // value of 0 as "no VAT" and puts the amount into the amount-without-VAT column.
            if (vatRates.All(x => x.ID != 0))
                vatRates.Insert(0, new LookupItem { ID = 0, Emri = "0%" });
            VatCombo.ItemsSource = vatRates;
            // For a list with IDs 5 and 8, the entry with ID 0 is inserted first and becomes the
            // default because no entry has ID 18.
            VatCombo.SelectedValue = vatRates.Any(x => x.ID == 18) ? 18 : vatRates.FirstOrDefault()?.ID;
            _currentDocumentNumber = nextNumberTask.Result;

            // Runs after the shop selection above, so the types are loaded for SelectedShopId.
            await ReloadExpenseTypesAsync();
            TxtStatus.Text = $"Dokumenti: {_currentDocumentNumber}";
            InvoiceNumberText.Focus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Shpenzimet", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Falls back to the session's shop when nothing is selected or the selected value is not an
    /// int.
    /// </summary>
    private int SelectedShopId => ShopCombo.SelectedValue is int id ? id : UserSession.Current.DyqaniID;

    /// <summary>
    /// Returns shops either from the store API or from the local metadata, mapped to LookupItem in
    /// both cases so the combo binds the same way.
    /// </summary>
    private async Task<List<LookupItem>> LoadShopsAsync()
    {
        if (!_storeApi.Enabled)
            return await _metadata.GetDyqanetAsync();
        return (await _storeApi.GetAllAsync())
            .Select(store => new LookupItem { ID = store.ID, Emri = store.DYQANI })
            .ToList();
    }

    private Task<List<LookupItem>> LoadVatRatesAsync()
        => _metadataApi.Enabled ? _metadataApi.GetTVSHAsync() : _metadata.GetTVSHAsync();

    private async void Shop_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selection set during loading is made with this handler detached, and
        // ReloadExpenseTypesAsync runs once at the end of loading instead.
        if (!_loaded) return;
        await ReloadExpenseTypesAsync();
    }

    /// <summary>
    /// A selectedId of 0 means "no selection". Setting the index to -1 clears any item that
    /// SelectedValue 0 might have matched. A positive ID, such as a newly added type, is selected
    /// after the reload.
    /// </summary>
    private async Task ReloadExpenseTypesAsync(int selectedId = 0)
    {
        var types = await _repository.GetExpenseTypesAsync(SelectedShopId);
        ExpenseTypeCombo.ItemsSource = types;
        ExpenseTypeCombo.SelectedValue = selectedId;
        if (selectedId == 0) ExpenseTypeCombo.SelectedIndex = -1;
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        // An empty start date means today, and an empty end date means the start date. A range
        // that ends before it starts is rejected.
        var from = (SearchFromDate.SelectedDate ?? DateTime.Today).Date;
        var to = (SearchToDate.SelectedDate ?? from).Date;
        if (to < from)
        {
            MessageBox.Show("Data e fundit nuk mund të jetë para datës së parë.", "Shpenzimet",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        BtnSearch.IsEnabled = false;
        TxtStatus.Text = "Duke kërkuar...";
        try
        {
            var rows = await _repository.GetRowsAsync(from, to, SelectedShopId);
            // Replacing the rows and clearing the pending deletions drops any unsaved additions
            // and deletions from the previous state.
            _rows.Clear();
            foreach (var row in rows) _rows.Add(row);
            _deletedIds.Clear();
            UpdateTotals();
            TxtStatus.Text = rows.Count == 0 ? "Nuk u gjet asnjë shpenzim." : $"{rows.Count:N0} shpenzime";
        }
        finally { BtnSearch.IsEnabled = true; }
    }

    /// <summary>
    /// Checks the fields in order and stops at the first missing one, focusing it. The shop check
    /// comes last because SelectedShopId can fall back to the session value.
    /// </summary>
    private void AddExpense_Click(object sender, RoutedEventArgs e)
    {
        if (PartnerCombo.SelectedItem is not LookupItem partner)
        {
            ShowRequired("Zgjidhni kompaninë.", PartnerCombo);
            return;
        }
        if (ExpenseTypeCombo.SelectedItem is not LookupItem expenseType)
        {
            ShowRequired("Zgjidhni përshkrimin e shpenzimit.", ExpenseTypeCombo);
            return;
        }
        if (PaymentCombo.SelectedItem is not LookupItem payment)
        {
            ShowRequired("Zgjidhni mënyrën e pagesës.", PaymentCombo);
            return;
        }
        // The amount must parse and be positive, so "0", "-5" and "abc" are all refused.
        if (!TryReadAmount(AmountText.Text, out var amount) || amount <= 0)
        {
            ShowRequired("Shkruani një vlerë më të madhe se zero.", AmountText);
            return;
        }
        if (VatCombo.SelectedValue is not int vatRate)
        {
            ShowRequired("Zgjidhni normën e TVSH-së.", VatCombo);
            return;
        }
        if (SelectedShopId <= 0)
        {
            ShowRequired("Zgjidhni njësinë.", ShopCombo);
            return;
        }

        var expense = new ExpenseRow
        {
            NrShpen = _currentDocumentNumber,
            Data = (EntryDate.SelectedDate ?? DateTime.Today).Date,
            NrFatures = InvoiceNumberText.Text.Trim(),
            EmriBiznesit = partner.Emri,
            PartneriID = partner.ID,
            Komenti = expenseType.Emri,
            LlojiShpenzimitID = expenseType.ID,
            LlojiShpenzimit = expenseType.Emri,
            BlerjaPaTVSH = vatRate == 0 ? amount : 0,
            BlerjaMeTVSH = vatRate == 0 ? 0 : amount,
            TVSH = vatRate,
            Cash = payment.ID,
            MenyraPageses = payment.Emri,
            Dyqani = SelectedShopId,
            DyqaniEmri = (ShopCombo.SelectedItem as LookupItem)?.Emri ?? "",
            Investim = RbInvestment.IsChecked == true,
            DataPagese = (PaymentDate.SelectedDate ?? DateTime.Today).Date,
            OperatoriID = UserSession.Current.OperatoriID,
        };

        _rows.Add(expense);
        ExpenseGrid.SelectedItem = expense;
        ExpenseGrid.ScrollIntoView(expense);
        UpdateTotals();
        // The shop, VAT rate and investment choice stay set, so several rows can be entered with
        // the same values.
        ResetEntryFields();
    }

    private void DeleteExpense_Click(object sender, RoutedEventArgs e)
    {
        if (ExpenseGrid.SelectedItem is not ExpenseRow row)
        {
            MessageBox.Show("Zgjidhni rreshtin që dëshironi të fshini.", "Shpenzimet",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show("A jeni të sigurt që dëshironi ta fshini rreshtin e selektuar?", "Shpenzimet",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Rows without a positive ID only exist in the grid, so removing them needs no record for
        // the save.
        if (row.ID > 0) _deletedIds.Add(row.ID);
        _rows.Remove(row);
        UpdateTotals();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Saving with an empty grid is allowed when deletions are pending, so removals alone can
        // be stored.
        if (_rows.Count == 0 && _deletedIds.Count == 0)
        {
            MessageBox.Show("Nuk ka shpenzime për ruajtje.", "Shpenzimet",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Commits any open cell edit and then its row edit, so values typed into the grid are in
        // the row objects before they are copied below.
        ExpenseGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        ExpenseGrid.CommitEdit(DataGridEditingUnit.Row, true);
        BtnSave.IsEnabled = false;
        TxtStatus.Text = "Duke ruajtur...";
        try
        {
            // Passes copies of the rows and deleted IDs, so later changes to the grid do not
            // affect the list being saved.
            var result = await _repository.SaveAsync([.. _rows], [.. _deletedIds], SelectedShopId);
            if (!result.success)
            {
                MessageBox.Show(result.message, "Shpenzimet", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            _deletedIds.Clear();
            // Uses the next number returned by the save when it is positive; otherwise asks the
            // repository. The saved rows stay in the grid.
            _currentDocumentNumber = result.nextDocumentNumber > 0
                ? result.nextDocumentNumber
                : await _repository.GetNextDocumentNumberAsync();
            TxtStatus.Text = $"Dokumenti u ruajt. Dokumenti i ardhshëm: {_currentDocumentNumber}";
            MessageBox.Show("Dokumenti është ruajtur.", "Shpenzimet",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally { BtnSave.IsEnabled = true; }
    }

    private async void AddExpenseType_Click(object sender, RoutedEventArgs e)
    {
        // A cancelled dialog or blank text ends the handler without any change.
        var text = DlgHelper.ShowInput("Përshkrimi i shpenzimit:", "Lloji i shpenzimit", "", Window.GetWindow(this))?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            // The new type is tied to the current shop and is selected after the reload.
            var id = await _repository.AddExpenseTypeAsync(text, SelectedShopId);
            await ReloadExpenseTypesAsync(id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Shpenzimet", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void AddPartner_Click(object sender, RoutedEventArgs e)
    {
        var text = DlgHelper.ShowInput("Emri i kompanisë:", "Kompania", "", Window.GetWindow(this))?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            // Reloads the full partner list so the new entry appears, then selects it by its
            // returned ID.
            var id = await _repository.AddPartnerAsync(text);
            var partners = await _repository.GetPartnersAsync();
            PartnerCombo.ItemsSource = partners;
            PartnerCombo.SelectedValue = id;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Shpenzimet", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExpenseGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // CellEditEnding fires before the edited value reaches the row, so the refresh and totals
        // are queued at Background priority to run after the commit.
        Dispatcher.BeginInvoke(() =>
        {
            ExpenseGrid.Items.Refresh();
            UpdateTotals();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void UpdateTotals()
    {
        // Sums every row in the grid, including rows not yet saved, and formats with two decimals
        // in the current culture.
        TotalWithoutVatText.Text = _rows.Sum(x => x.BlerjaPaTVSH).ToString("N2");
        TotalWithVatText.Text = _rows.Sum(x => x.BlerjaMeTVSH).ToString("N2");
        TotalVatText.Text = _rows.Sum(x => x.VleraTVSH).ToString("N2");
    }

    private void ResetEntryFields()
    {
        EntryDate.SelectedDate = DateTime.Today;
        InvoiceNumberText.Clear();
        PartnerCombo.SelectedIndex = -1;
        ExpenseTypeCombo.SelectedIndex = -1;
        AmountText.Text = "0";
        PaymentCombo.SelectedIndex = -1;
        PaymentDate.SelectedDate = DateTime.Today;
        InvoiceNumberText.Focus();
    }

    private static bool TryReadAmount(string text, out decimal value)
    {
        // A comma is turned into a point and parsing uses the invariant culture: "12,50" gives
        // 12.50, while "1.234,5" becomes "1.234.5" and fails.
        text = text.Trim().Replace(',', '.');
        return decimal.TryParse(text, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    private static void ShowRequired(string message, Control control)
    {
        MessageBox.Show(message, "Shpenzimet", MessageBoxButton.OK, MessageBoxImage.Warning);
        control.Focus();
    }
}
