-- Tables that the sync client reads, in its local database and in the data sync server's.
-- SyncDir: 0 sends the directory to the server, 1 receives it. SyncUpdateNum of a synced row:
-- 0 not yet sent, 1 sent; the server's update number of a received row.
create table DataSyncDirs (DirName text primary key, SyncDir int not null, SyncPriority int not null default 0, UpdateNum int not null default 0);
create table ClientInfo (Name text primary key, Value text);
create table DataSyncConfig (Name text primary key, Value text);
create table SysLog (LogID int primary key, EventCode int not null, Message text, SyncUpdateNum int not null default 0);
create table SAMgrAction (ActionID int primary key, IsActive int not null default 0, DelFlag int not null default 0);
create table SAMgrActionFields (ActionID int not null, DirName text not null, FieldName text not null, DelFlag int not null default 0, primary key (ActionID, DirName, FieldName));
