/*
 * Checks that Login puts a new UserSession in Current instead of changing the old one, so a
 * reference taken earlier keeps its operator and login state, while Logout leaves a logged-out
 * Current.
 */
using Bribefen.Application.Session;

namespace Bribefen.Tests.Application;

public class UserSessionTests
{
    [Fact]
    public void Login_swaps_in_a_new_session_and_an_old_reference_keeps_its_operator()
    {
        UserSession.Login(7, "Arta", 2, "Dyqani 2", 1, "999");
        var before = UserSession.Current;

        UserSession.Login(9, "Besa", 3, "Dyqani 3", 2);

        Assert.Equal("Arta", before.Emri);
        Assert.Equal(7, before.OperatoriID);
        Assert.Equal(9, UserSession.Current.OperatoriID);
        Assert.Equal(3, UserSession.Current.DyqaniID);
        // Login called without its last argument leaves PasiQvalido as an empty string.
        Assert.Equal("", UserSession.Current.PasiQvalido);

        UserSession.Logout();
        Assert.False(UserSession.Current.IsLoggedIn);
        Assert.True(before.IsLoggedIn);
    }
}
