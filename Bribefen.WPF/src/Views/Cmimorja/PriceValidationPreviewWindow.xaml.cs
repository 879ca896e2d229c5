using System.Windows;

namespace Bribefen.WPF.Views.Cmimorja;

/// <summary>Lists the price changes a validation will apply; Valido confirms, Anulo cancels.</summary>
public partial class PriceValidationPreviewWindow : Window
{
    public PriceValidationPreviewWindow(List<PricePreviewRow> rows)
    {
        InitializeComponent();
        GridRows.ItemsSource = rows;
        var belowCost = rows.Count(r => r.Warning.Length > 0);
        TxtSummary.Text = $"{rows.Count} artikuj ndryshojnë çmimin" + (belowCost > 0 ? $", {belowCost} nën kosto." : ".");
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
