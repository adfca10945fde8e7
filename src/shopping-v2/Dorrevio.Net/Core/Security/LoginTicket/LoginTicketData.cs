namespace Dorrevio.Net.Core.Security.LoginTicket
{
    public class LoginTicketData
    {
        // the ticket of the latest sign-in; Cloud Files and Cloud Servers calls use it
        public static LoginTicketData Current {get; set;}

        public Boolean IsAuthenticated {get; set;}
        public String CloudFilesToken {get; set;}
        public String TenantId {get; set;}
        public String DefaultRegion {get; set;}
        public String CloudServersBaseUrl {get; set;}
        /// <summary>
        /// Keyed by region name from the service catalog. DorrevioVolumeManager throws
        /// KeyNotFoundException for a region that is missing here.
        /// </summary>
        public Dictionary<String, String> CloudFilesUrls {get; set;}
    }
}
