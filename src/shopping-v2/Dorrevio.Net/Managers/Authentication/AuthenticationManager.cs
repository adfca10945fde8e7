/*
 * Signs users in through the identity service and turns the access object into a LoginTicketData,
 * which also becomes LoginTicketData.Current for later Cloud Files and Cloud Servers calls.
 * Authenticate signs in with the user's own password and reports a 401 as an unauthenticated
 * ticket. AuthenticateAs first gets an admin token and then asks for an impersonation token for
 * the named user. It throws AuthError when identity refuses and BadAccount when the user is
 * missing or belongs to another tenant. Both exception types derive from AuthenticationException,
 * so a catch of that type handles either.
 */
using System.Net;
using System.Security.Authentication;
using System.Text.Json.Nodes;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.ExternalAPIs.Rackspace;
using Dorrevio.Net.ExternalAPIs.Rackspace.CloudAuth.V2;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.Authentication
{
    public class BadAccount : AuthenticationException
    {
        public BadAccount(String msg) : base(msg) {}
    }

    public class AuthError : AuthenticationException
    {
        public AuthError(String msg, Exception cause = null) : base(msg, cause) {}
    }

    public class AuthenticationManager
    {
        public LoginTicketData Authenticate(AppUserCredentials creds)
        {
            try {
                return Ticket(PrivateCloudAuth_v2_0.SignIn(creds.Username, creds.Password));
            } catch (WebException e) when (e.RespCode() == HttpStatusCode.Unauthorized) {
                // LoginTicketData.Current is left as it was; other statuses, such as a 403,
                // propagate as WebException.
                return new LoginTicketData { IsAuthenticated = false };
            }
        }

        public LoginTicketData AuthenticateAs(String username, int accountId)
        {
            // A failed admin sign-in is not caught here and propagates as a WebException rather
            // than an AuthError.
            var admin_token = PrivateCloudAuth_v2_0.GetAdminAuthToken();
            var body = new JsonObject { ["RAX-AUTH:impersonation"] = new JsonObject { ["user"] =
                new JsonObject { ["username"] = username } } };
            JsonNode access;
            try {
                access = RackspaceRequest.Send("POST", PrivateCloudAuth_v2_0.IdentityUrl + "/RAX-AUTH/impersonation-tokens",
                    admin_token, body).Json()?["access"];
            } catch (WebException e) when (e.RespCode() is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) {
                throw new AuthError($"identity refused {username}: {e.Summary()}", e);
            }
            // Access is null after a 404. The tenant id is compared as text, so account 1001
            // matches only "1001".
            if (access == null || (String)access["token"]["tenant"]["id"] != accountId.ToString()) {
                throw new BadAccount($"no user {username} in account {accountId}");
            }
            return Ticket(access);
        }

        private static LoginTicketData Ticket(JsonNode access)
        {
            var region = (String)access["user"]["RAX-AUTH:defaultRegion"];
            // Flattens the catalog into one (service, region, url) entry per endpoint.
            var endpoints = access["serviceCatalog"].AsArray().SelectMany(s => s["endpoints"].AsArray(),
                (s, e) => (service: (String)s["name"], region: (String)e["region"], url: (String)e["publicURL"])).ToList();
            return LoginTicketData.Current = new LoginTicketData {
                IsAuthenticated = true,
                CloudFilesToken = (String)access["token"]["id"],
                DefaultRegion = region,
                CloudFilesUrls = endpoints.Where(e => e.service == "cloudFiles").ToDictionary(e => e.region, e => e.url),
                CloudServersBaseUrl = endpoints.FirstOrDefault(e => e.service == "cloudServersOpenStack" && e.region == region).url
            };
        }
    }
}
