/*
 * A WPF user control that lists customer records of type Bleresi in a grid, filters them by search
 * text and an inactive-rows checkbox, and edits them in an inline panel. Every read and write goes
 * to CustomerApiService when its Enabled flag is set, and to CustomerRepository otherwise. Add and
 * Edit set _current and _isNew, copy the record into the form and open the panel. Save copies the
 * form back, inserts or updates, closes the panel and reloads the grid. Delete only sets the
 * record inactive, and changes need manager rights.
 */
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;
using Bribefen.WPF.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Bribefen.WPF.Views.Bleresit;

public partial class BleresitView : UserControl
{
    private readonly CustomerRepository _repo;
    private readonly CustomerApiService _api;
    /// <summary>
    /// For an edit this is the grid's own selected item, so FormToModel writes into that item
    /// before the save call is made.
    /// </summary>
    private Bleresi? _current;
    /// <summary>
    /// Chooses insert or update in BtnRuaje_Click.
    /// </summary>
    private bool     _isNew;

    public BleresitView()
    {
        InitializeComponent();
        _repo = App.Services.GetRequiredService<CustomerRepository>();
        _api  = App.Services.GetRequiredService<CustomerApiService>();
        // Only managers may add; ShowEdit recomputes this each time the panel opens or closes.
        BtnIRi.IsEnabled = Application.Session.UserSession.Current.IsManager;
        // The handler is an async lambda, so load errors are caught here and shown together with
        // any inner exception message.
        Loaded += async (_, _) =>
        {
            try { await LoadGridAsync(); }
            catch (Exception ex) { MessageBox.Show("Gabim:\n\n" + ex.Message + "\n\n" + ex.InnerException?.Message, "Gabim", MessageBoxButton.OK, MessageBoxImage.Error); }
        };
    }

    private async Task LoadGridAsync()
    {
        var kerko    = TxtKerko.Text.Trim();
        // True when the box is unchecked or indeterminate, so inactive records appear only when it
        // is checked.
        var onlyAktiv = ChkJoAktiv.IsChecked != true;
        var rows = _api.Enabled
            ? await _api.SearchAsync(kerko, onlyAktiv)
            : await _repo.SearchAsync(kerko, onlyAktiv);
        // A slower search for text or a filter changed since is dropped, so it never replaces the
        // newer result.
        if (kerko == TxtKerko.Text.Trim() && onlyAktiv == (ChkJoAktiv.IsChecked != true)) Grid.ItemsSource = rows;
    }

    /// <summary>
    /// The two overloads let one handler serve both Click and TextChanged, so every keystroke in
    /// the search box starts a new search.
    /// </summary>
    private async void Refresh(object s, RoutedEventArgs e)              => await LoadGridAsync();
    private async void Refresh(object s, TextChangedEventArgs e)         => await LoadGridAsync();
    private void Grid_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // While the edit form is open the buttons stay as ShowEdit left them.
        if (PanelEdit.Visibility == Visibility.Visible) return;
        // The edit and delete buttons need an actual Bleresi selection, so an empty selection
        // disables them.
        var sel = Grid.SelectedItem is Bleresi;
        BtnModifiko.IsEnabled = Application.Session.UserSession.Current.IsManager && sel;
        BtnFshi    .IsEnabled = Application.Session.UserSession.Current.IsManager && sel;
    }

    // Double-click edits only where the Edit button may: a manager, with the form closed.
    private void Grid_DoubleClick(object s, MouseButtonEventArgs e)
    {
        // Calls the Edit handler directly, so both paths share the same checks.
        if (Grid.SelectedItem is Bleresi && BtnModifiko.IsEnabled) BtnModifiko_Click(s, e);
    }

    private void BtnIRi_Click(object s, RoutedEventArgs e)
    {
        _isNew   = true;
        // New records start active.
        _current = new Bleresi { Aktiv = true };
        BindToForm(_current);
        ShowEdit(true);
    }

    private void BtnModifiko_Click(object s, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Bleresi b) return;
        _isNew   = false;
        _current = b;
        BindToForm(b);
        ShowEdit(true);
    }

    private async void BtnFshi_Click(object s, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Bleresi b) return;
        if (MessageBox.Show($"Çaktivizoni '{b.EMRI_I_KOMPANIS}'?", "Konfirmim",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // The record is kept and only marked inactive, so it stays visible when the inactive
            // checkbox is ticked.
            if (_api.Enabled) await _api.SetActiveAsync(b.ID, false);
            else              await _repo.SetActiveAsync(b.ID, false);
            await LoadGridAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Gabim", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void BtnRuaje_Click(object s, RoutedEventArgs e)
    {
        if (_current is null) return;
        if (string.IsNullOrWhiteSpace(TxtEmri.Text))
        {
            MessageBox.Show("Emri i kompanisë është i detyrueshëm.", "Vërejtje", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtEmri.Focus(); return;
        }
        FormToModel(_current);
        try
        {
            // An insert returns the new ID, which is stored on _current.
            if (_isNew) _current.ID = _api.Enabled
                ? await _api.InsertAsync(_current)
                : await _repo.InsertAsync(_current);
            else if (_api.Enabled) await _api.UpdateAsync(_current);
            else                   await _repo.UpdateAsync(_current);
            // This runs only after a successful save; on failure the panel stays open with the
            // typed values so the user can retry.
            ShowEdit(false);
            await LoadGridAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Gabim", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Cancel leaves _current untouched, because form values reach the model only through
    /// FormToModel on save.
    /// </summary>
    private void BtnAnulo_Click(object s, RoutedEventArgs e) => ShowEdit(false);

    // ── Helpers ────────────────────────────────────────────────────────────
    private void ShowEdit(bool show)
    {
        PanelEdit.Visibility   = show ? Visibility.Visible : Visibility.Collapsed;
        BtnRuaje .IsEnabled    = show;
        BtnAnulo .IsEnabled    = show;
        BtnIRi   .IsEnabled    = !show && Application.Session.UserSession.Current.IsManager;
        // ShowEdit checks only for a non-null selection, unlike Grid_SelectionChanged, which
        // requires a Bleresi.
        BtnModifiko.IsEnabled  = !show && Application.Session.UserSession.Current.IsManager && Grid.SelectedItem != null;
        BtnFshi  .IsEnabled    = !show && Application.Session.UserSession.Current.IsManager && Grid.SelectedItem != null;
        if (show) TxtEmri.Focus();
    }

    private void BindToForm(Bleresi b)
    {
        TxtEmri        .Text = b.EMRI_I_KOMPANIS;
        TxtPronari     .Text = b.PRONARI;
        TxtNrBiznesit  .Text = b.nr_i_biznesit;
        TxtTel         .Text = b.TEL;
        TxtAdresa      .Text = b.Adresa;
        TxtBanka       .Text = b.BANKA;
        TxtZbritja     .Text = b.Zbritja.ToString("N4");
        TxtBonusKartela.Text = b.BonusKartela;
        ChkAktiv       .IsChecked = b.Aktiv;
    }

    private void FormToModel(Bleresi b)
    {
        b.EMRI_I_KOMPANIS = TxtEmri        .Text.Trim();
        b.PRONARI         = TxtPronari     .Text.Trim();
        b.nr_i_biznesit   = TxtNrBiznesit  .Text.Trim();
        b.TEL             = TxtTel         .Text.Trim();
        b.Adresa          = TxtAdresa      .Text.Trim();
        b.BANKA           = TxtBanka       .Text.Trim();
        // Unparsable or empty input quietly becomes 0, and the value is not trimmed or
        // range-checked. It is parsed with the current culture, the same culture that BindToForm's
        // "N4" uses, and N4 holds every place the column stores. For example, 12.25 shows as
        // "12.2500" and parses back to 12.25.
        b.Zbritja         = decimal.TryParse(TxtZbritja.Text, out var d) ? d : 0;
        b.BonusKartela    = TxtBonusKartela.Text.Trim();
        // An indeterminate checkbox (null) counts as active.
        b.Aktiv           = ChkAktiv       .IsChecked != false;
    }
}
