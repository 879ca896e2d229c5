namespace Bribefen.WPF.Views.Kasa;

/// <summary>What the parked-sales dialog was closed with: open one sale, or merge the selected ones into the cart.</summary>
public enum ParkedSalesAction
{
    Open,
    Merge
}
