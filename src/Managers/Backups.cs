/*
 * Data access for backup configurations and backup runs, using Dapper over SQLite.
 * BackupConfigurationManager stores configurations with their file lists, schedule and email
 * preferences, and ties the project listing and creation to the current project supplied by the
 * authorization manager. BackupManager records runs and their state changes, and reads completed
 * backups. It converts schedule start times between a local time zone and UTC, and finds each
 * daily or weekly schedule whose latest passed time has no backup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels.Backups;
using Microsoft.Data.Sqlite;
using BackupState = Dorrevio.Net.Models.Backups.Backup.BackupState;

namespace Dorrevio.Net.Managers.Backups
{
    public interface IBackupConfigurationManager
    {
        IEnumerable<BackupConfiguration> GetBackupConfigurationForCurrentProject();
        IEnumerable<BackupConfiguration> GetBackupConfigurationsForMachineAgent(int machineAgentId);
        BackupConfigurationDetails GetBackupConfiguration(int backupConfigurationId);
        int CreateBackupConfiguration(BackupConfiguration config);
        void UpdateBackupConfiguration(BackupConfiguration config);
        void UpdateActive(int backupConfigurationId, bool isActive);
        void DeleteBackupConfiguration(int backupConfigurationId);
        void SetBackupConfigurationFiles(int backupConfigurationId, IEnumerable<BackupRestoreFile> inclusions, IEnumerable<BackupRestoreFile> exclusions);
        int CreateBackupConfigurationSchedule(BackupConfigurationSchedule schedule);
        void UpdateBackupConfigurationSchedule(BackupConfigurationSchedule schedule);
        void InsertUpdateEmailPreferences(EmailPreferences preferences);
    }

    public class BackupConfigurationManager : IBackupConfigurationManager
    {
        /// <summary>
        /// Supplies the current project's account id, which comes from the request's login ticket.
        /// </summary>
        private readonly IAuthorizationManager _authorizationManager;

        public BackupConfigurationManager(IAuthorizationManager authorizationManager)
        {
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// The where text is appended to the SQL as given, so callers pass fixed fragments and bind
        /// every value through param. Each row's machine columns are mapped into SourceMachine on
        /// the configuration.
        /// </summary>
        private static List<BackupConfiguration> Query(SqliteConnection connection, string where, object param) =>
            connection.Query<BackupConfiguration, MachineAgent, BackupConfiguration>(
                "SELECT c.*, m.* FROM BackupConfiguration c LEFT JOIN MachineAgent m ON m.MachineAgentId = c.MachineAgentId WHERE " + where,
                (config, machine) => { config.SourceMachine = machine; return config; }, param, splitOn: "MachineAgentId").ToList();

        /// <summary>
        /// Runs one statement on its own connection and returns the affected row count. When param
        /// is a list, Dapper runs the statement once per item.
        /// </summary>
        private static int Execute(string sql, object param) => DorrevioUtil.WithConnection(c => c.Execute(sql, param));

        /// <summary>
        /// Without a ticket, accountId is null, and SQL's "= NULL" matches no row, so the list is
        /// empty.
        /// </summary>
        public IEnumerable<BackupConfiguration> GetBackupConfigurationForCurrentProject() =>
            DorrevioUtil.WithConnection(c => Query(c, "c.AccountId = @accountId AND c.IsDeleted = 0", new { accountId = _authorizationManager.GetCurrentProject() }));

        /// <summary>
        /// Unlike the project listing, this applies no account filter and also returns soft-deleted
        /// configurations.
        /// </summary>
        public IEnumerable<BackupConfiguration> GetBackupConfigurationsForMachineAgent(int machineAgentId) =>
            DorrevioUtil.WithConnection(c => Query(c, "c.MachineAgentId = @machineAgentId", new { machineAgentId }));

        /// <summary>
        /// All reads share one connection. The result is null when no configuration has the id, and
        /// soft-deleted configurations are still returned. The file rows are split into Inclusions
        /// and Exclusions by IsExcluded. Schedule and EmailPreferences are null when no such row
        /// exists.
        /// </summary>
        public BackupConfigurationDetails GetBackupConfiguration(int backupConfigurationId) => DorrevioUtil.WithConnection(c =>
        {
            var param = new { backupConfigurationId };
            var config = Query(c, "c.BackupConfigurationId = @backupConfigurationId", param).FirstOrDefault();
            if (config == null) return null;
            var files = c.Query<BackupRestoreFile>("SELECT * FROM BackupConfigurationFile WHERE BackupConfigurationId = @backupConfigurationId", param).ToList();
            return new BackupConfigurationDetails
            {
                Config = config,
                Schedule = c.QueryFirstOrDefault<BackupConfigurationSchedule>("SELECT * FROM BackupConfigurationSchedule WHERE BackupConfigurationId = @backupConfigurationId", param),
                Inclusions = files.Where(f => !f.IsExcluded).ToList(),
                Exclusions = files.Where(f => f.IsExcluded).ToList(),
                EmailPreferences = c.QueryFirstOrDefault<EmailPreferences>("SELECT * FROM EmailPreferences WHERE BackupConfigurationId = @backupConfigurationId", param)
            };
        });

        /// <summary>
        /// RETURNING gives back the new BackupConfigurationId. The account comes from the current
        /// project, not from the passed config, and IsDeleted starts at 0. A config without a
        /// SourceMachine stores a null MachineAgentId.
        /// </summary>
        public int CreateBackupConfiguration(BackupConfiguration config) => DorrevioUtil.WithConnection(c => c.ExecuteScalar<int>(
            "INSERT INTO BackupConfiguration (AccountId, MachineAgentId, Name, IsActive, IsDeleted, CreatedTime) VALUES (@AccountId, @MachineAgentId, @Name, @IsActive, 0, @CreatedTime) RETURNING BackupConfigurationId",
            new { AccountId = _authorizationManager.GetCurrentProject(), config.SourceMachine?.MachineAgentId, config.Name, config.IsActive, CreatedTime = DateTime.UtcNow }));

        /// <summary>
        /// Only the name and active flag change; the account, machine and creation time are left as
        /// they were.
        /// </summary>
        public void UpdateBackupConfiguration(BackupConfiguration config) =>
            Execute("UPDATE BackupConfiguration SET Name = @Name, IsActive = @IsActive WHERE BackupConfigurationId = @BackupConfigurationId", config);

        public void UpdateActive(int backupConfigurationId, bool isActive) =>
            Execute("UPDATE BackupConfiguration SET IsActive = @isActive WHERE BackupConfigurationId = @backupConfigurationId", new { backupConfigurationId, isActive });

        /// <summary>
        /// Soft delete: the row stays but drops out of the project listing and the missed-backup
        /// check. Its files, schedule and preferences rows stay too.
        /// </summary>
        public void DeleteBackupConfiguration(int backupConfigurationId) =>
            Execute("UPDATE BackupConfiguration SET IsDeleted = 1 WHERE BackupConfigurationId = @backupConfigurationId", new { backupConfigurationId });

        /// <summary>
        /// Replaces the whole file list: existing rows are deleted first, then inclusions are
        /// inserted followed by exclusions. Null exclusions count as empty, while inclusions must
        /// not be null.
        /// </summary>
        public void SetBackupConfigurationFiles(int backupConfigurationId, IEnumerable<BackupRestoreFile> inclusions, IEnumerable<BackupRestoreFile> exclusions)
        {
            Execute("DELETE FROM BackupConfigurationFile WHERE BackupConfigurationId = @backupConfigurationId", new { backupConfigurationId });
            var files = inclusions.Select(f => new { backupConfigurationId, f.FilePath, IsExcluded = false })
                .Concat((exclusions ?? Enumerable.Empty<BackupRestoreFile>()).Select(f => new { backupConfigurationId, f.FilePath, IsExcluded = true }));
            // ToList hands Dapper a list, so the insert runs once per file. With no files, nothing
            // is inserted.
            Execute("INSERT INTO BackupConfigurationFile (BackupConfigurationId, FilePath, IsExcluded) VALUES (@backupConfigurationId, @FilePath, @IsExcluded)", files.ToList());
        }

        /// <summary>
        /// Returns the new schedule's id through RETURNING.
        /// </summary>
        public int CreateBackupConfigurationSchedule(BackupConfigurationSchedule schedule) => DorrevioUtil.WithConnection(c => c.ExecuteScalar<int>(
            "INSERT INTO BackupConfigurationSchedule (BackupConfigurationId, Frequency, DayOfWeek, StartTimeLocal, TimeZoneId) VALUES (@BackupConfigurationId, @Frequency, @DayOfWeek, @StartTimeLocal, @TimeZoneId) RETURNING BackupConfigurationScheduleId", schedule));

        /// <summary>
        /// Rows are matched by BackupConfigurationId, not by schedule id, so every schedule row of
        /// that configuration gets these values.
        /// </summary>
        public void UpdateBackupConfigurationSchedule(BackupConfigurationSchedule schedule) =>
            Execute("UPDATE BackupConfigurationSchedule SET Frequency = @Frequency, DayOfWeek = @DayOfWeek, StartTimeLocal = @StartTimeLocal, TimeZoneId = @TimeZoneId WHERE BackupConfigurationId = @BackupConfigurationId", schedule);

        /// <summary>
        /// INSERT OR REPLACE deletes any row that clashes on a unique or primary key and inserts
        /// this one. One call therefore serves for both creating and changing preferences.
        /// </summary>
        public void InsertUpdateEmailPreferences(EmailPreferences preferences) =>
            Execute("INSERT OR REPLACE INTO EmailPreferences (BackupConfigurationId, EmailAddress, NotifyOnSuccess, NotifyOnFailure) VALUES (@BackupConfigurationId, @EmailAddress, @NotifyOnSuccess, @NotifyOnFailure)", preferences);
    }

    /// <summary>
    /// Reads and writes backup runs, and works out schedule times and missed backups.
    /// </summary>
    public class BackupManager
    {
        /// <summary>
        /// Selects backup columns plus the configuration's AccountId and the machine's name as
        /// SourceMachine. The inner join drops backups whose configuration row is gone. The
        /// constant ends in WHERE so callers append a condition.
        /// </summary>
        private const string SelectBackup = "SELECT b.*, c.AccountId, m.MachineName AS SourceMachine FROM Backup b JOIN BackupConfiguration c ON c.BackupConfigurationId = b.BackupConfigurationId LEFT JOIN MachineAgent m ON m.MachineAgentId = c.MachineAgentId WHERE ";
        private readonly IAuthorizationManager _authorizationManager;

        public BackupManager(IAuthorizationManager authorizationManager)
        {
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// Runs the backup SELECT on a fresh connection with the caller's condition.
        /// </summary>
        private static List<Backup> Query(string where, object param) => DorrevioUtil.WithConnection(c => c.Query<Backup>(SelectBackup + where, param).ToList());

        private List<Backup> QueryCompleted(string where, object param = null)
        {
            var parameters = new DynamicParameters(param);
            parameters.AddDynamicParams(new { accountId = _authorizationManager.GetCurrentProject(), completed = BackupState.Completed });
            return Query("b.CurrentState = @completed AND " + where, parameters);
        }

        private static int Execute(string sql, object param) => DorrevioUtil.WithConnection(c => c.Execute(sql, param));

        // The UTC time of the schedule's local start time on the given local date.
        private static DateTime ScheduledUtc(BackupConfigurationSchedule schedule, DateTime localDate) =>
            TimeZoneInfo.ConvertTimeToUtc(localDate + TimeSpan.Parse(schedule.StartTimeLocal), TimeZoneInfo.FindSystemTimeZoneById(schedule.TimeZoneId));

        /// <summary>
        /// Gives the calendar date in the schedule's zone at a UTC instant. For example, 02:00 UTC
        /// in a zone at UTC-5 is 21:00 the previous local day, so the result is the previous day.
        /// </summary>
        private static DateTime LocalDate(BackupConfigurationSchedule schedule, DateTime utc) =>
            TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById(schedule.TimeZoneId)).Date;

        /// <summary>
        /// Sets StartTimeUtc to the start time on the local date at utcNow, even if that time has
        /// already passed. Example: start 01:00 in a zone at UTC+2 with utcNow 23:30 UTC. The local
        /// date is the next day, so StartTimeUtc is 23:00 UTC on the same UTC day. A null schedule
        /// returns null, and a missing start time or zone leaves StartTimeUtc untouched. The same
        /// object is changed and returned.
        /// </summary>
        public BackupConfigurationSchedule GetActiveBackupConfigurationScheduleTime(BackupConfigurationSchedule schedule, DateTime utcNow)
        {
            if (schedule?.StartTimeLocal != null && schedule.TimeZoneId != null)
            {
                schedule.StartTimeUtc = ScheduledUtc(schedule, LocalDate(schedule, utcNow));
            }
            return schedule;
        }

        /// <summary>
        /// Finds a backup by id in any account and datacenter.
        /// </summary>
        public Backup GetBackup(int backupId) => Query("b.BackupId = @backupId", new { backupId }).FirstOrDefault();

        public Backup GetBackup(int backupId, string datacenter) => Query("b.BackupId = @backupId AND b.Datacenter = @datacenter", new { backupId, datacenter }).FirstOrDefault();

        /// <summary>
        /// Lists completed backups of the current project's configurations. With no ticket,
        /// accountId is null and nothing matches.
        /// </summary>
        public IEnumerable<Backup> GetBackupsAvailableForRestore() => QueryCompleted("c.AccountId = @accountId");

        /// <summary>
        /// Returns null unless the backup is completed and belongs to the current project.
        /// </summary>
        public Backup GetCompletedBackupReport(int backupId) => QueryCompleted("c.AccountId = @accountId AND b.BackupId = @backupId", new { backupId }).FirstOrDefault();

        public IEnumerable<Backup> GetCompletedBackups(int backupConfigurationId) => QueryCompleted("b.BackupConfigurationId = @backupConfigurationId", new { backupConfigurationId });

        /// <summary>
        /// Returns null when the configuration does not exist or has no machine agent, because the
        /// join is inner.
        /// </summary>
        public string GetAgentKeyForBackupConfiguration(int backupConfigurationId) => DorrevioUtil.WithConnection(c => c.ExecuteScalar<string>(
            "SELECT m.AgentKey FROM BackupConfiguration c JOIN MachineAgent m ON m.MachineAgentId = c.MachineAgentId WHERE c.BackupConfigurationId = @backupConfigurationId", new { backupConfigurationId }));

        /// <summary>
        /// Records a new run at the current UTC time, tagged with the datacenter reported by
        /// GetWhereAmI, and returns its BackupId.
        /// </summary>
        public int InsertBackup(int backupConfigurationId, BackupState state) => DorrevioUtil.WithConnection(c => c.ExecuteScalar<int>(
            "INSERT INTO Backup (BackupConfigurationId, CurrentState, StateChangeTime, Datacenter) VALUES (@backupConfigurationId, @state, @now, @datacenter) RETURNING BackupId",
            new { backupConfigurationId, state, now = DateTime.UtcNow, datacenter = DorrevioUtil.GetWhereAmI() }));

        /// <summary>
        /// Sets the state and change time no matter what the current state is.
        /// </summary>
        public void UpdateBackupState(int backupId, BackupState state) =>
            Execute("UPDATE Backup SET CurrentState = @state, StateChangeTime = @now WHERE BackupId = @backupId", new { backupId, state, now = DateTime.UtcNow });

        // Only a backup that has not started yet is moved to the queue.
        public void UpdateQueuedBackupState(int backupId, BackupState state) =>
            Execute("UPDATE Backup SET CurrentState = @state, StateChangeTime = @now WHERE BackupId = @backupId AND CurrentState IN @notStarted",
                new { backupId, state, now = DateTime.UtcNow, notStarted = new[] { (int)BackupState.BackupScheduled, (int)BackupState.BackupManuallyStarted } });

        /// <summary>
        /// A report is a duplicate when a backup of the same configuration already holds the
        /// reported state and start time; the BackupId is not compared. A null StartedTime never
        /// matches, because "= NULL" is never true.
        /// </summary>
        public bool IsDuplicateReport(BackupReportViewModel report) => DorrevioUtil.WithConnection(c => c.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM Backup WHERE BackupConfigurationId = @BackupConfigurationId AND CurrentState = @CurrentState AND StartedTime = @StartedTime", report)) > 0;

        /// <summary>
        /// Copies the report's state, times, counters, snapshot and error details onto the row.
        /// ErrorCount is the number of Errors, or 0 when Errors is null; in that case ReasonCode
        /// and Diagnostics are stored as null.
        /// </summary>
        public void CompleteBackup(BackupReportViewModel report) =>
            Execute("UPDATE Backup SET CurrentState = @CurrentState, StateChangeTime = @now, StartedTime = @StartedTime, EndedTime = @EndedTime, BytesBackedUp = @BytesBackedUp, BytesSearched = @BytesSearched, " +
                "FilesBackedUp = @FilesBackedUp, FilesSearched = @FilesSearched, SnapshotId = @SnapshotId, ErrorCount = @ErrorCount, ReasonCode = @ReasonCode, Diagnostics = @Diagnostics WHERE BackupId = @BackupId",
                new { report.BackupId, report.CurrentState, now = DateTime.UtcNow, report.StartedTime, report.EndedTime, report.BytesBackedUp, report.BytesSearched, report.FilesBackedUp, report.FilesSearched, report.SnapshotId,
                    ErrorCount = report.Errors?.Count ?? 0, report.Errors?.ReasonCode, report.Errors?.Diagnostics });

        /// <summary>
        /// Stopping stores the report exactly as completion does, so the final state is whatever
        /// the report carries.
        /// </summary>
        public void StopBackup(BackupReportViewModel report) => CompleteBackup(report);

        // For each active daily or weekly schedule: its latest time that has passed since the configuration was created, when no backup stands at or after it.
        public List<MissedBackupViewModel> GetMissedBackups() => DorrevioUtil.WithConnection(c =>
        {
            // A single now is used for every schedule, so all are checked against the same
            // instant.
            var now = DateTime.UtcNow;
            var missed = new List<MissedBackupViewModel>();
            // Only active, undeleted configurations with a start time and zone are loaded, plus a
            // weekday for weekly ones. This guarantees the walk back below ends.
            var schedules = c.Query<BackupConfigurationSchedule, BackupConfiguration, (BackupConfigurationSchedule, BackupConfiguration)>(
                "SELECT s.*, c.* FROM BackupConfigurationSchedule s JOIN BackupConfiguration c ON c.BackupConfigurationId = s.BackupConfigurationId " +
                "WHERE c.IsActive = 1 AND c.IsDeleted = 0 AND s.StartTimeLocal IS NOT NULL AND s.TimeZoneId IS NOT NULL AND (s.Frequency = 'Daily' OR (s.Frequency = 'Weekly' AND s.DayOfWeek IS NOT NULL))",
                (schedule, config) => (schedule, config), splitOn: "BackupConfigurationId");
            foreach (var (schedule, config) in schedules)
            {
                var date = LocalDate(schedule, now);
                // Steps back one local day at a time until the date is the scheduled weekday and
                // its start time has passed. Example: weekly Monday 09:00 with local now Wednesday
                // 10:00 steps to Tuesday, then Monday, whose 09:00 has passed. For daily 18:00 at
                // local 10:00, today's 18:00 is still ahead, so yesterday is used.
                while ((schedule.Frequency == "Weekly" && date.DayOfWeek != schedule.DayOfWeek) || ScheduledUtc(schedule, date) > now)
                {
                    date = date.AddDays(-1);
                }
                var scheduled = ScheduledUtc(schedule, date);
                // Schedule times before the configuration was created are ignored. A backup counts
                // if its start time is at or after the scheduled time, or its state-change time
                // when it never started.
                if (scheduled >= config.CreatedTime && c.ExecuteScalar<int>("SELECT COUNT(*) FROM Backup WHERE BackupConfigurationId = @BackupConfigurationId AND COALESCE(StartedTime, StateChangeTime) >= @scheduled",
                    new { config.BackupConfigurationId, scheduled }) == 0)
                {
                    missed.Add(new MissedBackupViewModel { BackupConfigurationId = config.BackupConfigurationId, AccountId = config.AccountId, ScheduledTime = scheduled });
                }
            }
            // Returns an empty list when every schedule has a backup.
            return missed;
        });
    }
}
