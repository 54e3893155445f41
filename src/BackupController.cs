/*
 * Exposes HTTP endpoints under v1.0/backup for creating backup runs, moving them through states,
 * recording their reports and reading them back. Every action requires a valid login ticket, and
 * the missed-backup endpoints also require a specific authorized feature. A run is created either
 * by startscheduled or by a manual START request; each inserts a row and returns the new backup
 * ID. The queued, preparing, inprogress and report endpoints then refer to that ID. Endpoints that
 * change state validate the model first, answering 204 on success or 400 with the joined
 * model-state messages.
 */
using api.Results;
using log4net;
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using API.Controllers;
using Dorrevio.Net.Managers.Activity;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Activity;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Services.Attributes;
using Dorrevio.Net.Services.Errors;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.ViewModels.Activity;
using Dorrevio.Net.ViewModels.Backups;
using ObjectResult = api.Results.ObjectResult;

namespace api.Controllers
{
    [ApiController]
    [Route("v1.0/backup")]
    public class BackupController : DorrevioControllerBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BackupController));
        /// <summary>
        /// Built in the constructor from the authorization manager rather than injected, so each
        /// controller instance gets its own manager.
        /// </summary>
        private readonly Dorrevio.Net.Managers.Backups.BackupManager _backupManager;
        private readonly IBackupConfigurationManager _backupConfigurationManager;
        private readonly IAgentManager _agentManager;
        private readonly IActivityManager _activityManager;

        public BackupController(
            IAuthorizationManager authorizationManager,
            IBackupConfigurationManager backupConfigurationManager,
            IAgentManager agentManager,
            IActivityManager activityManager)
        {
            _backupManager = new Dorrevio.Net.Managers.Backups.BackupManager(authorizationManager);
            _backupConfigurationManager = backupConfigurationManager;
            _agentManager = agentManager;
            _activityManager = activityManager;
        }

        /// <summary>
        /// Accepts a post from API to update the state in the database.
        /// </summary>
        [HttpPost("inprogress")]
        [RequiresValidLoginTicket(true)]
        public ActionResult InProgress(BackupActionViewModel backupAction)
        {
            // ScopeLog is disposed when the action leaves the using block, including on every
            // early return.
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // Moves the run to BackupInProgress by its ID and replies 204 with no body.
                    _backupManager.UpdateBackupState(backupAction.BackupId, Backup.BackupState.BackupInProgress);
                    return NoContent();
                }
                // Joins every model-state error that has a non-null message with commas, so errors
                // "A" and "B" become "A,B".
                var message = string.Join(",", ViewData.ModelState.SelectMany(x => x.Value.Errors.Where(error => error.ErrorMessage != null).Select(error => error.ErrorMessage)).ToArray());
                return Return400WithValidationMessages(message);
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet("availableforrestore")]
        public ActionResult GetBackupsAvailableForRestore()
        {
            using (new ScopeLog())
            {
                // Each manager result is converted with an explicit cast, and ToList builds the
                // full list before the response is written.
                var results = _backupManager.GetBackupsAvailableForRestore().Select(x => (RestorableBackupViewModel)x).ToList();

                return new ObjectResult(results);
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet("report/{backupId}")]
        public ActionResult GetCompletedBackupReport(int backupId)
        {
            using (new ScopeLog())
            {
                var results = _backupManager.GetCompletedBackupReport(backupId);
                // A null report from the manager is answered with 403 and APIErrors.FORBIDDEN, not
                // with 404.
                return results != null ? new ObjectResult((ShowBackupReportViewModel)results) : StatusCode(403, APIErrors.FORBIDDEN);
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet("completed/{backupConfigurationId}")]
        public ActionResult GetCompletedBackups(int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                return new ObjectResult(_backupManager.GetCompletedBackups(backupConfigurationId).Select(x => (CompletedBackupViewModel)x).ToList());
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpPut("report")]
        public ActionResult AddBackupReport(BackupReportViewModel viewModel)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // The duplicate check runs before completion, and a duplicate gets a bare 409
                    // with no body, whereas the missed-backup endpoint sends APIErrors.DUPLICATE.
                    if (_backupManager.IsDuplicateReport(viewModel))
                    {
                        return Conflict();
                    }
                    _backupManager.CompleteBackup(viewModel);
                    return NoContent();
                }
                var message = string.Join(",", ViewData.ModelState.SelectMany(x => x.Value.Errors.Where(error => error.ErrorMessage != null).Select(error => error.ErrorMessage)).ToArray());
                return Return400WithValidationMessages(message);
            }
        }

        [RequiresValidLoginTicket(true)]
        [RequiresAuthorizedFeature(FEATURE.VIEW_MISSED_BACKUPS)]
        [HttpGet("missed")]
        public ActionResult GetMissedBackups()
        {
            using (new ScopeLog())
            {
                // Returned as the manager produced it, with no view-model conversion.
                var missedBackups = _backupManager.GetMissedBackups();
                return new ObjectResult(missedBackups);
            }
        }

        [RequiresValidLoginTicket(true)]
        [RequiresAuthorizedFeature(FEATURE.TRACK_MISSED_BACKUPS)]
        [HttpPut("missed")]
        public ActionResult ReportMissedBackup(MissedBackupViewModel missedBackup)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // A missed run is recorded as a report in state MissedBackupRecorded whose
                    // start and end are both the scheduled time, giving it zero duration; BackupId
                    // is not set yet.
                    var updateToMissed = new BackupReportViewModel
                    {
                        BackupConfigurationId = missedBackup.BackupConfigurationId,
                        CurrentState = (int)Backup.BackupState.MissedBackupRecorded,
                        StartedTime = missedBackup.ScheduledTime,
                        EndedTime = missedBackup.ScheduledTime,
                        AccountId = missedBackup.AccountId
                    };

                    // The check runs before any insert, so a repeated missed report adds no backup
                    // row.
                    if (_backupManager.IsDuplicateReport(updateToMissed))
                    {
                        return StatusCode(409, APIErrors.DUPLICATE);
                    }

                    // The insert must come first because it yields the ID that CompleteBackup then
                    // uses for the report.
                    updateToMissed.BackupId = _backupManager.InsertBackup(missedBackup.BackupConfigurationId, Backup.BackupState.MissedBackupRecorded);
                    _backupManager.CompleteBackup(updateToMissed);
                    return NoContent();
                }
                var message = string.Join(",", ViewData.ModelState.SelectMany(x => x.Value.Errors.Where(error => error.ErrorMessage != null).Select(error => error.ErrorMessage)).ToArray());
                return Return400WithValidationMessages(message);
            }
        }

        /// <summary>
        /// Accepts a put from API to update the state in the database.
        /// </summary>
        [HttpPut("startscheduled")]
        [RequiresValidLoginTicket(true)]
        public ActionResult StartScheduled(BackupStartActionViewModel backupAction)
        {
            using (new ScopeLog())
            {
                ActionResult result = null;
                if (ModelState.IsValid)
                {
                    BackupConfigurationDetails configuration;
                    try
                    {
                        // A null configuration is turned into an exception so that a missing
                        // configuration and a failed lookup both reach the catch below and end in
                        // 404.
                        configuration = _backupConfigurationManager.GetBackupConfiguration(backupAction.BackupConfigurationId) ?? throw new ArgumentException("Unknown backup configuration");
                    }
                    catch (Exception exception)
                    {
                        // The failure is logged only at Debug level before the 404 is returned.
                        log.Debug($"Exception in /backup/startscheduled likely due because the Backup Configuration \n                                    ID {backupAction.BackupConfigurationId} does not exist or is missing data. Exception: {exception}", exception);
                        return NotFound();
                    }
                    // A deleted configuration is refused with 400 before any backup row is
                    // inserted.
                    if (configuration.Config.IsDeleted)
                    {
                        return Return400WithValidationMessages(APIErrors.BACKUP_DELETED);
                    }
                    // The new ID goes back in the body; later state calls such as queued and
                    // preparing identify the run by it.
                    var newBackupId = _backupManager.InsertBackup(backupAction.BackupConfigurationId, Backup.BackupState.BackupScheduled);
                    result = new ObjectResult(newBackupId);
                }
                else
                {
                    // This path uses the parameterless overload and joins no model-state messages,
                    // unlike the other actions.
                    return Return400WithValidationMessages();
                }
                return result;
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpPost("action-requested")]
        public ActionResult ActionRequested([FromForm] BackupActionRequestViewModel viewModel)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid == false)
                {
                    var message = string.Join(",", ViewData.ModelState.SelectMany(x => x.Value.Errors.Where(error => error.ErrorMessage != null).Select(error => error.ErrorMessage)).ToArray());
                    return Return400WithValidationMessages(message);
                }

                // The Action string is parsed by name into BackupAction. The same Id field means a
                // backup configuration ID for START and a backup ID for STOP.
                var backupAction = (BackupAction)Enum.Parse(typeof(BackupAction), viewModel.Action);

                switch (backupAction)
                {
                    case BackupAction.START:
                        return StartManualBackup(viewModel.Id);
                    case BackupAction.STOP:
                        return StopBackup(viewModel.Id);
                    default:
                       // Reached for any parsed BackupAction member other than START and STOP.
                       return StatusCode(400, APIErrors.BAD_REQUEST);
                }
            }
        }

        /// <summary>
        /// Accepts a post from API to update the state in the database.
        /// </summary>
        [RequiresValidLoginTicket(true)]
        [HttpPost("queued")]
        public ActionResult Queued(BackupActionViewModel backupAction)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // Uses UpdateQueuedBackupState, not the UpdateBackupState call that the
                    // inprogress and preparing endpoints use.
                    _backupManager.UpdateQueuedBackupState(backupAction.BackupId, Backup.BackupState.Queued);
                    return NoContent();
                }
                var message = string.Join(",", ViewData.ModelState.SelectMany(x => x.Value.Errors.Where(error => error.ErrorMessage != null).Select(error => error.ErrorMessage)).ToArray());
                return Return400WithValidationMessages(message);
            }
        }

        /// <summary>
        /// Accepts a post from API to update the state in the database.
        /// </summary>
        [RequiresValidLoginTicket(true)]
        [HttpPost("preparing")]
        public ActionResult Preparing(BackupActionViewModel backupAction)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // Sets BackupPreparingDestination through the same UpdateBackupState call as
                    // inprogress.
                    _backupManager.UpdateBackupState(backupAction.BackupId, Backup.BackupState.BackupPreparingDestination);
                    return NoContent();
                }
                var message = string.Join(",", ViewData.ModelState.SelectMany(x => x.Value.Errors.Where(error => error.ErrorMessage != null).Select(error => error.ErrorMessage)).ToArray());
                return Return400WithValidationMessages(message);
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet("{backupId}")]
        public ActionResult GetBackup(int backupId)
        {
            using (new ScopeLog())
            {
                var backup = _backupManager.GetBackup(backupId);
                if (backup == null)
                {
                    // Replies 404 with a BACKUP_NOT_FOUND body, whereas StopBackup answers a
                    // missing backup with a bare NotFound.
                    return StatusCode(404, APIErrors.BACKUP_NOT_FOUND);
                }
                return new ObjectResult((BackupViewModel)backup);
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet("activity/{backupConfigurationId}")]
        public ActionResult GetBackupActivity(int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                // Activity comes from the activity manager keyed by backup configuration ID, and
                // each item is cast to ActivityFeedViewModel.
                var results = _activityManager.GetBackupActivity(backupConfigurationId).Select(x => (ActivityFeedViewModel)x).ToList();

                return new ObjectResult(results);
            }
        }

        /// <summary>
        /// Starts a run on request. The agent key must be non-empty, then the agent must be online,
        /// and the configuration must be active and not deleted. Only after all four checks pass is
        /// a BackupManuallyStarted row inserted and the agent asked to begin; each check that fails
        /// has its own status code and error.
        /// </summary>
        private ActionResult StartManualBackup(int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                var agentKey = _backupManager.GetAgentKeyForBackupConfiguration(backupConfigurationId);
                var agent = _agentManager.GetMachineAgent(agentKey);
                var backupConfigurationDetails = _backupConfigurationManager.GetBackupConfiguration(backupConfigurationId);
                // An empty agent key for the configuration yields 403
                // BACKUP_NOT_STARTED_SYSTEM_NOT_AVBL before the agent's status is looked at.
                if (!string.IsNullOrEmpty(agent.AgentKey))
                {
                    // The status is compared as a string against the name of AgentStatus.Online.
                    if (agent.Status == AgentStatus.Online.ToString())
                    {
                        // The active check comes before the deleted check, so a configuration that
                        // is both inactive and deleted reports BACKUP_NOT_ENABLED.
                        if (!backupConfigurationDetails.Config.IsActive)
                        {
                            return Return400WithValidationMessages(APIErrors.BACKUP_NOT_ENABLED);
                        }
                        if (backupConfigurationDetails.Config.IsDeleted)
                        {
                            return Return400WithValidationMessages(APIErrors.BACKUP_DELETED);
                        }
                        // The row is inserted before the agent is contacted so that the agent can
                        // be given the new backup ID.
                        var backupId = _backupManager.InsertBackup(backupConfigurationId, Backup.BackupState.BackupManuallyStarted);
                        // A separate AgentManager bound to this agent key sends the start request;
                        // the injected _agentManager is used only to look up the agent.
                        var agentManager = new AgentManager(agentKey);
                        var startResults = agentManager.StartBackup(backupId);
                        // When the agent reports false, the row inserted above stays and the
                        // caller gets 401 BACKUP_NOT_STARTED.
                        if (startResults)
                        {
                            return new ObjectResult(backupId);
                        }
                        else
                        {
                            return StatusCode(401, APIErrors.BACKUP_NOT_STARTED);
                        }
                    }
                    else
                    {
                        return StatusCode(403, APIErrors.AGENT_OFFLINE);
                    }
                }
                else
                {
                    return StatusCode(403, APIErrors.BACKUP_NOT_STARTED_SYSTEM_NOT_AVBL);
                }
            }
        }

        /// <summary>
        /// Stops a run by building a final report that marks it Failed with all counters zero and a
        /// user-requested reason, then handing that report to the backup manager.
        /// </summary>
        private ActionResult StopBackup(int backupId)
        {
            using (new ScopeLog())
            {
                var viewModel = new BackupReportViewModel();
                var backup = _backupManager.GetBackup(backupId);

                // A missing backup gets a plain 404 before any report is built.
                if (backup == null) return NotFound();

                viewModel.BackupConfigurationId = backup.BackupConfigurationId;
                viewModel.BackupId = backupId;
                viewModel.BytesBackedUp = 0;
                viewModel.BytesSearched = 0;
                viewModel.CurrentState = (int)Backup.BackupState.Failed;
                viewModel.EndedTime = DateTime.UtcNow;
                // StartedTime comes from the backup's last state-change time, and EndedTime is the
                // current UTC time.
                viewModel.StartedTime = backup.StateChangeTime;
                viewModel.FilesBackedUp = 0;
                viewModel.FilesSearched = 0;
                viewModel.SnapshotId = 0;
                // The error block has a Count of 0 and carries the BackupFailedUserRequested
                // reason code as a string, with a fixed diagnostic message.
                viewModel.Errors = new BackupReportErrorsViewModel()
                {
                    Count = 0,
                    ReasonCode = AgentErrorCode.BackupFailedUserRequested.ToString(),
                    Diagnostics = "The user requested the backup to be cancelled."
                };

                // The report goes to StopBackup rather than CompleteBackup, and the caller gets
                // 204 with no body.
                _backupManager.StopBackup(viewModel);
                return NoContent();
            }
        }
    }
}
