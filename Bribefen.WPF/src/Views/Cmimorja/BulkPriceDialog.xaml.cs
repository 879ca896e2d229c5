using System.Globalization;
using System.Windows;

namespace Bribefen.WPF.Views.Cmimorja;

/// <summary>Asks for a bulk price change; the combo's items follow the order of BulkPriceOperation.</summary>
public partial class BulkPriceDialog : Window
{
    public BulkPriceRequest Request { get; private set; } = new();

    public BulkPriceDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => { TxtValue.Focus(); TxtValue.SelectAll(); };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var operation = (BulkPriceOperation)CmbOperation.SelectedIndex;
        // The rounding operations need no value; the others need a number.
        if (!decimal.TryParse(TxtValue.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value)
            && operation < BulkPriceOperation.Round99)
        {
            MessageBox.Show("Shkruani një vlerë të vlefshme.", "Çmimorja", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Request = new BulkPriceRequest { Operation = operation, Value = value, SelectedOnly = ChkSelectedOnly.IsChecked == true };
        DialogResult = true;
    }
}
