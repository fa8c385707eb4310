-- The SystemMonitor database, for the SQL Server stand-in (stubs/SqlServer): create it with
--   sqlite3 "$SQLSERVER_DATABASES/SystemMonitor.db" < db/SystemMonitor.sql
-- Text compares without regard to case, as under SQL Server's CI collation. Declared types give
-- the values the code reads: int as Int32, bit as Boolean, datetime as DateTime, varbinary as byte[].
PRAGMA journal_mode = WAL;

CREATE TABLE GlobalSettings (
	RefreshInterval          int           NOT NULL,
	DefaultReadCommunity     nvarchar(255) COLLATE NOCASE NOT NULL,
	DefaultWriteCommunity    nvarchar(255) COLLATE NOCASE NOT NULL,
	EmailNotificationEnabled int           NOT NULL,
	SMTPReturnAddress        nvarchar(255) COLLATE NOCASE NOT NULL,
	SMTPServer               nvarchar(255) COLLATE NOCASE NOT NULL,
	Discover                 bit           NOT NULL,
	DeleteAllReplies         bit           NULL,
	PostDiscoverProgram      nvarchar(260) COLLATE NOCASE NOT NULL,
	MonitorArchiveMode       int           NOT NULL,
	MonitorArchiveTime       datetime      NOT NULL,
	MonitorArchiveDay        int           NOT NULL,
	MonitorArchiveSize       int           NOT NULL,
	MonitorLastArchive       datetime      NULL,
	NotificationArchiveMode  int           NOT NULL,
	NotificationArchiveTime  datetime      NOT NULL,
	NotificationArchiveDay   int           NOT NULL,
	NotificationArchiveSize  int           NOT NULL,
	NotificationLastArchive  datetime      NULL
);

-- The root folder is LanID 1; its parent -1 ends every walk up the tree.
CREATE TABLE Lans (
	LanID                 INTEGER PRIMARY KEY AUTOINCREMENT,
	Name                  nvarchar(255) COLLATE NOCASE NOT NULL,
	DefaultReadCommunity  nvarchar(255) COLLATE NOCASE NULL,
	DefaultWriteCommunity nvarchar(255) COLLATE NOCASE NULL,
	ParentLanID           int           NOT NULL,
	IsRemote              bit           NOT NULL DEFAULT 0
);

CREATE TABLE NetworkDevices (
	LanID                int            NOT NULL,
	QueueName            nvarchar(255)  COLLATE NOCASE NULL,
	IPAddress            nvarchar(64)   COLLATE NOCASE NULL,
	Name                 nvarchar(255)  COLLATE NOCASE NULL DEFAULT '',
	Description          nvarchar(1024) COLLATE NOCASE NULL,
	MACAddress           varbinary(64)  NULL,
	UniqueID             varbinary(256) NULL DEFAULT x'',
	LastUpdate           datetime       NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%S', 'now', 'localtime')),
	Status               nvarchar(1024) COLLATE NOCASE NULL DEFAULT '',
	State                int            NULL DEFAULT 2,
	DeviceType           int            NULL DEFAULT -1,
	UidType              nvarchar(255)  COLLATE NOCASE NULL DEFAULT '',
	UidFamily            nvarchar(255)  COLLATE NOCASE NULL DEFAULT '',
	UidModel             nvarchar(255)  COLLATE NOCASE NULL DEFAULT '',
	AssetMessage         ntext          NULL DEFAULT '',
	HardwareVersion      ntext          NULL DEFAULT '',
	FirmwareVersion      nvarchar(64)   COLLATE NOCASE NULL DEFAULT '',
	OSName               nvarchar(255)  COLLATE NOCASE NULL DEFAULT '',
	OSVersion            nvarchar(64)   COLLATE NOCASE NULL DEFAULT '',
	LengthOfClientName   int            NULL DEFAULT 0,
	SsRefVersion         nvarchar(64)   COLLATE NOCASE NULL DEFAULT '',
	SiteName             nvarchar(255)  COLLATE NOCASE NULL DEFAULT '',
	SspbVersion          nvarchar(64)   COLLATE NOCASE NULL DEFAULT '',
	ServerVersion        nvarchar(64)   COLLATE NOCASE NULL DEFAULT '',
	ReadCommunity        nvarchar(255)  COLLATE NOCASE NULL DEFAULT '',
	WriteCommunity       nvarchar(255)  COLLATE NOCASE NULL DEFAULT ''
);
CREATE INDEX IX_NetworkDevices_QueueName ON NetworkDevices (QueueName);
CREATE INDEX IX_NetworkDevices_IPAddress ON NetworkDevices (IPAddress);

-- A device added by address alone (Lan.AddDevice) is known by its address as its queue name.
CREATE TRIGGER TR_NetworkDevices_QueueNameFromIP AFTER INSERT ON NetworkDevices
WHEN NEW.QueueName IS NULL
BEGIN
	UPDATE NetworkDevices SET QueueName = NEW.IPAddress WHERE rowid = NEW.rowid;
END;

CREATE TABLE MonitorLog (
	Reason          nvarchar(1024) NULL,
	[time]          nvarchar(64)   NULL,
	[Last State]    nvarchar(32)   NULL,
	[Current State] nvarchar(32)   NULL,
	[Device IP]     nvarchar(64)   NULL,
	[Device Type]   nvarchar(64)   NULL,
	[Device MAC]    nvarchar(64)   NULL
);

CREATE TABLE EmailNotifications (
	EmailAddress        nvarchar(255) COLLATE NOCASE NOT NULL PRIMARY KEY,
	NotificationEnabled bit           NOT NULL
);

CREATE TABLE EmailNotificationLog (
	Subject    nvarchar(1024) NULL,
	[DateTime] nvarchar(64)   NULL,
	Recipients ntext          NULL
);

CREATE TABLE Licenses (
	ProductName       nvarchar(255)  COLLATE NOCASE NOT NULL PRIMARY KEY,
	Version           nvarchar(64)   NULL,
	Expiration        nvarchar(64)   NULL,
	TotalQuantity     int            NOT NULL,
	AvailableQuantity int            NOT NULL,
	Maintenance       nvarchar(255)  NULL,
	Hide              bit            NOT NULL,
	Description       nvarchar(1024) NULL,
	Status            int            NOT NULL
);

CREATE TABLE DeviceTypeSpecificTools (
	Name             nvarchar(255)  COLLATE NOCASE NOT NULL,
	Description      nvarchar(1024) NULL,
	Version          nvarchar(64)   NULL,
	MinimumRole      nvarchar(64)   NULL,
	DefinitionString ntext          NULL,
	Category         nvarchar(255)  COLLATE NOCASE NOT NULL DEFAULT ''
);

CREATE TABLE SupportedUserDefinedTools (
	UidType         nvarchar(255) COLLATE NOCASE NOT NULL,
	UidFamily       nvarchar(255) COLLATE NOCASE NOT NULL,
	UidModel        nvarchar(255) COLLATE NOCASE NOT NULL,
	Name            nvarchar(255) COLLATE NOCASE NOT NULL,
	Path            nvarchar(260) NULL,
	CommandTemplate ntext         NULL
);

CREATE TABLE DragItems (
	Name             nvarchar(255)  COLLATE NOCASE NOT NULL,
	Description      nvarchar(1024) NOT NULL,
	Version          nvarchar(64)   NOT NULL,
	Path             nvarchar(260)  NOT NULL,
	IconPath         nvarchar(260)  NOT NULL,
	UidType          nvarchar(255)  COLLATE NOCASE NOT NULL,
	UidFamily        nvarchar(255)  COLLATE NOCASE NOT NULL,
	UidModel         nvarchar(255)  COLLATE NOCASE NOT NULL,
	DefinitionString ntext          NOT NULL,
	XmlFilePath      nvarchar(260)  NOT NULL
);

CREATE TABLE ComponentsSupportedByDataFiles (
	DataFileName      nvarchar(255) COLLATE NOCASE NOT NULL,
	UidType           nvarchar(255) COLLATE NOCASE NOT NULL,
	UidFamily         nvarchar(255) COLLATE NOCASE NOT NULL,
	UidModel          nvarchar(255) COLLATE NOCASE NOT NULL,
	DropToolQueueName nvarchar(255) COLLATE NOCASE NOT NULL,
	MessageName       nvarchar(255) COLLATE NOCASE NOT NULL,
	Path              nvarchar(260) NOT NULL
);

CREATE TABLE OidToDeviceType (
	Type             int           NOT NULL,
	SubType          int           NOT NULL,
	IconOn           nvarchar(260) NULL,
	IconBlink        nvarchar(260) NULL,
	IconOff          nvarchar(260) NULL,
	IconDisconnected nvarchar(260) NULL,
	UidType          nvarchar(255) COLLATE NOCASE NOT NULL,
	UidFamily        nvarchar(255) COLLATE NOCASE NOT NULL,
	UidModel         nvarchar(255) COLLATE NOCASE NOT NULL,
	ModelString      nvarchar(255) NULL,
	CategoryString   nvarchar(255) NULL,
	Oid              nvarchar(40)  COLLATE NOCASE NOT NULL,
	XmlString        ntext         NULL,
	IconBusy         nvarchar(260) NULL
);
CREATE INDEX IX_OidToDeviceType_Oid ON OidToDeviceType (Oid);

CREATE TABLE Diagnostics (
	UidType        nvarchar(255)  COLLATE NOCASE NOT NULL,
	UidFamily      nvarchar(255)  COLLATE NOCASE NOT NULL,
	UidModel       nvarchar(255)  COLLATE NOCASE NOT NULL,
	ReasonText     nvarchar(1024) COLLATE NOCASE NOT NULL,
	DiagnosticFile nvarchar(260)  NOT NULL
);

CREATE TABLE DiscoveryRanges (
	StartAddress nvarchar(64) NOT NULL,
	EndAddress   nvarchar(64) NOT NULL
);

-- Stored procedures: the statement the stand-in runs for a CommandType.StoredProcedure call.
CREATE TABLE StoredProcedures (
	Name nvarchar(255) COLLATE NOCASE NOT NULL PRIMARY KEY,
	Body ntext         NOT NULL
);

-- GetParentFolders(@iLanID): the folder's own name first, then each parent's up to the root;
-- a cycle in the tree stops after 100 levels.
INSERT INTO StoredProcedures (Name, Body) VALUES ('GetParentFolders',
	'WITH RECURSIVE Parents (LanID, Name, ParentLanID, Depth) AS (' ||
	' SELECT LanID, Name, ParentLanID, 0 FROM Lans WHERE LanID = @iLanID' ||
	' UNION ALL SELECT l.LanID, l.Name, l.ParentLanID, p.Depth + 1 FROM Lans l, Parents p' ||
	' WHERE l.LanID = p.ParentLanID AND p.ParentLanID > 0 AND p.Depth < 100)' ||
	' SELECT Name FROM Parents ORDER BY Depth');

INSERT INTO GlobalSettings VALUES (60, 'public', 'private', 0, '', '', 0, 0, '',
	0, '1900-01-01 00:00:00', 0, 500, NULL,
	0, '1900-01-01 00:00:00', 0, 500, NULL);

INSERT INTO Lans (LanID, Name, DefaultReadCommunity, DefaultWriteCommunity, ParentLanID, IsRemote)
	VALUES (1, 'SmartSystems', 'public', 'private', -1, 0);
