/*
 * xUnit tests of AAA sign-in and sign-out against the StubServer service. A good sign-in fills in
 * the token and relay URLs, and a wrong password gives 2. An auxiliary password takes a second
 * round after 508, an unreachable portal gives -999, and released tokens are refused. AAA.apiInfo
 * is static and shared, so each test takes a fresh AAA from server.NewAAA() and then sets only
 * what it changes.
 */
using CloudConnect.Utility;
using Microsoft.Win32;
using Xunit;

namespace CloudConnect.Tests
{
    public class SignInTests : IClassFixture<StubServer>
    {
        readonly StubServer server;

        public SignInTests(StubServer server)
        {
            this.server = server;
        }

        [Fact]
        public void SignInGivesTokenAndRelays()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\OfficeAddin"))
            {
                // Passing false stops DeleteValue from throwing when UseProxy is already absent.
                key.DeleteValue("UseProxy", false);
            }
            AAA aaa = server.NewAAA();
            Assert.Equal("0", aaa.requestToken());
            // no proxy setting yet: the system's
            Assert.Equal("A", aaa.enableProxy);
            Assert.NotEqual("", AAA.apiInfo.tokenString);
            Assert.Equal(server.Url, AAA.apiInfo.webRelayURL);
            Assert.Equal(server.Url, AAA.apiInfo.infoRelayURL);
        }

        [Fact]
        public void WrongPasswordGives2AndNoToken()
        {
            AAA aaa = server.NewAAA();
            // the gateway known: with none, the portal's status 2 leaves AAA's own fixed
            // fallback gateway, which can't be reached here
            AAA.apiInfo.serviceGatewayURL = server.Url;
            AAA.apiInfo.userPassword = "wrong";
            Assert.Equal("2", aaa.requestToken());
            Assert.Equal("", AAA.apiInfo.tokenString);
        }

        [Fact]
        public void AuxPasswordRound()
        {
            // A second server whose sign-in also asks for an auxiliary password; it is disposed at
            // the end of the block.
            using (StubServer aux = new StubServer("aux-secret"))
            {
                AAA aaa = aux.NewAAA();
                // The first round has no aux password, so it gives 508 with a validate ID that
                // also appears in the returned URL.
                Assert.Equal("508", aaa.requestToken());
                Assert.NotEqual("", AAA.apiInfo.url508_ID);
                Assert.Contains("validateid=" + AAA.apiInfo.url508_ID, AAA.apiInfo.url508);
                aaa.userAuxPassword = "aux-secret";
                // The second round sends the password together with that ID, and the service
                // accepts it because the password matches.
                aaa.userAuxID = AAA.apiInfo.url508_ID;
                Assert.Equal("0", aaa.requestToken());
            }
        }

        [Fact]
        public void UnreachablePortalGivesMinus999()
        {
            AAA aaa = server.NewAAA();
            // A free port with nothing listening, so the first request fails and requestToken
            // gives -999.
            AAA.apiInfo.servicePortalURL = "https://localhost:" + StubServer.FreePort();
            Assert.Equal("-999", aaa.requestToken());
        }

        [Fact]
        public void ReleasedTokenIsRefused()
        {
            AAA aaa = server.NewAAA();
            // Used only to probe whether the current tokenString is still accepted.
            webUpload find = new webUpload { userID = StubServer.User };
            Assert.Equal("0", aaa.requestToken());
            string first = AAA.apiInfo.tokenString;
            // the previous token, sent at the next sign-in and released at sign-out
            aaa.lastTokenString = first;
            Assert.Equal("0", aaa.requestToken());
            string second = AAA.apiInfo.tokenString;
            Assert.True(aaa.releaseToken());
            find.getCurrentFileID("root", "any");
            // The second token still works, so tokenString is kept.
            Assert.Equal(second, AAA.apiInfo.tokenString);
            AAA.apiInfo.tokenString = first;
            find.getCurrentFileID("root", "any");
            // The first token was released at sign-out, so the lookup is refused and tokenString
            // is cleared.
            Assert.Equal("", AAA.apiInfo.tokenString);

            AAA.apiInfo.tokenString = second;
            aaa.lastTokenString = "";
            Assert.True(aaa.releaseToken());
            // With no previous token named, the release leaves the service with no valid token, so
            // the lookup returns an empty string and tokenString is cleared again.
            Assert.Equal("", find.getCurrentFileID("root", "any"));
            Assert.Equal("", AAA.apiInfo.tokenString);
        }
    }
}
