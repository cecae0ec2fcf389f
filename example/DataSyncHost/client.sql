-- Sample synced tables of the client, after src/Schema.sql: Sales goes to the server, Goods comes
-- from it.
create table Sales (ID int primary key, Amount int, SyncUpdateNum int not null default 0);
create table Goods (ID int primary key, Name text, Price int, SyncUpdateNum int not null default 0);
insert into DataSyncDirs values ('Sales', 0, 1, 0);
insert into DataSyncDirs values ('Goods', 1, 2, 0);
insert into Sales values (1, 120, 0);
insert into Sales values (2, 80, 0);
insert into Sales values (3, 45, 0);
