/*
 * Defines the shapes the API takes in and sends back, and explicit conversions between them and
 * the model types. Incoming view models carry validation attributes that model binding checks
 * before any conversion runs. A conversion copies only the fields it names, so data crosses in
 * pieces. One configuration view model is split into three models: configuration, schedule and
 * email preferences. Details are rebuilt from the plain configuration conversion plus the lists
 * and settings. The backup view models nest, and each constructor adds its own fields after the
 * base constructor's.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.ExternalAPIs.Gallerel.Credentials;
using Dorrevio.Net.Models.Activity;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.ViewModels.BackupsAndRestores;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>
    /// BackupActionRequestViewModel checks its Action string against these names, so a request with
    /// "PAUSE" fails validation.
    /// </summary>
    public enum BackupAction { START, STOP }

    public class LoginTicketDataViewModel
    {
        public string AuthToken { get; set; }
        public string UserName { get; set; }
        public string AccountId { get; set; }
        public bool IsRacker { get; set; }
        public DateTime ExpirationTime { get; set; }
        public string[] Features { get; set; }

        /// <summary>
        /// Features arrives as one comma-separated string and leaves as an array, with empty pieces
        /// dropped: "A,,B" becomes ["A","B"]. A null Features throws.
        /// </summary>
        public static explicit operator LoginTicketDataViewModel(LoginTicketData ticket) => new LoginTicketDataViewModel
        {
            AuthToken = ticket.AuthToken,
            UserName = ticket.UserName,
            AccountId = ticket.AccountId,
            IsRacker = ticket.IsRacker,
            ExpirationTime = ticket.ExpirationTime,
            Features = ticket.Features.Split(',', StringSplitOptions.RemoveEmptyEntries)
        };
    }
}

namespace Dorrevio.Net.ViewModels.Authentication
{
    public class AppUserAuthViewModel
    {
        [Required] public string Username { get; set; }
        [Required] public string Password { get; set; }

        public static explicit operator AppUserCredentials(AppUserAuthViewModel auth) => new AppUserCredentials { Username = auth.Username, Password = auth.Password };
    }

    /// <summary>
    /// Inherits both required credentials, so all three fields must be present: a racker request
    /// without ImpersonateAccountId fails validation.
    /// </summary>
    public class RackerAuthViewModel : AppUserAuthViewModel
    {
        [Required] public string ImpersonateAccountId { get; set; }

        public static explicit operator RackerImpersonationRequest(RackerAuthViewModel auth) =>
            new RackerImpersonationRequest { Username = auth.Username, Password = auth.Password, ImpersonateAccountId = auth.ImpersonateAccountId };
    }

    public class SSOCloudAuthViewModel
    {
        [Required] public string Token { get; set; }

        public static explicit operator CloudAuthToken(SSOCloudAuthViewModel auth) => new CloudAuthToken { Token = auth.Token };
    }
}

namespace Dorrevio.Net.ViewModels.BackupsAndRestores
{
    // The path travels percent-encoded.
    public class BackupRestoreFileViewModel
    {
        public string FilePathEncoded { get; set; }

        /// <summary>
        /// Unescaping and escaping are not exact inverses on the text. "%2fdata" becomes "/data" on
        /// the way in and "%2Fdata" on the way back.
        /// </summary>
        public static explicit operator BackupRestoreFile(BackupRestoreFileViewModel file) => new BackupRestoreFile { FilePath = Uri.UnescapeDataString(file.FilePathEncoded) };

        public static explicit operator BackupRestoreFileViewModel(BackupRestoreFile file) => new BackupRestoreFileViewModel { FilePathEncoded = Uri.EscapeDataString(file.FilePath) };
    }
}

namespace Dorrevio.Net.ViewModels.Activity
{
    public class ActivityFeedViewModel
    {
        public int BackupId { get; set; }
        public int BackupConfigurationId { get; set; }
        public string Activity { get; set; }
        public DateTime Time { get; set; }

        /// <summary>
        /// The state leaves as its enum member's name, not its number.
        /// </summary>
        public static explicit operator ActivityFeedViewModel(ActivityItem item) => new ActivityFeedViewModel
        {
            BackupId = item.BackupId,
            BackupConfigurationId = item.BackupConfigurationId,
            Activity = item.CurrentState.ToString(),
            Time = item.StateChangeTime
        };
    }
}

namespace Dorrevio.Net.ViewModels.Backups
{
    public class BackupConfigurationViewModel
    {
        public int BackupConfigurationId { get; set; }
        [Required] public string Name { get; set; }
        public int MachineAgentId { get; set; }
        public string MachineName { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Required only rejects null, so an empty list passes.
        /// </summary>
        [Required] public List<BackupRestoreFileViewModel> Inclusions { get; set; }
        public List<BackupRestoreFileViewModel> Exclusions { get; set; }
        public string Frequency { get; set; }
        public DayOfWeek? DayOfWeek { get; set; }
        public string StartTimeLocal { get; set; }
        public string TimeZoneId { get; set; }
        public DateTime? StartTimeUtc { get; set; }
        public string EmailAddress { get; set; }
        public bool NotifyOnSuccess { get; set; }
        public bool NotifyOnFailure { get; set; }

        /// <summary>
        /// Fills only the identifying fields and IsActive. With no SourceMachine, MachineAgentId is
        /// 0 and MachineName is null. The conversion from details below adds everything else.
        /// </summary>
        public static explicit operator BackupConfigurationViewModel(BackupConfiguration config) => new BackupConfigurationViewModel
        {
            BackupConfigurationId = config.BackupConfigurationId,
            Name = config.Name,
            MachineAgentId = config.SourceMachine?.MachineAgentId ?? 0,
            MachineName = config.SourceMachine?.MachineName,
            IsActive = config.IsActive
        };

        public static explicit operator BackupConfigurationViewModel(BackupConfigurationDetails details)
        {
            var viewModel = (BackupConfigurationViewModel)details.Config;
            // Both lists must be non-null, because Select throws on null. Each path is escaped by
            // the file conversion.
            viewModel.Inclusions = details.Inclusions.Select(f => (BackupRestoreFileViewModel)f).ToList();
            viewModel.Exclusions = details.Exclusions.Select(f => (BackupRestoreFileViewModel)f).ToList();
            // A missing schedule leaves every schedule field null.
            viewModel.Frequency = details.Schedule?.Frequency;
            viewModel.DayOfWeek = details.Schedule?.DayOfWeek;
            viewModel.StartTimeLocal = details.Schedule?.StartTimeLocal;
            viewModel.TimeZoneId = details.Schedule?.TimeZoneId;
            viewModel.StartTimeUtc = details.Schedule?.StartTimeUtc;
            viewModel.EmailAddress = details.EmailPreferences?.EmailAddress;
            // A missing email preference leaves the address null and both notifications off.
            viewModel.NotifyOnSuccess = details.EmailPreferences?.NotifyOnSuccess ?? false;
            viewModel.NotifyOnFailure = details.EmailPreferences?.NotifyOnFailure ?? false;
            return viewModel;
        }

        /// <summary>
        /// Carries only id, name and IsActive. The machine, schedule, email and file lists are not
        /// copied here; schedule and email go through the two conversions below.
        /// </summary>
        public static explicit operator BackupConfiguration(BackupConfigurationViewModel viewModel) =>
            new BackupConfiguration { BackupConfigurationId = viewModel.BackupConfigurationId, Name = viewModel.Name, IsActive = viewModel.IsActive };

        /// <summary>
        /// StartTimeUtc is not copied into the schedule.
        /// </summary>
        public static explicit operator BackupConfigurationSchedule(BackupConfigurationViewModel viewModel) => new BackupConfigurationSchedule
        {
            BackupConfigurationId = viewModel.BackupConfigurationId,
            Frequency = viewModel.Frequency,
            DayOfWeek = viewModel.DayOfWeek,
            StartTimeLocal = viewModel.StartTimeLocal,
            TimeZoneId = viewModel.TimeZoneId
        };

        /// <summary>
        /// Each of the split-out models carries BackupConfigurationId, which ties it back to one
        /// configuration.
        /// </summary>
        public static explicit operator EmailPreferences(BackupConfigurationViewModel viewModel) => new EmailPreferences
        {
            BackupConfigurationId = viewModel.BackupConfigurationId,
            EmailAddress = viewModel.EmailAddress,
            NotifyOnSuccess = viewModel.NotifyOnSuccess,
            NotifyOnFailure = viewModel.NotifyOnFailure
        };
    }

    public class BackupConfigurationEnableViewModel
    {
        public bool Enable { get; set; }
    }

    /// <summary>
    /// Has no validation attributes, so any field may arrive empty or zero.
    /// </summary>
    public class BrowseFilesViewModel
    {
        public int MachineAgentId { get; set; }
        public int EntityId { get; set; }
        public string SourceDatacenter { get; set; }
        public string Pattern { get; set; }
        public string EncryptedPassword { get; set; }
    }

    /// <summary>
    /// The range rejects 0, which is also the value when BackupId is missing from the body.
    /// </summary>
    public class BackupActionViewModel
    {
        [Range(1, int.MaxValue)] public int BackupId { get; set; }
    }

    public class BackupStartActionViewModel
    {
        [Range(1, int.MaxValue)] public int BackupConfigurationId { get; set; }
    }

    public class BackupActionRequestViewModel
    {
        [Required, EnumDataType(typeof(BackupAction))] public string Action { get; set; }
        /// <summary>
        /// Unlike the other ids here, Id has no range check, so 0 passes validation.
        /// </summary>
        public int Id { get; set; }
    }

    public class MissedBackupViewModel
    {
        [Range(1, int.MaxValue)] public int BackupConfigurationId { get; set; }
        public string AccountId { get; set; }
        public DateTime ScheduledTime { get; set; }
    }

    public class BackupReportErrorsViewModel
    {
        public int Count { get; set; }
        public string ReasonCode { get; set; }
        public string Diagnostics { get; set; }
    }

    public class BackupReportViewModel
    {
        public int BackupConfigurationId { get; set; }
        [Range(1, int.MaxValue)] public int BackupId { get; set; }
        /// <summary>
        /// Takes the state as a number, while BackupViewModel sends it back as a name.
        /// </summary>
        public int CurrentState { get; set; }
        public DateTime? StartedTime { get; set; }
        public DateTime? EndedTime { get; set; }
        public long BytesBackedUp { get; set; }
        public long BytesSearched { get; set; }
        public long FilesBackedUp { get; set; }
        public long FilesSearched { get; set; }
        public long SnapshotId { get; set; }
        public string AccountId { get; set; }
        public BackupReportErrorsViewModel Errors { get; set; }
    }

    /// <summary>
    /// A backup view model is built only from a Backup, and there is no parameterless constructor.
    /// </summary>
    public class BackupViewModel
    {
        public BackupViewModel(Backup backup)
        {
            BackupId = backup.BackupId;
            BackupConfigurationId = backup.BackupConfigurationId;
            SourceMachine = backup.SourceMachine;
            // Stored as the enum member's name, for example "BackupInProgress".
            CurrentState = backup.CurrentState.ToString();
            StateChangeTime = backup.StateChangeTime;
            StartedTime = backup.StartedTime;
            EndedTime = backup.EndedTime;
        }

        public int BackupId { get; set; }
        public int BackupConfigurationId { get; set; }
        public string SourceMachine { get; set; }
        public string CurrentState { get; set; }
        public DateTime StateChangeTime { get; set; }
        public DateTime? StartedTime { get; set; }
        public DateTime? EndedTime { get; set; }

        public static explicit operator BackupViewModel(Backup backup) => new BackupViewModel(backup);
    }

    /// <summary>
    /// Each level calls its base constructor first and then copies its own fields.
    /// ShowBackupReportViewModel and RestorableBackupViewModel both build on this one.
    /// </summary>
    public class CompletedBackupViewModel : BackupViewModel
    {
        public CompletedBackupViewModel(Backup backup) : base(backup)
        {
            SnapshotId = backup.SnapshotId;
            BytesBackedUp = backup.BytesBackedUp;
            FilesBackedUp = backup.FilesBackedUp;
        }

        public long SnapshotId { get; set; }
        public long BytesBackedUp { get; set; }
        public long FilesBackedUp { get; set; }

        public static explicit operator CompletedBackupViewModel(Backup backup) => new CompletedBackupViewModel(backup);
    }

    public class RestorableBackupViewModel : CompletedBackupViewModel
    {
        public RestorableBackupViewModel(Backup backup) : base(backup) { Datacenter = backup.Datacenter; }

        public string Datacenter { get; set; }

        public static explicit operator RestorableBackupViewModel(Backup backup) => new RestorableBackupViewModel(backup);
    }

    public class ShowBackupReportViewModel : CompletedBackupViewModel
    {
        public ShowBackupReportViewModel(Backup backup) : base(backup)
        {
            BytesSearched = backup.BytesSearched;
            FilesSearched = backup.FilesSearched;
            // Gathers the three error fields of the Backup into one nested object, the same shape
            // BackupReportViewModel takes in.
            Errors = new BackupReportErrorsViewModel { Count = backup.ErrorCount, ReasonCode = backup.ReasonCode, Diagnostics = backup.Diagnostics };
        }

        public long BytesSearched { get; set; }
        public long FilesSearched { get; set; }
        public BackupReportErrorsViewModel Errors { get; set; }

        public static explicit operator ShowBackupReportViewModel(Backup backup) => new ShowBackupReportViewModel(backup);
    }
}
