using System.Windows;
using Bribefen.Domain.Models;

namespace Bribefen.WPF.Views.Cmimorja;

/// <summary>The price-list history of one product, read only.</summary>
public partial class PriceHistoryWindow : Window
{
    public PriceHistoryWindow(string title, List<PriceHistoryRow> rows)
    {
        InitializeComponent();
        Title = title;
        GridRows.ItemsSource = rows;
    }
}
