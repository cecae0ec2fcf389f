using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;
using QuaneRen.MP2003.DataProviders;
using QuaneRen.MP2003.SyncService.DataSyncClient;
using Stubs;
using Xunit;

namespace DataSyncClient.Tests
{
	/// <summary>
	/// The pump as a host drives it, against the server stand-in hosted in this process on a free
	/// loopback port, each with a fresh database. Events records the pump's events in order.
	/// </summary>
	class SyncRun : IDisposable
	{
		public const string ServerConfig =
			"insert into DataSyncConfig values ('PingTime', '100'); insert into DataSyncConfig values ('DataQuant', '2');" +
			"insert into DataSyncConfig values ('ReplyTimeout', '5000'); insert into DataSyncConfig values ('ErrorBlockingTime', '100');";

		public readonly string ClientDb, ServerDb;
		public readonly Hashtable Params;
		public readonly MPDataServerClient Client = new MPDataServerClient();
		public readonly List<string> Events = new List<string>();
		private readonly int port;
		private DataSyncServer server;
		private IChannel channel;

		public SyncRun(string clientSql, string serverSql)
		{
			ClientDb = TestDb.Create(clientSql);
			ServerDb = TestDb.Create(ServerConfig + serverSql);
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Params = TestDb.Params("tcp://127.0.0.1:" + port + "/DataSyncServer");
			MPBaseMediator.DefaultDataBase = ClientDb;
			Client.EndCycle += (s, e) => Add("EndCycle " + e.IsSuccessful);
			Client.NewData += (s, e) => Add("NewData " + e.HasNewData);
			Client.EndRecieveData += (s, e) => Add("EndRecieveData " + e.IsSuccessful);
		}

		public void Add(string e)
		{
			lock (Events)
				Events.Add(e);
		}

		public void StartServer(DataSyncServer server = null)
		{
			this.server = server ?? new DataSyncServer(ServerDb);
			channel = DataSyncServer.Publish(port, "DataSyncServer", this.server);
		}

		/// <summary>
		/// Waits until count cycles have ended and returns the events so far.
		/// </summary>
		public List<string> WaitCycles(int count)
		{
			for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(20))
				lock (Events)
					if (Events.FindAll(e => e.StartsWith("EndCycle")).Count >= count)
						return new List<string>(Events);
			throw new TimeoutException(string.Join(", ", Events));
		}

		public List<string> RunCycles(int count)
		{
			Client.Run(Params);
			return WaitCycles(count);
		}

		public void Dispose()
		{
			Client.Stop();
			if (channel != null)
			{
				RemotingServices.Disconnect(server);
				ChannelServices.UnregisterChannel(channel);
			}
		}
	}

	/// <summary>
	/// The stand-in, recording what the client hands it.
	/// </summary>
	class RecordingServer : DataSyncServer
	{
		public readonly List<int> Packets = new List<int>();
		public Hashtable ClientInfo;
		public string ClientID;

		public RecordingServer(string dataBasePath) : base(dataBasePath) {}

		public override int WriteRecords(DataTable tableSource)
		{
			Packets.Add(tableSource.Rows.Count);
			return base.WriteRecords(tableSource);
		}

		public override void RegClient(string clientID, Hashtable clientInfo)
		{
			ClientID = clientID;
			ClientInfo = clientInfo;
			base.RegClient(clientID, clientInfo);
		}
	}
}
