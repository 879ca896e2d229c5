/*
 * Lets a user build, save and validate a store price list: products found by a debounced search
 * are given a margin and sale price and added as lines, which can then be edited in the grid,
 * changed in bulk or filled from an imported Excel/CSV file. The lines live in one observable
 * collection bound to the grid, and each change ends in Recalculate or RecalculateFromPrice to
 * keep new price, margin and discount consistent, followed by UpdateTotals. The mode radio buttons
 * choose which of the three values is the input and which are derived. _currentDocumentNumber and
 * _currentDocumentYear remember the document last loaded or saved, so a save reuses its number
 * only while the number and year boxes still match it. Validation saves first and, once the
 * repository accepts it, sets _validated and locks the editing controls.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using Bribefen.Application.Session;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;
using Bribefen.WPF.Services;

namespace Bribefen.WPF.Views.Cmimorja;

public partial class CmimorjaView : UserControl
{
    /// <summary>
    /// Top and height of the lines grid on its canvas with the search results hidden and shown;
    /// both pairs end at 574 (199+375 and 360+214), so showing results only moves the grid's top
    /// edge down.
    /// </summary>
    private const double LinesGridFullTop = 199;
    private const double LinesGridFullHeight = 375;
    private const double LinesGridSearchTop = 360;
    private const double LinesGridSearchHeight = 214;

    /// <summary>
    /// Resolved from the application's service container while the view is constructed, so the
    /// container must be built before this view is created.
    /// </summary>
    private readonly PriceListRepository _repository = App.Services.GetRequiredService<PriceListRepository>();
    private readonly MetadataRepository _metadata = App.Services.GetRequiredService<MetadataRepository>();
    private readonly PriceListImportService _importService = App.Services.GetRequiredService<PriceListImportService>();
    /// <summary>
    /// Lines of the open document, bound to LinesGrid; their order in this collection gives each
    /// line's Nr through Renumber.
    /// </summary>
    private readonly ObservableCollection<PriceListLine> _lines = [];
    private PriceListLine? _selectedProduct;
    /// <summary>
    /// Rows of the latest completed search, kept alongside SearchGrid.ItemsSource so keyboard
    /// navigation and group adding can index them.
    /// </summary>
    private List<PriceListLine> _searchResults = [];
    /// <summary>
    /// Belongs to the newest keystroke in the search box; cancelling it drops an older search that
    /// is still waiting or running.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Set while the view fills its controls in code, so the search and margin text handlers ignore
    /// those changes.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True once the open document is validated; save, validate, add, row delete, bulk change and
    /// import then do nothing.
    /// </summary>
    private bool _validated;
    /// <summary>
    /// Number and year of the document last loaded or saved; both are 0 for a new document.
    /// </summary>
    private int _currentDocumentNumber;
    private int _currentDocumentYear;

    public CmimorjaView()
    {
        InitializeComponent();
        LinesGrid.ItemsSource = _lines;
        Loaded += View_Loaded;
    }

    /// <summary>
    /// Loads the store list, selects the session's store, then starts an empty document and sets
    /// which grid column is editable.
    /// </summary>
    private async void View_Loaded(object? sender, RoutedEventArgs e)
    {
        CmbStore.ItemsSource = await _metadata.GetDyqanetAsync();
        CmbStore.SelectedValue = UserSession.Current.DyqaniID;
        NewDocument();
        ApplyModeColumns();
    }

    private void NewDocument_Click(object sender, RoutedEventArgs e) => NewDocument();

    private void NewDocument()
    {
        // Raised first so the text resets below, including those ClearProduct makes, do not start
        // a search or a price recomputation.
        _loading = true;
        _lines.Clear();
        // Forgetting the tracked document means the next save sends number 0 even if the user
        // types a number, because a save only reuses a number that matches this pair.
        _currentDocumentNumber = 0;
        _currentDocumentYear = 0;
        TxtNumber.Text = "";
        TxtYear.Text = DateTime.Today.Year.ToString(CultureInfo.InvariantCulture);
        DpDate.SelectedDate = DateTime.Today;
        DpValidFrom.SelectedDate = DateTime.Today;
        DpValidTo.SelectedDate = null;
        _validated = false;
        SetLocked(false);
        TxtState.Text = "";
        ClearProduct();
        UpdateTotals();
        _loading = false;
        TxtSearch.Focus();
    }

    private async void LoadDocument_Click(object sender, RoutedEventArgs e)
    {
        // Both boxes must parse and the number must be positive; the year is not range checked.
        if (!int.TryParse(TxtNumber.Text, out var number) || number <= 0 || !int.TryParse(TxtYear.Text, out var year))
        {
            MessageBox.Show("Shkruani numrin dhe vitin e dokumentit.", "Çmimorja",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The lookup is scoped to the store selected in the combo box, or the session's store when
        // none is.
        var doc = await _repository.GetDocumentAsync(number, year, SelectedStoreId());
        if (doc is null)
        {
            MessageBox.Show("Dokumenti nuk u gjet.", "Çmimorja", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _loading = true;
        _lines.Clear();
        foreach (var line in doc.Lines) _lines.Add(line);
        DpDate.SelectedDate = doc.Date;
        DpValidFrom.SelectedDate = doc.ValidFrom;
        DpValidTo.SelectedDate = doc.ValidTo;
        // A validated document comes back locked, so it can be viewed but not changed.
        _validated = doc.IsValidated;
        _currentDocumentNumber = number;
        _currentDocumentYear = year;
        TxtState.Text = _validated ? "DOKUMENTI ËSHTË VALIDUAR" : "";
        SetLocked(_validated);
        // Line numbers are reassigned from 1 in the order the repository returned the lines.
        Renumber();
        UpdateTotals();
        _loading = false;
    }

    private async void SaveDocument_Click(object sender, RoutedEventArgs e)
    {
        // Commits a cell still being edited, then its row, so a value typed but not yet confirmed
        // reaches the line before it is saved.
        LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (_validated) return;
        if (_lines.Count == 0)
        {
            MessageBox.Show("Shtoni së paku një artikull.", "Çmimorja", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(TxtYear.Text, out var year)) return;
        // The shown number is reused only when it and the year still match the tracked document;
        // otherwise 0 is sent. For example, after loading 12/2024 and changing the year to 2025,
        // the save sends number 0 with year 2025.
        var number = int.TryParse(TxtNumber.Text, out var currentNumber) &&
                     currentNumber == _currentDocumentNumber &&
                     year == _currentDocumentYear
            ? currentNumber
            : 0;
        // Empty Date and ValidFrom pickers fall back to today, while ValidTo may stay null; the
        // lines are copied into a new list.
        var result = await _repository.SaveAsync(new PriceListDocument
        {
            Number = number,
            Year = year,
            Date = DpDate.SelectedDate ?? DateTime.Today,
            ValidFrom = DpValidFrom.SelectedDate ?? DateTime.Today,
            ValidTo = DpValidTo.SelectedDate,
            Lines = _lines.ToList()
        }, SelectedStoreId());

        // The number the repository returns is shown and tracked, so a second save of the same
        // document reuses it.
        if (result.Success)
        {
            TxtNumber.Text = result.Number.ToString(CultureInfo.InvariantCulture);
            _currentDocumentNumber = result.Number;
            _currentDocumentYear = year;
        }

        // On failure the repository's message is shown as the error text.
        MessageBox.Show(result.Success ? "Dokumenti është ruajtur me sukses." : result.Message, "Çmimorja",
            MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
    }

    private async void ValidateDocument_Click(object sender, RoutedEventArgs e)
    {
        if (_validated) return;
        LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Only lines whose new price differs from the old price become preview rows, so a document
        // with no price change cannot be validated.
        var rows = BuildPreviewRows();
        if (rows.Count == 0)
        {
            MessageBox.Show("Nuk ka ndryshime të çmimeve për validim.", "Çmimorja", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var preview = new PriceValidationPreviewWindow(rows) { Owner = Window.GetWindow(this) };
        // The user must confirm the preview; closing it any other way aborts before anything is
        // saved.
        if (!preview.ShowDialog().GetValueOrDefault()) return;
        // The document is saved first so the validated record holds the current lines and has a
        // number; a failed save has already shown its error.
        if (!await SaveBeforeValidation()) return;
        // After the save the number box holds the number the repository returned.
        if (!int.TryParse(TxtNumber.Text, out var number) || !int.TryParse(TxtYear.Text, out var year) || number <= 0)
            return;

        var validated = await _repository.ValidateAsync(number, year);
        if (!validated.Success)
        {
            MessageBox.Show(validated.Message, "Çmimorja", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The view is flagged and locked only after the repository reports success.
        _validated = true;
        TxtState.Text = "DOKUMENTI ËSHTË VALIDUAR";
        SetLocked(true);
        MessageBox.Show("Dokumenti është validuar me sukses.", "Çmimorja", MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Same save as SaveDocument_Click, but it reports success to the caller and shows a message
    /// only on failure; it returns false without any message when the year does not parse or there
    /// are no lines.
    /// </summary>
    private async Task<bool> SaveBeforeValidation()
    {
        if (!int.TryParse(TxtYear.Text, out var year) || _lines.Count == 0) return false;
        var number = int.TryParse(TxtNumber.Text, out var currentNumber) &&
                     currentNumber == _currentDocumentNumber &&
                     year == _currentDocumentYear
            ? currentNumber
            : 0;
        var result = await _repository.SaveAsync(new PriceListDocument
        {
            Number = number,
            Year = year,
            Date = DpDate.SelectedDate ?? DateTime.Today,
            ValidFrom = DpValidFrom.SelectedDate ?? DateTime.Today,
            ValidTo = DpValidTo.SelectedDate,
            Lines = _lines.ToList()
        }, SelectedStoreId());

        if (!result.Success)
        {
            MessageBox.Show(result.Message, "Çmimorja", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        TxtNumber.Text = result.Number.ToString(CultureInfo.InvariantCulture);
        _currentDocumentNumber = result.Number;
        _currentDocumentYear = year;
        return true;
    }

    private async void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        // Cancels the previous keystroke's search, so only the latest text is looked up.
        _searchCts?.Cancel();
        var query = TxtSearch.Text.Trim();
        // An empty or whitespace-only query hides the results; the cancel above has already
        // dropped any pending search.
        if (query.Length == 0) { HideSearchResults(); return; }

        var cts = _searchCts = new CancellationTokenSource();
        try
        {
            // Debounce: typing "a" then "b" within 180 ms cancels the first delay, whose
            // OperationCanceledException is swallowed below, so only "ab" reaches the repository.
            await Task.Delay(180, cts.Token);
            var rows = await _repository.SearchProductsAsync(query, SelectedStoreId());
            // The repository call does not take the token, so a search overtaken while it ran
            // still finishes; this check discards its rows.
            if (cts.IsCancellationRequested) return;
            _searchResults = rows;
            SearchGrid.ItemsSource = rows;
            if (rows.Count > 0)
            {
                // The first row is preselected so Enter in the search box can take it at once.
                SearchGrid.SelectedIndex = 0;
                ShowSearchResults();
            }
            else
            {
                HideSearchResults();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Search_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Arrow keys act only while the results are visible; they move the selection and hand
        // focus to the grid, so further arrows go to SearchGrid_PreviewKeyDown.
        if (e.Key == Key.Down && SearchPopup.Visibility == Visibility.Visible)
        {
            MoveSearchSelection(1);
            FocusSearchGridRow();
            e.Handled = true;
        }
        else if (e.Key == Key.Up && SearchPopup.Visibility == Visibility.Visible)
        {
            MoveSearchSelection(-1);
            FocusSearchGridRow();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter takes the grid's selected row as the product; without a selection the key is
            // left unhandled.
            if (SearchGrid.SelectedItem is PriceListLine line)
            {
                SelectProduct(line);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Escape)
        {
            // Escape hides the results but is not marked handled, so it still reaches later
            // handlers.
            HideSearchResults();
        }
    }

    /// <summary>
    /// Handles the arrows itself and marks them handled, so the grid's own key navigation does not
    /// move the row a second time.
    /// </summary>
    private void SearchGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            MoveSearchSelection(1);
            FocusSearchGridRow();
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            MoveSearchSelection(-1);
            FocusSearchGridRow();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && SearchGrid.SelectedItem is PriceListLine line)
        {
            SelectProduct(line);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape returns focus to the search box so the user can keep typing.
            HideSearchResults();
            TxtSearch.Focus();
            e.Handled = true;
        }
    }

    private void SearchGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SearchGrid.SelectedItem is PriceListLine line) SelectProduct(line);
    }

    /// <summary>
    /// With no selection it starts at row 0 whatever the direction; otherwise it steps by delta and
    /// clamps into range, so with 3 rows Down from index 2 stays at 2 and Up from 0 stays at 0.
    /// </summary>
    private void MoveSearchSelection(int delta)
    {
        if (_searchResults.Count == 0) return;
        var index = SearchGrid.SelectedIndex < 0 ? 0 : SearchGrid.SelectedIndex + delta;
        index = Math.Max(0, Math.Min(_searchResults.Count - 1, index));
        SearchGrid.SelectedIndex = index;
        SearchGrid.ScrollIntoView(_searchResults[index]);
    }

    /// <summary>
    /// Setting CurrentItem as well as SelectedIndex puts the grid's keyboard position on the
    /// selected row before the grid itself takes focus.
    /// </summary>
    private void FocusSearchGridRow()
    {
        if (_searchResults.Count == 0) return;
        if (SearchGrid.SelectedIndex < 0) SearchGrid.SelectedIndex = 0;
        SearchGrid.CurrentItem = _searchResults[SearchGrid.SelectedIndex];
        SearchGrid.ScrollIntoView(SearchGrid.CurrentItem);
        SearchGrid.Focus();
    }

    /// <summary>
    /// Fills the entry fields from the picked product and moves focus to the margin, the next value
    /// the user enters.
    /// </summary>
    private void SelectProduct(PriceListLine line)
    {
        _selectedProduct = line;
        TxtId.Text = line.IDN.ToString(CultureInfo.InvariantCulture);
        TxtName.Text = line.Emertimi;
        TxtBase.Text = line.BasePrice.ToString("N4");
        TxtVat.Text = line.Vat.ToString("N2");
        // Setting the margin text can raise Margin_TextChanged, which computes a sale price; the
        // next line then overwrites it with the old price, so the shown price stays the current
        // one until the margin is edited.
        TxtMargin.Text = line.Margin.ToString("N4");
        TxtSalePrice.Text = line.OldPrice.ToString("N2");
        HideSearchResults();
        TxtMargin.Focus();
        TxtMargin.SelectAll();
    }

    private void Margin_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignores programmatic fills, a missing product and text that does not parse, leaving the
        // previous sale price in place.
        if (_loading || _selectedProduct is null || !TryDecimal(TxtMargin.Text, out var margin)) return;
        // Margin is applied to the base price before VAT: base 100, margin 25, VAT 20 gives 100 ×
        // 1.25 × 1.2 = 150.00.
        var price = _selectedProduct.BasePrice * (1 + margin / 100) * (1 + _selectedProduct.Vat / 100);
        TxtSalePrice.Text = Math.Round(price, 2).ToString("N2");
    }

    private void Margin_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter moves from margin to sale price so a product can be entered by keyboard alone;
        // Enter in the sale price then adds it.
        if (e.Key != Key.Enter) return;
        TxtSalePrice.Focus();
        TxtSalePrice.SelectAll();
        e.Handled = true;
    }

    private void SalePrice_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        AddProduct_Click(sender, e);
        e.Handled = true;
    }

    private void AddProduct_Click(object sender, RoutedEventArgs e)
    {
        if (_validated) return;
        // Group mode adds every row of the last search with its own margin and its old price as
        // new price, so those lines start unchanged; products already on the document are skipped
        // by AddLine.
        if (ChkGroup.IsChecked == true && _searchResults.Count > 0)
        {
            foreach (var line in _searchResults)
                AddLine(line, line.Margin, line.OldPrice);
            ClearProduct();
            return;
        }

        if (_selectedProduct is null) return;
        // The margin must parse and the price must parse and not be negative; a negative margin is
        // allowed.
        if (!TryDecimal(TxtMargin.Text, out var margin) || !TryDecimal(TxtSalePrice.Text, out var price) || price < 0)
        {
            MessageBox.Show("Kontrolloni marzhën dhe çmimin e shitjes.", "Çmimorja", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        AddLine(_selectedProduct, margin, price);
        ClearProduct();
    }

    private void AddLine(PriceListLine product, decimal margin, decimal price)
    {
        // Each product appears at most once; adding one already listed is silently ignored and the
        // entered values are dropped.
        if (_lines.Any(x => x.IDN == product.IDN)) return;
        var line = new PriceListLine
        {
            IDN = product.IDN,
            Barcode = product.Barcode,
            Emertimi = product.Emertimi,
            Stock = product.Stock,
            BasePrice = product.BasePrice,
            Vat = product.Vat,
            OldPrice = product.OldPrice,
            NewPrice = Math.Round(price, 2),
            Margin = margin,
            // The discount the entered price gives, so discount mode keeps that price.
            Discount = product.OldPrice == 0 ? 0 : (product.OldPrice - Math.Round(price, 2)) * 100 / product.OldPrice
        };
        // Recalculate then derives values by the current mode: in margin mode the price is
        // recomputed from the margin and may replace the typed price, in price mode the margin
        // follows the price, and in discount mode the discount above rebuilds the typed price,
        // e.g. old 200, price 150, discount 25, 200 × 0.75 = 150.
        Recalculate(line);
        _lines.Add(line);
        Renumber();
        UpdateTotals();
    }

    private void AddOrUpdateImportedLine(PriceListLine product, decimal price)
    {
        // Imported prices update a line already on the document instead of being skipped,
        // replacing its base price and new price but keeping its old price.
        var existing = _lines.FirstOrDefault(x => x.IDN == product.IDN);
        if (existing is null)
        {
            var line = new PriceListLine
            {
                IDN = product.IDN,
                Barcode = product.Barcode,
                Emertimi = product.Emertimi,
                Stock = product.Stock,
                BasePrice = product.BasePrice,
                Vat = product.Vat,
                OldPrice = product.OldPrice,
                NewPrice = Math.Round(price, 2),
                Margin = product.Margin
            };
            // Always price-driven whatever the mode: the file gives the price, and margin and
            // discount follow from it.
            RecalculateFromPrice(line);
            _lines.Add(line);
            // Renumbering is needed only when a line is added; updates keep positions.
            Renumber();
        }
        else
        {
            existing.BasePrice = product.BasePrice;
            existing.NewPrice = Math.Round(price, 2);
            RecalculateFromPrice(existing);
        }

        UpdateTotals();
    }

    private void LinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // A cancelled edit (Escape) leaves the line as it was.
        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not PriceListLine line || e.EditingElement is not TextBox box) return;
        // A value that does not parse leaves the line unchanged.
        if (!TryDecimal(box.Text, out var value)) return;
        // Columns are compared by reference to the named columns; ApplyModeColumns leaves only the
        // column for the current mode editable.
        if (e.Column == PriceColumn) line.NewPrice = value;
        else if (e.Column == MarginColumn) line.Margin = value;
        else if (e.Column == DiscountColumn) line.Discount = value;
        // Deferred to the dispatcher so the recalculation runs after the grid has finished
        // committing this edit. The values set above are then final before the dependent price,
        // margin and discount are derived and the grid is refreshed. A Tab to the next cell keeps
        // the row in its edit transaction, which Refresh does not allow, so the row is committed.
        Dispatcher.BeginInvoke(() =>
        {
            Recalculate(line);
            LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            LinesGrid.Items.Refresh();
            UpdateTotals();
        });
    }

    private void LinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Delete is ignored while the current cell shows a TextBox, that is while it is being
        // edited, so the key deletes text there instead of the row.
        if (e.Key != Key.Delete || LinesGrid.CurrentCell.Column is null ||
            LinesGrid.CurrentCell.Column.GetCellContent(LinesGrid.CurrentItem) is TextBox) return;
        // Only the grid's SelectedItem is removed, even when several rows are selected; a
        // validated document keeps its rows.
        if (LinesGrid.SelectedItem is not PriceListLine line || _validated) return;
        if (MessageBox.Show("A dëshironi ta fshini rreshtin e selektuar?", "Çmimorja",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        _lines.Remove(line);
        Renumber();
        UpdateTotals();
        e.Handled = true;
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // The handler can run before the named columns are assigned, while InitializeComponent is
        // still loading the XAML, so it waits until they exist.
        if (PriceColumn is null) return;
        ApplyModeColumns();
        // Every line is re-derived under the new mode; switching to margin mode, for example,
        // recomputes all new prices from the stored margins.
        foreach (var line in _lines) Recalculate(line);
        LinesGrid.Items.Refresh();
        UpdateTotals();
    }

    private void ApplyModeColumns()
    {
        // Only the column of the checked mode can be edited; the other two are derived from it.
        PriceColumn.IsReadOnly = RbPrice.IsChecked != true;
        MarginColumn.IsReadOnly = RbMargin.IsChecked != true;
        DiscountColumn.IsReadOnly = RbDiscount.IsChecked != true;
    }

    /// <summary>
    /// Keeps new price, margin and discount consistent by treating the one chosen by the mode radio
    /// buttons as the input.
    /// </summary>
    private void Recalculate(PriceListLine line)
    {
        if (RbMargin.IsChecked == true)
        {
            // Discount is the percentage below the old price: old 200, new 150 gives 25; it is 0
            // when the old price is 0, which avoids dividing by zero.
            line.NewPrice = Math.Round(line.BasePrice * (1 + line.Margin / 100) * (1 + line.Vat / 100), 2);
            line.Discount = line.OldPrice == 0 ? 0 : (line.OldPrice - line.NewPrice) * 100 / line.OldPrice;
        }
        else if (RbDiscount.IsChecked == true)
        {
            // Discount applies to the old price: old 120, discount 10 gives 108.00.
            line.NewPrice = Math.Round(line.OldPrice * (1 - line.Discount / 100), 2);
            line.Margin = CalculateMargin(line);
        }
        else
        {
            // Price mode, also taken when no mode is checked: the typed price stays and the other
            // two follow from it.
            line.Margin = CalculateMargin(line);
            line.Discount = line.OldPrice == 0 ? 0 : (line.OldPrice - line.NewPrice) * 100 / line.OldPrice;
        }

        line.NotifyAll();
    }

    /// <summary>
    /// Price-driven variant used by import and bulk changes whatever the selected mode; the price
    /// is rounded to 2 places first so margin and discount match the stored price.
    /// </summary>
    private void RecalculateFromPrice(PriceListLine line)
    {
        line.NewPrice = Math.Round(line.NewPrice, 2);
        line.Margin = CalculateMargin(line);
        line.Discount = line.OldPrice == 0 ? 0 : (line.OldPrice - line.NewPrice) * 100 / line.OldPrice;
        line.NotifyAll();
    }

    /// <summary>
    /// Margin over base price after removing VAT from the new price, to 5 places: price 150, VAT
    /// 20, base 100 gives 150 / 1.2 = 125 and (125 − 100) × 100 / 100 = 25. A zero base price gives
    /// 0.
    /// </summary>
    private static decimal CalculateMargin(PriceListLine line)
    {
        if (line.BasePrice == 0) return 0;
        return Math.Round(((line.NewPrice / (1 + line.Vat / 100)) - line.BasePrice) * 100 / line.BasePrice, 5);
    }

    private void ClearProduct()
    {
        // The product is cleared before the margin text is reset, so Margin_TextChanged sees no
        // product and does not recompute; emptying the search text also cancels any pending
        // search.
        _selectedProduct = null;
        TxtSearch.Text = "";
        TxtId.Text = "";
        TxtName.Text = "";
        TxtBase.Text = "0";
        TxtMargin.Text = "0";
        TxtVat.Text = "0";
        TxtSalePrice.Text = "0";
        HideSearchResults();
        TxtSearch.Focus();
    }

    private void ShowSearchResults()
    {
        SearchPopup.Visibility = Visibility.Visible;
        // Moves the lines grid down and shortens it to make room for the results;
        // HideSearchResults undoes both.
        Canvas.SetTop(LinesGrid, LinesGridSearchTop);
        LinesGrid.Height = LinesGridSearchHeight;
    }

    private void HideSearchResults()
    {
        SearchPopup.Visibility = Visibility.Collapsed;
        Canvas.SetTop(LinesGrid, LinesGridFullTop);
        LinesGrid.Height = LinesGridFullHeight;
    }

    private void Renumber()
    {
        // Nr follows the collection order from 1; Refresh makes the grid show the new numbers.
        for (var i = 0; i < _lines.Count; i++) _lines[i].Nr = i + 1;
        LinesGrid.Items.Refresh();
    }

    private void UpdateTotals()
    {
        // Totals are stock-weighted: stock 10 at old 5 and new 4 gives 50 and 40, and the
        // difference, old minus new, is 10, positive when the list lowers the stock value.
        var oldTotal = _lines.Sum(x => x.Stock * x.OldPrice);
        var newTotal = _lines.Sum(x => x.Stock * x.NewPrice);
        TxtOldTotal.Text = oldTotal.ToString("N2");
        TxtNewTotal.Text = newTotal.ToString("N2");
        TxtDifference.Text = (oldTotal - newTotal).ToString("N2");
    }

    /// <summary>
    /// Builds rows only for lines whose price changes, so unchanged lines are not shown for
    /// confirmation.
    /// </summary>
    private List<PricePreviewRow> BuildPreviewRows() =>
        _lines.Where(x => x.NewPrice != x.OldPrice).Select(x => new PricePreviewRow
        {
            Shifra = x.IDN,
            Barcode = x.Barcode,
            Emertimi = x.Emertimi,
            OldPrice = x.OldPrice,
            NewPrice = x.NewPrice,
            Margin = x.Margin,
            Warning = IsBelowCost(x) ? "Nën kosto" : ""
        }).ToList();

    /// <summary>
    /// Below cost when the price without VAT is under the base price: base 100, VAT 20, price 110
    /// gives 91.67, so true. A zero base price or VAT at or below −100 never counts.
    /// </summary>
    private static bool IsBelowCost(PriceListLine line) =>
        line.BasePrice > 0 && line.Vat > -100 && line.NewPrice / (1 + line.Vat / 100) < line.BasePrice;

    private void BulkUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_validated) return;
        if (_lines.Count == 0)
        {
            MessageBox.Show("Shtoni artikuj para ndryshimit masiv.", "Çmimorja", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var dialog = new BulkPriceDialog { Owner = Window.GetWindow(this) };
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        // SelectedOnly uses the grid's selected rows; otherwise every line is changed.
        var targets = dialog.Request.SelectedOnly
            ? LinesGrid.SelectedItems.Cast<PriceListLine>().ToList()
            : _lines.ToList();
        if (targets.Count == 0)
        {
            MessageBox.Show("Nuk ka rreshta të selektuar.", "Çmimorja", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        foreach (var line in targets)
        {
            // The operation applies to the current new price, so repeated bulk changes compound;
            // margin and discount are then re-derived from the price.
            line.NewPrice = ApplyBulk(line.NewPrice, dialog.Request);
            RecalculateFromPrice(line);
        }

        LinesGrid.Items.Refresh();
        UpdateTotals();
    }

    private static decimal ApplyBulk(decimal price, BulkPriceRequest request)
    {
        // An operation not listed leaves the price as it is.
        var value = request.Operation switch
        {
            BulkPriceOperation.IncreasePercent => price * (1 + request.Value / 100),
            BulkPriceOperation.DecreasePercent => price * (1 - request.Value / 100),
            BulkPriceOperation.AddAmount => price + request.Value,
            BulkPriceOperation.SubtractAmount => price - request.Value,
            BulkPriceOperation.SetPrice => request.Value,
            BulkPriceOperation.Round99 => RoundEnding(price, 0.99m),
            BulkPriceOperation.Round49 => RoundEnding(price, 0.49m),
            BulkPriceOperation.Round05 => RoundIncrement(price, 0.05m),
            BulkPriceOperation.Round10 => RoundIncrement(price, 0.10m),
            _ => price
        };
        // Results are clamped at 0 and rounded to 2 places: a 10% decrease of 19.99 gives 17.991,
        // stored as 17.99.
        return Math.Round(Math.Max(0, value), 2);
    }

    /// <summary>
    /// Smallest price at or above the input that ends in the given cents: 12.30 with .99 gives
    /// 12.99, 12.99 stays, and 12.60 with .49 gives 13.49.
    /// </summary>
    private static decimal RoundEnding(decimal price, decimal ending)
    {
        var candidate = Math.Floor(price) + ending;
        return candidate < price ? candidate + 1 : candidate;
    }

    /// <summary>
    /// Rounds up to the next multiple: 12.32 in steps of 0.05 is 246.4 steps, raised to 247, giving
    /// 12.35.
    /// </summary>
    private static decimal RoundIncrement(decimal price, decimal increment) =>
        Math.Ceiling(price / increment) * increment;

    private async void ImportPrices_Click(object sender, RoutedEventArgs e)
    {
        if (_validated) return;
        var dialog = new OpenFileDialog
        {
            Filter = "Excel/CSV (*.xlsx;*.csv)|*.xlsx;*.csv|Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
            Title = "Zgjidhni listën e çmimeve"
        };
        if (!dialog.ShowDialog().GetValueOrDefault()) return;

        try
        {
            TxtState.Text = "Duke importuar...";
            // Reading, mapping and matching all run inside this try, so an exception from any of
            // them is shown as a failed import.
            var table = await _importService.ReadAsync(dialog.FileName);
            // A file with no headers or no rows stops here; the finally block still restores the
            // state text.
            if (table.Headers.Count == 0 || table.Rows.Count == 0)
            {
                MessageBox.Show("File nuk ka të dhëna për import.", "Çmimorja", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var mapping = new PriceImportMappingWindow(table.Headers)
            {
                Owner = Window.GetWindow(this)
            };
            if (!mapping.ShowDialog().GetValueOrDefault()) return;

            // Matching against products uses the selected store.
            var result = await _importService.BuildResultAsync(table, mapping.Mapping, SelectedStoreId());
            var preview = new PriceImportPreviewWindow(result) { Owner = Window.GetWindow(this) };
            if (!preview.ShowDialog().GetValueOrDefault()) return;

            // Only rows the import marks as importable and matched to a product are applied; each
            // adds a line or updates the existing one.
            foreach (var row in result.Rows.Where(x =>
                         x.CanImport && x.MatchedProduct is not null))
                AddOrUpdateImportedLine(row.MatchedProduct!, row.NewPrice);

            LinesGrid.Items.Refresh();
            UpdateTotals();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Importi dështoi. " + ex.Message, "Çmimorja", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Restores the state text in every outcome, including a cancelled dialog or an
            // exception.
            TxtState.Text = _validated ? "DOKUMENTI ËSHTË VALIDUAR" : "";
        }
    }

    private async void History_Click(object sender, RoutedEventArgs e)
    {
        // Prefers the row selected in the grid, then the product in the entry fields; 0 means
        // neither is set.
        var idn = (LinesGrid.SelectedItem as PriceListLine)?.IDN ?? _selectedProduct?.IDN ?? 0;
        if (idn <= 0)
        {
            MessageBox.Show("Selektoni një artikull.", "Çmimorja", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var history = await _repository.GetPriceHistoryAsync(idn, 50);
        if (history.Count == 0)
        {
            MessageBox.Show("Nuk ka histori të çmimit për këtë artikull.", "Çmimorja", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        new PriceHistoryWindow("Historia e çmimit", history)
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }

    /// <summary>
    /// Disables save, validate, bulk, import, search and grid editing so a validated document
    /// cannot be changed; the handlers also check _validated.
    /// </summary>
    private void SetLocked(bool locked)
    {
        BtnSave.IsEnabled = !locked;
        BtnValidate.IsEnabled = !locked;
        BtnBulk.IsEnabled = !locked;
        BtnImport.IsEnabled = !locked;
        TxtSearch.IsEnabled = !locked;
        LinesGrid.IsReadOnly = locked;
        DpValidFrom.IsEnabled = !locked;
        DpValidTo.IsEnabled = !locked;
    }

    /// <summary>
    /// Falls back to the session's store when the combo box has no positive numeric selection.
    /// </summary>
    private int SelectedStoreId() =>
        CmbStore.SelectedValue is int id && id > 0 ? id : UserSession.Current.DyqaniID;

    /// <summary>
    /// Tries the current culture first, then reads a comma as a decimal point under the invariant
    /// culture, so both "12,5" and "12.5" parse. The current culture is taken only when each of
    /// its group separators is followed by three digits, so under en-US "1,234.50" is 1234.50
    /// while "12,5" is 12.5, not 125.
    /// </summary>
    internal static bool TryDecimal(string? text, out decimal value) =>
        (text ?? "").Split(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator).Skip(1).All(g => g.TakeWhile(char.IsDigit).Count() == 3) &&
        decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value) ||
        decimal.TryParse(text?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
}
