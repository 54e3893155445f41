/*
 * Creates, finds and deactivates login tickets in the LoginTicket table. A ticket gets a random
 * token, the user's account, the feature names taken from their roles, and an expiry taken from
 * configuration. Lookups take the token from the current request's auth-token header and return
 * only tickets still marked active. Logout clears that active flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Utility;
using Microsoft.Extensions.Configuration;

namespace Dorrevio.Net.Core.Security.LoginTicket
{
    public static class LoginTicketManager
    {
        // Keeps the identity roles that name a FEATURE as the ticket's features.
        public static LoginTicketData CreateLoginTicket(string userName, string accountId, IEnumerable<string> roles, bool isRacker)
        {
            // The token is a new GUID in "N" form, which is 32 hex digits without dashes. Null
            // roles give an empty Features string. Expiry is now plus the LoginTicketMinutes
            // setting; for example, 30 gives 30 minutes from creation.
            var ticket = new LoginTicketData
            {
                AuthToken = Guid.NewGuid().ToString("N"),
                UserName = userName,
                AccountId = accountId,
                Features = string.Join(",", (roles ?? Enumerable.Empty<string>()).Where(r => Enum.IsDefined(typeof(FEATURE), r))),
                IsRacker = isRacker,
                IsActive = true,
                ExpirationTime = DateTime.UtcNow.AddMinutes(DorrevioUtil.Settings.GetValue<double>("LoginTicketMinutes"))
            };
            DorrevioUtil.WithConnection(c => c.Execute("INSERT INTO LoginTicket (AuthToken, UserName, AccountId, Features, IsRacker, IsActive, ExpirationTime) VALUES (@AuthToken, @UserName, @AccountId, @Features, @IsRacker, @IsActive, @ExpirationTime)", ticket));
            return ticket;
        }

        public static LoginTicketData GetActiveLoginTicket(string authToken)
        {
            // A null or empty token returns null without touching the database.
            if (string.IsNullOrEmpty(authToken)) return null;
            // Only rows with IsActive = 1 are returned, and expiry is not checked here.
            // LoginTicketData.IsAuthenticated checks expiry later.
            return DorrevioUtil.WithConnection(c => c.QuerySingleOrDefault<LoginTicketData>("SELECT * FROM LoginTicket WHERE AuthToken = @authToken AND IsActive = 1", new { authToken }));
        }

        /// <summary>
        /// Outside a request, HttpContext is null, so the token is null and the result is null.
        /// </summary>
        public static LoginTicketData GetActiveLoginTicket() =>
            GetActiveLoginTicket(DorrevioUtil.HttpContextAccessor.HttpContext?.Request.Headers[CustomCookies.AuthTokenHeader].ToString());

        /// <summary>
        /// Returns false only when no ticket has this token. Logging out an already inactive ticket
        /// still matches its row and returns true.
        /// </summary>
        public static bool Logout(string authToken) =>
            DorrevioUtil.WithConnection(c => c.Execute("UPDATE LoginTicket SET IsActive = 0 WHERE AuthToken = @authToken", new { authToken })) > 0;
    }
}
