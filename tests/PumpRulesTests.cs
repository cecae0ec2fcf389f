/*
 * Drives the pump through SyncRun against the recording server to check its rules. The rules
 * covered are refused cycles, refused new data, the send-only-sales command, licence-count
 * changes, the SysLog send types and the per-directory packet limit. They also include blocked
 * directions, session and sync statuses from the server, update-number mismatches, the sales-area
 * manager on a back client, disconnecting after each cycle, and Stop. Each test seeds both
 * databases with SQL and sets pump parameters or server queues before calling RunCycles. It then
 * checks either database or the server's counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using QuaneRen.MP2003.Globals;
using QuaneRen.MP2003.SyncService.DataManager;
using QuaneRen.MP2003.SyncService.DataSync;
using QuaneRen.MP2003.SyncService.DataSyncClient;
using QuaneRen.Globals;
using Xunit;

namespace DataSyncClient.Tests
{
	public class PumpRulesTests
	{
		/// <summary>
		/// Registers SysLog the way SyncRun registers Sales: second value 0 and update number 0.
		/// </summary>
		const string SysLog = "insert into DataSyncDirs values ('SysLog', 0, 1, 0);";
		// A packet of 2 rows never reaches the 3 that SysLog waits for.
		const string BigPackets = "update DataSyncConfig set Value='10' where Name='DataQuant';";

		/// <summary>
		/// Builds one insert per code, with LogIDs counting from 1 and every row unsent
		/// (SyncUpdateNum 0); for example, codes (1500, 2500) give LogIDs 1 and 2.
		/// </summary>
		static string SysLogRows(params int[] codes)
		{
			string sql = "";
			for (int i = 0; i < codes.Length; i++)
				sql += string.Format("insert into SysLog values ({0}, {1}, 'event', 0);", i + 1, codes[i]);
			return sql;
		}

		[Fact]
		public void RefusedCycleOpensNoSessionButKeepsPinging()
		{
			// With empty seeds, neither side has a directory, so only the cycle machinery and the
			// pings run.
			using (SyncRun run = new SyncRun("", ""))
			{
				bool refuse = false;
				// The first cycle is allowed, and its EndCycle sets refuse, so every later request
				// is cancelled. After 2.5 seconds there is still only one session, at least two
				// more pings have come in (PingTime is 100 in ServerConfig), and the client is
				// waiting in a cycle request.
				run.Client.StartCycleRequest += (s, e) => e.Cancel = refuse;
				run.Client.EndCycle += (s, e) => refuse = true;
				run.RunCycles(1);
				int pings = run.Server.Pings;
				Thread.Sleep(2500);

				Assert.Equal(1, run.Server.Sessions);
				Assert.True(run.Server.Pings >= pings + 2);
				Assert.True(run.Client.InCycleRequest);
			}
		}

		[Fact]
		public void RefusedNewDataKeepsUpdateNumbers()
		{
			using (SyncRun run = new SyncRun(SyncRun.ItemsToReceive, SyncRun.ItemsOnServer))
			{
				// Cancelling NewData stops the receive: no successful EndRecieveData, the local
				// UpdateNum stays 4 instead of the server's 7, and Items keeps its single local
				// row.
				run.Client.NewData += (s, e) => e.Cancel = true;
				Assert.DoesNotContain("EndRecieveData True", run.RunCycles(2));

				Assert.Equal(4, TestDb.Query(run.ClientDb, "select UpdateNum from DataSyncDirs").Rows[0][0]);
				Assert.Equal(1, run.CountRows(run.ClientDb, "select * from Items"));
			}
		}

		[Fact]
		public void SendOnlySalesCommandSkipsSysLogAndCommandBeforeRunIsDropped()
		{
			using (SyncRun run = new SyncRun(SysLog + SysLogRows(1, 2, 3), BigPackets))
			{
				// This command is posted before Run and is dropped, so the first cycle still sends
				// the three seeded SysLog rows.
				run.Client.PostCommand(new Hashtable { { SyncCommands.ChangeSendOnlySales, true } });
				// After each cycle the command is posted again and rows 10 to 12 are added;
				// "insert or ignore" keeps the repeat after the second cycle from failing on the
				// same keys. With send-only-sales on, these three rows stay unsent and the server
				// keeps only 3 rows.
				run.Client.EndCycle += (s, e) =>
				{
					run.Client.PostCommand(new Hashtable { { SyncCommands.ChangeSendOnlySales, true } });
					TestDb.Execute(run.ClientDb, "insert or ignore into SysLog values (10, 5, 'e', 0); insert or ignore into SysLog values (11, 5, 'e', 0); insert or ignore into SysLog values (12, 5, 'e', 0);");
				};
				run.RunCycles(2);

				Assert.Equal(3, run.CountRows(run.ServerDb, "select * from SysLog"));
				Assert.Equal(3, run.CountRows(run.ClientDb, "select * from SysLog where SyncUpdateNum=0"));
			}
		}

		[Fact]
		public void ChangedLicenceCountsRegisterAgainAndEqualOnesDoNot()
		{
			using (SyncRun run = new SyncRun("", ""))
			{
				int cycles = 0;
				// After the first cycle the count posted is 2, the same value registered at start
				// (see RegistrationSendsClientInfoAndLicenceCounts), and it causes no
				// registration. Later cycles post 5, which registers once more, giving 2
				// registrations in all, the last one carrying {1: 5}.
				run.Client.EndCycle += (s, e) => run.Client.PostCommand(new Hashtable { { SyncCommands.ChangeLicNumConnections,
					new Dictionary<int, int> { { 1, ++cycles < 2 ? 2 : 5 } } } });
				run.RunCycles(3);

				Assert.Equal(2, run.Server.Registrations);
				Assert.Equal(new Hashtable { { 1, 5 } }, run.Server.ClientInfo[SyncConst.ClientInfo.LicNumConnections]);
			}
		}

		/// <summary>
		/// Under Transfer and Delete none of the seeded rows reaches the server. Under
		/// LockTransfer, LogIDs 1, 3 and 4 (codes 1001, 1999, 3500) are sent and 2 (code 2500) is
		/// not, and only the sent rows get SyncUpdateNum 1.
		/// </summary>
		[Theory]
		[InlineData(SysLogSendType.Transfer, new[] { 1500, 2500 }, new int[0])]
		[InlineData(SysLogSendType.LockTransfer, new[] { 1001, 2500, 1999, 3500 }, new[] { 1, 3, 4 })]
		[InlineData(SysLogSendType.Delete, new[] { 1500, 2500, 3500 }, new int[0])]
		public void SysLogIsSentByItsSendType(SysLogSendType sendType, int[] codes, int[] sentIDs)
		{
			using (SyncRun run = new SyncRun(SysLog + SysLogRows(codes), BigPackets))
			{
				// The send type is a pump parameter, so it must be set in Params before RunCycles
				// hands them to Run.
				run.Params[DBConst.PumpSysLogSendType] = sendType;
				run.RunCycles(1);

				Assert.Equal(Array.ConvertAll(sentIDs, id => (object)id), Array.ConvertAll(TestDb.Query(run.ServerDb, "select LogID from SysLog order by LogID").Select(), r => r[0]));
				Assert.Equal(sentIDs.Length, run.CountRows(run.ClientDb, "select * from SysLog where SyncUpdateNum=1"));
			}
		}

		[Fact]
		public void DirMaxPacketsLeavesTheRestForTheNextCycle()
		{
			using (SyncRun run = new SyncRun(SyncRun.SalesToSend, SyncRun.Sales))
			{
				int[] firstCycle = null;
				// At most 2 packets per directory per cycle, with DataQuant 2, so the first cycle
				// sends 4 of the 5 Sales rows as 2 + 2 and the second sends the last one.
				run.Params[DBConst.PumpDirMaxPackets] = 2;
				// The ?? keeps only the snapshot taken at the first EndCycle.
				run.Client.EndCycle += (s, e) => firstCycle = firstCycle ?? run.Server.Packets.ToArray();
				run.RunCycles(2);

				Assert.Equal(new[] { 2, 2 }, firstCycle);
				Assert.Equal(new[] { 2, 2, 1 }, run.Server.Packets);
			}
		}

		[Theory]
		[InlineData("Client2ServerBlocked", 0, 3)]
		[InlineData("Server2ClientBlocked", 5, 0)]
		public void BlockedDirectionIsSkipped(string blocked, int sent, int received)
		{
			// The blocking flag is seeded in the server's ClientInfo, which Ping reports to the
			// client. With Client2ServerBlocked the 5 Sales rows stay local, while the 3 server
			// items numbered above the local 4 arrive. With Server2ClientBlocked the Sales rows
			// are sent and no item arrives.
			using (SyncRun run = new SyncRun(SyncRun.SalesToSend + SyncRun.ItemsToReceive,
				SyncRun.Sales + SyncRun.ItemsOnServer + "insert into ClientInfo values ('" + blocked + "', '1');"))
			{
				run.RunCycles(1);

				Assert.Equal(sent, run.CountRows(run.ServerDb, "select * from Sales"));
				Assert.Equal(received, run.CountRows(run.ClientDb, "select * from Items where Name='srv'"));
			}
		}

		[Fact]
		public void SessionStopKeepsRegistrationAndAbortDropsIt()
		{
			using (SyncRun run = new SyncRun("", ""))
			{
				// The first session answers Stop, the second Abort, and later ones the base
				// Continue. Both of the first two cycles fail, but only Abort makes the client
				// register again, hence 2 registrations.
				run.Server.SessionStatuses.Enqueue(MPSyncStatus.Stop);
				run.Server.SessionStatuses.Enqueue(MPSyncStatus.Abort);
				Assert.Equal(new[] { "EndCycle False", "EndCycle False", "EndCycle True" }, run.RunCycles(3).FindAll(e => e.StartsWith("EndCycle")).GetRange(0, 3));
				Assert.Equal(2, run.Server.Registrations);
			}
		}

		[Fact]
		public void StatusErrorDelaysSendingAndStopAbortsIt()
		{
			using (SyncRun run = new SyncRun(SyncRun.SalesToSend, SyncRun.Sales))
			{
				// These two statuses answer the client's first two GetSyncStatus calls before the
				// base status applies. The first cycle ends False and the second True, and all 5
				// Sales rows are on the server by then.
				run.Server.SyncStatuses.Enqueue(MPSyncStatus.Error);
				run.Server.SyncStatuses.Enqueue(MPSyncStatus.Stop);
				Assert.Equal(new[] { "EndCycle False", "EndCycle True" }, run.RunCycles(2).FindAll(e => e.StartsWith("EndCycle")).GetRange(0, 2));
				Assert.Equal(5, run.CountRows(run.ServerDb, "select * from Sales"));
			}
		}

		[Theory]
		[InlineData(9, "")]
		[InlineData(4, "delete from DataSyncDirs;")]
		public void LocalNumberAboveServerOrDirectoryMissingOnServerFailsTheCycle(int localUpdateNum, string serverChange)
		{
			// The Replace changes the local Items number from 4 to localUpdateNum. With 9 it is
			// above the server's 7. With 4 the server's DataSyncDirs is emptied instead, so Items
			// is missing there. Either way the cycle fails, a DataSyncClientException goes to
			// NotifyService, and the one local row is left alone.
			using (SyncRun run = new SyncRun(SyncRun.ItemsToReceive.Replace("1, 1, 4", "1, 1, " + localUpdateNum), SyncRun.ItemsOnServer + serverChange))
			{
				Assert.Equal("EndCycle False", run.RunCycles(1).FindLast(e => e.StartsWith("EndCycle")));
				Assert.True(((IMPDataPumpInfo)run.Client).LastTransFailed);
				Assert.Contains(NotifyService.Messages, m => m is DataSyncClientException);
				Assert.Equal(1, run.CountRows(run.ClientDb, "select * from Items"));
			}
		}

		[Theory]
		[InlineData(SystemType.FrontOffice, 0)]
		[InlineData(SystemType.BackOffice, 1)]
		public void BackClientKeepsSAreaManagedFieldsAndSkipsTheirDirectories(SystemType systemType, int backAccountTrans)
		{
			const string tables = "create table Goods (ID int primary key, Name text, Price int, SyncUpdateNum int);" +
				"create table Codes (Code int primary key, Name text, SyncUpdateNum int);" +
				"create table BackAccountTrans (ID int primary key, TransType int, SyncUpdateNum int);";
			const string dirs = "insert into DataSyncDirs values ('Goods', 1, 1, {0}); insert into DataSyncDirs values ('Codes', 1, 2, {0});" +
				"insert into DataSyncDirs values ('BackAccountTrans', 1, 3, {0});";
			// SAMgrAction links Goods.Price and Codes.Code to action 1 and Goods.Name to action 2.
			// The assertions show that Price keeps its local 10 while Name takes 'srv', and that
			// Codes receives nothing.
			using (SyncRun run = new SyncRun(tables + string.Format(dirs, 0) + "insert into Goods values (1, 'local', 10, 0);" +
				"insert into SAMgrAction values (1, 1, 0); insert into SAMgrActionFields values (1, 'Goods', 'Price', 0);" +
				"insert into SAMgrActionFields values (1, 'Codes', 'Code', 0); insert into SAMgrAction values (2, 0, 0);" +
				"insert into SAMgrActionFields values (2, 'Goods', 'Name', 0);",
				tables + string.Format(dirs, 1) + "insert into Goods values (1, 'srv', 99, 1); insert into Codes values (1, 'srv', 1);" +
				"insert into BackAccountTrans values (1, 2, 1);"))
			{
				// Back-client role with the sales-area manager on; the system type decides whether
				// BackAccountTrans is received: 0 rows for FrontOffice, 1 for BackOffice.
				run.Params[DBConst.RoleType] = RoleType.BackClient;
				run.Params[DBConst.UseSAreaMgr] = true;
				run.Params[DBConst.SystemType] = systemType;
				run.RunCycles(1);

				DataRow goods = TestDb.Query(run.ClientDb, "select * from Goods").Rows[0];
				Assert.Equal("srv", goods["Name"]);
				Assert.Equal(10, goods["Price"]);
				Assert.Equal(0, run.CountRows(run.ClientDb, "select * from Codes"));
				Assert.Equal(backAccountTrans, run.CountRows(run.ClientDb, "select * from BackAccountTrans"));
			}
		}

		[Fact]
		public void CycleSrvDisconnectUnregistersAfterEachCycle()
		{
			using (SyncRun run = new SyncRun("", ""))
			{
				// With disconnect-per-cycle on, the client registers in each of the 2 cycles and
				// unregisters at least twice.
				run.Params[DBConst.PumpCycleSrvDisconnect] = true;
				run.RunCycles(2);

				Assert.Equal(2, run.Server.Registrations);
				Assert.True(run.Server.Unregistrations >= 2);
			}
		}

		[Fact]
		public void StopEndsTheThreadAndUnregisters()
		{
			using (SyncRun run = new SyncRun("", ""))
			{
				run.RunCycles(1);
				run.Client.Stop();

				Assert.False(((IMPDataPump)run.Client).IsRunning);
				// The unregistration can arrive after Stop returns, so the counter is polled for
				// up to 5 seconds before exactly one is required.
				for (DateTime end = DateTime.Now.AddSeconds(5); run.Server.Unregistrations == 0 && DateTime.Now < end; )
					Thread.Sleep(20);
				Assert.Equal(1, run.Server.Unregistrations);
			}
		}
	}
}
