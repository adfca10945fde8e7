-- agents whose owners deleted them and asked for their data to go
INSERT INTO MachineAgents (ID, UserName, CloudAccountId, MachineName, ContainerName, Datacenter, IsActive, IsDeleted, IsDataDeletionRequested) VALUES
    (1, 'alice', 1001, 'web1', 'cbu_web1', 'DFW', 0, 1, 1),
    (2, 'alice', 1001, 'web2', 'cbu_web2', NULL, 0, 1, 1),  -- no datacenter: in alice's default region
    (3, 'alice', 1001, 'db1', 'cbu_db1', 'ORD', 0, 1, 1),   -- 5 MB
    (4, 'bob', 1002, 'mail1', 'cbu_mail1', 'ORD', 0, 1, 1),
    (5, 'carol', 1003, 'file1', 'cbu_file1', 'DFW', 0, 1, 1), -- carol is disabled: identity refuses her
    (6, 'dave', 1004, 'old1', 'cbu_old1', 'DFW', 0, 1, 1);  -- dave no longer exists
-- inactive agents
INSERT INTO MachineAgents (ID, UserName, CloudAccountId, MachineName, ContainerName, Datacenter, HostServerType, HostServerId, IsActive) VALUES
    (7, 'alice', 1001, 'web3', 'cbu_web3', 'DFW', 'cloudServer', 'srv-gone', 0),
    (8, 'bob', 1002, 'mail2', 'cbu_mail2', 'ORD', 'cloudServer', 'srv-b1', 0),
    (9, 'alice', 1001, 'nas1', 'cbu_nas1', 'DFW', 'other', NULL, 0),
    (10, 'bob', 1002, 'mail3', 'cbu_mail3', 'ORD', 'cloudServer', 'srv-b1', 1);
