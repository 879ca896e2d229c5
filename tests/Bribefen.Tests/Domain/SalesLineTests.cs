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
        Assert.Equal(17.1m, Math.Round(line.VleraPaTvsh, 4));
        Assert.Equal(3.1m, Math.Round(line.MazhaVlera, 4));  // 17.10 − 2 × 7
    }

    [Fact]
    public void The_net_unit_price_is_rounded_to_four_places_like_the_parked_sale_sql()
    {
        var line = new KasaLinjaShitjes { Sasia = 3, Cmimi = 1m, Rabati = 33.333m };
        Assert.Equal(0.6667m, line.CmimiMeRabat);
        Assert.Equal(2.0001m, line.Total);
    }

    [Fact]
    public void Editing_a_line_notifies_the_grid_so_its_computed_values_refresh()
    {
        var line = new KasaLinjaShitjes { Sasia = 1, Cmimi = 5 };
        var raised = 0;
        line.PropertyChanged += (_, e) => { if (string.IsNullOrEmpty(e.PropertyName)) raised++; };
        line.Sasia = 2;
        line.Rabati = 10;
        Assert.Equal(2, raised);
        Assert.Equal(9m, line.Total);
    }

    [Fact]
    public void A_ledger_entry_opens_a_document_only_when_stored_and_numbered()
    {
        Assert.False(new LedgerEntry { Id = 0, NrFatures = 5 }.HasInvoice); // opening balance row
        Assert.False(new LedgerEntry { Id = 3, NrFatures = 0 }.HasInvoice);
        Assert.True(new LedgerEntry { Id = 3, NrFatures = 5 }.HasInvoice);
    }

    [Fact]
    public void A_store_price_line_is_changed_until_accepted()
    {
        var line = new StorePriceLine { Price = 2m, OriginalPrice = 2m };
        Assert.False(line.IsChanged);
        line.Price = 2.5m;
        Assert.True(line.IsChanged);
        line.AcceptChanges();
        Assert.False(line.IsChanged);
    }
}
