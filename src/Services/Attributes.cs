/*
 * Attributes that mark API controllers and actions: a visibility scope, a switch for request
 * logging, and two authorization filters. The login-ticket filter has Order 0 and the feature
 * filter Order 1, so the ticket is checked first. Either filter stops the action by setting
 * context.Result.
 */
using System;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Services.Errors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Dorrevio.Net.Services.Attributes
{
    public enum APIScope { Internal, Public }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class VisibilityAttribute : Attribute
    {
        public VisibilityAttribute(APIScope scope) { Scope = scope; }
        public APIScope Scope { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class LogWebRequestAttribute : Attribute
    {
        /// <summary>
        /// Read by the controller base, where false silences the request log line.
        /// </summary>
        public LogWebRequestAttribute(bool log) { Log = log; }
        public bool Log { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class RequiresValidLoginTicketAttribute : Attribute, IAuthorizationFilter, IOrderedFilter
    {
        private readonly bool _required;
        /// <summary>
        /// With false the filter never blocks, though it still looks the ticket up.
        /// </summary>
        public RequiresValidLoginTicketAttribute(bool required) { _required = required; }
        public int Order => 0;

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            var ticket = LoginTicketManager.GetActiveLoginTicket();
            // A missing, inactive or expired ticket gets a 401.
            if (_required && (ticket == null || !ticket.IsAuthenticated))
            {
                context.Result = new UnauthorizedResult();
            }
        }
    }

    /// <summary>
    /// Multiple uses are allowed, and each instance checks its own feature, so every listed feature
    /// is needed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class RequiresAuthorizedFeatureAttribute : Attribute, IAuthorizationFilter, IOrderedFilter
    {
        private readonly FEATURE _feature;
        public RequiresAuthorizedFeatureAttribute(FEATURE feature) { _feature = feature; }
        public int Order => 1;

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            // The manager is taken from the request's services because the attribute instance is
            // not built by the container.
            if (!context.HttpContext.RequestServices.GetRequiredService<IAuthorizationManager>().IsAuthorized(_feature))
            {
                // Answers 403 with the FORBIDDEN code as its body.
                context.Result = new ObjectResult(APIErrors.FORBIDDEN) { StatusCode = 403 };
            }
        }
    }
}

namespace Dorrevio.Net.Services.Errors
{
    /// <summary>
    /// Error codes returned as response bodies, each string equal to its name.
    /// </summary>
    public static class APIErrors
    {
        public const string NOT_FOUND = "NOT_FOUND";
        public const string FORBIDDEN = "FORBIDDEN";
        public const string BAD_REQUEST = "BAD_REQUEST";
        public const string DUPLICATE = "DUPLICATE";
        public const string MACHINE_DELETED = "MACHINE_DELETED";
        public const string AGENT_OFFLINE = "AGENT_OFFLINE";
        public const string BACKUP_CANNOT_START = "BACKUP_CANNOT_START";
        public const string BACKUP_DELETED = "BACKUP_DELETED";
        public const string BACKUP_NOT_ENABLED = "BACKUP_NOT_ENABLED";
        public const string BACKUP_NOT_FOUND = "BACKUP_NOT_FOUND";
        public const string BACKUP_NOT_STARTED = "BACKUP_NOT_STARTED";
        public const string BACKUP_NOT_STARTED_SYSTEM_NOT_AVBL = "BACKUP_NOT_STARTED_SYSTEM_NOT_AVBL";
    }
}
