/*
 * Shows a partner's ledger statement for customers or suppliers, depending on the LedgerKind given
 * to the constructor, and lets the user add payments or charges, delete rows and open the document
 * behind a row. The constructor resolves LedgerRepository from App.Services and adjusts labels,
 * and the first Loaded event fills the date pickers and the partner and payment-method lists.
 * Changing the partner or pressing the show button runs LoadStatementAsync, and saving or deleting
 * through the repository ends with the same reload. Exceptions from the async handlers are caught
 * and shown in a message box.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Bribefen.Application.Session;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;
using Bribefen.WPF.Views.DaljaMallit;
using Bribefen.WPF.Views.HyrjaEMallit;
namespace Bribefen.WPF.Views.Kartelat;

/// <summary>
/// Kartela e partnerit. Data grid per cdo lloj
/// kartele (Bleresi/Furnitori) sipas <see cref="LedgerKind"/>; rreshtat i jep GetStatementAsync.
/// </summary>
public partial class KartelaView : UserControl
{
    private readonly LedgerRepository _repo;
    private readonly LedgerKind _kind;
    /// <summary>
    /// Set on the first Loaded event and never cleared, because WPF can raise Loaded again when the
    /// control is re-shown; it also blocks statement loads from selection changes that happen
    /// before setup.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Defaults to the customer ledger.
    /// </summary>
    public KartelaView() : this(LedgerKind.Customer) { }

    public KartelaView(LedgerKind kind)
    {
        InitializeComponent();
        _kind = kind;
        _repo = App.Services.GetRequiredService<LedgerRepository>();

        // Any kind other than Customer gets the supplier labels, and the comment input and comment
        // column are hidden.
        if (kind == LedgerKind.Customer)
        {
            HeaderBox.Header = "Kartela e Blerësit";
            LblPartner.Content = "Blerësi:";
        }
        else
        {
            HeaderBox.Header = "Kartela e Furnitorit";
            LblPartner.Content = "Furnitori:";
            // per furnitorin nuk ka kuptim komentimi i pageses
            KomentiPanel.Visibility = Visibility.Collapsed;
            ColKomenti.Visibility = Visibility.Collapsed;
        }

        Loaded += async (_, _) =>
        {
            // The flag is set before awaiting, so a second Loaded that arrives while InitAsync is
            // still running returns at once.
            if (_initialized) return;
            _initialized = true;
            try { await InitAsync(); }
            catch (Exception ex) { ShowError(ex); }
        };
    }

    private async Task InitAsync()
    {
        // The default range runs from January 1 of the current year through today; the entry date
        // defaults to today.
        DPFrom.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
        DPTo.SelectedDate = DateTime.Today;
        DPDate.SelectedDate = DateTime.Today;

        // Both queries start before either is awaited, so they run concurrently; the later awaits
        // only unwrap tasks that have already finished.
        var partnersTask = _repo.GetPartnersAsync(_kind);
        var methodsTask = _repo.GetPaymentMethodsAsync();
        await Task.WhenAll(partnersTask, methodsTask);

        PartnerCombo.ItemsSource = await partnersTask;
        MethodCombo.ItemsSource = await methodsTask;
        // Preselecting the first method lets a save pass the method check without the user picking
        // one.
        if (MethodCombo.Items.Count > 0) MethodCombo.SelectedIndex = 0;
    }

    private async void PartnerCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized) return;
        await LoadStatementAsync();
    }

    private async void BtnShfaq_Click(object sender, RoutedEventArgs e) => await LoadStatementAsync();

    private async Task LoadStatementAsync()
    {
        // With no partner selected, or an id of zero or less, the old rows and balance are cleared
        // instead of being left under a different selection.
        if (!(PartnerCombo.SelectedValue is int partnerId) || partnerId <= 0)
        {
            GridStatement.ItemsSource = null;
            BalanceText.Text = "";
            return;
        }
        // If either date is missing, the method returns silently and the grid keeps its previous
        // rows.
        if (DPFrom.SelectedDate is not { } from || DPTo.SelectedDate is not { } to) return;
        // Only the date parts are compared, so equal dates with different times are allowed.
        if (from.Date > to.Date)
        {
            MessageBox.Show("Data Prej nuk mund të jetë më e madhe se data Deri.", "Kartela",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var rows = await _repo.GetStatementAsync(_kind, partnerId, from, to);
            // The balance call takes no date range, so the shown balance covers the whole ledger
            // and not just the rows in the selected range.
            var balance = await _repo.GetBalanceAsync(_kind, partnerId);
            // A slower statement for a partner no longer selected is dropped, so it never shows
            // under the newly selected one.
            if (!Equals(PartnerCombo.SelectedValue, partnerId)) return;
            GridStatement.ItemsSource = rows;
            var label = _kind == LedgerKind.Customer ? "Borxhi i blerësit" : "Detyrimi ndaj furnitorit";
            BalanceText.Text = $"{label}: {balance:N2}";
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private async void BtnRuaje_Click(object sender, RoutedEventArgs e)
    {
        if (!(PartnerCombo.SelectedValue is int partnerId) || partnerId <= 0)
        { MessageBox.Show("Zgjedhe partnerin.", "Kartela", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (DPDate.SelectedDate is not { } date)
        { MessageBox.Show("Zgjedhe datën.", "Kartela", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // A date of today is accepted; only later dates are refused.
        if (date.Date > DateTime.Today)
        { MessageBox.Show("Data nuk mund të jetë më e madhe se sot.", "Kartela", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // The amount is parsed in the current culture, so group separators and a sign are
        // accepted. Zero and negative values are rejected, because the direction comes from
        // RbCharge and not from the sign.
        if (!decimal.TryParse(TxtAmount.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount)
            || amount <= 0)
        {
            MessageBox.Show("Vendos një vlerë të vlefshme.", "Kartela", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtAmount.Focus();
            return;
        }
        if (!(MethodCombo.SelectedValue is int method))
        { MessageBox.Show("Zgjedhe mënyrën e pagesës.", "Kartela", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // A null or unchecked RbCharge counts as a payment.
        var isCharge = RbCharge.IsChecked == true;
        var action = isCharge ? "ngarkesën" : "pagesën";
        if (MessageBox.Show($"A jeni i sigurt që ta shtoni {action} prej {amount:N2}?",
                "Kartela", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // A blank or non-numeric invoice number is stored as 0. The shop comes from the current
        // user session, and supplier entries always get an empty comment.
        var payment = new LedgerPayment
        {
            PartnerId = partnerId,
            Date = date,
            NrFatures = int.TryParse(TxtNrf.Text, out var nr) ? nr : 0,
            Amount = amount,
            IsCharge = isCharge,
            PaymentMethodId = method,
            Dyqani = UserSession.Current.DyqaniID,
            Komenti = _kind == LedgerKind.Customer ? TxtKomenti.Text.Trim() : "",
        };

        try
        {
            await _repo.AddPaymentAsync(_kind, payment);
            // The inputs are cleared only after a successful save, so on failure they stay filled
            // for another try; the reload shows the new row and the new balance.
            TxtAmount.Clear();
            TxtNrf.Clear();
            if (_kind == LedgerKind.Customer) TxtKomenti.Clear();
            await LoadStatementAsync();
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private async void BtnFshi_Click(object sender, RoutedEventArgs e)
    {
        // Only rows with a positive Id can be deleted, which is the same rule
        // GridStatement_SelectionChanged uses to enable BtnFshi.
        if (GridStatement.SelectedItem is not LedgerEntry entry || entry.Id <= 0) return;
        if (MessageBox.Show(
                $"Fshi rreshtin '{entry.Pershkrimi}' (Kredi {entry.Kredi:N2} / Debi {entry.Debi:N2})?",
                "Kartela", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            await _repo.DeleteEntryAsync(_kind, entry.Id);
            await LoadStatementAsync();
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private void GridStatement_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        BtnFshi.IsEnabled = GridStatement.SelectedItem is LedgerEntry { Id: > 0 };

    /// <summary>
    /// Dbl-click mbi nje rresht = hap faturen qe e gjeneroi; per dokumentet pa dritare te vecante
    /// e shfaq ne <see cref="InvoiceDialog"/>.
    /// </summary>
    private async void GridStatement_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var entry = GridStatement.SelectedItem as LedgerEntry;
        if (entry is null || !entry.HasInvoice) return;
        // The year falls back from Viti, if it is positive, to the year of Data, and then to the
        // current year. For example, Viti 0 with a Data in an earlier year opens that earlier
        // year's document.
        var year = entry.Viti > 0 ? entry.Viti : (entry.Data?.Year ?? DateTime.Today.Year);

        try
        {
            // Blerje -> dritarja e Blerjes (Hyrja). Shitje -> dritarja e shitjes me
            // llojin e dokumentit qe e prodhoi rreshtin.
            if (_kind == LedgerKind.Furnitori)
            {
                // Import -> dritarja e Importit; vendore -> e Blerjes.
                var kindId = entry.LlojiDokumentit == StockEntryRepository.ImportPurchaseType ? StockEntryRepository.ImportPurchaseType : StockEntryRepository.DomesticPurchaseType;
                var view = new HyrjaEMallitView(kindId);
                view.RequestDocument(entry.NrFatures, year);
                var win = new Window
                {
                    Title = kindId == StockEntryRepository.ImportPurchaseType ? $"Blerje Import {entry.NrFatures}/{year}" : $"Blerje Vendore {entry.NrFatures}/{year}",
                    Content = view, Width = 1180, Height = 780,
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // ShowDialog blocks until the window closes, and the statement is not reloaded
                // afterwards.
                win.ShowDialog();
                return;
            }

            // Retail and wholesale sales rows open the sales window and pass the type on. All
            // other sales documents fall through to InvoiceDialog.
            if (entry.LlojiDokumentit is WholesaleRepository.RetailDocumentType or WholesaleRepository.WholesaleDocumentType)
            {
                var dalja = new DaljaMallitView();
                dalja.RequestDocument(entry.NrFatures, year, entry.LlojiDokumentit);
                var win = new Window
                {
                    Title = $"Shitja e Mallit {entry.NrFatures}/{year}",
                    Content = dalja, Width = 1180, Height = 780,
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                win.ShowDialog();
                return;
            }

            // Dokumentet e tjera -> dialogu i thjeshtë.
            var partnerName = (PartnerCombo.SelectedItem as LookupItem)?.Emri ?? PartnerCombo.Text;
            var inv = await _repo.GetInvoiceAsync(_kind, entry.NrFatures, year, entry.Dyqani, partnerName);
            new InvoiceDialog(inv) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Only the exception message is shown; the stack trace and inner exceptions are not.
    /// </summary>
    private static void ShowError(Exception ex) =>
        MessageBox.Show("Gabim:\n\n" + ex.Message, "Kartela", MessageBoxButton.OK, MessageBoxImage.Error);
}
