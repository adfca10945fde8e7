/*
 * Works on one Cloud Files region for the signed-in user: it reads account and container details
 * from HEAD headers, checks that a container exists, and empties and deletes containers. The
 * ticket is LoginTicketData.Current as it was when the manager was made, so a later sign-in
 * doesn't change a manager made earlier.
 */
using System.Net;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.ExternalAPIs.Rackspace;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.DorrevioVolume
{
    public class DorrevioVolumeManager
    {
        private LoginTicketData ticket = LoginTicketData.Current;

        public String Region {get;}

        public DorrevioVolumeManager(String datacenter)
        {
            // A null datacenter falls back to the ticket's default region.
            Region = datacenter ?? ticket.DefaultRegion;
        }

        private HttpWebResponse Send(String method, String container = null, String obj = null)
        {
            // Region must be a key of CloudFilesUrls, or the lookup throws KeyNotFoundException.
            var url = ticket.CloudFilesUrls[Region];
            // Names are percent-escaped, so "a b" becomes "a%20b".
            if (container != null) url += "/" + Uri.EscapeDataString(container);
            if (obj != null) url += "/" + Uri.EscapeDataString(obj);
            return RackspaceRequest.Send(method, url, ticket.CloudFilesToken);
        }

        public AccountDetails GetCFAccountDetails()
        {
            using var resp = Send("HEAD");
            return resp == null ? null : new AccountDetails {
                ContainerCount = Int32.Parse(resp.Headers["X-Account-Container-Count"]) };
        }

        public Container GetContainerDetails(String name)
        {
            using var resp = Send("HEAD", name);
            return resp == null ? null : new Container {
                Name = name, Size = Int64.Parse(resp.Headers["X-Container-Bytes-Used"]) };
        }

        public Boolean ContainerExists(String name)
        {
            return GetContainerDetails(name) != null;
        }

        public Boolean DeleteVolume(String name)
        {
            String objects;
            using (var resp = Send("GET", name)) {
                // A 404 on the listing means the container is already gone, which counts as
                // deleted.
                if (resp == null) return true;
                objects = new StreamReader(resp.GetResponseStream()).ReadToEnd();
            }
            // The listing has one object name per line; an object that answers 404 gives null and
            // is skipped.
            foreach (var obj in objects.Split('\n', StringSplitOptions.RemoveEmptyEntries)) {
                Send("DELETE", name, obj)?.Dispose();
            }
            try {
                Send("DELETE", name)?.Dispose();
                return true;
            } catch (WebException e) when (e.RespCode() == HttpStatusCode.Conflict) {
                return false;
            }
        }
    }
}
