/*
 * Holds one integer and one decimal value, both freely settable, with no validation.
 */
namespace Bribefen.Infrastructure.Repositories;

public sealed class PurchasePaymentInfo
{
    public int Menyra { get; set; }
    public decimal Paguar { get; set; }
}
