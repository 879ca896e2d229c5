using System.Windows;
using System.Windows.Controls;
using Bribefen.WPF.Services;

namespace Bribefen.WPF.Views.Cmimorja;

/// <summary>
/// Maps the file's headers to the import's columns. An empty choice leaves that column unmapped; a
/// row needs a barcode or a Shifra and a sale or base price.
/// </summary>
public partial class PriceImportMappingWindow : Window
{
    public PriceImportColumnMapping Mapping { get; private set; } = new();

    public PriceImportMappingWindow(List<string> headers)
    {
        InitializeComponent();
        var choices = new List<string> { "" };
        choices.AddRange(headers);
        foreach (var combo in new[] { CmbBarcode, CmbShifra, CmbName, CmbSalePrice, CmbBasePrice })
            combo.ItemsSource = choices;
    }

    private static string Chosen(ComboBox combo) => combo.SelectedItem as string ?? "";

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Mapping = new PriceImportColumnMapping
        {
            BarcodeColumn = Chosen(CmbBarcode),
            ShifraColumn = Chosen(CmbShifra),
            NameColumn = Chosen(CmbName),
            SalePriceColumn = Chosen(CmbSalePrice),
            BasePriceColumn = Chosen(CmbBasePrice)
        };
        if (Mapping.BarcodeColumn.Length == 0 && Mapping.ShifraColumn.Length == 0
            || Mapping.SalePriceColumn.Length == 0 && Mapping.BasePriceColumn.Length == 0)
        {
            MessageBox.Show("Zgjidhni kolonën e barkodit ose të shifrës dhe kolonën e çmimit.", "Çmimorja",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }
}
