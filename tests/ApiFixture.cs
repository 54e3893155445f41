/*
 * Gives every test in the "api" collection one shared set-up. That set-up is one stub server and
 * one program instance on one SQLite file, so rows written by one test are visible to the next.
 * The program's connection string and all three server entries are replaced in memory with the
 * stub's address. Helpers sign in, run raw SQL against the same file, insert agents, create
 * configurations and unwrap responses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Dorrevio.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Dorrevio.Tests
{
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture> { }

    // The stand-in on a loopback port, and the program on a temporary SQLite file pointed at it.
    public class ApiFixture : IDisposable
    {
        private readonly string _database = Path.Combine(Path.GetTempPath(), $"dorrevio-test-{Guid.NewGuid():N}.db");
        /// <summary>
        /// Port 0 lets the operating system pick a free port.
        /// </summary>
        private readonly WebApplication _stubs = StubServer.Build("http://127.0.0.1:0");
        private readonly WebApplicationFactory<api.Program> _factory;

        public ApiFixture()
        {
            // The port is only known once the server has started, so the start must come before
            // Urls is read.
            _stubs.StartAsync().GetAwaiter().GetResult();
            var stubUrl = _stubs.Urls.First();
            _factory = new WebApplicationFactory<api.Program>().WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:Dorrevio"] = $"Data Source={_database}",
                ["Servers:Identity"] = stubUrl,
                ["Servers:CloudDBaaS"] = stubUrl,
                ["Servers:Agent"] = stubUrl
            })));
        }

        public HttpClient Client() => _factory.CreateClient();

        public HttpClient Stubs() => new HttpClient { BaseAddress = new Uri(_stubs.Urls.First()) };

        /// <summary>
        /// Uses the fixture convention that each user's password is the username followed by
        /// "-pass". The token from the ticket goes into the header the program reads on later
        /// calls.
        /// </summary>
        public async Task<HttpClient> SignIn(string username = "alice")
        {
            var client = Client();
            var ticket = await Json(client.PostAsJsonAsync("v1.0/auth/appuser", new { username, password = username + "-pass" }));
            client.DefaultRequestHeaders.Add("X-Auth-Token", ticket.GetProperty("authToken").GetString());
            return client;
        }

        /// <summary>
        /// Opens its own connection to the same file the program uses. Tests also call it with
        /// UPDATE statements, whose result they do not read.
        /// </summary>
        public T Sql<T>(string sql, object param = null)
        {
            using (var connection = new SqliteConnection($"Data Source={_database}"))
            {
                return connection.ExecuteScalar<T>(sql, param);
            }
        }

        /// <summary>
        /// Agents are inserted directly for account 1001, the account alice signs into. RETURNING
        /// hands back the new id.
        /// </summary>
        public int AddAgent(string status, string agentKey, bool isDeleted = false) =>
            Sql<int>("INSERT INTO MachineAgent (AccountId, MachineName, AgentKey, Status, IsDeleted) VALUES ('1001', 'db-host-1', @agentKey, @status, @isDeleted) RETURNING MachineAgentId", new { status, agentKey, isDeleted });

        public static async Task<int> CreateConfig(HttpClient client, int machineAgentId, string startTimeLocal = "02:30", string timeZoneId = "America/Chicago") =>
            (await Json(client.PostAsJsonAsync("v1.0/backup-configuration", new
            {
                name = "nightly", machineAgentId, frequency = "Daily", startTimeLocal, timeZoneId, emailAddress = "ops@example.com",
                inclusions = new[] { new { filePathEncoded = "%2Fdata" }, new { filePathEncoded = (string)null } }
            }))).GetProperty("backupConfigurationId").GetInt32();

        public static async Task<JsonElement> Json(Task<HttpResponseMessage> response) => await (await response).Content.ReadFromJsonAsync<JsonElement>();

        /// <summary>
        /// Awaiting the same task twice gives the same response both times, so the status and the
        /// body come from one request.
        /// </summary>
        public static async Task<(HttpStatusCode, string)> Answer(Task<HttpResponseMessage> response) => ((await response).StatusCode, await (await response).Content.ReadAsStringAsync());

        public static async Task<HttpStatusCode> Status(Task<HttpResponseMessage> response) => (await response).StatusCode;

        public static bool Lists(JsonElement list, int id, string property = "backupConfigurationId") => list.EnumerateArray().Any(e => e.GetProperty(property).GetInt32() == id);

        public static FormUrlEncodedContent Form(params (string, string)[] fields) => new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));

        /// <summary>
        /// The program goes first, then the stub. Clearing the pools closes pooled connections that
        /// still hold the database file, so it can be deleted.
        /// </summary>
        public void Dispose()
        {
            _factory.Dispose();
            _stubs.DisposeAsync().AsTask().GetAwaiter().GetResult();
            SqliteConnection.ClearAllPools();
            File.Delete(_database);
        }
    }
}
