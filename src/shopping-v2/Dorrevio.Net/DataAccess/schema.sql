CREATE TABLE MachineAgents (
    ID INTEGER PRIMARY KEY,
    UserName TEXT NOT NULL,
    CloudAccountId INTEGER NOT NULL,
    MachineName TEXT,
    ContainerName TEXT NOT NULL,
    Datacenter TEXT,
    HostServerType TEXT NOT NULL DEFAULT 'cloudServer',
    HostServerId TEXT,
    IsActive INTEGER NOT NULL DEFAULT 1,
    IsDeleted INTEGER NOT NULL DEFAULT 0,
    IsDataDeletionRequested INTEGER NOT NULL DEFAULT 0,
    IsCloudDataDeleted INTEGER NOT NULL DEFAULT 0,
    UpdatedBy TEXT,
    UpdatedOn TEXT
);

CREATE TABLE ContainerAudit (
    ID INTEGER PRIMARY KEY,
    AgentId INTEGER NOT NULL,
    UserName TEXT,
    CloudAccountId INTEGER,
    ContainerName TEXT,
    Datacenter TEXT,
    IsCloudDataDeleted INTEGER,
    RecordedOn TEXT NOT NULL
);
