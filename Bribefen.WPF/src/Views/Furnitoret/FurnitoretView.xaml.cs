/*
 * Manages suppliers: a grid filtered by the search box and an always-visible form bound to one
 * Furnitori record. LoadGridAsync fetches rows for the trimmed search text from the API service
 * when it is Enabled and from the repository otherwise. New or a grid double-click sets _current
 * and fills the form with BindToForm. Save copies the form back with FormToModel, inserts when the
 * ID is 0 and updates otherwise, then reloads. Deactivate sets the record inactive by ID rather
 * than removing it, and only managers get the New, Save and Deactivate buttons.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Bribefen.Application.Session;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;
using Bribefen.WPF.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Bribefen.WPF.Views.Furnitoret
{
    public partial class FurnitoretView : UserControl
    {
        private readonly SupplierRepository _repo;
        private readonly SupplierApiService _api;
        /// <summary>
        /// Stays null until New or a double-click, so Save does nothing before then. After a
        /// double-click it is the grid's own row object.
        /// </summary>
        private Furnitori? _current;

        public FurnitoretView()
        {
            InitializeComponent();
            _repo = App.Services.GetRequiredService<SupplierRepository>();
            _api = App.Services.GetRequiredService<SupplierApiService>();
            BtnIRi.IsEnabled = UserSession.Current.IsManager;
            // Save is enabled only for managers. Anyone can still load a row into the form by
            // double-clicking.
            BtnRuaje.IsEnabled = UserSession.Current.IsManager;
            Loaded += async (_, _) => await LoadGridAsync();
        }

        /// <summary>
        /// Reloads on first load, on every keystroke in the search box, and after each save or
        /// deactivation. Search text is trimmed first, and a slower search for text changed since
        /// is dropped, so it never replaces the newer result.
        /// </summary>
        private async Task LoadGridAsync()
        {
            var kerko = TxtKerko.Text.Trim();
            var rows = _api.Enabled
                ? await _api.SearchAsync(kerko, false)
                : await _repo.SearchAsync(kerko, false);
            // Example: typing "ab" and then "abc" starts two searches. If the "ab" result arrives
            // after "abc" has been typed, "ab" does not equal "abc" and that result is dropped.
            if (kerko == TxtKerko.Text.Trim()) Grid.ItemsSource = rows;
        }

        /// <summary>
        /// Runs a full search on every text change in the search box.
        /// </summary>
        private async void Refresh(object s, TextChangedEventArgs e) => await LoadGridAsync();

        /// <summary>
        /// Deactivate is offered only to managers, and only for a supplier that is still active.
        /// </summary>
        private void Grid_SelectionChanged(object s, SelectionChangedEventArgs e) =>
            BtnFshi.IsEnabled = UserSession.Current.IsManager &&
                                Grid.SelectedItem is Furnitori f && f.Aktiv;

        private void Grid_DoubleClick(object s, MouseButtonEventArgs e)
        {
            // Loads the row into the form for editing; whether it can be saved depends on the Save
            // button's state.
            if (Grid.SelectedItem is Furnitori f) LoadIntoForm(f);
        }

        private void LoadIntoForm(Furnitori f)
        {
            _current = f;
            BindToForm(f);
            TxtEmri.Focus();
        }

        private void BtnIRi_Click(object s, RoutedEventArgs e)
        {
            // A new supplier starts active with ID 0, which makes Save take the insert path.
            _current = new Furnitori { Aktiv = true };
            BindToForm(_current);
            TxtEmri.Focus();
        }

        private async void BtnFshi_Click(object s, RoutedEventArgs e)
        {
            if (Grid.SelectedItem is not Furnitori f) return;
            // Any answer other than Yes cancels the deactivation.
            if (MessageBox.Show($"Çaktivizoni '{f.EMRI_I_KOMPANIS}'?",
                "Konfirmim", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                // Only the active flag changes, by ID. The reload that follows keeps the current
                // search text.
                if (_api.Enabled) await _api.SetActiveAsync(f.ID, false);
                else await _repo.SetActiveAsync(f.ID, false);
                await LoadGridAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Gabim", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void BtnRuaje_Click(object s, RoutedEventArgs e)
        {
            if (_current == null) return;
            if (string.IsNullOrWhiteSpace(TxtEmri.Text))
            {
                MessageBox.Show("Emri është i detyrueshëm.", "Vërejtje", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtEmri.Focus(); return;
            }

            FormToModel(_current);
            try
            {
                // ID 0 marks an unsaved record. Once the insert sets the ID, saving the same
                // record again updates it.
                bool isNew = _current.ID == 0;
                if (isNew)
                {
                    _current.ID = _api.Enabled ? await _api.InsertAsync(_current) : await _repo.InsertAsync(_current);
                    // Shows the key that was just assigned, so the form matches the saved record.
                    TxtId.Text = _current.ID.ToString();
                }
                else if (_api.Enabled) await _api.UpdateAsync(_current);
                else await _repo.UpdateAsync(_current);
                MessageBox.Show("Të dhënat janë ruajtur me sukses!", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadGridAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Gabim", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void BtnAfatet_Click(object s, RoutedEventArgs e) =>
            MessageBox.Show("Afatet e pagesave — not implemented.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);

        // Enter moves to the next field of the form.
        private void Field_KeyDown(object s, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Marking the key handled stops Enter from reaching the field's default handling,
            // including for fields not listed in the chain below.
            e.Handled = true;
            // Focus moves through the fields in form order and ends on the outside-VAT checkbox
            // after the place field.
            if (ReferenceEquals(s, TxtEmri)) TxtPronari.Focus();
            else if (ReferenceEquals(s, TxtPronari)) TxtBanka.Focus();
            else if (ReferenceEquals(s, TxtBanka)) TxtXhero.Focus();
            else if (ReferenceEquals(s, TxtXhero)) TxtTel.Focus();
            else if (ReferenceEquals(s, TxtTel)) TxtNrBiznesit.Focus();
            else if (ReferenceEquals(s, TxtNrBiznesit)) TxtNrFiskal.Focus();
            else if (ReferenceEquals(s, TxtNrFiskal)) TxtNrTVSH.Focus();
            else if (ReferenceEquals(s, TxtNrTVSH)) TxtAdresa.Focus();
            else if (ReferenceEquals(s, TxtAdresa)) TxtVendi.Focus();
            else if (ReferenceEquals(s, TxtVendi)) ChkJashtTVSH.Focus();
        }

        private void BindToForm(Furnitori f)
        {
            // An unsaved record (ID 0) shows a blank ID instead of 0.
            TxtId.Text = f.ID == 0 ? "" : f.ID.ToString();
            TxtEmri.Text = f.EMRI_I_KOMPANIS;
            TxtPronari.Text = f.PRONARI;
            TxtBanka.Text = f.BANKA;
            TxtXhero.Text = f.XHEROLLOGARIA;
            TxtTel.Text = f.TEL;
            TxtNrBiznesit.Text = f.nr_i_biznesit;
            TxtNrFiskal.Text = f.NRF;
            TxtNrTVSH.Text = f.NRTVSH;
            TxtAdresa.Text = f.ADRESA;
            TxtVendi.Text = f.Vendi;
            // The flag is stored as text. Only "1" or "True" checks the box; any other value,
            // including null, leaves it unchecked.
            ChkJashtTVSH.IsChecked = (f.FJTVSH == "1" || f.FJTVSH == "True");
            ChkAktiv.IsChecked = f.Aktiv;
        }

        private void FormToModel(Furnitori f)
        {
            f.EMRI_I_KOMPANIS = TxtEmri.Text.Trim();
            f.PRONARI = TxtPronari.Text.Trim();
            f.BANKA = TxtBanka.Text.Trim();
            f.XHEROLLOGARIA = TxtXhero.Text.Trim();
            f.TEL = TxtTel.Text.Trim();
            f.nr_i_biznesit = TxtNrBiznesit.Text.Trim();
            f.NRF = TxtNrFiskal.Text.Trim();
            f.NRTVSH = TxtNrTVSH.Text.Trim();
            f.ADRESA = TxtAdresa.Text.Trim();
            f.Vendi = TxtVendi.Text.Trim();
            // Always writes "1" or "0", so a stored "True" becomes "1" after a save.
            f.FJTVSH = ChkJashtTVSH.IsChecked == true ? "1" : "0";
            // An indeterminate checkbox is saved as active.
            f.Aktiv = ChkAktiv.IsChecked ?? true;
        }
    }
}
