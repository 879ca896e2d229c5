/*
 * Checks KasaCartMergeRules: when two sale lines count as the same terms, and which parked lines
 * the preview lists because they join a cart line or other parked lines.
 */
using Bribefen.Domain.Models;
using Bribefen.WPF.Views.Kasa;

namespace Bribefen.Tests.Wpf;

public class KasaCartMergeRulesTests
{
    /// <summary>
    /// Generic so the same helper builds both cart lines and ParkedSaleLine items; barcode and name
    /// follow the id, and only quantity and discount vary.
    /// </summary>
    private static T Line<T>(int idn, decimal qty, decimal rabati = 0) where T : KasaLinjaShitjes, new() =>
        new() { IDN = idn, Barkodi = "B" + idn, Emertimi = "Artikulli " + idn, Sasia = qty, Cmimi = 2, CmimiShitjes = 2, TVSH = 18, Rabati = rabati };

    [Fact]
    public void Lines_merge_only_when_every_term_matches()
    {
        // A different quantity does not stop a merge; a different discount or product does.
        Assert.True(KasaCartMergeRules.SameTerms(Line<KasaLinjaShitjes>(1, 1), Line<KasaLinjaShitjes>(1, 5)));
        Assert.False(KasaCartMergeRules.SameTerms(Line<KasaLinjaShitjes>(1, 1), Line<KasaLinjaShitjes>(1, 1, rabati: 10)));
        Assert.False(KasaCartMergeRules.SameTerms(Line<KasaLinjaShitjes>(1, 1), Line<KasaLinjaShitjes>(2, 1)));
    }

    [Fact]
    public void The_preview_lists_parked_lines_that_join_the_cart_or_each_other()
    {
        var cart = new[] { Line<KasaLinjaShitjes>(1, 2) };
        var parked = new[]
        {
            Line<ParkedSaleLine>(1, 3),             // joins the cart's line
            Line<ParkedSaleLine>(2, 1), Line<ParkedSaleLine>(2, 4), // two parked lines join each other
            Line<ParkedSaleLine>(3, 1),             // stands alone: not listed
            Line<ParkedSaleLine>(1, 1, rabati: 5)   // other discount: a line of its own
        };

        var preview = KasaCartMergeRules.BuildPreview(cart, parked);

        // B3 stands alone and the B1 line with a 5 % discount matches nothing, so only B1 and B2
        // rows appear.
        Assert.Equal(2, preview.Count);
        var first = preview.Single(r => r.Barkodi == "B1");
        // B1: 2 in the cart plus 3 parked gives 5.
        Assert.Equal((2m, 3m, 5m), (first.SasiaAktuale, first.SasiaParkuar, first.SasiaPasBashkimit));
        var second = preview.Single(r => r.Barkodi == "B2");
        // B2 is not in the cart: 0 + (1 + 4) parked gives 5.
        Assert.Equal((0m, 5m, 5m), (second.SasiaAktuale, second.SasiaParkuar, second.SasiaPasBashkimit));
    }
}
