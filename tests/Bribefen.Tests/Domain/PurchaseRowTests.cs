/*
 * Checks HyrjaRow.Recalc on one purchase row: the cost from the base price after two discounts and
 * the expenses, then either the sale price from the margin or the margin from a kept price, with
 * and without VAT.
 */
using Bribefen.Domain.Models;

namespace Bribefen.Tests.Domain;

public class PurchaseRowTests
{
    private static HyrjaRow Row() => new()
    {
        Qmimi_Baze = 100, RABATI = 10, ExRabati = 5, ShpenzimetVarse = 2, TVSH = 18, MAZHA = 20
    };

    [Fact]
    public void Cost_takes_both_discounts_and_the_expenses_and_with_makzim_the_price_follows_the_margin()
    {
        var row = Row();
        row.Transporti = 1;
        // This preset price must be overwritten, because makzim true makes the price follow the
        // margin.
        row.CmimiShitjes = 999;

        HyrjaRow.Recalc(row, inclTVSH: true, tvshPerjashtuar: false, makzim: true, doganaPct: 0, transportPct: 0);

        Assert.Equal(88.21m, row.Kostoja);            // 100 × 0.90 × 0.95 × 1.02 + 1
        Assert.Equal(124.91m, row.CmimiShitjes);      // 88.21 × 1.20 × 1.18 = 124.905…
    }

    [Fact]
    public void Without_makzim_a_set_price_is_kept_and_the_margin_follows()
    {
        var row = Row();
        row.CmimiShitjes = 123.49m;

        HyrjaRow.Recalc(row, inclTVSH: true, tvshPerjashtuar: false, makzim: false, doganaPct: 0, transportPct: 0);

        // 87.21 is 100 × 0.90 × 0.95 × 1.02 with no transport; the margin is then worked back from
        // the kept price: 123.49 / 1.18 / 87.21 ≈ 1.20.
        Assert.Equal(87.21m, row.Kostoja);
        Assert.Equal(123.49m, row.CmimiShitjes);
        Assert.Equal(20.0000m, Math.Round(row.MAZHA, 2));
    }

    [Fact]
    public void A_vat_exempt_entry_prices_without_vat_and_percentages_replace_customs_and_transport()
    {
        var row = Row();
        row.ShpenzimetVarse = 0;
        row.Dogana = 50;

        // The Dogana of 50 set above is dropped: the customs value is recomputed from doganaPct.
        HyrjaRow.Recalc(row, inclTVSH: true, tvshPerjashtuar: true, makzim: true, doganaPct: 10, transportPct: 5);

        Assert.Equal(8.55m, row.Dogana);              // 10 % of 85.50
        Assert.Equal(4.275m, row.Transporti);
        Assert.Equal(98.325m, row.Kostoja);
        Assert.Equal(117.99m, row.CmimiShitjes);      // 98.325 × 1.20, no VAT
    }
}
