/*
 * Lists store records in a grid and edits one at a time in a side panel, reading and writing
 * through the API service when it reports Enabled and through the repository otherwise. New and
 * Modify put a record into _current, copy it into the fields with Bind and open the panel with
 * ShowEdit. Save copies the fields back, then inserts or updates depending on _isNew, closes the
 * panel and reloads the grid. ShowEdit also re-enables New and Modify only for managers, so
 * non-managers can browse but not edit.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Bribefen.Application.Session;
using Microsoft.Extensions.DependencyInjection;
using Bribefen.WPF.Services;
using Bribefen.Infrastructure.Repositories;

namespace Bribefen.WPF.Views.Dyqanet
{
    public partial class DyqanetView : UserControl
    {
        private readonly WarehouseRepository _repo;
        private readonly StoreApiService _api;
        /// <summary>
        /// The record being edited. On Modify it is the grid's own row object, so Save writes the
        /// field values into that row before the save call runs.
        /// </summary>
        private DyqaniModel? _current;
        /// <summary>
        /// Picks insert or update on Save. New sets it to true and Modify sets it to false.
        /// </summary>
        private bool _isNew;

        public DyqanetView()
        {
            InitializeComponent();
            _repo = App.Services.GetRequiredService<WarehouseRepository>();
            _api = App.Services.GetRequiredService<StoreApiService>();
            BtnIRi.IsEnabled = UserSession.Current.IsManager;
            // The first reload waits until the control is loaded. Failures show both the exception
            // message and the inner exception message.
            Loaded += async (_, _) =>
            {
                try { await ReloadAsync(); }
                catch (Exception ex)
                {
                    MessageBox.Show($"Gabim:\n\n{ex.Message}\n\n{ex.InnerException?.Message}", "Gabim", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
        }

        // Editing always goes through the edit panel (BtnIRi / BtnModifiko / dbl-click).

        // While the edit panel is open, Modify stays disabled as ShowEdit left it.
        private void Grid_SelectionChanged(object s, SelectionChangedEventArgs e) =>
            BtnModifiko.IsEnabled = UserSession.Current.IsManager && Grid.SelectedItem is DyqaniModel &&
                                    PanelEdit.Visibility != Visibility.Visible;

        private void Grid_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-click goes through the same path as Modify, and only when Modify is enabled,
            // so it loads the selected row into the edit panel for a manager with no edit open.
            if (Grid.SelectedItem is DyqaniModel && BtnModifiko.IsEnabled) BtnModifiko_Click(s, e);
        }

        private void BtnIRi_Click(object s, RoutedEventArgs e)
        {
            _isNew = true;
            // A new store starts active and has no ID until the insert returns one on Save.
            _current = new DyqaniModel { Statusi = true };
            Bind(_current);
            ShowEdit(true);
        }

        private void BtnModifiko_Click(object s, RoutedEventArgs e)
        {
            if (Grid.SelectedItem is not DyqaniModel d) return;
            _isNew = false;
            _current = d;
            Bind(d);
            ShowEdit(true);
        }

        private async void BtnRuaje_Click(object s, RoutedEventArgs e)
        {
            // An empty or whitespace name only moves focus back to the name field, with no
            // message.
            if (_current == null || string.IsNullOrWhiteSpace(TxtEmri.Text)) { TxtEmri.Focus(); return; }
            _current.DYQANI = TxtEmri.Text.Trim();
            _current.VENDI = TxtVendi.Text.Trim();
            _current.ADRESA = TxtAdresa.Text.Trim();
            // An indeterminate checkbox counts as active.
            _current.Statusi = ChkStatusi.IsChecked ?? true;
            try
            {
                // Insert returns the new key, which is stored on the model.
                if (_isNew) _current.ID = _api.Enabled ? await _api.InsertAsync(_current) : await _repo.InsertAsync(_current);
                else if (_api.Enabled) await _api.UpdateAsync(_current);
                else await _repo.UpdateAsync(_current);
                // The panel closes only after the save succeeds; if it throws, the panel stays
                // open with the typed values.
                ShowEdit(false);
                await ReloadAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Gabim", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Cancel only hides the panel. The model is untouched because fields are copied into it
        /// only on Save.
        /// </summary>
        private void BtnAnulo_Click(object s, RoutedEventArgs e) => ShowEdit(false);

        private void ShowEdit(bool show)
        {
            PanelEdit.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            BtnRuaje.IsEnabled = show; BtnAnulo.IsEnabled = show;
            // When the panel closes, New and Modify come back only for managers, and Modify also
            // needs a selected row.
            BtnIRi.IsEnabled = !show && UserSession.Current.IsManager;
            BtnModifiko.IsEnabled = !show && UserSession.Current.IsManager && Grid.SelectedItem != null;
            if (show) TxtEmri.Focus();
        }

        private void Bind(DyqaniModel d)
        {
            TxtEmri.Text = d.DYQANI; TxtVendi.Text = d.VENDI; TxtAdresa.Text = d.ADRESA;
            ChkStatusi.IsChecked = d.Statusi;
        }

        /// <summary>
        /// Replaces the whole ItemsSource, so the grid selection is lost after each reload.
        /// </summary>
        private async Task ReloadAsync() =>
            Grid.ItemsSource = _api.Enabled ? await _api.GetAllAsync() : await _repo.GetAllAsync();
    }
}
