// Stand-in for the outside servers: Gallerel Identity, Gallerel Cloud DBaaS V1 and the machine agent service.
// Its users, rackers, instances and agent keys come from data.json; tokens it issues live in memory.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Dorrevio.Stubs
{
    public class StubServer
    {
        public static void Main(string[] args) => Build(args.Length > 0 ? args[0] : "http://127.0.0.1:5100").Run();

        public static WebApplication Build(string url)
        {
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
            var tokens = new ConcurrentDictionary<string, JsonObject>();
            var app = WebApplication.Create();
            app.Urls.Add(url);

            IResult Issue(JsonNode person, string password, string accountId)
            {
                if (person == null || (string)person["password"] != password) return Results.Unauthorized();
                var token = new JsonObject { ["token"] = Guid.NewGuid().ToString("N"), ["userName"] = (string)person["username"], ["accountId"] = accountId, ["roles"] = person["roles"].DeepClone() };
                tokens[(string)token["token"]] = token;
                return Results.Json(token);
            }
            JsonNode Find(string list, string username) => data[list].AsArray().FirstOrDefault(p => (string)p["username"] == username);

            app.MapPost("/identity/tokens", (JsonObject body) =>
            {
                var user = Find("users", (string)body["username"]);
                return Issue(user, (string)body["password"], (string)user?["accountId"]);
            });
            app.MapPost("/identity/racker-tokens", (JsonObject body) =>
                Issue(Find("rackers", (string)body["username"]), (string)body["password"], (string)body["impersonateAccountId"]));
            app.MapGet("/identity/tokens/{token}", (string token) => tokens.TryGetValue(token, out var found) ? Results.Json(found) : Results.NotFound());

            app.MapGet("/v1/instances/{name}/databases", (string name) =>
                data["instances"][name] is JsonArray databases ? Results.Json(databases.Select(d => new { name = (string)d })) : Results.NotFound());

            bool KnownAgent(string key) => data["agentKeys"].AsArray().Any(k => (string)k == key);
            app.MapPost("/agents/{key}/backups/{backupId}/start", (string key, int backupId) => KnownAgent(key) ? Results.Ok() : Results.NotFound());
            app.MapPost("/agents/{key}/browse", (string key, JsonObject body) =>
            {
                var directory = (string)body["pattern"];
                if (!KnownAgent(key) || !Directory.Exists(directory)) return Results.NotFound();
                return Results.Json(new DirectoryInfo(directory).EnumerateFileSystemInfos().OrderBy(e => e.Name)
                    .Select(e => new { name = e.Name, path = e.FullName, isDirectory = e is DirectoryInfo }));
            });
            return app;
        }
    }
}
