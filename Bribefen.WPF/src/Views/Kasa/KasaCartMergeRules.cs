/*
 * Previews how parked sale lines would merge into the current cart. Lines count as the same item
 * only when their whole commercial key matches: product, unit, every price, kit, discounts, tax
 * and base. BuildPreview sums quantities per key on both sides and lists only keys that would
 * combine, sorted by name.
 */
using Bribefen.Domain.Models;

namespace Bribefen.WPF.Views.Kasa;

internal sealed class KasaMergePreviewRow
{
    public string Barkodi { get; init; } = string.Empty;
    public string Emertimi { get; init; } = string.Empty;
    public decimal SasiaAktuale { get; init; }
    public decimal SasiaParkuar { get; init; }
    public decimal SasiaPasBashkimit { get; init; }
}

internal static class KasaCartMergeRules
{
    public static KasaCommercialKey Key(KasaLinjaShitjes line)
        => new(line.IDN, line.Njesia, line.Cmimi, line.CmimiShitjes,
            line.CmimiShumice, line.Kompleti, line.Rabati, line.ExtraRabati,
            line.TVSH, line.BAZA);

    public static bool SameTerms(KasaLinjaShitjes current, KasaLinjaShitjes source)
        => Key(current) == Key(source);

    public static List<KasaMergePreviewRow> BuildPreview(
        IEnumerable<KasaLinjaShitjes> currentLines,
        IEnumerable<ParkedSaleLine> parkedLines)
    {
        var current = currentLines
            .GroupBy(Key)
            .ToDictionary(group => group.Key, group => group.Sum(line => line.Sasia));

        // A parked key is listed if the cart already holds it or two or more parked lines share
        // it; e.g. cart 2 plus parked 3 and 1 gives 2, 4, 6, while a lone unmatched parked line is
        // left out.
        return parkedLines
            .GroupBy(Key)
            .Where(group => current.ContainsKey(group.Key) || group.Count() > 1)
            .Select(group =>
            {
                var first = group.First();
                // Zero when only parked lines carry the key.
                var currentQty = current.GetValueOrDefault(group.Key);
                var parkedQty = group.Sum(item => item.Sasia);
                return new KasaMergePreviewRow
                {
                    Barkodi = first.Barkodi,
                    Emertimi = first.Emertimi,
                    SasiaAktuale = currentQty,
                    SasiaParkuar = parkedQty,
                    SasiaPasBashkimit = currentQty + parkedQty
                };
            })
            .OrderBy(row => row.Emertimi)
            .ToList();
    }
}
