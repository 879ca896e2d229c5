/*
 * A WPF window that refuses to close while its embedded control still holds items, warning the
 * user instead of closing.
 */
using System.ComponentModel;
using System.Windows;

namespace Bribefen.WPF.Views.Kasa;

public partial class KasaWindow : Window
{
    public KasaWindow()
    {
        InitializeComponent();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (KasaViewControl.HasItems)
        {
            MessageBox.Show(
                "Nuk mund të mbyllni KASËN derisa ka produkte në list!\n\n" +
                "Fshini produktet fillimisht.",
                "Kujdes!",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            // Cancelling keeps the window open, and returning early skips base.OnClosing, so the
            // Closing event is not raised for a refused close.
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }
}
