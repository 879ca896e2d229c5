/*
 * Keeps the signed-in operator's details in one static instance, which Login replaces whole and
 * Logout resets to an empty one.
 */
namespace Bribefen.Application.Session;

public sealed class UserSession
{
    public static UserSession Current { get; private set; } = new();

    public int OperatoriID { get; private set; }
    public string Emri { get; private set; } = string.Empty;
    public int DyqaniID { get; private set; }
    public string DyqaniEmri { get; private set; } = string.Empty;
    public int Roli { get; private set; }
    public string PasiQvalido { get; private set; } = string.Empty;

    /// <summary>
    /// A new session has OperatoriID zero, so it reads as logged out.
    /// </summary>
    public bool IsLoggedIn => OperatoriID > 0;
    /// <summary>
    /// Roles are ordered numbers, so role 3 counts as both admin and manager.
    /// </summary>
    public bool IsAdmin => Roli >= 3;
    public bool IsManager => Roli >= 2;

    public static void Login(int operatoriId, string emri,
        int dyqaniId, string dyqaniEmri, int roli, string pasiQvalido = "")
    {
        // A newly built object swaps every field at once rather than one by one.
        Current = new UserSession
        {
            OperatoriID = operatoriId,
            Emri = emri,
            DyqaniID = dyqaniId,
            DyqaniEmri = dyqaniEmri,
            Roli = roli,
            PasiQvalido = pasiQvalido
        };
    }

    public static void Logout()
    {
        Current = new UserSession();
    }
}
