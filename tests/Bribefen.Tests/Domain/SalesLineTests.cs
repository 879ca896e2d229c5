/*
 * Checks the derived amounts of a sale line: two discounts applied one after the other to the unit
 * price, the VAT share taken out of a VAT-inclusive total, and the margin over quantity times
 * BAZA.
 */
using Bribefen.Domain.Models;

namespace Bribefen.Tests.Domain;

public class SalesLineTests
{
    [Fact]
    public void Discounts_compound_and_the_vat_share_comes_out_of_the_vat_inclusive_total()
    {
        var line = new KasaLinjaShitjes { Sasia = 2, Cmimi = 11.80m, Rabati = 10, ExtraRabati = 5, TVSH = 18, BAZA = 7 };

        Assert.Equal(10.089m, line.CmimiMeRabat);          // 11.80 × 0.90 × 0.95
        Assert.Equal(20.178m, line.Total);
        Assert.Equal(line.Total, line.VleraMeTvsh);
        Assert.Equal(3.078m, Math.Round(line.TVSHVlera, 4)); // 20.178 × 18 / 118
        // 17.1 is the total less its VAT share: 20.178 − 3.078.
        Assert.Equal(17.1m, Math.Round(line.VleraPaTvsh, 4));
        Assert.Equal(3.1m, Math.Round(line.MazhaVlera, 4));  // 17.10 − 2 × 7

        // The net unit price is rounded to four places, as the parked-sale SQL does.
        Assert.Equal(0.6667m, new KasaLinjaShitjes { Cmimi = 1m, Rabati = 33.333m }.CmimiMeRabat);
    }
}
