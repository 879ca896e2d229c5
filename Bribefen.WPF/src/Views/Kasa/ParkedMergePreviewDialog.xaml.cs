/*
 * Previews duplicate rows before a merge by binding them to a grid and showing a count summary,
 * then confirms through DialogResult.
 */
using System.Collections.Generic;
using System.Windows;

namespace Bribefen.WPF.Views.Kasa;

public partial class ParkedMergePreviewDialog : Window
{
    internal ParkedMergePreviewDialog(IReadOnlyList<KasaMergePreviewRow> duplicates)
    {
        InitializeComponent();
        GridDuplicates.ItemsSource = duplicates;
        TxtSummary.Text = duplicates.Count == 0
            ? "Nuk ka produkte të dyfishta. Rreshtat do të shtohen veçmas."
            : $"{duplicates.Count} produkte do të bashkohen në të njëjtin rresht:";
    }

    /// <summary>
    /// Setting DialogResult to true closes a window opened with ShowDialog and makes that call
    /// return true.
    /// </summary>
    void BtnMerge_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
