/*
 * Checks how MPDataServerClient.Run guards its start. Removing a required parameter makes Run
 * throw a DataSyncClientException whose message names that parameter, and the pump does not start.
 * Calling Run again on a running client throws MPSyncException, and Stop then ends the run.
 */
using System;
using System.Collections;
using QuaneRen.MP2003.DataProviders;
using QuaneRen.MP2003.Globals;
using QuaneRen.MP2003.SyncService.DataManager;
using QuaneRen.MP2003.SyncService.DataSyncClient;
using Xunit;

namespace DataSyncClient.Tests
{
	public class MPDataServerClientTests
	{
		[Fact]
		public void RunRefusesMissingParameters()
		{
			MPDataServerClient client = new MPDataServerClient();
			// Nothing is expected to listen on port 1; these checks fail before any server is
			// needed.
			Hashtable conParams = TestDb.Params("tcp://127.0.0.1:1/none");
			conParams.Remove(DBConst.RoleType);
			Assert.Contains(DBConst.RoleType, Assert.Throws<DataSyncClientException>(() => client.Run(conParams)).Message);

			conParams = TestDb.Params("tcp://127.0.0.1:1/none");
			conParams.Remove(DBConst.PumpLicConnections);
			Assert.Contains(DBConst.PumpLicConnections, Assert.Throws<DataSyncClientException>(() => client.Run(conParams)).Message);
			Assert.False(((IMPDataPump)client).IsRunning);
		}

		[Fact]
		public void SecondRunIsRefusedWhileTheFirstRuns()
		{
			MPBaseMediator.DefaultDataBase = TestDb.Create();
			MPDataServerClient client = new MPDataServerClient();
			// Every cycle request is cancelled, so the pump keeps running without ever opening a
			// session.
			client.StartCycleRequest += (s, e) => e.Cancel = true;
			client.Run(TestDb.Params("tcp://127.0.0.1:1/none"));
			try
			{
				Assert.True(((IMPDataPump)client).IsRunning);
				Assert.Throws<MPSyncException>(() => client.Run(TestDb.Params("tcp://127.0.0.1:1/none")));
			}
			finally
			{
				client.Stop();
			}
			Assert.False(((IMPDataPump)client).IsRunning);
		}
	}
}
