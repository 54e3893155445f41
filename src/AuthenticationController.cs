/*
 * Exposes the sign-in endpoints under v1.0/auth. Each of three sign-in routes casts its posted
 * view model to the credential type the authentication manager expects. The route then answers 200
 * with a LoginTicketDataViewModel or 401. A status route looks up the active ticket by the auth
 * token header, and logout ends the active ticket by its token.
 */
using API.Controllers;
using Microsoft.AspNetCore.Mvc;
using Dorrevio.Net.Services.Attributes;
using Dorrevio.Net.Utility;
using ObjectResult = api.Results.ObjectResult;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.ViewModels.Authentication;
using Dorrevio.Net.ExternalAPIs.Gallerel.Credentials;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Models.Security.Authentication;

namespace api.Controllers
{
    [Route("v1.0/auth")]
    [ApiController]    
    public class AuthenticationController : DorrevioControllerBase
    {
        /// <summary>
        /// Authenticate the Gallerel Racker.
        /// This will create a Login Ticket for the user if successful
        /// </summary>
        [Visibility(APIScope.Internal)]
        [HttpPost("racker")]
        public ActionResult AuthenticateRacker(RackerAuthViewModel auth)
        {
            // The ScopeLog is created first and disposed when the action returns, so every return
            // path, including 401 and 400, leaves through it.
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // The view model is cast to a RackerImpersonationRequest and passed to the
                    // static Authenticate overload.
                    LoginTicketData loginTicketData = AuthenticationManager.Authenticate((RackerImpersonationRequest)auth);

                    //if not successful, return unauthorized
                    if (loginTicketData == null || !loginTicketData.IsAuthenticated)
                    {
                        // A null result and a result whose IsAuthenticated is false are both
                        // treated as a failed sign-in.
                        return Unauthorized();
                    }

                    //otherwise, return 200 with the login ticket data
                    return new ObjectResult((LoginTicketDataViewModel)loginTicketData);
                }
                // Reached only when model validation failed; the 400 comes from the base class
                // helper.
                return Return400WithValidationMessages();
            }
        }

        /// <summary>
        /// Authenticate a User.
        /// This will create a Login Ticket for the user if successful
        /// </summary>
        [RequiresValidLoginTicket(false)]
        [HttpPost("appuser")]
        public ActionResult AuthenticateAppUser(AppUserAuthViewModel auth)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // Same flow as the staff route, but the credentials are an AppUserCredentials
                    // cast and the call goes through a new AuthenticationManager instance.
                    LoginTicketData loginTicketData = new AuthenticationManager().Authenticate((AppUserCredentials)auth);

                    //if not successful, return unauthorized
                    if (loginTicketData == null || !loginTicketData.IsAuthenticated)
                    {
                        return Unauthorized();
                    }

                    //otherwise, return 200 with the login ticket data
                    return new ObjectResult((LoginTicketDataViewModel)loginTicketData);
                }
                return Return400WithValidationMessages();
            }
        }

        /// <summary>
        /// Returns whether or not the Login Ticket is authenticated
        /// </summary>
        [LogWebRequest(false)]
        [RequiresValidLoginTicket(false)]
        [HttpGet("isauthenticated")]
        public ActionResult IsAuthenticated()
        {
            using (new ScopeLog())
            {
                // The token is read from the request header named by
                // CustomCookies.AuthTokenHeader.
                var authToken = HttpContext.Request.Headers[CustomCookies.AuthTokenHeader].ToString();

                LoginTicketData loginTicketData = LoginTicketManager.GetActiveLoginTicket(authToken);

                // A found ticket yields 200 with its IsAuthenticated flag, which may be false;
                // only a missing ticket yields 401.
                if (loginTicketData != null)
                {
                    return new ObjectResult(loginTicketData.IsAuthenticated);
                }

                return Unauthorized();
            }
        }

        /// <summary>
        /// Authenticate a SSO cloud token.
        /// This will create a Login Ticket for the user if successful
        /// </summary>
        [RequiresValidLoginTicket(false)]
        [HttpPost("sso")]
        public ActionResult AuthenticateCloudToken(SSOCloudAuthViewModel auth)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // The view model becomes a CloudAuthToken for the static Authenticate
                    // overload, then the same null or unauthenticated check applies.
                    var loginTicketData = AuthenticationManager.Authenticate((CloudAuthToken)auth);

                    //if not successful, return unauthorized
                    if (loginTicketData == null || !loginTicketData.IsAuthenticated)
                    {
                        return Unauthorized();
                    }

                    //otherwise, return 200 with the login ticket data
                    return new ObjectResult((LoginTicketDataViewModel)loginTicketData);
                }
                return Return400WithValidationMessages();
            }
        }

        [RequiresValidLoginTicket(true)]
        [HttpPost("logout")]
        public ActionResult Logout()
        {
            using (new ScopeLog())
            {
                // The parameterless overload returns the active ticket; its AuthToken is passed to
                // Logout, and Logout's return value becomes the 200 body.
                var ticket = LoginTicketManager.GetActiveLoginTicket();
                var loggedOut = LoginTicketManager.Logout(ticket.AuthToken);

                return new ObjectResult(loggedOut);
            }
        }
    }
}
