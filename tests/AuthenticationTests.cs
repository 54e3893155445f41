/*
 * Signs in through each of the three routes (app user, racker and SSO token) against the stub
 * identity server. Each test checks a good sign-in, a wrong credential (401) and a missing field
 * (400). It then checks that a ticket stops working once it expires or after logout.
 */
using System.Net;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Xunit;
using static Dorrevio.Tests.ApiFixture;

namespace Dorrevio.Tests
{
    [Collection("api")]
    public class AuthenticationTests
    {
        private readonly ApiFixture _api;

        public AuthenticationTests(ApiFixture api) { _api = api; }

        [Fact]
        public async Task AppUserSignsInWithTheRolesThatNameFeatures()
        {
            var client = _api.Client();
            var ticket = await Json(client.PostAsJsonAsync("v1.0/auth/appuser", new { username = "alice", password = "alice-pass" }));
            Assert.Equal("1001", ticket.GetProperty("accountId").GetString());
            // Alice's roles come back as the ticket's features, in this order.
            Assert.Equal("[\"VIEW_MISSED_BACKUPS\",\"TRACK_MISSED_BACKUPS\"]", ticket.GetProperty("features").GetRawText());
            Assert.Equal(HttpStatusCode.Unauthorized, await Status(client.PostAsJsonAsync("v1.0/auth/appuser", new { username = "alice", password = "x" })));
            Assert.Equal(HttpStatusCode.BadRequest, await Status(client.PostAsJsonAsync("v1.0/auth/appuser", new { username = "alice" })));
        }

        [Fact]
        public async Task RackerSignsInForTheImpersonatedAccount()
        {
            var client = _api.Client();
            var ticket = await Json(client.PostAsJsonAsync("v1.0/auth/racker", new { username = "racker", password = "racker-pass", impersonateAccountId = "1002" }));
            // The ticket takes the impersonated account, not the racker's own, and is marked as a
            // racker.
            Assert.Equal(("1002", true), (ticket.GetProperty("accountId").GetString(), ticket.GetProperty("isRacker").GetBoolean()));
            Assert.Equal(HttpStatusCode.Unauthorized, await Status(client.PostAsJsonAsync("v1.0/auth/racker", new { username = "racker", password = "x", impersonateAccountId = "1002" })));
            Assert.Equal(HttpStatusCode.BadRequest, await Status(client.PostAsJsonAsync("v1.0/auth/racker", new { username = "racker", password = "racker-pass" })));
        }

        [Fact]
        public async Task SsoAcceptsOnlyATokenTheIdentityServerIssued()
        {
            // Obtains a token straight from the stub, so that the program has to look it up there.
            // A token the stub never issued is refused.
            var issued = await Json(_api.Stubs().PostAsJsonAsync("identity/tokens", new { username = "bob", password = "bob-pass" }));
            var client = _api.Client();
            var ticket = await Json(client.PostAsJsonAsync("v1.0/auth/sso", new { token = issued.GetProperty("token").GetString() }));
            Assert.Equal("1002", ticket.GetProperty("accountId").GetString());
            Assert.Equal(HttpStatusCode.Unauthorized, await Status(client.PostAsJsonAsync("v1.0/auth/sso", new { token = "never-issued" })));
            Assert.Equal(HttpStatusCode.BadRequest, await Status(client.PostAsJsonAsync("v1.0/auth/sso", new { })));
        }

        [Fact]
        public async Task IsAuthenticatedTellsLiveFromExpiredAndUnknownTickets()
        {
            var client = await _api.SignIn();
            Assert.Equal("true", await client.GetStringAsync("v1.0/auth/isauthenticated"));
            // Backdates the stored ticket in the database the program reads, so the ticket expires
            // without any wait.
            _api.Sql<int>("UPDATE LoginTicket SET ExpirationTime = '2000-01-01' WHERE AuthToken = @token", new { token = string.Concat(client.DefaultRequestHeaders.GetValues("X-Auth-Token")) });
            // An expired ticket still gets 200 with "false" here. By contrast, a protected
            // endpoint answers 401, and so does this one when no header is sent.
            Assert.Equal("false", await client.GetStringAsync("v1.0/auth/isauthenticated"));
            Assert.Equal(HttpStatusCode.Unauthorized, await Status(client.GetAsync("v1.0/backup-configuration")));
            Assert.Equal(HttpStatusCode.Unauthorized, await Status(_api.Client().GetAsync("v1.0/auth/isauthenticated")));
        }

        [Fact]
        public async Task LogoutEndsTheTicket()
        {
            var client = await _api.SignIn("bob");
            // After logout the same header is refused everywhere, including the check that
            // answered "true" before.
            Assert.Equal((HttpStatusCode.OK, "true"), await Answer(client.PostAsync("v1.0/auth/logout", null)));
            Assert.Equal(HttpStatusCode.Unauthorized, await Status(client.GetAsync("v1.0/auth/isauthenticated")));
            Assert.Equal(HttpStatusCode.Unauthorized, await Status(client.GetAsync("v1.0/backup/availableforrestore")));
        }
    }
}
