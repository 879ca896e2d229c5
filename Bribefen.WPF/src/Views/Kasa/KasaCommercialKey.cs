/*
 * Defines an immutable value whose equality and hash code compare all ten fields together.
 */
namespace Bribefen.WPF.Views.Kasa;

internal readonly record struct KasaCommercialKey(
    int IDN,
    int Njesia,
    decimal Cmimi,
    decimal CmimiShitjes,
    decimal CmimiShumice,
    int Kompleti,
    decimal Rabati,
    decimal ExtraRabati,
    decimal TVSH,
    decimal Baza);
