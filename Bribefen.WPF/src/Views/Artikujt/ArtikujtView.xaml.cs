/*
 * Edits one article record in a WPF form: it loads lookup lists into combo boxes, finds articles
 * by text search or direct lookup, binds the chosen record into the controls, and saves the form
 * back together with its barcode rows. Every data call goes through small routing helpers that use
 * an API service when its Enabled flag is true and a repository otherwise. The price fields form a
 * chain of TextChanged handlers: purchase price, discounts and expenses give the cost in TxtKosto,
 * and cost with a percentage and the TVSH rate gives a selling price, while editing a price works
 * the percentage back out. The shared _calculating flag stops these handlers from triggering each
 * other and stops bulk loads of the form from recomputing stored values. _current holds the
 * article being edited, and InitAsync must fill the combo lists before an article is bound or a
 * default unit is looked up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;
using Bribefen.WPF.Services;
using static Bribefen.WPF.Views.DaljaMallit.DaljaMallitView;

namespace Bribefen.WPF.Views.Artikujt
{
    public partial class ArtikujtView : UserControl
    {
        /// <summary>
        /// Each data source comes in pairs: a repository and an API service. The routing helpers at
        /// the end pick one per call, so a change to an Enabled flag takes effect on the next call.
        /// </summary>
        private readonly ProductRepository      _repo;
        private readonly MetadataRepository     _meta;
        private readonly SupplierRepository     _suppliers;
        private readonly ProductApiService      _api;
        private readonly MetadataApiService     _metaApi;
        private readonly SupplierApiService     _supplierApi;

        /// <summary>
        /// The article being edited. It is null until a search result is chosen, New is clicked or
        /// a draft is prepared; Save creates an empty one when it is still null. An IDN of 0 means
        /// the article has not been inserted yet.
        /// </summary>
        private Artikulli? _current;
        /// <summary>
        /// Re-entrancy guard shared by every price handler and by BindToForm and ClearForm. Writing
        /// a text box from code raises TextChanged on it, so without this flag one recalculation
        /// would set off the others in a loop and overwrite the value the user is typing.
        /// </summary>
        private bool _calculating;
        /// <summary>
        /// Set by whichever runs first, the Loaded handler or PrepareNewFromInvoiceAsync, so the
        /// lookup lists are loaded only once.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Last numeric barcode produced by the generate button; 0 means the next click must ask
        /// the data source. It is reset on save and in ClearForm.
        /// </summary>
        private int  _lastGeneratedBarcode;

        /// <summary>
        /// Raised after a successful save with the saved article, once its IDN is known.
        /// </summary>
        public event EventHandler<Artikulli>? ArticleSaved;
        public Artikulli? CurrentArticle => _current;

        /// <summary>
        /// Services are resolved from the application container; GetRequiredService throws when a
        /// type is not registered, so construction fails instead of leaving a null field.
        /// </summary>
        public ArtikujtView()
        {
            InitializeComponent();
            _repo        = App.Services.GetRequiredService<ProductRepository>();
            _meta        = App.Services.GetRequiredService<MetadataRepository>();
            _suppliers   = App.Services.GetRequiredService<SupplierRepository>();
            _api         = App.Services.GetRequiredService<ProductApiService>();
            _metaApi     = App.Services.GetRequiredService<MetadataApiService>();
            _supplierApi = App.Services.GetRequiredService<SupplierApiService>();
            DtpHyrja.SelectedDate = DateTime.Today;

            // Loaded can fire again each time the control re-enters the visual tree, hence the
            // _initialized check; the flag is set before awaiting so a second Loaded during the
            // load does not start another one.
            Loaded += async (_, _) =>
            {
                if (_initialized) return;
                _initialized = true;
                try { await InitAsync(); }
                catch (Exception ex) { MessageBox.Show($"Gabim:\n\n{ex.Message}\n{ex.InnerException?.Message}", "Gabim", MessageBoxButton.OK, MessageBoxImage.Error); }
            };
        }

        /// <summary>
        /// Starts all seven lookup queries together and waits for all of them; the awaits after
        /// WhenAll only read results that are already complete. A failure in any query propagates
        /// to the caller, which shows the message.
        /// </summary>
        private async Task InitAsync()
        {
            // One blank entry with ID 0 goes at index 0 of every list except TVSH, so
            // SelectedIndex 0 means nothing chosen. Validate relies on this for the unit list.
            var blank = new LookupItem { ID = 0, Emri = "" };

            var grupetTask = GetGrupetAsync();
            var njesiteTask = GetNjesiteAsync();
            var tvshTask = GetTVSHAsync();
            var furnitoretTask = GetSupplierLookupAsync();
            var klasifikatoretTask = GetKlasifikatoriAsync();
            var gjeneriketTask = GetGjenerikAsync();
            var llojetTask = GetLlojeteArtikujveAsync();

            await Task.WhenAll(grupetTask, njesiteTask, tvshTask, furnitoretTask, klasifikatoretTask, gjeneriketTask, llojetTask);

            CmbGrupi.ItemsSource        = Prepend(blank, await grupetTask);
            CmbNjesia.ItemsSource       = Prepend(blank, await njesiteTask);
            // The TVSH list gets no blank entry, so no choice is SelectedIndex -1, which ClearForm
            // sets and Validate rejects.
            CmbTVSH.ItemsSource         = await tvshTask;
            CmbFurnizuesi.ItemsSource   = Prepend(blank, await furnitoretTask);
            CmbKlasifikator1.ItemsSource = Prepend(blank, await gjeneriketTask);
            CmbKlasifikator2.ItemsSource  = Prepend(blank, await klasifikatoretTask);
            CmbLloji.ItemsSource         = Prepend(blank, await llojetTask);

            // Resets the form to new-article defaults but leaves _current unchanged, so a first
            // save without selecting anything creates a new article.
            ClearForm();
        }

        // Search
        private async void TxtKerko_TextChanged(object s, TextChangedEventArgs e)
        {
            // Runs on each keystroke. Text made only of digits never starts the light search and
            // hides the results panel; such input is expected to be confirmed with Enter, which
            // goes through FetchDirectAsync.
            var q = TxtKerko.Text.Trim();
            if (q.Length == 0)
            {
                PanelSearch.Visibility = Visibility.Collapsed;
                PanelHyrja.Visibility  = Visibility.Visible;
                GridSearch.ItemsSource = null;
                return;
            }
            if (q.All(char.IsDigit)) { PanelSearch.Visibility = Visibility.Collapsed; return; }
            var list = await SearchLightAsync(q);
            // A slower search for text changed since, or cleared when the search closed, is
            // dropped, so it neither replaces newer results nor reopens the panel.
            if (TxtKerko.Text.Trim() != q) return;
            GridSearch.ItemsSource = list;
            PanelSearch.Visibility = Visibility.Visible;
            PanelHyrja.Visibility  = Visibility.Collapsed;
            if (list.Count > 0) GridSearch.SelectedIndex = 0;
        }

        /// <summary>
        /// Enter picks the highlighted result while the results panel is open, and otherwise runs a
        /// full lookup on the typed text. Up and Down move the grid selection from the text box and
        /// are handled only while the panel is visible, so they keep their normal behaviour
        /// otherwise.
        /// </summary>
        private void TxtKerko_PreviewKeyDown(object s, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    if (PanelSearch.Visibility == Visibility.Visible &&
                        GridSearch.SelectedItem is Artikulli row)
                    { SelectArticle(row); e.Handled = true; }
                    else { _ = FetchDirectAsync(); e.Handled = true; }
                    break;
                case Key.Escape:
                    CloseSearch(); e.Handled = true; break;
                case Key.Down when PanelSearch.Visibility == Visibility.Visible:
                    // Clamped to the last row; with nothing selected, index -1 plus one gives 0,
                    // the first row.
                    GridSearch.SelectedIndex = Math.Min(GridSearch.SelectedIndex + 1, GridSearch.Items.Count - 1);
                    GridSearch.ScrollIntoView(GridSearch.SelectedItem);
                    e.Handled = true; break;
                case Key.Up when PanelSearch.Visibility == Visibility.Visible:
                    GridSearch.SelectedIndex = Math.Max(GridSearch.SelectedIndex - 1, 0);
                    GridSearch.ScrollIntoView(GridSearch.SelectedItem);
                    e.Handled = true; break;
            }
        }

        /// <summary>
        /// Uses the full search including inactive articles. Exactly one match is opened at once,
        /// several are listed in the results panel, and none shows a warning and selects the text
        /// so it can be retyped.
        /// </summary>
        private async Task FetchDirectAsync()
        {
            var q = TxtKerko.Text.Trim();
            if (q == "") return;
            var list = await SearchAsync(q, activeOnly: false);
            if (list.Count == 1) { SelectArticle(list[0]); CloseSearch(); }
            else if (list.Count > 1)
            {
                GridSearch.ItemsSource = list;
                PanelSearch.Visibility = Visibility.Visible;
                PanelHyrja.Visibility  = Visibility.Collapsed;
                GridSearch.SelectedIndex = 0;
            }
            else
            {
                MessageBox.Show($"Artikulli '{q}' nuk u gjet.", "Nuk u gjet", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtKerko.SelectAll();
            }
        }

        private void GridSearch_MouseDoubleClick(object s, MouseButtonEventArgs e)
        { if (GridSearch.SelectedItem is Artikulli row) SelectArticle(row); }

        /// <summary>
        /// Reloads the article by IDN so the form binds what the data source returns for that id,
        /// falling back to the search row when the lookup returns null. The barcode list is loaded
        /// without being awaited, so the form is filled first.
        /// </summary>
        private async void SelectArticle(Artikulli row)
        {
            var full = await GetByIdAsync(row.IDN) ?? row;
            _current = full;
            BindToForm(full);
            _ = LoadBarcodatAsync(full.IDN);
            CloseSearch();
        }

        /// <summary>
        /// The handler is detached while the text is cleared so clearing does not run the search
        /// handler; it is reattached afterwards so typing works again.
        /// </summary>
        private void CloseSearch()
        {
            TxtKerko.TextChanged -= TxtKerko_TextChanged;
            TxtKerko.Text = "";
            TxtKerko.TextChanged += TxtKerko_TextChanged;
            PanelSearch.Visibility = Visibility.Collapsed;
            PanelHyrja.Visibility  = Visibility.Visible;
        }

        private async Task LoadBarcodatAsync(int idn)
        {
            var bc = await GetBarcodatAsync(idn);
            // An empty result leaves the grid with no ItemsSource, the same state the barcode
            // handlers treat as an empty list.
            GridBarkoda.ItemsSource = bc.Count > 0 ? bc : null;
        }

        // New article
        private void BtnIRi_Click(object s, RoutedEventArgs e)
        {
            // These defaults match the values ClearForm writes into the matching text boxes.
            _current = new Artikulli { STATUSI = true, PAKETIMI = 1, STOKU_MINIMAL = 1 };
            ClearForm();
            TxtEmri.Focus();
        }

        /// <summary>
        /// Called from outside to start a new article from a draft; it may run before Loaded, so it
        /// loads the lookup lists itself. The lists must be in place before FindDefaultUnitId and
        /// BindToForm, which read and select from them.
        /// </summary>
        public async Task PrepareNewFromInvoiceAsync(Artikulli draft)
        {
            if (!_initialized)
            {
                _initialized = true;
                await InitAsync();
            }

            if (draft.NJESIA == 0)
                draft.NJESIA = FindDefaultUnitId();

            _current = draft;
            BindToForm(draft);

            // The main barcode becomes the primary row. The plu value is added too unless it
            // equals the main barcode ignoring case, and is primary only when there was no main
            // barcode. For example, an empty main barcode and plu "123" give a single primary row
            // "123".
            var barcodes = new List<BarkodaRow>();
            if (!string.IsNullOrWhiteSpace(draft.BARKODI_KRYESOR))
                barcodes.Add(new BarkodaRow { Barkodi = draft.BARKODI_KRYESOR, Primar = true });
            if (!string.IsNullOrWhiteSpace(draft.plu) &&
                !string.Equals(draft.plu, draft.BARKODI_KRYESOR, StringComparison.OrdinalIgnoreCase))
                barcodes.Add(new BarkodaRow { Barkodi = draft.plu, Primar = barcodes.Count == 0 });
            GridBarkoda.ItemsSource = barcodes.Count > 0 ? barcodes : null;

            TxtEmri.Focus();
            TxtEmri.SelectAll();
        }

        // Save
        private async void BtnRuaje_Click(object s, RoutedEventArgs e)
        {
            // Validate shows its own message and moves focus, so a failed check just stops here.
            if (!Validate()) return;
            _current ??= new Artikulli();
            FormToModel(_current);
            try
            {
                // InsertAsync returns the new IDN, which is stored at once. If a later step in
                // this block throws, _current keeps that IDN, so a second click updates the
                // article instead of inserting it again.
                if (_current.IDN == 0)
                    _current.IDN = await InsertAsync(_current);
                else
                    await UpdateAsync(_current);
                // Every non-blank grid row is sent, whether it was loaded from storage or added in
                // this session; the grid is replaced afterwards from the data source.
                var gridBarcodes = (GridBarkoda.ItemsSource as List<BarkodaRow>) ?? [];
                foreach (var b in gridBarcodes.Where(b => !string.IsNullOrWhiteSpace(b.Barkodi)))
                    await AddBarcodeAsync(_current.IDN, b.Barkodi, b.Primar);

                // The article's own IDN is also registered as a barcode, not primary, unless the
                // grid already holds it. For example, a new article saved with IDN 512 gets
                // barcode "512".
                var idnStr = _current.IDN.ToString();
                if (!gridBarcodes.Any(b => b.Barkodi == idnStr))
                    await AddBarcodeAsync(_current.IDN, idnStr, isPrimary: false);

                _lastGeneratedBarcode = 0;
                TxtShifra.Text = _current.IDN.ToString();
                await LoadBarcodatAsync(_current.IDN);
                MessageBox.Show("Artikulli u ruajt me sukses.", "OK", MessageBoxButton.OK, MessageBoxImage.Information);
                if (_current is not null) ArticleSaved?.Invoke(this, _current);
            }
            catch (Exception ex)
            { MessageBox.Show($"Gabim gjatë ruajtjes:\n{ex.Message}", "Gabim", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // Barcode tab
        private async void TxtBarkodi_KeyDown(object s, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            var barkodi = TxtBarkodi.Text.Trim();
            if (string.IsNullOrEmpty(barkodi)) return;
            var list = (GridBarkoda.ItemsSource as List<BarkodaRow>) ?? [];
            if (list.Any(b => b.Barkodi == barkodi)) return;

            var owner = await FindProductByBarcodeAsync(barkodi, _current?.IDN ?? 0);
            if (owner is not null)
            {
                MessageBox.Show($"Barkodi '{barkodi}' është i regjistruar tek artikulli:\n\n{owner}",
                    "Barkodi ekziston", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtBarkodi.SelectAll();
                return;
            }

            // The first row in an empty grid becomes primary and its text stays in TxtBarkodi,
            // which FormToModel saves as BARKODI_KRYESOR; later rows clear the box for the next
            // entry.
            bool isPrimary = list.Count == 0;
            list.Add(new BarkodaRow { Barkodi = barkodi, Primar = isPrimary });
            // The grid is bound to a plain List, which raises no change notifications, so the
            // source is set to null and back to make the grid show the new row. When ItemsSource
            // was null, the new list created above becomes the grid's source here.
            GridBarkoda.ItemsSource = null;
            GridBarkoda.ItemsSource = list;
            if (!isPrimary) TxtBarkodi.Text = "";
        }

        /// <summary>
        /// Checking one row's primary box clears the flag on every other row, and copies that
        /// barcode into TxtBarkodi so it is saved as the main barcode.
        /// </summary>
        private void BarkodaPrimar_Checked(object s, RoutedEventArgs e)
        {
            if (s is CheckBox cb && cb.DataContext is BarkodaRow clicked)
            {
                var list = (GridBarkoda.ItemsSource as List<BarkodaRow>) ?? [];
                foreach (var r in list.Where(r => r != clicked))
                    r.Primar = false;
                TxtBarkodi.Text = clicked.Barkodi;
            }
        }

        private async void GridBarkoda_PreviewKeyDown(object s, KeyEventArgs e)
        {
            if (e.Key != Key.Delete) return;
            if (GridBarkoda.SelectedItem is not BarkodaRow row) return;
            e.Handled = true;
            // The stored barcode is deleted only for an article that has already been saved, and
            // first, so a failed delete leaves the row in the grid.
            if (_current?.IDN > 0)
                await DeleteBarcodeAsync(_current.IDN, row.Barkodi);
            // Runs only if the delete above did not throw, because an exception leaves this async
            // void handler before the row is removed.
            var list = (GridBarkoda.ItemsSource as List<BarkodaRow>) ?? [];
            list.Remove(row);
            GridBarkoda.ItemsSource = null;
            GridBarkoda.ItemsSource = list;
        }

        /// <summary>
        /// The first click asks the data source for a barcode; if the answer parses as an int it is
        /// remembered and later clicks count up locally without another call. For example,
        /// "2000001" then gives "2000002" on the next click. A non-numeric answer leaves the
        /// counter at 0, so every click asks again.
        /// </summary>
        private async void BtnGjeneroBarkod_Click(object s, RoutedEventArgs e)
        {
            string newBarcode;
            if (_lastGeneratedBarcode > 0)
            {
                newBarcode = (++_lastGeneratedBarcode).ToString();
            }
            else
            {
                newBarcode = await GenerateBarcodeAsync();
                if (string.IsNullOrEmpty(newBarcode))
                { MessageBox.Show("Gabim gjatë gjenerimit të barkodit.", "Gabim", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                if (int.TryParse(newBarcode, out var n)) _lastGeneratedBarcode = n;
            }
            TxtBarkodi.Text = newBarcode;
            var list = (GridBarkoda.ItemsSource as List<BarkodaRow>) ?? [];
            // The generated value is always put in TxtBarkodi, but a row is added only when the
            // grid does not already list it, always as non-primary.
            if (!list.Any(b => b.Barkodi == newBarcode))
            {
                list.Add(new BarkodaRow { Barkodi = newBarcode, Primar = false });
                GridBarkoda.ItemsSource = null;
                GridBarkoda.ItemsSource = list;
            }
        }

        // Validation & TVSH combo
        private bool Validate()
        {
            if (string.IsNullOrWhiteSpace(TxtEmri.Text))
            { MessageBox.Show("Fushat në vazhdim duhet të jenë të plotësuara: 'Pershkrimi i Artikullit'", "Vëmendje", MessageBoxButton.OK, MessageBoxImage.Warning); TxtEmri.Focus(); return false; }
            if (CmbNjesia.SelectedIndex <= 0)
            { MessageBox.Show("Ju lutem zgjedheni njësinë matëse, nëse nuk e keni në listë atëherë klikoni butonin '+'", "Vëmendje", MessageBoxButton.OK, MessageBoxImage.Warning); CmbNjesia.Focus(); return false; }
            if (CmbTVSH.SelectedIndex < 0)
            { MessageBox.Show("Duhet të zgjedhet grupi i TVSH!", "Vëmendje", MessageBoxButton.OK, MessageBoxImage.Warning); CmbTVSH.Focus(); return false; }
            return true;
        }

        /// <summary>
        /// Shows the rate of the chosen TVSH entry and recalculates the cost and both selling
        /// prices. While _calculating is set, as during BindToForm and ClearForm, it returns early,
        /// so those methods write TxtTVSHPct themselves.
        /// </summary>
        private void CmbTVSH_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            if (_calculating) return;
            TxtTVSHPct.Text = GetTVSH().ToString("N0");
            _calculating = true; try { RecalcKosto(); } finally { _calculating = false; }
        }

        /// <summary>
        /// The selected value must be a boxed int to count; anything else, including null when
        /// nothing is selected, gives a rate of 0. For example, a selected value of 18 gives 18m.
        /// </summary>
        private decimal GetTVSH()
        {
            return CmbTVSH.SelectedValue switch
            {
                int tvsh => tvsh,
                _ => 0m,
            };
        }

        // Recalculate
        private void Price_Changed(object s, TextChangedEventArgs e)
        {
            if (_calculating) return;
            _calculating = true; try { RecalcKosto(); } finally { _calculating = false; }
        }

        /// <summary>
        /// Forward step from the percentage to the selling price. With cost 94.5, percentage 20 and
        /// TVSH 18: 94.5 × 1.20 × 1.18 = 133.812, shown as 133.8120. Nothing is written while the
        /// cost is 0 or below.
        /// </summary>
        private void Mazha_Changed(object s, TextChangedEventArgs e)
        {
            if (_calculating) return;
            _calculating = true;
            try
            {
                var baza = Dec(TxtKosto.Text); var mazha = Dec(TxtMazha.Text); var tvsh = GetTVSH();
                if (baza > 0) TxtCmimiShitjes.Text = (baza * (1 + mazha / 100) * (1 + tvsh / 100)).ToString("N4");
            }
            finally { _calculating = false; }
        }

        /// <summary>
        /// Inverse of the forward step, solving for the percentage. With price 133.812, TVSH 18 and
        /// cost 94.5: 133.812 / 1.18 = 113.4, divided by 94.5 gives 1.2, minus 1 and times 100
        /// gives 20. Both cost and price must be positive, which also keeps the division by cost
        /// away from zero.
        /// </summary>
        private void Cmimi_Changed(object s, TextChangedEventArgs e)
        {
            if (_calculating) return;
            _calculating = true;
            try
            {
                var baza = Dec(TxtKosto.Text); var cmimi = Dec(TxtCmimiShitjes.Text); var tvsh = GetTVSH();
                if (baza > 0 && cmimi > 0)
                    TxtMazha.Text = ((cmimi / (1 + tvsh / 100) / baza - 1) * 100).ToString("N4");
            }
            finally { _calculating = false; }
        }

        /// <summary>
        /// Same forward formula as Mazha_Changed, applied to the TxtMazhaShumice and
        /// TxtCmimiShumice pair.
        /// </summary>
        private void MazhaShumice_Changed(object s, TextChangedEventArgs e)
        {
            if (_calculating) return;
            _calculating = true;
            try
            {
                var baza = Dec(TxtKosto.Text); var mazha = Dec(TxtMazhaShumice.Text); var tvsh = GetTVSH();
                if (baza > 0) TxtCmimiShumice.Text = (baza * (1 + mazha / 100) * (1 + tvsh / 100)).ToString("N4");
            }
            finally { _calculating = false; }
        }

        /// <summary>
        /// Same inverse formula as Cmimi_Changed, applied to the TxtMazhaShumice and
        /// TxtCmimiShumice pair.
        /// </summary>
        private void CmimiShumice_Changed(object s, TextChangedEventArgs e)
        {
            if (_calculating) return;
            _calculating = true;
            try
            {
                var baza = Dec(TxtKosto.Text); var cmimi = Dec(TxtCmimiShumice.Text); var tvsh = GetTVSH();
                if (baza > 0 && cmimi > 0)
                    TxtMazhaShumice.Text = ((cmimi / (1 + tvsh / 100) / baza - 1) * 100).ToString("N4");
            }
            finally { _calculating = false; }
        }

        /// <summary>
        /// Derives the cost from the purchase price, then both selling prices from it, keeping each
        /// current percentage. With price 100, discounts 10 and 0 and expenses 5: 100 × 0.90 × 1 ×
        /// 1.05 = 94.5. A price of 0 or below leaves every field unchanged. Callers set
        /// _calculating first, because the writes below would otherwise fire the inverse handlers.
        /// </summary>
        private void RecalcKosto()
        {
            var cmimi   = Dec(TxtCmimiBlerjes.Text);
            var rabati  = Dec(TxtRabati.Text);
            var exRabat = Dec(TxtExRabati.Text);
            var shpenz  = Dec(TxtShpenzVar.Text);
            var tvsh    = GetTVSH();
            var mazha   = Dec(TxtMazha.Text);
            if (cmimi <= 0) return;
            var baza = cmimi * (1 - rabati / 100) * (1 - exRabat / 100) * (1 + shpenz / 100);
            TxtKosto.Text        = baza.ToString("N7");
            TxtCmimiShitjes.Text = (baza * (1 + mazha  / 100) * (1 + tvsh / 100)).ToString("N4");
            var mazhaShum = Dec(TxtMazhaShumice.Text);
            TxtCmimiShumice.Text = (baza * (1 + mazhaShum / 100) * (1 + tvsh / 100)).ToString("N4");
        }

        // Model <-> Form
        private void BindToForm(Artikulli a)
        {
            _calculating = true;
            try
            {
                TxtShifra.Text          = a.IDN > 0 ? a.IDN.ToString() : "";
                TxtEmri.Text             = a.PERSHKRIMI_I_ARTIKULLIT;
                TxtEmri2.Text            = a.Pershkrimi2;
                TxtBarkodi.Text          = a.BARKODI_KRYESOR;
                // TxtNrSerik is always cleared here; no model field is bound to it in either
                // direction.
                TxtNrSerik.Text          = "";
                TxtPaketimi.Text         = a.PAKETIMI.ToString("N0");
                TxtPesha.Text            = a.Pesha.ToString("N2");
                TxtStokuMin.Text         = a.STOKU_MINIMAL.ToString();
                TxtStoku.Text            = a.Stoku.ToString("N2");
                TxtDogana.Text           = a.Dogana.ToString("N2");
                ChkAktiv.IsChecked       = a.STATUSI;
                ChkDogana.IsChecked      = a.Dogana > 0m;
                TxtCmimiBlerjes.Text     = a.CmimiiBlerjes.ToString("N4");
                TxtRabati.Text           = a.RABATI.ToString("N3");
                TxtExRabati.Text         = a.ExRabati.ToString("N5");
                TxtShpenzVar.Text        = a.ShpenzVar.ToString("N5");
                TxtKosto.Text            = a.BAZA.ToString("N7");
                TxtMazha.Text            = a.MAZHA.ToString("N4");
                TxtTVSHPct.Text          = a.TVSH.ToString("N0");
                TxtCmimiShitjes.Text     = a.CmimiShitjes.ToString("N4");
                // The stored rate is cast to int to match the TVSH list's int values, so a
                // fractional rate drops its fraction when looked up.
                CmbTVSH.SelectedValue    = (int)a.TVSH;
                TxtSasia.Text            = a.Kompleti.ToString();
                // FormToModel writes no field for TxtMazhaShumice, so it is recomputed below from
                // the stored price. For example, price 141.6, TVSH 18 and cost 100 give 141.6 /
                // 1.18 = 120, shown as 20.
                TxtCmimiShumice.Text     = a.CmimiShumice.ToString("N4");
                // Derive margin %: (CmimiShumice / (1 + tvsh/100) / BAZA - 1) * 100
                TxtMazhaShumice.Text     = (a.BAZA > 0 && a.CmimiShumice > 0)
                    ? ((a.CmimiShumice / (1 + a.TVSH / 100) / a.BAZA - 1) * 100).ToString("N4")
                    : "0";
                CmbGrupi.SelectedValue        = a.GrupiMallit;
                CmbNjesia.SelectedValue       = a.NJESIA;
                CmbFurnizuesi.SelectedValue   = a.FURNIZUESI;
                CmbLloji.SelectedValue        = a.LlojiArtikullit;

                CmbKlasifikator1.SelectedValue = a.EmriGj;
                CmbKlasifikator2.SelectedValue  = a.Klasifikatori;
            }
            finally { _calculating = false; }
        }

        /// <summary>
        /// Copies the controls into the given model. Any combo without an int SelectedValue stores
        /// 0, text fields go through Dec, and the whole-number fields fall back to 0 when they do
        /// not parse. Stoku is shown on the form but not copied back.
        /// </summary>
        private void FormToModel(Artikulli a)
        {
            a.PERSHKRIMI_I_ARTIKULLIT = TxtEmri.Text.Trim();
            a.Pershkrimi2        = TxtEmri2.Text.Trim();
            a.BARKODI_KRYESOR    = TxtBarkodi.Text.Trim();
            a.GrupiMallit        = CmbGrupi.SelectedValue is int g ? g : 0;
            a.NJESIA             = CmbNjesia.SelectedValue is int n ? n : 0;
            a.FURNIZUESI         = CmbFurnizuesi.SelectedValue is int f ? f : 0;
            a.LlojiArtikullit    = CmbLloji.SelectedValue is int l ? l : 0;
            // The rate is taken from the combo selection, not from TxtTVSHPct.
            a.TVSH               = GetTVSH();
            a.EmriGj             = CmbKlasifikator1.SelectedValue is int k1 ? k1 : 0;
            a.Klasifikatori      = CmbKlasifikator2.SelectedValue is int k2 ? k2 : 0;
            a.PAKETIMI           = Dec(TxtPaketimi.Text);
            a.Pesha              = Dec(TxtPesha.Text);
            a.STOKU_MINIMAL      = int.TryParse(TxtStokuMin.Text, out int sm) ? sm : 0;
            // Dogana is kept only while its check box is ticked; otherwise it is stored as 0
            // whatever the text box holds.
            a.Dogana             = (ChkDogana.IsChecked ?? false) ? Dec(TxtDogana.Text) : 0m;
            a.STATUSI            = ChkAktiv.IsChecked ?? true;
            a.CmimiiBlerjes      = Dec(TxtCmimiBlerjes.Text);
            a.RABATI             = Dec(TxtRabati.Text);
            a.ExRabati           = Dec(TxtExRabati.Text);
            a.ShpenzVar          = Dec(TxtShpenzVar.Text);
            a.BAZA               = Dec(TxtKosto.Text);
            a.MAZHA              = Dec(TxtMazha.Text);
            a.CmimiShitjes       = Dec(TxtCmimiShitjes.Text);
            a.CmimiShumice       = Dec(TxtCmimiShumice.Text);
            a.Kompleti           = int.TryParse(TxtSasia.Text, out int kompl) ? kompl : 0;
        }

        /// <summary>
        /// Restores new-article values under the guard and resets the barcode counter.
        /// SelectedIndex 0 selects the blank entries; TVSH goes to -1 so Validate demands a choice.
        /// </summary>
        private void ClearForm()
        {
            _lastGeneratedBarcode = 0;
            _calculating = true;
            try
            {
                TxtShifra.Text          = "(i ri)";
                TxtEmri.Text            = TxtEmri2.Text = TxtBarkodi.Text = TxtNrSerik.Text = "";
                TxtPaketimi.Text        = "1";
                TxtPesha.Text           = "0";
                TxtStokuMin.Text        = "1";
                TxtStoku.Text           = "0";
                TxtDogana.Text          = "0";
                ChkAktiv.IsChecked      = true;
                ChkDogana.IsChecked     = false;
                TxtCmimiBlerjes.Text    = "0";
                TxtRabati.Text          = "0";
                TxtExRabati.Text        = "0";
                TxtShpenzVar.Text       = "0";
                TxtKosto.Text           = "0";
                TxtMazha.Text           = "0";
                TxtTVSHPct.Text         = "0";
                TxtCmimiShitjes.Text    = "0";
                TxtSasia.Text           = "0";
                TxtMazhaShumice.Text    = "0";
                TxtCmimiShumice.Text    = "0";
                CmbGrupi.SelectedIndex       = 0;
                CmbNjesia.SelectedIndex      = 0;
                CmbFurnizuesi.SelectedIndex  = 0;
                CmbTVSH.SelectedIndex        = -1;
                CmbKlasifikator1.SelectedIndex = 0;
                CmbKlasifikator2.SelectedIndex  = 0;
                CmbLloji.SelectedIndex       = 0;
                GridBarkoda.ItemsSource = null;
            }
            finally { _calculating = false; }
        }

        /// <summary>
        /// Builds a new list with the blank first, leaving the fetched list itself unchanged.
        /// </summary>
        private static List<LookupItem> Prepend(LookupItem blank, List<LookupItem> list)
        { var r = new List<LookupItem> { blank }; r.AddRange(list); return r; }

        // Repository/API routing helpers
        private Task<List<Artikulli>> SearchAsync(string q, bool activeOnly)   => _api.Enabled ? _api.SearchAsync(q, activeOnly, 0)         : _repo.SearchAsync(q, activeOnly, 0);
        /// <summary>
        /// Each helper here makes the API or repository choice at call time and passes the
        /// arguments through unchanged.
        /// </summary>
        private Task<List<Artikulli>> SearchLightAsync(string q)               => _api.Enabled ? _api.SearchLightAsync(q)                      : _repo.SearchLightAsync(q);
        private Task<Artikulli?> GetByIdAsync(int idn)                         => _api.Enabled ? _api.GetByIdAsync(idn)                    : _repo.GetByIdAsync(idn);
        private Task<List<BarkodaRow>> GetBarcodatAsync(int idn)               => _api.Enabled ? _api.GetBarcodatAsync(idn)                   : _repo.GetBarcodatAsync(idn);
        private Task<int> InsertAsync(Artikulli article)                       => _api.Enabled ? _api.InsertAsync(article)                       : _repo.InsertAsync(article);
        private Task UpdateAsync(Artikulli article)                            => _api.Enabled ? _api.UpdateAsync(article)                       : _repo.UpdateAsync(article);
        private Task AddBarcodeAsync(int idn, string barcode, bool isPrimary) => _api.Enabled ? _api.AddBarcodeAsync(idn, barcode, isPrimary)            : _repo.AddBarcodeAsync(idn, barcode, isPrimary);
        private Task DeleteBarcodeAsync(int idn, string barcode)               => _api.Enabled ? _api.DeleteBarcodeAsync(idn, barcode)                : _repo.DeleteBarcodeAsync(idn, barcode);
        private Task<string?> FindProductByBarcodeAsync(string barcode, int excludeIdn)
                                                                               => _api.Enabled ? _api.FindProductByBarcodeAsync(barcode, excludeIdn)      : _repo.FindProductByBarcodeAsync(barcode, excludeIdn);
        private Task<string> GenerateBarcodeAsync()                            => _api.Enabled ? _api.GenerateBarcodeAsync()                        : _repo.GenerateBarcodeAsync();
        // Metadata via API or direct repo
        private Task<List<LookupItem>> GetGrupetAsync()             => _metaApi.Enabled ? _metaApi.GetGrupetAsync()             : _meta.GetGrupetAsync();
        private Task<List<LookupItem>> GetNjesiteAsync()            => _metaApi.Enabled ? _metaApi.GetNjesiteAsync()            : _meta.GetNjesiteAsync();
        private Task<List<LookupItem>> GetTVSHAsync()               => _metaApi.Enabled ? _metaApi.GetTVSHAsync()               : _meta.GetTVSHAsync();
        private Task<List<LookupItem>> GetKlasifikatoriAsync()      => _metaApi.Enabled ? _metaApi.GetKlasifikatoriAsync()      : _meta.GetKlasifikatoriAsync();
        private Task<List<LookupItem>> GetGjenerikAsync()           => _metaApi.Enabled ? _metaApi.GetGjenerikAsync()           : _meta.GetGjenerikAsync();
        private Task<List<LookupItem>> GetLlojeteArtikujveAsync()   => _metaApi.Enabled ? _metaApi.GetLlojeteArtikujveAsync()   : _meta.GetLlojeteArtikujveAsync();
        /// <summary>
        /// The API path has no lookup call, so it searches active suppliers with empty text, maps
        /// each to an ID and name, and sorts by name. The repository path returns its list as it
        /// comes.
        /// </summary>
        private async Task<List<LookupItem>> GetSupplierLookupAsync()
        {
            if (!_supplierApi.Enabled) return await _suppliers.GetLookupAsync();
            return (await _supplierApi.SearchAsync("", activeOnly: true))
                .Select(s => new LookupItem { ID = s.ID, Emri = s.EMRI_I_KOMPANIS })
                .OrderBy(s => s.Emri)
                .ToList();
        }

        private int FindDefaultUnitId()
        {
            // Look for a "cop" / "pcs" unit in the Njësia Matëse list
            var items = CmbNjesia.ItemsSource as IEnumerable<LookupItem>;
            // Skips the blank entry and returns the first unit whose name contains either text
            // ignoring case. It returns 0 when none matches or when the list has not been loaded
            // yet.
            return items?.FirstOrDefault(i =>
                i.ID > 0 && (i.Emri.Contains("cop", StringComparison.OrdinalIgnoreCase)
                          || i.Emri.Contains("pcs", StringComparison.OrdinalIgnoreCase)))?.ID ?? 0;
        }
        // Quick-add lookup helpers
        private async void BtnShtoKlasifikator1_Click(object s, RoutedEventArgs e)
        {
            // Each quick-add button passes a label, an insert call routed to API or repository, a
            // refresh that reloads the list with its blank entry, and the combo to update.
            await AddLookupItem("Klasifikator 1 (Emri Gjenerik)",
                name => _metaApi.Enabled ? _metaApi.AddKlasifikatori1Async(name)       : _meta.AddKlasifikatori1Async(name),
                async () => { var blank = new LookupItem { ID = 0, Emri = "" }; return Prepend(blank, await GetGjenerikAsync()); },
                CmbKlasifikator1);
        }
        private async void BtnShtoKlasifikator2_Click(object s, RoutedEventArgs e)
        {
            await AddLookupItem("Klasifikator 2",
                name => _metaApi.Enabled ? _metaApi.AddKlasifikatori2Async(name)       : _meta.AddKlasifikatori2Async(name),
                async () => { var blank = new LookupItem { ID = 0, Emri = "" }; return Prepend(blank, await GetKlasifikatoriAsync()); },
                CmbKlasifikator2);
        }
        private async void BtnShtoGrupi_Click(object s, RoutedEventArgs e)
        {
            await AddLookupItem("Grupi i Mallit",
                name => _metaApi.Enabled ? _metaApi.AddGrupiAsync(name)               : _meta.AddGrupiAsync(name),
                async () => { var blank = new LookupItem { ID = 0, Emri = "" }; return Prepend(blank, await GetGrupetAsync()); },
                CmbGrupi);
        }
        private async void BtnShtoNjesia_Click(object s, RoutedEventArgs e)
        {
            await AddLookupItem("Njësia Matëse",
                name => _metaApi.Enabled ? _metaApi.AddNjesiaAsync(name)               : _meta.AddNjesiaAsync(name),
                async () => { var blank = new LookupItem { ID = 0, Emri = "" }; return Prepend(blank, await GetNjesiteAsync()); },
                CmbNjesia);
        }

        private async void BtnShtoFurnizues_Click(object s, RoutedEventArgs e)
        {
            await AddLookupItem("Furnitori", AddSupplierAsync,
                async () => { var blank = new LookupItem { ID = 0, Emri = "" }; return Prepend(blank, await GetSupplierLookupAsync()); },
                CmbFurnizuesi);
        }

        /// <summary>
        /// The API path inserts a full supplier marked active, while the repository path adds by
        /// name only.
        /// </summary>
        private Task<int> AddSupplierAsync(string name)
            => _supplierApi.Enabled
                ? _supplierApi.InsertAsync(new Furnitori { EMRI_I_KOMPANIS = name, Aktiv = true })
                : _meta.AddFurnizuesAsync(name);

        /// <summary>
        /// Prompts for a name and does nothing when the reply is empty or whitespace. Otherwise it
        /// inserts the trimmed name, refills the combo and selects the returned id, so the new
        /// entry shows as chosen. Any error from insert or refresh is shown and leaves the combo as
        /// it was.
        /// </summary>
        private async Task AddLookupItem(string label,
            Func<string, Task<int>> insertFn,
            Func<Task<List<LookupItem>>> refreshFn,
            ComboBox combo)
        {
            var name = Helpers.DlgHelper.ShowInput("Emri i ri për: " + label, "Shto " + label, "", Window.GetWindow(this));
            if (string.IsNullOrWhiteSpace(name)) return;
            try
            {
                var newId = await insertFn(name.Trim());
                combo.ItemsSource  = await refreshFn();
                combo.SelectedValue = newId;
            }
            catch (Exception ex)
            { MessageBox.Show($"Gabim gjatë shtimit:\n{ex.Message}", "Gabim", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
