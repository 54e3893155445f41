/*
 * Serves backup-configuration endpoints under v1.0/backup-configuration, each marked
 * RequiresValidLoginTicket(true). Reads go through the injected configuration manager and are cast
 * into BackupConfigurationViewModel; a single read also passes the schedule through BackupManager
 * to adjust its times against the current UTC time. Create and update split one view model by
 * explicit casts into a configuration, its included and excluded files, a schedule and email
 * preferences, each saved by its own manager call. Create and enable then answer by reusing the
 * single-read action. Browse finds an active machine agent and a backup, then asks that agent to
 * list files in the backup.
 */
using API.Controllers;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using Dorrevio.Net.Managers.Backups;
using System.Linq;
using Dorrevio.Net.Models;
using Dorrevio.Net.Services.Attributes;
using Dorrevio.Net.ViewModels;
using System.Net;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels.Backups;
using Dorrevio.Net.Managers.DorrevioDBaaS;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudDBaaS.V1;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.ViewModels.BackupsAndRestores;
using Dorrevio.Net.Models.BackupsAndRestores;
using ObjectResult = api.Results.ObjectResult;

namespace api.Controllers
{
    [Route("v1.0/backup-configuration")]
    [ApiController]
    public class BackupConfigurationController : DorrevioControllerBase
    {
        private readonly IBackupConfigurationManager _backupConfigManager;
        /// <summary>
        /// Configuration storage and agent lookup come from dependency injection; BackupManager is
        /// built in the constructor from the injected authorization manager.
        /// </summary>
        private readonly BackupManager _backupManager;
        private readonly IAgentManager _agentManager;

        public BackupConfigurationController(IBackupConfigurationManager backupConfigurationManager, IAuthorizationManager authorizationManager, IAgentManager agentManager)
        {
            _backupConfigManager = backupConfigurationManager;
            _backupManager = new BackupManager(authorizationManager);
            _agentManager = agentManager;
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet()]
        public ActionResult GetBackupConfigurationForCurrentProject()
        {
            using (new ScopeLog())
            {
                var configs = _backupConfigManager.GetBackupConfigurationForCurrentProject();
                // Each configuration is converted by its explicit cast, and the list is
                // materialized before the ScopeLog is disposed.
                return new ObjectResult(configs.Select(x => (BackupConfigurationViewModel)x).ToList());
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet("{backupConfigurationId}")]
        public ActionResult GetBackupConfiguration(int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                var backup = _backupConfigManager.GetBackupConfiguration(backupConfigurationId);

                if (backup != null)
                {
                    // Soft-deleted configurations are reported as 404 with the same error as a
                    // missing one, so callers cannot tell the two apart.
                    if (backup.Config.IsDeleted)
                    {
                        return StatusCode((int)HttpStatusCode.NotFound, Dorrevio.Net.Services.Errors.APIErrors.NOT_FOUND);
                    }

                    //We need to change the times on the schedules to be in the correct UTC time based on the date passed in
                    //In actuality, we only need to do this for schedules that have different UTC offsets than the date passed in
                    backup.Schedule = _backupManager.GetActiveBackupConfigurationScheduleTime(backup.Schedule, DateTime.UtcNow);

                    // Enable and create return through this action, so their responses get the
                    // same deleted check and schedule adjustment.
                    return new ObjectResult((BackupConfigurationViewModel)backup);
                }
                return StatusCode((int)HttpStatusCode.NotFound, Dorrevio.Net.Services.Errors.APIErrors.NOT_FOUND);
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet("system/{machineAgentId}")]
        public ActionResult GetBackupConfigurationForMachine(int machineAgentId)
        {
            using (new ScopeLog())
            {
                var configs = _backupConfigManager.GetBackupConfigurationsForMachineAgent(machineAgentId);
                return new ObjectResult(configs.Select(x => (BackupConfigurationViewModel)x).ToList());
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpGet("databases/{backupConfigurationId}")]
        public ActionResult GetBackupDatabases(int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                List<database> backupDatabases = new List<database>();

                // An id of 0, the default int, skips the lookup and returns 200 with an empty
                // list.
                if (backupConfigurationId != default(int))
                {
                    var backup = _backupConfigManager.GetBackupConfiguration(backupConfigurationId); //find the backup config
                    if (backup?.Config.SourceMachine == null) return StatusCode((int)HttpStatusCode.NotFound, Dorrevio.Net.Services.Errors.APIErrors.NOT_FOUND);
                    // Databases are found by the source machine's name, not by the configuration
                    // id.
                    var machine = backup.Config.SourceMachine.MachineName;

                    backupDatabases = DorrevioDBaaSManager.GetInstanceDatabases(machine); //query RO by instancename
                }

                return new ObjectResult(backupDatabases);
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpPost("browse")]
        public ActionResult Browse([FromForm] BrowseFilesViewModel viewModel)
        {
            using (new ScopeLog())
            {
                // result is set on each branch and returned once at the end.
                ActionResult result = null;

                if (ModelState.IsValid)
                {
                    var machineId = viewModel.MachineAgentId;

                    var machineAgent = _agentManager.GetMachineAgent(machineId);

                    // The agent must exist and its Status string must equal the name of
                    // AgentStatus.Active; otherwise the request fails with BACKUP_CANNOT_START.
                    if (machineAgent != null && machineAgent.Status == Dorrevio.Net.Models.AgentStatus.Active.ToString())
                    {

                        // Determine the dataceter to use for the restore.
                        var whereAmI = DorrevioUtil.GetWhereAmI();
                        // A caller-given datacenter wins; an empty or missing one falls back to
                        // DorrevioUtil.GetWhereAmI(). The view model is updated so GetBackup sees
                        // the final value.
                        viewModel.SourceDatacenter = string.IsNullOrEmpty(viewModel.SourceDatacenter) ? whereAmI : viewModel.SourceDatacenter;

                        // First get the appropriate backup that will be used for 
                        var backup = _backupManager.GetBackup(viewModel.EntityId, viewModel.SourceDatacenter);

                        var agentKey = machineAgent.AgentKey;

                        //Now we need to communicate with the client service to ask it to browse the backup
                        if (!string.IsNullOrEmpty(agentKey) && backup != null)
                        {
                            // A new AgentManager bound to this agent's key is created for the
                            // call; the injected manager is only used to look the agent up.
                            AgentManager machineAgentManager = new AgentManager(machineAgent.AgentKey);

                            // The pattern arrives percent-encoded, for example C%3A%5CData becomes
                            // C:\Data before it is sent; a missing pattern is sent as an empty
                            // string.
                            var pattern = string.IsNullOrEmpty(viewModel.Pattern) ? "" : Uri.UnescapeDataString(viewModel.Pattern);

                            // The agent receives the backup's configuration id, its snapshot id,
                            // the pattern, the password as received in EncryptedPassword, and the
                            // backup's source machine. Its response is returned unchanged in a
                            // 200.
                            var response = machineAgentManager.BrowseBackup(
                                    backup.BackupConfigurationId,
                                    backup.SnapshotId,
                                    pattern,
                                    viewModel.EncryptedPassword,
                                    backup.SourceMachine
                                );

                            result = new ObjectResult(response);

                        }
                        else
                        {
                            // A missing agent key, or no backup for the entity and datacenter,
                            // gives a plain 400 without a specific error.
                            result = Return400WithValidationMessages();
                        }
                    }
                    else
                    {
                        result = Return400WithValidationMessages(Dorrevio.Net.Services.Errors.APIErrors.BACKUP_CANNOT_START);
                    }
                }
                else
                {
                    result = Return400WithValidationMessages();
                }

                return result;
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpPost("enable/{backupConfigurationId}")]
        public ActionResult Enable([FromForm] BackupConfigurationEnableViewModel viewModel, int backupConfigurationId)
        {
            using (new ScopeLog())
            {
                // Validation runs before the update, so an invalid form changes nothing.
                if (!ModelState.IsValid)
                {
                    return Return400WithValidationMessages();
                }

                // Only the active flag changes; the response then re-reads the configuration, so
                // enabling or disabling a deleted configuration still answers 404.
                _backupConfigManager.UpdateActive(backupConfigurationId, viewModel.Enable);

                //Return the updated version of the backup
                return GetBackupConfiguration(backupConfigurationId);
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpPost()]
        public ActionResult CreateBackupConfiguration(BackupConfigurationViewModel viewModel)
        {
            using (new ScopeLog())
            {
                ActionResult result = null;

                if (ModelState.IsValid)
                {
                    // Null encoded paths are replaced with empty strings in both lists before the
                    // lists are converted and saved.
                    foreach (var file in viewModel.Inclusions)
                    {
                        if (file.FilePathEncoded == null) { file.FilePathEncoded = ""; }
                    }
                    if (viewModel.Exclusions != null)
                    {
                        foreach (var file in viewModel.Exclusions)
                        {
                            if (file.FilePathEncoded == null) { file.FilePathEncoded = ""; }
                        }
                    }

                    var machine = _agentManager.GetMachineAgent(viewModel.MachineAgentId);

                    //If the machine is deleted, let's just return an error
                    if (machine != null)
                    {
                        // Only a found machine that is marked deleted is rejected; when no machine
                        // is found, creation continues with a null SourceMachine.
                        if (machine.IsDeleted)
                        {
                            return Return400WithValidationMessages(Dorrevio.Net.Services.Errors.APIErrors.MACHINE_DELETED);
                        }
                    }

                    var config = (BackupConfiguration)viewModel;
                    // New configurations always start active, whatever the request carried.
                    config.IsActive = true;
                    config.SourceMachine = machine;

                    // The configuration is saved first because the files use its new id. The id is
                    // written back to the view model before the schedule and email-preference
                    // casts below are taken from it.
                    var backupConfigurationId = _backupConfigManager.CreateBackupConfiguration(config);
                    viewModel.BackupConfigurationId = backupConfigurationId;

                    var inclusions = viewModel.Inclusions.Select(f => (BackupRestoreFile)f);
                    var exclusions = (viewModel.Exclusions == null) ? null : viewModel.Exclusions.Select(f => (BackupRestoreFile)f);

                    // A null exclusion list is passed through as null rather than as an empty
                    // sequence.
                    _backupConfigManager.SetBackupConfigurationFiles(backupConfigurationId, inclusions, exclusions);

                    var schedule = (BackupConfigurationSchedule)viewModel;
                    var scheduleId = _backupConfigManager.CreateBackupConfigurationSchedule(schedule);

                    //insert or update email prefs
                    EmailPreferences emailPreferences = (EmailPreferences)viewModel;
                    _backupConfigManager.InsertUpdateEmailPreferences(emailPreferences);

                    // The 200 body is the freshly read configuration, so it reflects stored values
                    // and the adjusted schedule.
                    result = GetBackupConfiguration(backupConfigurationId); //Return the newly inserted backup
                }
                else
                {
                    result = Return400WithValidationMessages();
                }

                return result;
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpPut("{backupConfigurationId}")]
        public ActionResult UpdateBackupConfiguration(int backupConfigurationId, BackupConfigurationViewModel viewModel)
        {
            ActionResult result = null;
            // Unlike create, update neither checks the machine nor wraps its work in a ScopeLog.
            if (ModelState.IsValid)
            {
                viewModel.BackupConfigurationId = backupConfigurationId;
                foreach (var file in viewModel.Inclusions)
                {
                    if (file.FilePathEncoded == null) { file.FilePathEncoded = ""; }
                }
                if (viewModel.Exclusions != null)
                {
                    foreach (var file in viewModel.Exclusions)
                    {
                        if (file.FilePathEncoded == null) { file.FilePathEncoded = ""; }
                    }
                }

                // Configuration, files, schedule and email preferences are saved by four separate
                // manager calls in this order.
                _backupConfigManager.UpdateBackupConfiguration((BackupConfiguration)viewModel);

                // Files
                var inclusions = viewModel.Inclusions.Select(f => (BackupRestoreFile)f);
                var exclusions = (viewModel.Exclusions == null) ? null : viewModel.Exclusions.Select(f => (BackupRestoreFile)f);

                _backupConfigManager.SetBackupConfigurationFiles(viewModel.BackupConfigurationId, inclusions, exclusions);

                // Schedule
                _backupConfigManager.UpdateBackupConfigurationSchedule((BackupConfigurationSchedule)viewModel);

                //insert or update email prefs
                EmailPreferences emailPreferences = (EmailPreferences)viewModel;
                _backupConfigManager.InsertUpdateEmailPreferences(emailPreferences);

                // Success returns an empty 200, not the updated configuration as create does.
                result = Ok();
            }
            else
            {
                result = Return400WithValidationMessages();
            }
            return result;
        }

        [RequiresValidLoginTicket(true)]
        [HttpDelete("{backupConfigurationId}")]
        public ActionResult DeleteBackupConfiguration(int backupConfigurationId)
        {
            // 200 is returned unless the manager throws.
            _backupConfigManager.DeleteBackupConfiguration(backupConfigurationId);
            return Ok();
        }
    }
}
