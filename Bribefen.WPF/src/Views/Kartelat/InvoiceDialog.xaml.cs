/*
 * Shows one invoice read-only: the constructor fills the header texts from the invoice and binds
 * its lines to a grid, and the close button just closes the window.
 */
using System.Windows;
using Bribefen.Domain.Models;

namespace Bribefen.WPF.Views.Kartelat;

/// <summary>Pamja e një fature.</summary>
public partial class InvoiceDialog : Window
{
    public InvoiceDialog(InvoiceView invoice)
    {
        InitializeComponent();
        Title = $"{invoice.Title} — {invoice.NrFatures}/{invoice.Viti}";
        TxtTitle.Text = $"{invoice.Title}  Nr. {invoice.NrFatures}/{invoice.Viti}";
        TxtSubjekti.Text = invoice.Subjekti;
        TxtMeta.Text = "Data: " + invoice.DataText + "     Njësia: " + invoice.Dyqani;
        TxtTotal.Text = $"Total: {invoice.Total:N2}";

        GridLines.ItemsSource = invoice.Lines;
        // An invoice with no lines hides the grid entirely and shows the empty-state text in its
        // place.
        if (invoice.Lines.Count == 0)
        {
            GridLines.Visibility = Visibility.Collapsed;
            TxtEmpty.Visibility = Visibility.Visible;
        }
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
