/*
 * Inserts one ContainerAudit row per call, binding the agent's properties by name and stamping the
 * time with SQLite's datetime('now'), which is UTC.
 */
using Dapper;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.DataAccess.ContainerAudit
{
    public class ContainerAuditDataAccess
    {
        public void InsertSnapshot(DeletedAgent agent)
        {
            DataEraserDataAccess.Connection().Execute("INSERT INTO ContainerAudit (AgentId, UserName, CloudAccountId, " +
                "ContainerName, Datacenter, IsCloudDataDeleted, RecordedOn) VALUES (@ID, @UserName, @CloudAccountId, " +
                "@ContainerName, @Datacenter, @IsCloudDataDeleted, datetime('now'))", agent);
        }
    }
}
