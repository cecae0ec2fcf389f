-- Sample synced tables of the server stand-in, after src/Schema.sql, with its ping answers.
create table Sales (ID int primary key, Amount int, SyncUpdateNum int not null default 0);
create table Goods (ID int primary key, Name text, Price int, SyncUpdateNum int not null default 0);
insert into DataSyncDirs values ('Sales', 0, 1, 0);
insert into DataSyncDirs values ('Goods', 1, 2, 3);
insert into Goods values (1, 'Tea', 120, 1);
insert into Goods values (2, 'Cake', 80, 2);
insert into Goods values (3, 'Milk', 45, 3);
insert into DataSyncConfig values ('PingTime', '5000');
insert into DataSyncConfig values ('DataQuant', '2');
insert into DataSyncConfig values ('ReplyTimeout', '30000');
insert into DataSyncConfig values ('ErrorBlockingTime', '10000');
insert into ClientInfo values ('Locked', '0');
insert into ClientInfo values ('WaitUpdates', '0');
