using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        private readonly WebApplication _stubs = StubServer.Build("http://127.0.0.1:0");
        private readonly WebApplicationFactory<api.Program> _factory;

        public ApiFixture()
        {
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

        public async Task<HttpClient> SignIn(string username = "alice")
        {
            var client = Client();
            var ticket = await Json(await client.PostAsJsonAsync("v1.0/auth/appuser", new { username, password = username + "-pass" }));
            client.DefaultRequestHeaders.Add("X-Auth-Token", ticket.GetProperty("authToken").GetString());
            return client;
        }

        public T Sql<T>(string sql, object param = null)
        {
            using (var connection = new SqliteConnection($"Data Source={_database}"))
            {
                return connection.ExecuteScalar<T>(sql, param);
            }
        }

        public int AddAgent(string status, string agentKey, bool isDeleted = false) =>
            Sql<int>("INSERT INTO MachineAgent (AccountId, MachineName, AgentKey, Status, IsDeleted) VALUES ('1001', 'db-host-1', @agentKey, @status, @isDeleted) RETURNING MachineAgentId", new { status, agentKey, isDeleted });

        public static async Task<JsonElement> Json(HttpResponseMessage response) => await response.Content.ReadFromJsonAsync<JsonElement>();

        public static FormUrlEncodedContent Form(params (string, string)[] fields) => new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));

        public void Dispose()
        {
            _factory.Dispose();
            _stubs.DisposeAsync().AsTask().GetAwaiter().GetResult();
            SqliteConnection.ClearAllPools();
            File.Delete(_database);
        }
    }
}
