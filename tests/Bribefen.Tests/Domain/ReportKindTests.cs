using Bribefen.Domain.Models;

namespace Bribefen.Tests.Domain;

public class ReportKindTests
{
    // The factory's names are declared from ShpenzimetPo on; it tells them apart in one if chain,
    // so two of them on one value would leave a layout unreachable.
    private static readonly string[] FactoryNames = typeof(ReportKind)
        .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
        .OrderBy(f => f.MetadataToken).Select(f => f.Name)
        .SkipWhile(n => n != nameof(ReportKind.ShpenzimetPo)).ToArray();

    [Fact]
    public void Each_factory_layout_has_a_value_of_its_own_and_reaches_a_repository_report()
    {
        Assert.Equal(42, FactoryNames.Length);
        var values = FactoryNames.Select(Enum.Parse<ReportKind>).ToList();
        Assert.Equal(values.Count, values.Distinct().Count());
        Assert.All(values.Where(v => v != ReportKind.ShpenzimetPo), v => Assert.True(v <= ReportKind.VatSummary));
        Assert.Equal(ReportKind.SalesByPayment, ReportKind.Payments);
        Assert.Equal(ReportKind.StockMissing, ReportKind.StokuMinimal);
    }
}
