/*
 * Drives an EngineHarness through its routes to check a first start. The database file and a
 * default administrator user must exist, and under an invalid licence the status route answers
 * while other routes get 403. The bootstrap, login, state and logout flow must work, and repeated
 * wrong passwords must lock login. Each test builds and disposes its own harness, so no state
 * carries from one test to the next.
 */
using System.IO;
using Belrevex.Core;
using Xunit;

// D1/E1/E2/E3: a fresh engine opens, the licence gate refuses, and behind it login and state work.
public class StartTests
{
    [Fact]
    public void FreshEngineOpensAndWritesItsDefaultState()
    {
        using (var e = new EngineHarness())
        {
            Assert.True(File.Exists(Path.Combine(e.Root, "Data", "belvator.db")));
            Assert.Contains(e.App.State.Arr("users").Objs(), u => u.Str("username") == "admin" && u.Str("role") == "Yönetici");
        }
    }

    [Fact]
    public void LicenceGateAnswersInvalidStatusAndRefusesOtherRoutes()
    {
        using (var e = new EngineHarness())
        {
            // The status route is the one the gate still answers: 200, with license.valid false,
            // while /api/state gets 403 carrying the same licence object.
            JObj st = e.Full("GET", "/api/license/status");
            Assert.Equal(200L, st.Int("_status"));
            Assert.False(st.Obj("license").Bool("valid"));
            JObj refused = e.Full("GET", "/api/state");
            Assert.Equal(403L, refused.Int("_status"));
            Assert.False(refused.Obj("license").Bool("valid"));
        }
    }

    [Fact]
    public void BootstrapLoginStateAndLogout()
    {
        using (var e = new EngineHarness())
        {
            JObj boot = e.Api("GET", "/api/auth/bootstrap");
            Assert.True(boot.Bool("hasUsers"));
            string token = e.Login();
            JObj state = e.Api("GET", "/api/state", null, token);
            Assert.True(state.Bool("ok"), state.Str("error"));
            Assert.NotNull(state.Obj("state"));
            Assert.True(e.Api("POST", "/api/auth/logout", new JObj(), token).Bool("ok"));
            // After logout the same token is no longer accepted; the test pins the status the
            // engine gives for that, 500.
            Assert.Equal(500L, e.Api("GET", "/api/state", null, token).Int("_status"));
        }
    }

    [Fact]
    public void WrongPasswordIsRefusedAndTheFifthFailureLocksLogin()
    {
        using (var e = new EngineHarness())
        {
            string last = "";
            // Only the fifth reply's error is kept. It must still be the ordinary wrong-password
            // text, while the next attempt is refused with the lockout text even though it uses
            // another password.
            for (int i = 0; i < 5; i++) last = e.Api("POST", "/api/auth/login", U.O("username", "admin", "password", "yanlis")).Str("error");
            Assert.Contains("hatalı", last);
            JObj locked = e.Api("POST", "/api/auth/login", U.O("username", "admin", "password", "1"));
            Assert.False(locked.Bool("ok"));
            Assert.Contains("Çok fazla", locked.Str("error"));
        }
    }
}
