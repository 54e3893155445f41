/*
 * Creates backup configurations for alice's account and reads them back. Listings by account and
 * by machine are checked, as are refusals and deletion. Browsing is tested through agents that the
 * stub does or does not know, with a real temporary directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Xunit;
using static Dorrevio.Tests.ApiFixture;

namespace Dorrevio.Tests
{
    [Collection("api")]
    public class BackupConfigurationTests
    {
        private readonly ApiFixture _api;

        public BackupConfigurationTests(ApiFixture api) { _api = api; }

        [Fact]
        public async Task CreateStoresTheConfigurationAndReadsItBack()
        {
            var client = await _api.SignIn();
            var agentId = _api.AddAgent("Active", "create-key");
            var id = await CreateConfig(client, agentId);

            var config = await Json(client.GetAsync($"v1.0/backup-configuration/{id}"));
            Assert.True(config.GetProperty("isActive").GetBoolean());
            // The null inclusion from CreateConfig comes back as an empty string, and "%2Fdata"
            // keeps its encoding.
            Assert.Equal("[{\"filePathEncoded\":\"%2Fdata\"},{\"filePathEncoded\":\"\"}]", config.GetProperty("inclusions").GetRawText());
            // The start time is stored in UTC. For an offset of −5 hours, 02:30 minus −05:00 gives
            // 07:30. The offset is taken for the current date, because it changes with daylight
            // saving.
            var offset = TimeZoneInfo.FindSystemTimeZoneById("America/Chicago").GetUtcOffset(DateTime.UtcNow);
            Assert.Equal(new TimeSpan(2, 30, 0) - offset, config.GetProperty("startTimeUtc").GetDateTime().TimeOfDay);

            Assert.True(Lists(await Json(client.GetAsync("v1.0/backup-configuration")), id));
            // Bob signs into another account, so his listing must not contain alice's
            // configuration.
            Assert.False(Lists(await Json((await _api.SignIn("bob")).GetAsync("v1.0/backup-configuration")), id));
            Assert.True(Lists(await Json(client.GetAsync($"v1.0/backup-configuration/system/{agentId}")), id));
            Assert.Equal("[{\"name\":\"orders\"},{\"name\":\"customers\"}]", await client.GetStringAsync($"v1.0/backup-configuration/databases/{id}"));
            // Id 0 gives an empty list, while an id that does not exist gives NOT_FOUND.
            Assert.Equal("[]", await client.GetStringAsync("v1.0/backup-configuration/databases/0"));
            Assert.Equal((HttpStatusCode.NotFound, "NOT_FOUND"), await Answer(client.GetAsync("v1.0/backup-configuration/databases/99999")));
        }

        [Fact]
        public async Task CreateRefusesADeletedMachineAndMissingFields()
        {
            var client = await _api.SignIn();
            var deleted = client.PostAsJsonAsync("v1.0/backup-configuration", new { name = "x", machineAgentId = _api.AddAgent("Active", "deleted-key", true), inclusions = new object[0] });
            Assert.Equal((HttpStatusCode.BadRequest, "MACHINE_DELETED"), await Answer(deleted));
            var missing = await Json(client.PostAsJsonAsync("v1.0/backup-configuration", new { machineAgentId = 1 }));
            // Validation reports both missing required fields at once, keyed by property name.
            // They are sorted here because their order is not fixed.
            Assert.Equal(new[] { "Inclusions", "Name" }, missing.EnumerateObject().Select(p => p.Name).OrderBy(n => n));
        }

        [Fact]
        public async Task UpdateEnableAndDeleteChangeTheStoredConfiguration()
        {
            var client = await _api.SignIn();
            var id = await CreateConfig(client, _api.AddAgent("Active", "update-key"));
            var update = client.PutAsJsonAsync($"v1.0/backup-configuration/{id}", new
            {
                name = "weekly", isActive = true, startTimeLocal = "03:00", timeZoneId = "UTC", inclusions = new[] { new { filePathEncoded = "%2Fhome" } }
            });
            Assert.Equal(HttpStatusCode.OK, await Status(update));
            var config = await Json(client.GetAsync($"v1.0/backup-configuration/{id}"));
            // With timeZoneId "UTC", 03:00 local time stays 03 hours UTC.
            Assert.Equal(("weekly", "%2Fhome", 3), (config.GetProperty("name").GetString(), config.GetProperty("inclusions")[0].GetProperty("filePathEncoded").GetString(), config.GetProperty("startTimeUtc").GetDateTime().Hour));
            Assert.False((await Json(client.PostAsync($"v1.0/backup-configuration/enable/{id}", Form(("Enable", "false"))))).GetProperty("isActive").GetBoolean());

            await client.DeleteAsync($"v1.0/backup-configuration/{id}");
            Assert.Equal((HttpStatusCode.NotFound, "NOT_FOUND"), await Answer(client.GetAsync($"v1.0/backup-configuration/{id}")));
            // After deletion, enabling the configuration fails with 404 just as reading it does.
            Assert.Equal(HttpStatusCode.NotFound, await Status(client.PostAsync($"v1.0/backup-configuration/enable/{id}", Form(("Enable", "true")))));
            Assert.False(Lists(await Json(client.GetAsync("v1.0/backup-configuration")), id));
        }

        [Fact]
        public async Task BrowseListsTheDirectoryThroughAnActiveAgent()
        {
            var client = await _api.SignIn();
            var active = _api.AddAgent("Active", "agent-key-1").ToString();
            // Starting a scheduled backup gives a backup id to use as EntityId.
            var backupId = (await Json(client.PutAsJsonAsync("v1.0/backup/startscheduled", new { backupConfigurationId = await CreateConfig(client, int.Parse(active)) }))).ToString();
            var directory = Directory.CreateTempSubdirectory();
            File.WriteAllText(Path.Combine(directory.FullName, "a.txt"), "a");

            // The pattern is percent-encoded. The stub lists that real directory, which holds only
            // a.txt.
            var entries = await Json(client.PostAsync("v1.0/backup-configuration/browse", Form(("MachineAgentId", active), ("EntityId", backupId), ("Pattern", Uri.EscapeDataString(directory.FullName)))));
            Assert.Equal("a.txt", entries.EnumerateArray().Single().GetProperty("name").GetString());
            // An agent whose status is "Online" rather than "Active" cannot browse.
            var offline = client.PostAsync("v1.0/backup-configuration/browse", Form(("MachineAgentId", _api.AddAgent("Online", "browse-key").ToString()), ("EntityId", backupId)));
            Assert.Equal((HttpStatusCode.BadRequest, "BACKUP_CANNOT_START"), await Answer(offline));
            // Naming a different source datacenter makes the browse request fail.
            var otherDatacenter = client.PostAsync("v1.0/backup-configuration/browse", Form(("MachineAgentId", active), ("EntityId", backupId), ("SourceDatacenter", "ORD")));
            Assert.Equal(HttpStatusCode.BadRequest, await Status(otherDatacenter));
            directory.Delete(true);
        }
    }
}
