using System.Windows;
using Bribefen.WPF.Services;

namespace Bribefen.WPF.Views.Cmimorja;

/// <summary>Shows every file row with its match status; Importo applies the rows that can be imported.</summary>
public partial class PriceImportPreviewWindow : Window
{
    public PriceImportPreviewWindow(PriceImportResult result)
    {
        InitializeComponent();
        GridRows.ItemsSource = result.Rows;
        var importable = result.Rows.Count(r => r.CanImport);
        TxtSummary.Text = $"{result.Rows.Count} rreshta në file, {importable} mund të importohen.";
        BtnImport.IsEnabled = importable > 0;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
