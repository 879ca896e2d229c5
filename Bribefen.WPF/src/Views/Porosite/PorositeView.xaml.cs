/*
 * Builds a purchase-order worksheet from a date range and optional supplier, store and group
 * filters, lets the user type order quantities into the grid, and prints the rows with a positive
 * quantity as an order document. View_Loaded fills the filter combos once and sets a 30-day
 * default range. BtnKerko_Click replaces the shared _rows list with the repository's worksheet and
 * binds it to the grid. BtnPrint_Click reads the typed Porosia values back from that same list, so
 * printing reflects only the last search, and quantities typed before a new search are dropped
 * when _rows is replaced.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Extensions.DependencyInjection;
using Bribefen.Application.Session;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;
using static Bribefen.WPF.Views.DaljaMallit.DaljaMallitView;

namespace Bribefen.WPF.Views.Porosite;

/// <summary>
/// Fleta e porosisë te furnitori: artikujt me shitjen e periudhës, stokun dhe sasinë e rekomanduar;
/// Porosia shkruhet me dorë dhe printohet.
/// </summary>
public partial class PorositeView : UserControl
{
    private readonly PurchaseOrderRepository _repo;
    private readonly SupplierRepository _suppliers;
    private readonly MetadataRepository _metadata;
    /// <summary>
    /// Holds the rows of the last search and is the list the grid edits; it starts empty, so
    /// printing before any search finds nothing to order.
    /// </summary>
    private List<PurchaseOrderWorksheetRow> _rows = new();
    /// <summary>
    /// WPF raises Loaded each time the control re-enters the visual tree; this flag limits the
    /// setup to the first time, so later Loaded events do not reset the chosen dates and filters.
    /// </summary>
    private bool _loaded;

    public PorositeView()
    {
        InitializeComponent();
        _repo = App.Services.GetRequiredService<PurchaseOrderRepository>();
        _suppliers = App.Services.GetRequiredService<SupplierRepository>();
        _metadata = App.Services.GetRequiredService<MetadataRepository>();
        Loaded += View_Loaded;
    }

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        // With today as an example date, the range runs from 30 days before it up to today.
        DPFrom.SelectedDate = DateTime.Today.AddDays(-30);
        DPTo.SelectedDate = DateTime.Today;
        try
        {
            // The blank first entry (ID 0) means no filter on that field.
            CmbFurnitori.ItemsSource = WithBlank(await _suppliers.GetLookupAsync());
            CmbDyqani.ItemsSource = WithBlank(await _metadata.GetDyqanetAsync());
            var groups = await _metadata.GetGrupetAsync();
            CmbGrupi.ItemsSource = WithBlank(groups);
            CmbPaGrupin.ItemsSource = WithBlank(groups);
            // The supplier and both group combos start on the blank entry, while the store combo
            // instead selects the signed-in user's store.
            CmbFurnitori.SelectedIndex = CmbGrupi.SelectedIndex = CmbPaGrupin.SelectedIndex = 0;
            CmbDyqani.SelectedValue = UserSession.Current.DyqaniID;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Porositë", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns a new list with the ID 0 item first, leaving the repository's list unchanged.
    /// </summary>
    private static List<LookupItem> WithBlank(List<LookupItem> items) =>
        new[] { new LookupItem { ID = 0, Emri = "" } }.Concat(items).ToList();

    /// <summary>
    /// Anything that is not a boxed int, including no selection, gives 0, the same value the blank
    /// entry carries.
    /// </summary>
    private static int Id(ComboBox combo) => combo.SelectedValue is int id ? id : 0;

    private async void BtnKerko_Click(object sender, RoutedEventArgs e)
    {
        // Both dates must be chosen; otherwise the search does nothing and shows no message.
        if (DPFrom.SelectedDate is not { } from || DPTo.SelectedDate is not { } to) return;
        if (from.Date > to.Date)
        {
            MessageBox.Show("Data Prej nuk mund të jetë më e madhe se data Deri.", "Porositë",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The button stays disabled while the query runs, so a second click cannot start an
        // overlapping search; finally re-enables it even after an error.
        BtnKerko.IsEnabled = false;
        try
        {
            // The stock filter is cast straight from the combo's selected index, so the order of
            // CmbStoku's items has to match the numeric values of PurchaseOrderStockFilter.
            _rows = await _repo.GetWorksheetAsync(Id(CmbDyqani), Id(CmbFurnitori), Id(CmbGrupi), Id(CmbPaGrupin),
                from, to, (PurchaseOrderStockFilter)CmbStoku.SelectedIndex, TxtKerko.Text);
            GridPorosia.ItemsSource = _rows;
            TxtStatus.Text = $"{_rows.Count:N0} artikuj";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Porositë", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnKerko.IsEnabled = true;
        }
    }

    private async void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // Commits a cell that is still being edited, so a quantity the user has just typed is
        // written into its row before the rows are read.
        GridPorosia.CommitEdit(DataGridEditingUnit.Row, true);
        // The typed order quantities are printed.
        var ordered = _rows.Where(r => r.Porosia > 0).Select(r => (Row: r, Sasia: r.Porosia!.Value)).ToList();
        // A null Porosia compares as false, so only rows with a positive quantity are kept and the
        // .Value read never meets null; zero and negative quantities are left off the order.
        if (ordered.Count == 0)
        {
            MessageBox.Show("Nuk ka artikuj për porosi.", "Porositë", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var company = await _repo.GetCompanyInfoAsync();
        var win = new Window
        {
            Title = "Porosia",
            Owner = Window.GetWindow(this),
            Width = 900,
            Height = 650,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new FlowDocumentScrollViewer
            {
                Document = BuildOrderDocument(company, ordered),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                IsToolBarVisible = true
            }
        };
        win.ShowDialog();
    }

    private FlowDocument BuildOrderDocument(CompanyInfo company, List<(PurchaseOrderWorksheetRow Row, decimal Sasia)> lines)
    {
        var doc = A4Document();

        doc.Blocks.Add(ParagraphText(company.KOMPANIA, 17, FontWeights.Bold, TextAlignment.Center));
        // Trim strips only the ends, so with an empty address the line begins at "Tel:" rather
        // than with spaces.
        doc.Blocks.Add(ParagraphText((company.Adresa + "   Tel: " + company.Tel).Trim(), 9, FontWeights.Normal, TextAlignment.Center));
        doc.Blocks.Add(ParagraphText(("NRB: " + company.NR_BIZNESIT + "   TVSH: " + company.NRTVSH).Trim(), 9, FontWeights.Normal, TextAlignment.Center));
        doc.Blocks.Add(ParagraphText("POROSI", 13, FontWeights.Bold, TextAlignment.Center));
        doc.Blocks.Add(ParagraphText($"Furnitori: {CmbFurnitori.Text}   Dyqani: {CmbDyqani.Text}   Data: {DateTime.Today:dd/MM/yyyy}",
            9, FontWeights.Normal, TextAlignment.Left));

        // The eight widths match the eight cells added to every row below: the header, one row per
        // ordered line and the total row.
        var table = CreateTable(30, 60, 95, 294, 45, 55, 60, 70);
        table.Margin = new Thickness(0, 8, 0, 0);
        AddCells(table, true,
            Cell("Nr", true, TextAlignment.Center), Cell("Shifra", true), Cell("Barkodi", true), Cell("Emërtimi", true),
            Cell("Njësia", true, TextAlignment.Center), Cell("Sasia", true, TextAlignment.Right),
            Cell("Çmimi", true, TextAlignment.Right), Cell("Vlera", true, TextAlignment.Right));
        var nr = 0;
        // Line numbers start at 1 because nr is incremented before it is printed; each line's
        // value is quantity times CmimiFinal, e.g. 3 × 2.50 = 7.50.
        foreach (var (row, sasia) in lines)
            AddCells(table, false,
                Cell((++nr).ToString(), false, TextAlignment.Center), Cell(row.Shifra.ToString()), Cell(row.Barkodi), Cell(row.Emertimi),
                Cell(row.Njesia, false, TextAlignment.Center), Cell(sasia.ToString("N2"), false, TextAlignment.Right),
                Cell(row.CmimiFinal.ToString("N2"), false, TextAlignment.Right),
                Cell((sasia * row.CmimiFinal).ToString("N2"), false, TextAlignment.Right));
        // The total sums the unrounded products, so it can differ in the last digit from adding up
        // the rounded Vlera values printed above it.
        AddCells(table, true,
            Cell("", true), Cell("", true), Cell("", true), Cell("Gjithsej", true), Cell("", true), Cell("", true), Cell("", true),
            Cell(lines.Sum(x => x.Sasia * x.Row.CmimiFinal).ToString("N2"), true, TextAlignment.Right));
        doc.Blocks.Add(table);
        return doc;
    }
}
