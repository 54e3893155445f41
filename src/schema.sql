CREATE TABLE IF NOT EXISTS LoginTicket (AuthToken TEXT PRIMARY KEY, UserName TEXT, AccountId TEXT, Features TEXT, IsRacker INTEGER, IsActive INTEGER, ExpirationTime TEXT);
CREATE TABLE IF NOT EXISTS MachineAgent (MachineAgentId INTEGER PRIMARY KEY, AccountId TEXT, MachineName TEXT, AgentKey TEXT, Status TEXT, IsDeleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS BackupConfiguration (BackupConfigurationId INTEGER PRIMARY KEY, AccountId TEXT, MachineAgentId INTEGER, Name TEXT, IsActive INTEGER, IsDeleted INTEGER, CreatedTime TEXT);
CREATE TABLE IF NOT EXISTS BackupConfigurationSchedule (BackupConfigurationScheduleId INTEGER PRIMARY KEY, BackupConfigurationId INTEGER, Frequency TEXT, DayOfWeek INTEGER, StartTimeLocal TEXT, TimeZoneId TEXT);
CREATE TABLE IF NOT EXISTS BackupConfigurationFile (BackupConfigurationId INTEGER, FilePath TEXT, IsExcluded INTEGER);
CREATE TABLE IF NOT EXISTS EmailPreferences (BackupConfigurationId INTEGER PRIMARY KEY, EmailAddress TEXT, NotifyOnSuccess INTEGER, NotifyOnFailure INTEGER);
CREATE TABLE IF NOT EXISTS Backup (BackupId INTEGER PRIMARY KEY, BackupConfigurationId INTEGER, Datacenter TEXT, CurrentState INTEGER, StateChangeTime TEXT,
    StartedTime TEXT, EndedTime TEXT, BytesBackedUp INTEGER NOT NULL DEFAULT 0, BytesSearched INTEGER NOT NULL DEFAULT 0, FilesBackedUp INTEGER NOT NULL DEFAULT 0,
    FilesSearched INTEGER NOT NULL DEFAULT 0, SnapshotId INTEGER NOT NULL DEFAULT 0, ErrorCount INTEGER NOT NULL DEFAULT 0, ReasonCode TEXT, Diagnostics TEXT);
