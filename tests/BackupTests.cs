/*
 * Drives backups through their states over the API. The tests cover scheduled starts, state
 * changes, reports and the activity feed. They also cover missed runs and manual START and STOP
 * requests. The STOP request fails the backup with a user reason. Each START failure is checked by
 * its error code, and each code comes from one cause: an unknown agent key, an offline agent, no
 * machine, a disabled configuration or a deleted one.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Xunit;
using static Dorrevio.Tests.ApiFixture;

namespace Dorrevio.Tests
{
    [Collection("api")]
    public class BackupTests
    {
        private readonly ApiFixture _api;

        public BackupTests(ApiFixture api) { _api = api; }

        private static Task<HttpResponseMessage> StartScheduled(HttpClient client, int backupConfigurationId) => client.PutAsJsonAsync("v1.0/backup/startscheduled", new { backupConfigurationId });

        /// <summary>
        /// Reads the state back as the name the program sends.
        /// </summary>
        private static async Task<string> State(HttpClient client, int backupId) => (await Json(client.GetAsync($"v1.0/backup/{backupId}"))).GetProperty("currentState").GetString();

        [Fact]
        public async Task StateEndpointsMoveTheBackup()
        {
            var client = await _api.SignIn();
            var configId = await CreateConfig(client, _api.AddAgent("Online", "state-key"));
            var backupId = (await Json(StartScheduled(client, configId))).GetInt32();
            Assert.Equal("BackupScheduled", await State(client, backupId));
            // In the last pair, "queued" arrives after the backup is already BackupInProgress. The
            // call still answers 204, but the backup stays in BackupInProgress.
            foreach (var (action, state) in new[] { ("queued", "Queued"), ("preparing", "BackupPreparingDestination"), ("inprogress", "BackupInProgress"), ("queued", "BackupInProgress") })
            {
                Assert.Equal(HttpStatusCode.NoContent, await Status(client.PostAsJsonAsync($"v1.0/backup/{action}", new { backupId })));
                Assert.Equal(state, await State(client, backupId));
            }
            // An empty body leaves backupId at 0, which its range check refuses.
            Assert.Equal(HttpStatusCode.BadRequest, await Status(client.PostAsJsonAsync("v1.0/backup/inprogress", new { })));
            Assert.Equal((HttpStatusCode.NotFound, "BACKUP_NOT_FOUND"), await Answer(client.GetAsync("v1.0/backup/999999")));
            Assert.Equal(HttpStatusCode.NotFound, await Status(StartScheduled(client, 999999)));
            await client.DeleteAsync($"v1.0/backup-configuration/{configId}");
            // A configuration that has been deleted can no longer start scheduled backups.
            Assert.Equal((HttpStatusCode.BadRequest, "BACKUP_DELETED"), await Answer(StartScheduled(client, configId)));
        }

        [Fact]
        public async Task AReportCompletesTheBackupForTheAccountOnce()
        {
            var client = await _api.SignIn();
            var configId = await CreateConfig(client, _api.AddAgent("Online", "report-key"));
            var backupId = (await Json(StartScheduled(client, configId))).GetInt32();
            var report = new { backupConfigurationId = configId, backupId, currentState = 6, startedTime = DateTime.UtcNow.AddHours(-1), endedTime = DateTime.UtcNow, bytesBackedUp = 100, snapshotId = 7 };
            Assert.Equal(HttpStatusCode.NoContent, await Status(client.PutAsJsonAsync("v1.0/backup/report", report)));
            // Sending the same report again gives 409, so a backup accepts only one report.
            Assert.Equal(HttpStatusCode.Conflict, await Status(client.PutAsJsonAsync("v1.0/backup/report", report)));

            Assert.Equal(100, (await Json(client.GetAsync($"v1.0/backup/report/{backupId}"))).GetProperty("bytesBackedUp").GetInt32());
            // Bob belongs to another account and is refused alice's report.
            Assert.Equal(HttpStatusCode.Forbidden, await Status((await _api.SignIn("bob")).GetAsync($"v1.0/backup/report/{backupId}")));
            Assert.Equal(7, (await Json(client.GetAsync($"v1.0/backup/completed/{configId}")))[0].GetProperty("snapshotId").GetInt32());
            Assert.True(Lists(await Json(client.GetAsync("v1.0/backup/availableforrestore")), backupId, "backupId"));

            var newer = (await Json(StartScheduled(client, configId))).GetInt32();
            var activity = await Json(client.GetAsync($"v1.0/backup/activity/{configId}"));
            // The feed lists the newest backup first.
            Assert.Equal(new[] { newer, backupId }, activity.EnumerateArray().Select(a => a.GetProperty("backupId").GetInt32()));
        }

        [Fact]
        public async Task MissedBackupsAreListedUntilRecorded()
        {
            var client = await _api.SignIn();
            // A daily 00:00 UTC schedule makes the expected run fall at midnight UTC.
            var configId = await CreateConfig(client, _api.AddAgent("Online", "missed-key"), "00:00", "UTC");
            // Backdating creation means today's midnight run was due before any backup existed for
            // it, so it is listed as missed.
            _api.Sql<int>("UPDATE BackupConfiguration SET CreatedTime = '2020-01-01' WHERE BackupConfigurationId = @configId", new { configId });
            var missed = (await Json(client.GetAsync("v1.0/backup/missed"))).EnumerateArray().Single(m => m.GetProperty("backupConfigurationId").GetInt32() == configId);
            Assert.Equal(DateTime.UtcNow.Date, missed.GetProperty("scheduledTime").GetDateTime().ToUniversalTime());

            Assert.Equal(HttpStatusCode.NoContent, await Status(client.PutAsJsonAsync("v1.0/backup/missed", missed)));
            // Recording the same missed run twice gives DUPLICATE, and only one Backup row
            // results.
            Assert.Equal((HttpStatusCode.Conflict, "DUPLICATE"), await Answer(client.PutAsJsonAsync("v1.0/backup/missed", missed)));
            Assert.Equal(1, _api.Sql<int>("SELECT COUNT(*) FROM Backup WHERE BackupConfigurationId = @configId", new { configId }));
            Assert.False(Lists(await Json(client.GetAsync("v1.0/backup/missed")), configId));
            var bob = await _api.SignIn("bob");
            // Bob is refused both listing and recording missed backups.
            Assert.Equal(HttpStatusCode.Forbidden, await Status(bob.GetAsync("v1.0/backup/missed")));
            Assert.Equal(HttpStatusCode.Forbidden, await Status(bob.PutAsJsonAsync("v1.0/backup/missed", missed)));
        }

        [Fact]
        public async Task StartAsksTheAgentAndStopFailsTheBackup()
        {
            var client = await _api.SignIn();
            Task<HttpResponseMessage> Act(string action, int id) => client.PostAsync("v1.0/backup/action-requested", Form(("Action", action), ("Id", id.ToString())));
            // The body of a START answer is either the new backup id or an error code, so Start
            // returns the text as it stands.
            async Task<string> Start(int configId) => (await Answer(Act("START", configId))).Item2;

            var configId = await CreateConfig(client, _api.AddAgent("Online", "agent-key-2"));
            var backupId = int.Parse(await Start(configId));
            Assert.Equal("BackupManuallyStarted", await State(client, backupId));
            Assert.Equal(HttpStatusCode.NoContent, await Status(Act("STOP", backupId)));
            Assert.Equal("Failed", await State(client, backupId));
            Assert.Equal("BackupFailedUserRequested", _api.Sql<string>("SELECT ReasonCode FROM Backup WHERE BackupId = @backupId", new { backupId }));

            // Each START failure below is set up with exactly one cause. Here it is an agent key
            // that the stub does not list.
            Assert.Equal("BACKUP_NOT_STARTED", await Start(await CreateConfig(client, _api.AddAgent("Online", "unknown-key"))));
            Assert.Equal("AGENT_OFFLINE", await Start(await CreateConfig(client, _api.AddAgent("Offline", "offline-key"))));
            // Machine agent id 0 refers to no machine.
            Assert.Equal("BACKUP_NOT_STARTED_SYSTEM_NOT_AVBL", await Start(await CreateConfig(client, 0)));
            await client.PostAsync($"v1.0/backup-configuration/enable/{configId}", Form(("Enable", "false")));
            Assert.Equal("BACKUP_NOT_ENABLED", await Start(configId));
            // The configuration is enabled again before deletion, so the next answer comes from
            // the deletion and not from the disabled state.
            await client.PostAsync($"v1.0/backup-configuration/enable/{configId}", Form(("Enable", "true")));
            await client.DeleteAsync($"v1.0/backup-configuration/{configId}");
            Assert.Equal("BACKUP_DELETED", await Start(configId));
            Assert.Equal(HttpStatusCode.NotFound, await Status(Act("STOP", 999999)));
            // "PAUSE" is not a BackupAction name, so validation refuses it.
            Assert.Equal(HttpStatusCode.BadRequest, await Status(Act("PAUSE", backupId)));
        }
    }
}
