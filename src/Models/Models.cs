/*
 * Plain data shapes filled by Dapper from SQLite rows and by callers: machine agents, backup runs
 * and their states, configurations with schedule, files and email preferences, activity rows,
 * feature names and the login ticket.
 */
using System;
using System.Collections.Generic;
using Dorrevio.Net.Models.BackupsAndRestores;

namespace Dorrevio.Net.Models
{
    public enum AgentStatus { Active, Online, Offline, Inactive }

    public enum AgentErrorCode { None, BackupFailedUserRequested }

    public class MachineAgent
    {
        public int MachineAgentId { get; set; }
        public string AccountId { get; set; }
        public string MachineName { get; set; }
        public string AgentKey { get; set; }
        public string Status { get; set; }
        public bool IsDeleted { get; set; }
    }
}

namespace Dorrevio.Net.Models.Backups
{
    public class Backup
    {
        /// <summary>
        /// Numbering starts at 1: BackupScheduled 1, BackupManuallyStarted 2, Queued 3,
        /// BackupPreparingDestination 4, BackupInProgress 5, Completed 6, Failed 7,
        /// MissedBackupRecorded 8. States are compared as stored numbers, so reordering them
        /// changes the meaning of existing rows.
        /// </summary>
        public enum BackupState { BackupScheduled = 1, BackupManuallyStarted, Queued, BackupPreparingDestination, BackupInProgress, Completed, Failed, MissedBackupRecorded }

        public int BackupId { get; set; }
        public int BackupConfigurationId { get; set; }
        /// <summary>
        /// Filled from the configuration by the backup query; it is not a Backup column.
        /// </summary>
        public string AccountId { get; set; }
        /// <summary>
        /// Holds the machine name text from the join, not an agent object.
        /// </summary>
        public string SourceMachine { get; set; }
        public string Datacenter { get; set; }
        public BackupState CurrentState { get; set; }
        public DateTime StateChangeTime { get; set; }
        /// <summary>
        /// Null until a report gives the start. The missed-backup check then uses StateChangeTime
        /// instead.
        /// </summary>
        public DateTime? StartedTime { get; set; }
        public DateTime? EndedTime { get; set; }
        public long BytesBackedUp { get; set; }
        public long BytesSearched { get; set; }
        public long FilesBackedUp { get; set; }
        public long FilesSearched { get; set; }
        public long SnapshotId { get; set; }
        public int ErrorCount { get; set; }
        public string ReasonCode { get; set; }
        public string Diagnostics { get; set; }
    }

    public class BackupConfiguration
    {
        public int BackupConfigurationId { get; set; }
        public string AccountId { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// The UTC creation time. The missed-backup check ignores schedule times before it.
        /// </summary>
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// Filled by the join with MachineAgent. On create, only its MachineAgentId is stored.
        /// </summary>
        public MachineAgent SourceMachine { get; set; }
    }

    public class BackupConfigurationSchedule
    {
        public int BackupConfigurationScheduleId { get; set; }
        public int BackupConfigurationId { get; set; }
        /// <summary>
        /// Compared as the exact text "Daily" or "Weekly" by the missed-backup check.
        /// </summary>
        public string Frequency { get; set; }
        /// <summary>
        /// Only weekly schedules use this.
        /// </summary>
        public DayOfWeek? DayOfWeek { get; set; }
        /// <summary>
        /// Local time of day read with TimeSpan.Parse, for example "09:30".
        /// </summary>
        public string StartTimeLocal { get; set; }
        /// <summary>
        /// A system time zone id passed to TimeZoneInfo.FindSystemTimeZoneById.
        /// </summary>
        public string TimeZoneId { get; set; }
        /// <summary>
        /// Not written by the schedule insert or update. GetActiveBackupConfigurationScheduleTime
        /// fills it.
        /// </summary>
        public DateTime? StartTimeUtc { get; set; }
    }

    public class EmailPreferences
    {
        public int BackupConfigurationId { get; set; }
        public string EmailAddress { get; set; }
        public bool NotifyOnSuccess { get; set; }
        public bool NotifyOnFailure { get; set; }
    }

    public class BackupConfigurationDetails
    {
        public BackupConfiguration Config { get; set; }
        public BackupConfigurationSchedule Schedule { get; set; }
        public List<BackupRestoreFile> Inclusions { get; set; }
        public List<BackupRestoreFile> Exclusions { get; set; }
        public EmailPreferences EmailPreferences { get; set; }
    }
}

namespace Dorrevio.Net.Models.BackupsAndRestores
{
    public class BackupRestoreFile
    {
        public int BackupConfigurationId { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Inclusions and exclusions share one table, told apart by this flag.
        /// </summary>
        public bool IsExcluded { get; set; }
    }
}

namespace Dorrevio.Net.Models.Activity
{
    public class ActivityItem
    {
        public int BackupId { get; set; }
        public int BackupConfigurationId { get; set; }
        public Backups.Backup.BackupState CurrentState { get; set; }
        public DateTime StateChangeTime { get; set; }
    }
}

namespace Dorrevio.Net.Models.Security
{
    /// <summary>
    /// Identity roles become features only when they match one of these names exactly.
    /// </summary>
    public enum FEATURE { VIEW_MISSED_BACKUPS, TRACK_MISSED_BACKUPS }
}

namespace Dorrevio.Net.Models.Security.Authentication
{
    public class LoginTicketData
    {
        public string AuthToken { get; set; }
        public string UserName { get; set; }
        public string AccountId { get; set; }
        /// <summary>
        /// Feature names joined with commas.
        /// </summary>
        public string Features { get; set; }
        public bool IsRacker { get; set; }
        public bool IsActive { get; set; }
        public DateTime ExpirationTime { get; set; }
        /// <summary>
        /// Checks only expiry against the current UTC time. The ticket query already filters on
        /// IsActive.
        /// </summary>
        public bool IsAuthenticated => ExpirationTime > DateTime.UtcNow;
    }
}
