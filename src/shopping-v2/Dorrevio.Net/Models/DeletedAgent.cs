/*
 * Carries one MachineAgents row through the eraser code. Dapper fills the properties by column
 * name, and the inserts and updates bind ID, UserName, CloudAccountId, ContainerName, Datacenter
 * and IsCloudDataDeleted by name.
 */
namespace Dorrevio.Net.Models
{
    public enum HostServerType { cloudServer, other }

    public class DeletedAgent
    {
        public int ID {get; set;}
        public String UserName {get; set;}
        public int CloudAccountId {get; set;}
        public String MachineName {get; set;}
        public String ContainerName {get; set;}
        public String Datacenter {get; set;}
        public HostServerType HostServerType {get; set;}
        public String HostServerId {get; set;}
        public Boolean IsDeleted {get; set;}
        public Boolean IsCloudDataDeleted {get; set;}
        public String CloudAuthToken {get; set;}
        public String CloudServersBaseUrl {get; set;}
    }
}
