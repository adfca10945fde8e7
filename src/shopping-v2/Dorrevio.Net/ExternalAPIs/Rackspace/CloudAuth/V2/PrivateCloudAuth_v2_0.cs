/*
 * Signs in to the v2.0 tokens endpoint at the configured identity URL with a username and password
 * and returns the access object of the reply. GetAdminAuthToken does this with the configured
 * admin identity user and keeps only the token id. A 404 makes Json return null, and indexing that
 * null throws.
 */
using System.Text.Json.Nodes;
using Dorrevio.Net.Settings;

namespace Dorrevio.Net.ExternalAPIs.Rackspace.CloudAuth.V2
{
    public static class PrivateCloudAuth_v2_0
    {
        internal static String IdentityUrl => AppSetting.Get(WEBSITE_SETTING.WEBSITE_Identity_Url);

        public static String GetAdminAuthToken()
        {
            return (String)SignIn(AppSetting.Get(WEBSITE_SETTING.WEBSITE_Identity_User_Admin),
                AppSetting.Get(WEBSITE_SETTING.WEBSITE_Identity_Password_Admin))["token"]["id"];
        }

        internal static JsonNode SignIn(String username, String password)
        {
            var body = new JsonObject { ["auth"] = new JsonObject { ["passwordCredentials"] =
                new JsonObject { ["username"] = username, ["password"] = password } } };
            return RackspaceRequest.Send("POST", IdentityUrl + "/tokens", body: body).Json()["access"];
        }
    }
}
