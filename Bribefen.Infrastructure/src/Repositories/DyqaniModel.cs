/*
 * Carries one record as settable properties, with strings initialised to empty so a new instance
 * holds no null text.
 */
namespace Bribefen.Infrastructure.Repositories;

/// <summary>Një rresht i DYQANET_TBL — dyqani/magazina.</summary>
public class DyqaniModel
{
    public int ID { get; set; }
    public string DYQANI { get; set; } = "";
    public string VENDI { get; set; } = "";
    public string ADRESA { get; set; } = "";
    public bool Statusi { get; set; } = true;
    public bool Projekt { get; set; }
}
