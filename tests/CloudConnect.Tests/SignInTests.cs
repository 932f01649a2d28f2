using CloudConnect.Utility;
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
            Assert.Equal("0", server.NewAAA().requestToken());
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
            using (StubServer aux = new StubServer("aux-secret"))
            {
                AAA aaa = aux.NewAAA();
                Assert.Equal("508", aaa.requestToken());
                Assert.NotEqual("", AAA.apiInfo.url508_ID);
                Assert.Contains("validateid=" + AAA.apiInfo.url508_ID, AAA.apiInfo.url508);
                aaa.userAuxPassword = "aux-secret";
                aaa.userAuxID = AAA.apiInfo.url508_ID;
                Assert.Equal("0", aaa.requestToken());
            }
        }

        [Fact]
        public void UnreachablePortalGivesMinus999()
        {
            AAA aaa = server.NewAAA();
            AAA.apiInfo.servicePortalURL = "https://localhost:" + StubServer.FreePort();
            Assert.Equal("-999", aaa.requestToken());
        }

        [Fact]
        public void ReleasedTokenIsRefused()
        {
            AAA aaa = server.NewAAA();
            Assert.Equal("0", aaa.requestToken());
            Assert.True(aaa.releaseToken());
            Assert.Equal("", new webUpload { userID = StubServer.User }.getCurrentFileID("root", "any"));
            Assert.Equal("", AAA.apiInfo.tokenString);
        }
    }
}
