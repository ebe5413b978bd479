-- Stand-in for the application database of the Creatio (bpm'online) platform: the tables the jobs use.
CREATE TABLE SysAdminUnit (Id Guid, Name Text, ContactId Guid);
CREATE TABLE SysSettings (Code Text, Value Text);
CREATE TABLE SysSchema (Id Guid, UId Guid, Name Text, ManagerName Text, MetaData Text);
CREATE TABLE SysProcessData (Id Guid, ParentId Guid, SysSchemaId Guid, SchemaElementUId Guid, Status Integer,
	PropertiesData Binary, ModifiedOn DateTime);
CREATE TABLE SysProcessElementData (Id Guid, SysProcessId Guid, SchemaElementUId Guid, Status Integer, PropertiesData Binary,
	CreatedById Guid, ModifiedById Guid, ModifiedOn DateTime);
CREATE TABLE SysEntityCommonPrcEl (Id Guid, RecordId Guid, EntitySchemaUId Guid, ProcessElementId Guid);
CREATE TABLE Activity (Id Guid, Title Text, StatusId Guid, ResultId Guid, OwnerId Guid, ProcessElementId Guid);
CREATE TABLE ActivityStatus (Id Guid, Name Text, Finish Boolean);
CREATE TABLE SysProcessElementToDo (Id Guid, Title Text);
CREATE TABLE SysPrcPersistentStore (Id Guid, GroupKey Text, Key Text, Value Text);
INSERT INTO SysAdminUnit VALUES ('2982825F-0662-4F69-9FC1-F8898CF3CBEC', 'Supervisor', '021DA0C4-3419-46E1-8E9E-818AA8C07ADD');
