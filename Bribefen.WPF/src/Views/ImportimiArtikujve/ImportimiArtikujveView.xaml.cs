/*
 * Imports purchase lines from a delimited text file. The user picks a file; its rows are parsed by
 * header aliases into ArticleImportRow objects, checked against each other and against barcodes
 * already stored, and shown in a preview grid with a summary. Import then hands the rows to the
 * import repository together with the chosen supplier, store, purchase type and date, and shows
 * the document number and counts it returns. Lookups and the unit-name map are filled when the
 * control loads, and file parsing depends on that map.
 */
using Bribefen.Domain.Models;
using Bribefen.Infrastructure.Repositories;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.VisualBasic.FileIO;
using Bribefen.Application.Session;

namespace Bribefen.WPF.Views.ImportimiArtikujve;

public partial class ImportimiArtikujveView : UserControl
{
    private readonly ArticleImportRepository _repository;
    private readonly SupplierRepository _suppliers;
    private readonly MetadataRepository _metadata;
    /// <summary>
    /// Source of the preview grid; each file load clears and refills it, and validation changes its
    /// items in place.
    /// </summary>
    private readonly ObservableCollection<ArticleImportRow> _rows = new();
    /// <summary>
    /// Keys are normalized unit names, filled in View_Loaded; until then it is empty, so unit names
    /// in a file fall back to _defaultUnitId.
    /// </summary>
    private Dictionary<string, int> _unitIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unit used when a row's unit is blank or not recognised; it stays 0 when no units exist,
    /// which then fails validation.
    /// </summary>
    private int _defaultUnitId;

    public ImportimiArtikujveView()
    {
        InitializeComponent();
        _repository = App.Services.GetRequiredService<ArticleImportRepository>();
        _suppliers = App.Services.GetRequiredService<SupplierRepository>();
        _metadata = App.Services.GetRequiredService<MetadataRepository>();
        PreviewGrid.ItemsSource = _rows;
        Loaded += View_Loaded;
    }

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        CmbPurchaseType.ItemsSource = new[]
        {
            new LookupItem { ID = StockEntryRepository.DomesticPurchaseType, Emri = "Blerje Vendore" },
            new LookupItem { ID = StockEntryRepository.ImportPurchaseType, Emri = "Blerje Import" }
        };
        CmbPurchaseType.SelectedValue = StockEntryRepository.DomesticPurchaseType;
        CmbSupplier.ItemsSource = await _suppliers.GetLookupAsync();
        CmbStore.ItemsSource = await _metadata.GetDyqanetAsync();
        // The store defaults to the one in the current session.
        CmbStore.SelectedValue = UserSession.Current.DyqaniID;
        DpDate.SelectedDate = DateTime.Today;
        var units = await _metadata.GetNjesiteAsync();
        // Of unit names that collide after normalization, such as "m²" and "m³", the first is kept.
        _unitIds = units.DistinctBy(x => Normalize(x.Emri), StringComparer.OrdinalIgnoreCase).ToDictionary(x => Normalize(x.Emri), x => x.ID, StringComparer.OrdinalIgnoreCase);
        // The default unit is the first whose normalized name is "cope", "cop" or "pcs", else the
        // first unit listed, else 0.
        _defaultUnitId = units.FirstOrDefault(x => Normalize(x.Emri) is "cope" or "cop" or "pcs")?.ID ?? units.FirstOrDefault()?.ID ?? 0;
    }

    private async void ChooseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Zgjidh fajllin e artikujve",
            Filter = "CSV / TSV (*.csv;*.tsv;*.txt)|*.csv;*.tsv;*.txt|Të gjithë fajllat (*.*)|*.*",
            Multiselect = false
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            TxtFile.Text = dialog.FileName;
            _rows.Clear();
            foreach (var row in ReadDelimitedFile(dialog.FileName)) _rows.Add(row);
            // Validation runs only after every row is parsed, because duplicates and existing
            // barcodes are checked across the whole file.
            await MatchAndValidateAsync();
        }
        catch (Exception ex)
        {
            // A failure in either reading or validation leaves nothing in the grid, so no
            // half-checked rows can be imported.
            _rows.Clear();
            BtnImport.IsEnabled = false;
            MessageBox.Show("Fajlli nuk mund të lexohet:\n\n" + ex.Message, "Importimi i Artikujve", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private List<ArticleImportRow> ReadDelimitedFile(string path)
    {
        // The first line is read separately only to pick the delimiter; an empty file throws here.
        var firstLine = File.ReadLines(path).FirstOrDefault() ?? throw new InvalidOperationException("Fajlli është bosh.");
        var delimiter = DetectDelimiter(firstLine);
        using var parser = new TextFieldParser(path, Encoding.UTF8) { TextFieldType = FieldType.Delimited, HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = true };
        parser.SetDelimiters(delimiter);
        // Header names are normalized, and for a repeated header the first column's index is kept.
        var idx = (parser.ReadFields() ?? throw new InvalidOperationException("Mungon rreshti i titujve."))
            .Select((name, index) => new { name = Normalize(name), index })
            .GroupBy(x => x.name)
            .ToDictionary(x => x.Key, x => x.First().index, StringComparer.OrdinalIgnoreCase);
        // Only barcode, name and quantity columns are required; every other value falls back to a
        // default when its column is absent.
        if (FindIndex(idx, "barkodi", "barcode", "ean") < 0 || FindIndex(idx, "emertimi", "pershkrimi", "pershkrimiiartikullit", "produkti", "artikulli", "name") < 0 || FindIndex(idx, "sasia", "qty", "quantity") < 0)
            throw new InvalidOperationException("Shablloni duhet të përmbajë kolonat Barkodi, Emertimi dhe Sasia.");
        var rows = new List<ArticleImportRow>();
        // Counts file records with the header as 1, so the first data record is 2; skipped blank
        // records still advance the count, keeping SourceRow equal to the record number.
        int source = 1;
        while (!parser.EndOfData)
        {
            source++;
            var f = parser.ReadFields() ?? [];
            if (f.All(string.IsNullOrWhiteSpace)) continue;
            var unitName = Field(f, idx, "njesia", "unit", "uom");
            // A numeric unit value is used as the ID directly; text such as "PCS" parses to 0, is
            // then looked up by normalized name, and falls back to the default unit if that lookup
            // fails too.
            int unitId = ParseInt(unitName);
            if (unitId <= 0 && !string.IsNullOrWhiteSpace(unitName)) _unitIds.TryGetValue(Normalize(unitName), out unitId);
            if (unitId <= 0) unitId = _defaultUnitId;
            // Missing numbers become 0, except Packaging, which defaults to 1 and is never allowed
            // below 1.
            rows.Add(new ArticleImportRow
            {
                SourceRow = source,
                Barcode = Field(f, idx, "barkodi", "barcode", "ean"),
                Name = Field(f, idx, "emertimi", "pershkrimi", "pershkrimiiartikullit", "produkti", "artikulli", "name"),
                Quantity = ParseDecimal(Field(f, idx, "sasia", "qty", "quantity"), 0),
                Unit = string.IsNullOrWhiteSpace(unitName) ? "PCS" : unitName,
                UnitId = unitId,
                PurchasePrice = ParseDecimal(Field(f, idx, "cmimifurnizues", "cmimiblerjes", "qmimifurnizues", "qmimibaze", "purchaseprice", "cost"), 0),
                Discount = ParseDecimal(Field(f, idx, "rabati", "discount", "oferta"), 0),
                ExtraDiscount = ParseDecimal(Field(f, idx, "extrarabati", "exrabati", "extradiscount"), 0),
                VariableCosts = ParseDecimal(Field(f, idx, "shpenzimevarse", "shpenzimetvarse", "expenses"), 0),
                Customs = ParseDecimal(Field(f, idx, "dogana", "customs"), 0),
                BasePrice = ParseDecimal(Field(f, idx, "baza", "baseprice"), 0),
                Margin = ParseDecimal(Field(f, idx, "mazha", "marzha", "margin"), 0),
                Vat = ParseDecimal(Field(f, idx, "tvsh", "vat"), 0),
                SalePrice = ParseDecimal(Field(f, idx, "cmimishitjes", "cmimiishitjes", "qmimishitjes", "saleprice", "price"), 0),
                MinimumStock = ParseInt(Field(f, idx, "stokuminimal", "minimumstock")),
                Packaging = Math.Max(1, ParseDecimal(Field(f, idx, "paketimi", "packaging", "pcsperpack"), 1)),
                Plu = Field(f, idx, "plu")
            });
        }
        return rows;
    }

    private async Task MatchAndValidateAsync()
    {
        // Barcodes are matched against stored articles; a match gives the row an existing product
        // ID, and a row without a match counts as a new article.
        var existing = await _repository.FindExistingBarcodesAsync(_rows.Select(x => x.Barcode));
        // Barcodes that repeat within the file, compared trimmed and case-insensitively, mark
        // every copy invalid, not only the later ones.
        var duplicates = _rows.Where(x => !string.IsNullOrWhiteSpace(x.Barcode))
            .GroupBy(x => x.Barcode.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1).Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var x in _rows)
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(x.Barcode)) errors.Add("mungon barkodi");
            if (x.Quantity <= 0) errors.Add("sasia duhet të jetë > 0");
            if (x.UnitId <= 0) errors.Add("njësia nuk u gjet");
            if (x.PurchasePrice < 0 || x.SalePrice < 0) errors.Add("çmimi është i pavlefshëm");
            if (duplicates.Contains(x.Barcode.Trim())) errors.Add("barkod i përsëritur në fajll");
            // A name is required only for new articles, since existing ones are identified by
            // barcode alone.
            if (existing.TryGetValue(x.Barcode.Trim(), out int id)) { x.ExistingProductId = id; x.Status = $"Ekziston - ID {id}"; }
            else { if (string.IsNullOrWhiteSpace(x.Name)) errors.Add("mungon emërtimi për artikull të ri"); x.Status = "Artikull i ri"; }
            x.IsValid = errors.Count == 0;
            // Error text replaces the status, and invalid rows are unselected so they cannot be
            // imported.
            if (!x.IsValid) { x.Status = string.Join("; ", errors); x.Selected = false; }
        }
        // Refreshes the grid so the changed Status, IsValid and Selected values are redrawn.
        PreviewGrid.Items.Refresh();
        int validCount = _rows.Count(x => x.IsValid);
        int existingCount = _rows.Count(x => x.IsValid && x.ExistingProductId > 0);
        int newCount = _rows.Count(x => x.IsValid && x.ExistingProductId == 0);
        TxtSummary.Text = $"{_rows.Count:N0} rreshta | {validCount:N0} validë | {existingCount:N0} ekzistojnë | {newCount:N0} të rinj";
        // Import is enabled only if at least one row passed validation.
        BtnImport.IsEnabled = validCount > 0;
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        // Supplier, store and purchase type must be chosen before anything is sent.
        if (CmbSupplier.SelectedValue is not int supplier || supplier <= 0) { MessageBox.Show("Zgjidhni furnitorin.", "Importimi i Artikujve", MessageBoxButton.OK, MessageBoxImage.Warning); CmbSupplier.Focus(); return; }
        if (CmbStore.SelectedValue is not int store || store <= 0 || CmbPurchaseType.SelectedValue is not int purchaseType) { MessageBox.Show("Zgjidhni llojin e blerjes dhe filialen.", "Importimi i Artikujve", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Only rows that are both selected and valid are counted for the confirmation prompt.
        int count = _rows.Count(x => x.Selected && x.IsValid);
        if (count == 0) return;
        if (MessageBox.Show($"Do të importohen {count:N0} rreshta dhe do të krijohet një dokument blerjeje i pavaliduar. Të vazhdohet?", "Importimi i Artikujve", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The button stays disabled during the import; the finally block enables it again only if
        // valid rows remain, and after a successful import the rows have been cleared.
        BtnImport.IsEnabled = false;
        try
        {
            // Without a chosen date, today's date is used.
            var result = await _repository.ImportAsync(_rows, supplier, store, purchaseType, DpDate.SelectedDate ?? DateTime.Today);
            MessageBox.Show($"Importi u krye me sukses.\n\nDokumenti: {result.DocumentNumber}/{result.Year}\n" +
                $"Rreshta: {result.ImportedRows}\nArtikuj ekzistues: {result.ExistingProducts}\nArtikuj të rinj: {result.NewProducts}",
                "Importimi i Artikujve", MessageBoxButton.OK, MessageBoxImage.Information);
            _rows.Clear(); TxtSummary.Text = ""; TxtFile.Text = "";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Importi dështoi. Asnjë rresht nuk u ruajt.\n\n" + ex.Message, "Importimi i Artikujve", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { BtnImport.IsEnabled = _rows.Any(x => x.IsValid); }
    }

    private void DownloadTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Ruaj shabllonin", Filter = "CSV (*.csv)|*.csv", FileName = "Shablloni_Importimi_Artikujve.csv" };
        if (dialog.ShowDialog() != true) return;
        // Written as UTF-8 with a byte order mark and ";" separators; after normalization each
        // header matches an alias ReadDelimitedFile looks for, such as "CmimiFurnizues" to
        // "cmimifurnizues".
        File.WriteAllText(dialog.FileName,
            "Barkodi;Emertimi;Sasia;Njesia;CmimiFurnizues;Rabati;ExtraRabati;ShpenzimeVarse;Dogana;Baza;Mazha;TVSH;CmimiShitjes;StokuMinimal;Paketimi;PLU" + Environment.NewLine +
            "3830000000000;ARTIKULL SHEMBULL;10;PCS;1.0000;0;0;0;0;1.0000;20;18;1.42;2;1;" + Environment.NewLine,
            new UTF8Encoding(true));
    }

    /// <summary>
    /// Picks the candidate found most often outside quotes; on a tie the earlier one wins, so a
    /// line with no separators gives ";". For a,"b;c",d the counts are ";" 0 and "," 2, so "," is
    /// chosen.
    /// </summary>
    private static string DetectDelimiter(string line) => new[] { ";", "\t", "," }
        .OrderByDescending(x => CountOutsideQuotes(line, x[0])).First();

    /// <summary>
    /// Each quote flips the quoted state, so a doubled quote inside a quoted field flips it twice
    /// and leaves it unchanged.
    /// </summary>
    private static int CountOutsideQuotes(string text, char delimiter)
    {
        int count = 0; bool quoted = false;
        foreach (char c in text)
        {
            if (c == '"') quoted = !quoted;
            else if (c == delimiter && !quoted) count++;
        }
        return count;
    }

    /// <summary>
    /// Returns the trimmed value of the first alias present, or "" when no alias matches or the
    /// record is shorter than the header.
    /// </summary>
    private static string Field(string[] fields, IReadOnlyDictionary<string, int> map, params string[] aliases)
    {
        int index = FindIndex(map, aliases);
        return index >= 0 && index < fields.Length ? fields[index].Trim() : "";
    }
    /// <summary>
    /// Aliases are tried in the order given, so earlier ones win when a file has several matching
    /// columns.
    /// </summary>
    private static int FindIndex(IReadOnlyDictionary<string, int> map, params string[] aliases)
    {
        foreach (var alias in aliases)
            if (map.TryGetValue(Normalize(alias), out int index)) return index;
        return -1;
    }

    /// <summary>
    /// Lower-cases, splits accented letters and drops the marks and every non-letter, non-digit
    /// character, so "Njësia" and "NJESIA" both become "njesia".
    /// </summary>
    private static string Normalize(string value)
    {
        var text = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        return new string(text.Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c)).ToArray());
    }

    private static decimal ParseDecimal(string value, decimal fallback = 0)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        // Keeps only digits, commas, dots and minus signs, removing currency symbols and spaces.
        var clean = Regex.Replace(value, @"[^\d,.\-]", "");
        // When both separators appear, the later one is the decimal separator: "1.234,56" and
        // "1,234.56" both become 1234.56. A lone comma is read as a decimal point, so "1,234"
        // becomes 1.234.
        if (clean.Contains(',') && clean.Contains('.'))
            clean = clean.LastIndexOf(',') > clean.LastIndexOf('.') ? clean.Replace(".", "").Replace(',', '.') : clean.Replace(",", "");
        else if (clean.Contains(',')) clean = clean.Replace(',', '.');
        // If the cleaned text still fails to parse, the raw value is tried in the current culture
        // before falling back.
        return decimal.TryParse(clean, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed :
            decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Any text that fails to parse, such as a unit name, gives 0.
    /// </summary>
    private static int ParseInt(string value) => int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
}
