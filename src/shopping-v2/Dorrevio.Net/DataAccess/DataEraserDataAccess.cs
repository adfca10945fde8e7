/*
 * Reads and updates MachineAgents rows in the SQLite database named by the configured connection
 * string, with Dapper mapping columns to DeletedAgent by name. Each call makes a new connection,
 * which Dapper opens for the call and closes afterwards.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Dorrevio.Net.Models;
using Dorrevio.Net.Settings;

namespace Dorrevio.Net.DataAccess
{
    public class DataEraserDataAccess
    {
        internal static SqliteConnection Connection()
        {
            // Needs YamlConfManager loaded first; otherwise the settings lookup throws.
            return new SqliteConnection(AppSetting.Get(WEBSITE_SETTING.WEBSITE_Connection_String));
        }

        public IEnumerable<DeletedAgent> GetMachineAgentsMarkedForDataDeletion()
        {
            // Once UpdateAgentAsDataDeleted or UpdateAgentForInvalidUsers sets IsCloudDataDeleted,
            // the row drops out of this query, so a later run doesn't pick it up again.
            return Connection().Query<DeletedAgent>(
                "SELECT * FROM MachineAgents WHERE IsDataDeletionRequested AND NOT IsCloudDataDeleted");
        }

        public IEnumerable<DeletedAgent> GetInactiveAgents()
        {
            return Connection().Query<DeletedAgent>("SELECT * FROM MachineAgents WHERE NOT IsActive AND NOT IsDeleted");
        }

        public void UpdateAgentAsDataDeleted(DeletedAgent agent, String by)
        {
            // Also stores the agent's Datacenter, so a region worked out during the run is saved.
            Connection().Execute("UPDATE MachineAgents SET IsCloudDataDeleted = 1, Datacenter = @Datacenter, " +
                "UpdatedBy = @by, UpdatedOn = datetime('now') WHERE ID = @ID", new { agent.Datacenter, by, agent.ID });
        }

        public void UpdateAgentAsDeleted(DeletedAgent agent, String by)
        {
            Connection().Execute("UPDATE MachineAgents SET IsDeleted = 1, UpdatedBy = @by, " +
                "UpdatedOn = datetime('now') WHERE ID = @ID", new { by, agent.ID });
        }
    }

    public class MachineAgentDataAccess
    {
        public static void UpdateAgentForInvalidUsers(DeletedAgent agent)
        {
            // Unlike UpdateAgentAsDataDeleted, this leaves UpdatedBy and Datacenter unchanged.
            DataEraserDataAccess.Connection().Execute("UPDATE MachineAgents SET IsCloudDataDeleted = 1, " +
                "UpdatedOn = datetime('now') WHERE ID = @ID", new { agent.ID });
        }
    }
}
