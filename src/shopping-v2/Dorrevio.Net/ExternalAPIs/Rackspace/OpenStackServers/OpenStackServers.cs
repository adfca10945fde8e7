/*
 * Checks whether a Cloud Servers server exists by requesting it with the current ticket's token.
 * Any reply other than a 404 counts as found, and other HTTP errors propagate as WebException.
 */
using Dorrevio.Net.Core.Security.LoginTicket;

namespace Dorrevio.Net.ExternalAPIs.Rackspace.OpenStackServers
{
    public class OpenStackServers
    {
        private String baseUrl;

        public OpenStackServers(String baseUrl)
        {
            this.baseUrl = baseUrl;
        }

        public Boolean ServerExists(String id)
        {
            if (baseUrl == null) return false; // no sign-in, so no server can be found
            using var resp = RackspaceRequest.Send("GET", $"{baseUrl}/servers/{id}", LoginTicketData.Current.CloudFilesToken);
            return resp != null;
        }
    }
}
