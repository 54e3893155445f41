/*
 * Data shapes sent to and received from external services: sign-in credentials, an impersonation
 * request that adds the account to act as, the identity token with its user, account and roles,
 * and a database entry holding only a name.
 */
using System.Collections.Generic;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.Credentials
{
    public class AppUserCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class RackerImpersonationRequest : AppUserCredentials
    {
        /// <summary>
        /// The account to act as. It is sent with the racker-tokens identity call.
        /// </summary>
        public string ImpersonateAccountId { get; set; }
    }
}

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth
{
    // Sent with Token alone; the identity server answers with the whole token.
    public class CloudAuthToken
    {
        public string Token { get; set; }
        public string UserName { get; set; }
        public string AccountId { get; set; }
        public List<string> Roles { get; set; }
    }
}

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudDBaaS.V1
{
    public class database
    {
        public string name { get; set; }
    }
}
