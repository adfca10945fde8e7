/*
 * Passes each snapshot straight to the ContainerAuditDataAccess given at construction, which
 * inserts one audit row per call.
 */
using Dorrevio.Net.DataAccess.ContainerAudit;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.Managers.ContainerAudit
{
    public class ContainerAuditManager
    {
        private ContainerAuditDataAccess data;

        public ContainerAuditManager(ContainerAuditDataAccess data)
        {
            this.data = data;
        }

        public void RecordContainerSnapshot(DeletedAgent agent)
        {
            data.InsertSnapshot(agent);
        }
    }
}
