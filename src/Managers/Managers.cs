/*
 * Service-side managers. Authentication signs in with the Identity service by one of three routes
 * and turns the returned identity into a stored login ticket. Authorization reads the current
 * request's ticket for the project and feature checks. The agent manager reads machine agents and
 * calls the Agent service, and other helpers list an instance's databases and a configuration's
 * backup state changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Dapper;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudDBaaS.V1;
using Dorrevio.Net.ExternalAPIs.Gallerel.Credentials;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Activity;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.Authentication
{
    public class AuthenticationManager
    {
        /// <summary>
        /// Posts user name and password to the Identity service. The resulting ticket is not a
        /// racker ticket.
        /// </summary>
        public LoginTicketData Authenticate(AppUserCredentials credentials) => SignIn(HttpMethod.Post, "/identity/tokens", credentials, false);

        public static LoginTicketData Authenticate(RackerImpersonationRequest request) => SignIn(HttpMethod.Post, "/identity/racker-tokens", request, true);

        /// <summary>
        /// Checks an existing token with a GET, with the token escaped into the path and no body. A
        /// null Token makes Uri.EscapeDataString throw.
        /// </summary>
        public static LoginTicketData Authenticate(CloudAuthToken token) => SignIn(HttpMethod.Get, "/identity/tokens/" + Uri.EscapeDataString(token.Token), null, false);

        /// <summary>
        /// Any non-success status gives null. Otherwise the returned identity's user, account and
        /// roles make a new ticket. Only the impersonation route sets the racker flag.
        /// </summary>
        private static LoginTicketData SignIn(HttpMethod method, string path, object body, bool isRacker)
        {
            var response = DorrevioUtil.CallServer("Identity", method, path, body);
            if (!response.IsSuccessStatusCode) return null;
            var identity = DorrevioUtil.ReadJson<CloudAuthToken>(response);
            return LoginTicketManager.CreateLoginTicket(identity.UserName, identity.AccountId, identity.Roles, isRacker);
        }
    }
}

namespace Dorrevio.Net.Managers.Authorization
{
    public interface IAuthorizationManager
    {
        string GetCurrentProject();
        bool IsAuthorized(FEATURE feature);
    }

    public class AuthorizationManager : IAuthorizationManager
    {
        /// <summary>
        /// Returns null when the request carries no active ticket.
        /// </summary>
        public string GetCurrentProject() => LoginTicketManager.GetActiveLoginTicket()?.AccountId;

        /// <summary>
        /// Features is a comma-joined list of names, so this needs an exact match on one entry.
        /// With no ticket, the empty string splits into one empty entry and matches no feature.
        /// Expiry is not checked here.
        /// </summary>
        public bool IsAuthorized(FEATURE feature) => (LoginTicketManager.GetActiveLoginTicket()?.Features ?? "").Split(',').Contains(feature.ToString());
    }
}

namespace Dorrevio.Net.Managers.Agent
{
    public interface IAgentManager
    {
        MachineAgent GetMachineAgent(int machineAgentId);
        MachineAgent GetMachineAgent(string agentKey);
    }

    public class AgentManager : IAgentManager
    {
        /// <summary>
        /// Only StartBackup and BrowseBackup use this key. Through the parameterless constructor it
        /// stays null, and Uri.EscapeDataString then throws.
        /// </summary>
        private readonly string _agentKey;

        public AgentManager() { }

        public AgentManager(string agentKey) { _agentKey = agentKey; }

        /// <summary>
        /// Returns null when no agent has the id.
        /// </summary>
        public MachineAgent GetMachineAgent(int machineAgentId) =>
            DorrevioUtil.WithConnection(c => c.QuerySingleOrDefault<MachineAgent>("SELECT * FROM MachineAgent WHERE MachineAgentId = @machineAgentId", new { machineAgentId }));

        /// <summary>
        /// Never returns null: an unknown key gives an empty MachineAgent with id 0 and null
        /// fields. If several agents share a key, the first row wins.
        /// </summary>
        public MachineAgent GetMachineAgent(string agentKey) =>
            DorrevioUtil.WithConnection(c => c.QueryFirstOrDefault<MachineAgent>("SELECT * FROM MachineAgent WHERE AgentKey = @agentKey", new { agentKey })) ?? new MachineAgent();

        /// <summary>
        /// Returns true only when the Agent service answers with a success status.
        /// </summary>
        public bool StartBackup(int backupId) =>
            DorrevioUtil.CallServer("Agent", HttpMethod.Post, $"/agents/{Uri.EscapeDataString(_agentKey)}/backups/{backupId}/start").IsSuccessStatusCode;

        /// <summary>
        /// Returns the service's JSON as a JsonElement, or null on a non-success status.
        /// </summary>
        public object BrowseBackup(int backupConfigurationId, long snapshotId, string pattern, string password, string sourceMachine)
        {
            var response = DorrevioUtil.CallServer("Agent", HttpMethod.Post, $"/agents/{Uri.EscapeDataString(_agentKey)}/browse", new { backupConfigurationId, snapshotId, pattern, password, sourceMachine });
            return response.IsSuccessStatusCode ? DorrevioUtil.ReadJson<JsonElement>(response) : null;
        }
    }
}

namespace Dorrevio.Net.Managers.DorrevioDBaaS
{
    public static class DorrevioDBaaSManager
    {
        /// <summary>
        /// A failed call gives an empty list, the same as an instance with no databases.
        /// </summary>
        public static List<database> GetInstanceDatabases(string instanceName)
        {
            var response = DorrevioUtil.CallServer("CloudDBaaS", HttpMethod.Get, $"/v1/instances/{Uri.EscapeDataString(instanceName)}/databases");
            return response.IsSuccessStatusCode ? DorrevioUtil.ReadJson<List<database>>(response) : new List<database>();
        }
    }
}

namespace Dorrevio.Net.Managers.Activity
{
    public interface IActivityManager
    {
        IEnumerable<ActivityItem> GetBackupActivity(int backupConfigurationId);
    }

    public class ActivityManager : IActivityManager
    {
        /// <summary>
        /// Lists newest first, with BackupId breaking ties between equal change times.
        /// </summary>
        public IEnumerable<ActivityItem> GetBackupActivity(int backupConfigurationId) =>
            DorrevioUtil.WithConnection(c => c.Query<ActivityItem>("SELECT BackupId, BackupConfigurationId, CurrentState, StateChangeTime FROM Backup WHERE BackupConfigurationId = @backupConfigurationId ORDER BY StateChangeTime DESC, BackupId DESC", new { backupConfigurationId }));
    }
}
