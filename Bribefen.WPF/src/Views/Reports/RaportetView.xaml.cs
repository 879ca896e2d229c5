/*
 * Lets the user pick a report from a fixed list, set filters and run it, with the result shown in
 * the Preview control. View_Loaded loads every lookup list at once and fills the filter combos a
 * single time. Run_Click builds a ReportFilter. The daily sales report is fetched in chunks, and
 * its filter and chunk number are kept in fields so Preview's previous and next buttons can reload
 * it through StepDailyPageAsync; every other kind is fetched whole. Each run goes through
 * RunAsync, which shares _cts with Cancel_Click, so a run that a newer run or the user has
 * cancelled stops at its checks in ShowAsync instead of replacing the preview.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Bribefen.Application.Session;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;

namespace Bribefen.WPF.Views.Reports;

public partial class RaportetView : UserControl
{
    // Rows per chunk of the daily sales report; the repository allows up to 2000.
    private const int DailyPageSize = 1000;

    // The kinds that ReportRepository.GetRowsAsync answers, with the titles shown in the list.
    private static readonly KeyValuePair<ReportKind, string>[] Kinds =
    [
        new(ReportKind.DailySales, "Shitjet ditore"),
        new(ReportKind.SalesByPayment, "Shitjet sipas mënyrës së pagesës"),
        new(ReportKind.SalesJournal, "Libri i shitjeve"),
        new(ReportKind.PurchaseJournal, "Libri i blerjeve"),
        new(ReportKind.ExpenseJournal, "Libri i shpenzimeve"),
        new(ReportKind.InvestmentsJournal, "Libri i investimeve"),
        new(ReportKind.TransfersBook, "Libri i transfereve"),
        new(ReportKind.ExecutionsBook, "Libri i ekzekutimeve"),
        new(ReportKind.StockOrderList, "Lista e porosive"),
        new(ReportKind.ProductsSoldList, "Lista e porosive – artikujt e shitur"),
        new(ReportKind.ProfitSummary, "Fitimi në qarkullim"),
        new(ReportKind.TopList, "Top lista e artikujve"),
        new(ReportKind.CustomerObligations, "Obligimet e blerësve"),
        new(ReportKind.SupplierObligations, "Obligimet ndaj furnitorëve"),
        new(ReportKind.ReceiptSales, "Shitjet sipas paragonëve"),
        new(ReportKind.Cash, "Arka"),
        new(ReportKind.CashSummary, "Arka – përmbledhje sipas subjekteve"),
        new(ReportKind.StockAll, "Stoku – të gjithë artikujt"),
        new(ReportKind.StockPositive, "Stoku pozitiv"),
        new(ReportKind.StockNonZero, "Stoku jo zero"),
        new(ReportKind.StockDated, "Stoku në datë"),
        new(ReportKind.DatedStockValue, "Vlera e stokut në datë (me çmim shitjeje)"),
        new(ReportKind.StockValue, "Vlera e stokut"),
        new(ReportKind.StockByGroup, "Stoku sipas grupeve"),
        new(ReportKind.StockByGeneric, "Stoku sipas klasifikatorit"),
        new(ReportKind.StockNegative, "Stoku negativ"),
        new(ReportKind.StockSelected, "Stoku i artikujve të zgjedhur"),
        new(ReportKind.StockMissing, "Artikujt që mungojnë (stoku minimal)"),
        new(ReportKind.StockExecutions, "Ekzekutimet sipas artikujve"),
        new(ReportKind.ExpiryDates, "Afatet e skadencës"),
        new(ReportKind.ProductionClosed, "Prodhimi i mbyllur"),
        new(ReportKind.ProductionInProgress, "Prodhimi në proces"),
        new(ReportKind.RawMaterials, "Lënda e parë"),
        new(ReportKind.SalesByProduct, "Shitjet sipas artikujve"),
        new(ReportKind.SalesByProductInvoices, "Shitjet e artikujve sipas faturave"),
        new(ReportKind.SalesByProductPlaces, "Shitjet e artikujve sipas vendeve"),
        new(ReportKind.SalesBySupplier, "Shitjet sipas furnitorëve"),
        new(ReportKind.SalesByProducer, "Shitjet sipas prodhuesve"),
        new(ReportKind.StornoList, "Lista e stornimeve"),
        new(ReportKind.DeletedItems, "Artikujt e fshirë"),
        new(ReportKind.SalesByCustomer, "Shitjet sipas blerësve"),
        new(ReportKind.ProductProfit, "Fitimi sipas artikujve"),
        new(ReportKind.PaymentDue, "Faturat për pagesë"),
        new(ReportKind.PurchaseEntries, "Hyrjet e mallit në datë"),
        new(ReportKind.SupplierObligationsDetail, "Obligimet ndaj furnitorëve – detale"),
        new(ReportKind.LowSalesPercent, "Artikujt me shitje të ulët"),
        new(ReportKind.VatSummary, "TVSH për pagesë"),
    ];

    private readonly ReportRepository _reports;
    private readonly MetadataRepository _metadata;
    private readonly SupplierRepository _suppliers;
    private readonly CustomerRepository _customers;
    /// <summary>
    /// Source of the run in progress, or null when none is running; RunAsync replaces it and
    /// Cancel_Click cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _loaded;
    // The daily sales run keeps its filter, title, store name and chunk for the chunk buttons.
    private ReportFilter? _dailyFilter;
    private string _dailyTitle = "";
    private string _dailyBranch = "";
    /// <summary>
    /// Zero-based chunk number; StepDailyPageAsync never lets it go below 0.
    /// </summary>
    private int _dailyPage;

    public RaportetView()
    {
        InitializeComponent();
        _reports = App.Services.GetRequiredService<ReportRepository>();
        _metadata = App.Services.GetRequiredService<MetadataRepository>();
        _suppliers = App.Services.GetRequiredService<SupplierRepository>();
        _customers = App.Services.GetRequiredService<CustomerRepository>();
        ReportList.ItemsSource = Kinds;
        // The first kind in the list, the daily sales report, is selected by default.
        ReportList.SelectedIndex = 0;
        // The paging buttons do nothing after a non-daily report has run, because Run_Click clears
        // _dailyFilter and StepDailyPageAsync then returns at once.
        Preview.PreviousDataPageRequested += async (_, _) => await StepDailyPageAsync(-1);
        Preview.NextDataPageRequested += async (_, _) => await StepDailyPageAsync(1);
        Loaded += View_Loaded;
    }

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        FromDate.SelectedDate = DateTime.Today;
        ToDate.SelectedDate = DateTime.Today;

        try
        {
            // Every query is started before any await, so all twelve run together; WhenAll
            // rethrows a failure, and then no combo is filled because the assignments come after
            // it.
            var stores = _metadata.GetDyqanetAsync();
            var operators = _reports.GetOperatorsAsync();
            var suppliers = _suppliers.GetLookupAsync();
            var customers = _customers.SearchAsync();
            var expenseTypes = _reports.GetExpenseTypesAsync();
            var partners = _reports.GetPartnersAsync();
            var payments = _reports.GetPaymentMethodsAsync();
            var groups = _metadata.GetGrupetAsync();
            var generics = _metadata.GetGjenerikAsync();
            var places = _metadata.GetVendetAsync();
            var agents = _metadata.GetAgjentetAsync();
            var productTypes = _metadata.GetLlojeteArtikujveAsync();
            await Task.WhenAll(stores, operators, suppliers, customers, expenseTypes, partners, payments,
                groups, generics, places, agents, productTypes);

            // An item with ID 0 at the top of each list means "no filter", as the repository reads 0.
            StoreCombo.ItemsSource = WithBlank(stores.Result, "Të gjitha");
            // The signed-in user's store is preselected; when that ID is not in the list nothing
            // is selected, and the next line falls back to the "Të gjitha" entry.
            StoreCombo.SelectedValue = UserSession.Current.DyqaniID;
            if (StoreCombo.SelectedIndex < 0) StoreCombo.SelectedIndex = 0;
            OperatorCombo.ItemsSource = WithBlank(operators.Result);
            // There is no fallback here: if the signed-in operator is not in the list, nothing is
            // selected and BuildFilter uses the session operator.
            OperatorCombo.SelectedValue = UserSession.Current.OperatoriID;
            SupplierCombo.ItemsSource = WithBlank(suppliers.Result);
            // Customers come back as full records and are reduced to ID and company name so they
            // fit the same lookup shape as the other combos.
            CustomerCombo.ItemsSource = WithBlank(customers.Result
                .Select(b => new LookupItem { ID = b.ID, Emri = b.EMRI_I_KOMPANIS }).ToList());
            ExpenseTypeCombo.ItemsSource = WithBlank(expenseTypes.Result);
            PartnerCombo.ItemsSource = WithBlank(partners.Result);
            PaymentCombo.ItemsSource = WithBlank(payments.Result);
            GroupCombo.ItemsSource = WithBlank(groups.Result);
            GenericCombo.ItemsSource = WithBlank(generics.Result);
            PlaceCombo.ItemsSource = WithBlank(places.Result);
            AgentCombo.ItemsSource = WithBlank(agents.Result);
            ProductTypeCombo.ItemsSource = WithBlank(productTypes.Result);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Raportet", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// text labels the ID 0 entry, e.g. "Të gjitha" for stores; the other combos leave it empty.
    /// </summary>
    private static List<LookupItem> WithBlank(List<LookupItem> items, string text = "")
        => [new LookupItem { ID = 0, Emri = text }, .. items];

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // The selected item is a boxed KeyValuePair from Kinds; with nothing selected the pattern
        // fails and the user is asked to choose a report.
        if (ReportList.SelectedItem is not KeyValuePair<ReportKind, string> report)
        {
            MessageBox.Show("Zgjidhni raportin.", "Raportet", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var filter = BuildFilter();
        // The store name goes into the report header; the blank entry gives "Të gjitha".
        var branch = (StoreCombo.SelectedItem as LookupItem)?.Emri ?? "";

        if (report.Key == ReportKind.DailySales)
        {
            (_dailyFilter, _dailyTitle, _dailyBranch, _dailyPage) = (filter, report.Value, branch, 0);
            await RunAsync(LoadDailyPageAsync);
            return;
        }

        // Any other report clears the daily state and the preview's paging, so the chunk buttons
        // stop acting on the previous daily run.
        _dailyFilter = null;
        Preview.ClearDataPaging();
        await RunAsync(async token =>
        {
            var rows = await _reports.GetRowsAsync(report.Key, filter, token);
            await ShowAsync(report.Key, report.Value, filter, branch, rows, token);
        });
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // When no run is in progress there is nothing to cancel.
        if (_cts is null) return;
        // The cancelled work's failure falls into RunAsync's silent catch, so RunAsync shows no
        // message after the one set on the next line.
        _cts.Cancel();
        Preview.ShowMessage();
    }

    private async Task StepDailyPageAsync(int step)
    {
        if (_dailyFilter is null) return;
        // Stepping back from chunk 0 stays at 0 and reloads the first chunk.
        _dailyPage = Math.Max(0, _dailyPage + step);
        await RunAsync(LoadDailyPageAsync);
    }

    private async Task LoadDailyPageAsync(CancellationToken token)
    {
        var filter = _dailyFilter!;
        // total is the row count over all chunks, not just this one.
        var (rows, total) = await _reports.GetDailySalesPageAsync(filter, _dailyPage, DailyPageSize, token);
        token.ThrowIfCancellationRequested();
        // The chunk count rounds up, e.g. 2500 rows gives (2500 + 999) / 1000 = 3 chunks, and 0
        // rows gives 0.
        Preview.SetDataPaging(_dailyPage, (total + DailyPageSize - 1) / DailyPageSize, total);
        await ShowAsync(ReportKind.DailySales, _dailyTitle, filter, _dailyBranch, rows, token);
    }

    /// <summary>
    /// Starts one run: a new run cancels the one before it, a cancelled run ends silently and any
    /// other failure is shown in the preview.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> work)
    {
        _cts?.Cancel();
        // The local copy lets the finally block tell whether _cts still belongs to this run after
        // a newer run has replaced it.
        var cts = _cts = new CancellationTokenSource();
        Preview.ShowMessage("Duke përgatitur raportin...");
        try
        {
            await work(cts.Token);
        }
        // SqlClient may report a cancelled command as a SqlException rather than an
        // OperationCanceledException, so any failure after cancellation is dropped.
        catch (Exception) when (cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Preview.ShowMessage("Raporti nuk u përgatit: " + ex.Message);
        }
        finally
        {
            // A newer run may already own _cts; only this run's own source is cleared, so
            // Cancel_Click can still reach the newer run.
            if (_cts == cts) _cts = null;
            cts.Dispose();
        }
    }

    private async Task ShowAsync(ReportKind kind, string title, ReportFilter filter, string branch,
        List<ReportRow> rows, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // An empty result shows a message and skips the company query and report building.
        if (rows.Count == 0)
        {
            Preview.ShowMessage("Nuk ka të dhëna për këtë raport.");
            return;
        }
        var company = await _reports.GetCompanyInfoAsync();
        // A newer run may have started while the company was loading; its report must not be replaced.
        token.ThrowIfCancellationRequested();
        // The repository has normalized the filter's dates, so the header shows the period it ran.
        var report = FastReportReportFactory.Create(company, title, rows, filter.From, filter.To, kind,
            branch, UserSession.Current.Emri);
        // A run that passed the check above has no await left before this line, so no newer run
        // can start in between and be overwritten.
        Preview.SetReport(report, title, kind, rows);
    }

    private ReportFilter BuildFilter()
    {
        // Only the date part is used; an empty From date becomes today, and an empty To date takes
        // the From date, so with both empty the range is today alone.
        var from = (FromDate.SelectedDate ?? DateTime.Today).Date;
        // With no operator chosen, "only this operator" means the signed-in one.
        var op = OperatorCombo.SelectedItem as LookupItem;
        // The blank entry (ID 0) and no selection both count as no operator chosen.
        bool chosen = op is { ID: > 0 };
        // Number fields that are empty or do not parse become 0, and decimals parse with the
        // current culture; the date pickers pass null when empty.
        return new ReportFilter
        {
            From = from,
            To = (ToDate.SelectedDate ?? from).Date,
            Dyqani = Id(StoreCombo),
            OnlyCurrentOperator = OnlyOperatorCheck.IsChecked == true,
            OperatorId = chosen ? op!.ID : UserSession.Current.OperatoriID,
            OperatorName = chosen ? op!.Emri : UserSession.Current.Emri,
            SupplierId = Id(SupplierCombo),
            CustomerId = Id(CustomerCombo),
            ExpenseTypeId = Id(ExpenseTypeCombo),
            PartnerId = Id(PartnerCombo),
            CashAccountId = Id(PaymentCombo),
            GroupId = Id(GroupCombo),
            GenericId = Id(GenericCombo),
            PlaceId = Id(PlaceCombo),
            AgentId = Id(AgentCombo),
            ProductTypeId = Id(ProductTypeCombo),
            // ProductId filters the same IDN as Shifra, so only Shifra is set.
            Shifra = int.TryParse(ShifraText.Text.Trim(), out var shifra) ? shifra : 0,
            HyrjaNr = int.TryParse(HyrjaNrText.Text.Trim(), out var hyrjaNr) ? hyrjaNr : 0,
            StyleNo = StyleNoText.Text.Trim(),
            TransferFromBranch = TransferFromCheck.IsChecked == true,
            StockThreshold = decimal.TryParse(StockThresholdText.Text.Trim(), out var stock) ? stock : 0,
            SalesPercentThreshold = decimal.TryParse(SalesPercentText.Text.Trim(), out var percent) ? percent : 0,
            StockDate = StockDatePicker.SelectedDate,
            DueDate = DueDatePicker.SelectedDate,
            EntryListDate = EntryListDatePicker.SelectedDate,
        };
    }

    /// <summary>
    /// Anything that is not a boxed int, including no selection, gives 0, the value the repository
    /// reads as no filter.
    /// </summary>
    private static int Id(ComboBox combo) => combo.SelectedValue is int id ? id : 0;
}
