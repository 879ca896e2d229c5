using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;

namespace Bribefen.WPF.Views.Kasa;

public partial class BleresitPickerDialog : Window
{
    private readonly CustomerRepository _repo;
    public Bleresi? SelectedBleresi { get; private set; }

    public BleresitPickerDialog(CustomerRepository repo)
    {
        InitializeComponent();
        _repo = repo;

        // The full list loads after the window is shown, so the grid stays empty until the first
        // search returns; once typing has begun, the typed search's result is kept instead.
        Loaded += async (_, _) =>
        {
            var lista = await _repo.SearchAsync("", activeOnly: true);
            if (TxtKerko.Text.Trim().Length == 0) GridBleresit.ItemsSource = lista;
            TxtKerko.Focus();
        };
    }

    private async void TxtKerko_TextChanged(object s, TextChangedEventArgs e)
    {
        var q = TxtKerko.Text.Trim();
        // Each keystroke starts its own search; a result for text changed since is dropped, so a
        // slower earlier query never replaces a newer one.
        var lista = await _repo.SearchAsync(q, activeOnly: true);
        if (q == TxtKerko.Text.Trim()) GridBleresit.ItemsSource = lista;
    }

    private void TxtKerko_KeyDown(object s, KeyEventArgs e)
    {
        // Down moves focus into the grid and selects the first row, but only when there is at
        // least one result.
        if (e.Key == Key.Down && GridBleresit.Items.Count > 0)
        {
            GridBleresit.Focus();
            GridBleresit.SelectedIndex = 0;
            e.Handled = true;
        }
        else if (e.Key == Key.Return)
        {
            SelectAndClose();
            e.Handled = true;
        }
    }

    private void GridBleresit_MouseDoubleClick(object s, MouseButtonEventArgs e) => SelectAndClose();

    private void BtnZgjidh_Click(object s, RoutedEventArgs e) => SelectAndClose();

    private void BtnAnulo_Click(object s, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// A selected row wins; with nothing selected a lone result is taken, otherwise the dialog
    /// stays open and SelectedBleresi keeps its earlier value.
    /// </summary>
    private void SelectAndClose()
    {
        if (GridBleresit.SelectedItem is Bleresi b)
        {
            SelectedBleresi = b;
            DialogResult = true;
        }
        else if (GridBleresit.Items.Count == 1)
        {
            SelectedBleresi = GridBleresit.Items[0] as Bleresi;
            DialogResult = true;
        }
    }
}
