/*
 * A user control for moving items from one VAT rate to another. On first load it fills two combo
 * boxes with the rates from the metadata repository. Picking a source rate shows how many items
 * use it. A radio choice decides whether sale prices are recalculated or kept with the margin
 * recalculated. Apply checks the inputs in a fixed order, asks for confirmation, hands the change
 * to the VAT change repository, and resets the form on success.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Bribefen.Infrastructure.Repositories;

namespace Bribefen.WPF.Views.NderrimiTVSH;

public partial class NderrimiTVSHView : UserControl
{
    private readonly MetadataRepository _metadata;
    private readonly VatChangeRepository _repository;
    /// <summary>
    /// Set on the first Loaded event; it also keeps the price-mode warning from showing before the
    /// view has loaded.
    /// </summary>
    private bool _loaded;

    public NderrimiTVSHView()
    {
        InitializeComponent();
        // GetRequiredService throws if a repository is not registered, so the view cannot be built
        // without both.
        _metadata = App.Services.GetRequiredService<MetadataRepository>();
        _repository = App.Services.GetRequiredService<VatChangeRepository>();
        Loaded += View_Loaded;
    }

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control is re-added to the visual tree, and this guard
        // keeps the rates from being fetched twice.
        if (_loaded) return;
        _loaded = true;

        var tvshList = await _metadata.GetTVSHAsync();
        CmbFromVat.ItemsSource = tvshList;
        // ToList makes a separate list, so the two boxes do not share one collection view.
        CmbToVat.ItemsSource = tvshList.ToList();
        CmbFromVat.SelectedIndex = -1;
        CmbToVat.SelectedIndex = -1;
    }

    private async void Vat_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the source selection, including the reset after a successful apply, lands here
        // and empties the count text.
        if (CmbFromVat.SelectedValue is not int fromVat)
        {
            TxtAffected.Text = "";
            return;
        }

        var count = await _repository.CountAffectedAsync(fromVat);
        // A count for a rate no longer selected is dropped.
        if (!Equals(CmbFromVat.SelectedValue, fromVat)) return;
        // N0 shows the count with group separators and no decimals, for example 1234 as "1,234" in
        // an English culture.
        TxtAffected.Text = $"{count:N0} artikuj përdorin normën {fromVat}%";
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent sets initial values, when the button may
        // still be null; both checks skip the prompt then.
        if (!_loaded || RbChangePrice?.IsChecked != true) return;

        var answer = MessageBox.Show(
            "Ky opsion do të ndryshojë çmimet e shitjes për të gjithë artikujt e normës së zgjedhur. Të vazhdohet?",
            "Vëmendje", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        // Switching back to margin mode fires this handler again, but it returns at once because
        // the price button is no longer checked.
        if (answer != MessageBoxResult.Yes)
            RbChangeMargin.IsChecked = true;
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (CmbFromVat.SelectedValue is not int oldVat)
        {
            MessageBox.Show("Zgjidhni prej cilës normë të TVSH-së dëshironi të kaloni.", "Ndërrimi i TVSH-së",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            CmbFromVat.Focus();
            return;
        }

        if (CmbToVat.SelectedValue is not int newVat)
        {
            MessageBox.Show("Zgjidhni në cilën normë të TVSH-së dëshironi të kaloni.", "Ndërrimi i TVSH-së",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            CmbToVat.Focus();
            return;
        }

        if (oldVat == newVat)
        {
            MessageBox.Show("Norma e vjetër dhe norma e re janë të njëjta.", "Ndërrimi i TVSH-së",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (ChkZReport.IsChecked != true)
        {
            MessageBox.Show("Deklaroni se e keni shtypur Z Raportin në printerin fiskal.", "Ndërrimi i TVSH-së",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            ChkZReport.Focus();
            return;
        }

        if (ChkFiscalClear.IsChecked != true)
        {
            MessageBox.Show("Deklaroni se e keni pastruar printerin fiskal.", "Ndërrimi i TVSH-së",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            ChkFiscalClear.Focus();
            return;
        }

        var mode = RbChangePrice.IsChecked == true
            ? "Çmimet e shitjes do të rillogariten."
            : "Çmimet e shitjes do të ruhen dhe marzha do të rillogaritet.";

        var confirm = MessageBox.Show(
            $"A jeni të sigurt që dëshironi të kaloni nga {oldVat}% në {newVat}%?\n\n{mode}\n\nKy veprim nuk kthehet automatikisht prapa.",
            "Vëmendje", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        // The button stays disabled while the await runs, which blocks a second submission;
        // finally turns it back on after success, failure or an exception.
        BtnApply.IsEnabled = false;
        try
        {
            var (success, affected, errorMessage) = await _repository.ApplyAsync(
                oldVat, newVat, RbChangePrice.IsChecked == true);

            if (!success)
            {
                MessageBox.Show(errorMessage, "Ndërrimi i TVSH-së", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            MessageBox.Show($"Ndërrimi i normës së TVSH-së u krye me sukses për {affected:N0} artikuj.",
                "Ndërrimi i TVSH-së", MessageBoxButton.OK, MessageBoxImage.Information);

            // Clearing the declarations makes the user confirm the fiscal printer steps again
            // before any later change.
            ChkZReport.IsChecked = false;
            ChkFiscalClear.IsChecked = false;
            CmbFromVat.SelectedIndex = -1;
            CmbToVat.SelectedIndex = -1;
        }
        finally
        {
            BtnApply.IsEnabled = true;
        }
    }
}
