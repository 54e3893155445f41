/*
 * Base MVC controller that logs each request's method, path and query string before its action
 * runs, and offers shortcuts for 400 responses. The log line is written unless the action's
 * endpoint metadata carries a LogWebRequest attribute whose flag is false.
 */
using System.Linq;
using Dorrevio.Net.Services.Attributes;
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace API.Controllers
{
    public abstract class DorrevioControllerBase : Controller
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DorrevioControllerBase));

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // With no attribute, FirstOrDefault gives null, and null is not false, so logging is
            // on by default. Only an explicit false turns it off.
            if (context.ActionDescriptor.EndpointMetadata.OfType<LogWebRequestAttribute>().FirstOrDefault()?.Log != false)
            {
                log.Info($"{Request.Method} {Request.Path}{Request.QueryString}");
            }
            base.OnActionExecuting(context);
        }

        protected ActionResult Return400WithValidationMessages() => BadRequest(ModelState);

        protected ActionResult Return400WithValidationMessages(string message) => BadRequest(message);
    }
}
