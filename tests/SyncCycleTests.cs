/*
 * Runs whole sync cycles through SyncRun and checks the results on both sides. Unsent Sales go to
 * the server in packets and are marked sent, and Items newer than the local update number are
 * received once. A ping stores the server's settings and licence state on the client, and
 * registration carries the client's identity and licence counts. An unreachable server fails
 * cycles until it is started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using QuaneRen.MP2003.Globals;
using QuaneRen.MP2003.SyncService.DataPump;
using Xunit;

namespace DataSyncClient.Tests
{
	public class SyncCycleTests
	{
		const string Sales = SyncRun.Sales;

		[Fact]
		public void CycleSendsUnsentRowsInPacketsAndMarksThemSent()
		{
			// Row 6 is already sent (SyncUpdateNum 1) and stays out. Rows 1 to 5 go in packets of
			// 2, 2 and 1 and sum to 150 on the server, and afterwards every local row has
			// SyncUpdateNum 1.
			using (SyncRun run = new SyncRun(SyncRun.SalesToSend + "insert into Sales values (6, 60, 1);", Sales))
			{
				run.Params[DBConst.PacketSize] = 1000;
				Assert.Contains("EndCycle True", run.RunCycles(1));

				Assert.Equal(new[] { 2, 2, 1 }, run.Server.Packets);
				Assert.Equal(0, run.CountRows(run.ClientDb, "select * from Sales where SyncUpdateNum<>1"));
				Assert.Equal(150, Convert.ToInt32(TestDb.Query(run.ServerDb, "select sum(Amount) as S from Sales").Rows[0]["S"]));
			}
		}

		[Fact]
		public void CycleReceivesRowsAboveLocalUpdateNumOnce()
		{
			using (SyncRun run = new SyncRun(SyncRun.ItemsToReceive, SyncRun.ItemsOnServer))
			{
				// The first cycle finds new data and receives it; the second finds none. Only IDs
				// 3 to 5 arrive (server numbers 5 to 7, above the local 4); server IDs 1 and 2
				// (numbers 3 and 4) do not, so local ID 1 keeps 'local'. The directory's number
				// becomes 7.
				Assert.Equal(new[] { "NewData True", "EndRecieveData True", "EndCycle True", "NewData False", "EndCycle True" }, run.RunCycles(2).GetRange(0, 5));

				DataTable items = TestDb.Query(run.ClientDb, "select * from Items order by ID");
				Assert.Equal(new object[] { 1, 3, 4, 5 }, Array.ConvertAll(items.Select(), r => r["ID"]));
				Assert.Equal("local", items.Rows[0]["Name"]);
				Assert.Equal(7, TestDb.Query(run.ClientDb, "select UpdateNum from DataSyncDirs where DirName='Items'").Rows[0][0]);
			}
		}

		[Fact]
		public void PingStoresServerInfoAndReportsProcessingUnlicensed()
		{
			// Locked and WaitUpdates are seeded only on the server and must reach the client's
			// ClientInfo through Ping. LicExpiredDate is stored as NULL, and the four timings land
			// in the client's DataSyncConfig.
			using (SyncRun run = new SyncRun("", "insert into ClientInfo values ('Locked', '1'); insert into ClientInfo values ('WaitUpdates', '3');"))
			{
				List<KeyValuePair<int, bool>> licences = null;
				run.Client.LicUpdated += (s, e) => licences = e.LicInfoList;
				run.RunCycles(1);

				DataTable info = TestDb.Query(run.ClientDb, "select * from ClientInfo");
				info.PrimaryKey = new[] { info.Columns["Name"] };
				Assert.Equal("1", info.Rows.Find("Locked")["Value"]);
				Assert.Equal("3", info.Rows.Find("WaitUpdates")["Value"]);
				Assert.Equal(DBNull.Value, info.Rows.Find("LicExpiredDate")["Value"]);
				Assert.Equal(4, run.CountRows(run.ClientDb, "select * from DataSyncConfig where Name in ('PingTime', 'DataQuant', 'ReplyTimeout', 'ErrorBlockingTime')"));
				// The licence event reports a single pair (10, false); the server's Ping marks
				// processing as unlicensed.
				Assert.Equal(new[] { new KeyValuePair<int, bool>(10, false) }, licences);
			}
		}

		[Fact]
		public void RegistrationSendsClientInfoAndLicenceCounts()
		{
			using (SyncRun run = new SyncRun("", ""))
			{
				// The system and sales-area IDs come from the static MPLogInfoHolder.LogParam.
				// IsClientRegistered is true only when the ID, sales area and host all match.
				MPLogInfoHolder.LogParam.SystemID = 42;
				MPLogInfoHolder.LogParam.SAreaID = 3;
				run.RunCycles(1);

				Assert.Equal("42", run.Server.ClientID);
				Assert.Equal("POS1", run.Server.ClientInfo[SyncConst.ClientInfo.SystemName]);
				Assert.Equal("7", run.Server.ClientInfo[SyncConst.ClientInfo.SalesAreaRequest]);
				Assert.Equal(new Hashtable { { 1, 2 } }, run.Server.ClientInfo[SyncConst.ClientInfo.LicNumConnections]);
				Assert.True(run.Server.IsClientRegistered("42", "3", Environment.MachineName));
			}
		}

		[Fact]
		public void UnreachableServerFailsTheCycleUntilItIsUp()
		{
			using (SyncRun run = new SyncRun("", ""))
			{
				// Run is called before StartServer, so the first cycle finds no listener and ends
				// False. Once the server is published, the loop waits one more cycle at a time
				// until a cycle succeeds, and each wait is bounded by WaitCycles' 30 seconds.
				run.Client.Run(run.Params);
				Assert.Equal("EndCycle False", run.WaitCycles(1).FindLast(e => e.StartsWith("EndCycle")));
				run.StartServer();
				for (int n = 2; run.WaitCycles(n).FindLast(e => e.StartsWith("EndCycle")) != "EndCycle True"; n++) {}
			}
		}
	}
}
