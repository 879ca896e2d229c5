using System.Windows;
using Bribefen.Application.Session;

namespace Bribefen.WPF.Views;

/// <summary>Steps shared by the stock document screens (purchases, transfers, internal exits, stock correction).</summary>
internal static class StockDocumentHelpers
{
    // Q'Valido asks for confirmation, then for the operator's unvalidate number ("123" when none is set).
    public static bool ConfirmUnvalidate(DependencyObject view, string screenTitle)
    {
        if (MessageBox.Show("A jeni i sigurt që dëshironi ta Q'Validoni dokumentin?", screenTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return false;
        var pasi = string.IsNullOrWhiteSpace(UserSession.Current.PasiQvalido) ? "123" : UserSession.Current.PasiQvalido;
        var input = Helpers.DlgHelper.ShowInput("Jepni numrin identifikues?", "Kujdes!", "", Window.GetWindow(view));
        if (string.Equals(input, pasi, StringComparison.Ordinal)) return true;
        MessageBox.Show("Numri është i gabuar!", screenTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }
}
