/*
 * Hosts the pump and the recording server in one test process. The constructor builds both
 * databases, picks a free loopback port and sets the client's default database. RunCycles
 * publishes the server once and starts the pump. WaitCycles polls the Events list, which the
 * pump's event handlers fill under a lock. Dispose stops the pump and, if the server was
 * published, disconnects it and unregisters its channel.
 */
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
using QuaneRen.MP2003.SyncService.DataSync;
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
		/// <summary>
		/// Timings the server returns through Ping; DataQuant 2 matches the 2-row packets seen in
		/// the Sales tests.
		/// </summary>
		public const string ServerConfig =
			"insert into DataSyncConfig values ('PingTime', '100'); insert into DataSyncConfig values ('DataQuant', '2');" +
			"insert into DataSyncConfig values ('ReplyTimeout', '5000'); insert into DataSyncConfig values ('ErrorBlockingTime', '100');";

		public const string Sales = "create table Sales (ID int primary key, Amount int, SyncUpdateNum int not null default 0);";
		/// <summary>
		/// Five unsent Sales rows (amounts summing to 150) in a directory registered the way the
		/// client sends.
		/// </summary>
		public const string SalesToSend = Sales + "insert into DataSyncDirs values ('Sales', 0, 1, 0);" +
			"insert into Sales values (1, 10, 0); insert into Sales values (2, 20, 0); insert into Sales values (3, 30, 0);" +
			"insert into Sales values (4, 40, 0); insert into Sales values (5, 50, 0);";
		public const string Items = "create table Items (ID int primary key, Name text, SyncUpdateNum int not null default 0);";
		/// <summary>
		/// The local Items directory is at update number 4 with one row of its own. The server's
		/// directory is at 7 with rows numbered 3 to 7, so IDs 3 to 5 are newer than the client's.
		/// </summary>
		public const string ItemsToReceive = Items + "insert into DataSyncDirs values ('Items', 1, 1, 4); insert into Items values (1, 'local', 2);";
		public const string ItemsOnServer = Items + "insert into DataSyncDirs values ('Items', 1, 1, 7); insert into Items values (1, 'srv', 3);" +
			"insert into Items values (2, 'srv', 4); insert into Items values (3, 'srv', 5); insert into Items values (4, 'srv', 6);" +
			"insert into Items values (5, 'srv', 7);";

		public readonly string ClientDb, ServerDb;
		public readonly Hashtable Params;
		public readonly MPDataServerClient Client = new MPDataServerClient();
		public readonly List<string> Events = new List<string>();
		public readonly RecordingServer Server;
		private readonly int port;
		private IChannel channel;

		public SyncRun(string clientSql, string serverSql)
		{
			ClientDb = TestDb.Create(clientSql);
			ServerDb = TestDb.Create(ServerConfig + serverSql);
			Server = new RecordingServer(ServerDb);
			// Port 0 lets the system pick a free loopback port; the listener is stopped at once so
			// the server can bind the port later.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Params = TestDb.Params("tcp://127.0.0.1:" + port + "/DataSyncServer");
			// A static setting shared by every test in the process, assigned here before the
			// client is run.
			MPBaseMediator.DefaultDataBase = ClientDb;
			// Each event is stored as its name and outcome, for example "EndCycle True", which are
			// the strings the tests search for.
			Client.EndCycle += (s, e) => Add("EndCycle " + e.IsSuccessful);
			Client.NewData += (s, e) => Add("NewData " + e.HasNewData);
			Client.EndRecieveData += (s, e) => Add("EndRecieveData " + e.IsSuccessful);
		}

		public void Add(string e)
		{
			// The lock keeps an event from being added while WaitCycles counts or copies the list.
			lock (Events)
				Events.Add(e);
		}

		public void StartServer()
		{
			channel = DataSyncServer.Publish(port, "DataSyncServer", Server);
		}

		/// <summary>
		/// Waits until count cycles have ended and returns the events so far.
		/// </summary>
		public List<string> WaitCycles(int count)
		{
			// Polls every 20 ms for up to 30 seconds, and on timeout puts the events seen so far
			// into the exception message.
			for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(20))
				lock (Events)
					if (Events.FindAll(e => e.StartsWith("EndCycle")).Count >= count)
						return new List<string>(Events);
			throw new TimeoutException(string.Join(", ", Events));
		}

		/// <summary>
		/// Starts the server and the pump and waits for count cycles.
		/// </summary>
		public List<string> RunCycles(int count)
		{
			// Publishes only if StartServer has not already run, so the port is never registered
			// twice.
			if (channel == null)
				StartServer();
			Client.Run(Params);
			return WaitCycles(count);
		}

		public int CountRows(string dataBase, string sql)
		{
			return TestDb.Query(dataBase, sql).Rows.Count;
		}

		public void Dispose()
		{
			// The pump is stopped first; the server and its channel are withdrawn only if
			// StartServer ran.
			Client.Stop();
			if (channel != null)
			{
				RemotingServices.Disconnect(Server);
				ChannelServices.UnregisterChannel(channel);
			}
		}
	}

	/// <summary>
	/// The stand-in, recording what the client hands it and how often it is called; the statuses
	/// queued are answered before its own.
	/// </summary>
	class RecordingServer : DataSyncServer
	{
		/// <summary>
		/// Row count of each packet the client writes, in the order they arrive.
		/// </summary>
		public readonly List<int> Packets = new List<int>();
		/// <summary>
		/// Each queued status overrides the base answer for one call; once a queue is empty, the
		/// base status is returned.
		/// </summary>
		public readonly Queue<MPSyncStatus> SessionStatuses = new Queue<MPSyncStatus>();
		public readonly Queue<MPSyncStatus> SyncStatuses = new Queue<MPSyncStatus>();
		public Hashtable ClientInfo;
		public string ClientID;
		public int Registrations, Unregistrations, Sessions, Pings;

		public RecordingServer(string dataBasePath) : base(dataBasePath) {}

		public override MPSyncStatus StartSession()
		{
			Sessions++;
			// The base call still runs, so its status and printout change even when a queued
			// status is returned instead.
			MPSyncStatus status = base.StartSession();
			return SessionStatuses.Count > 0 ? SessionStatuses.Dequeue() : status;
		}

		public override MPSyncStatus GetSyncStatus()
		{
			return SyncStatuses.Count > 0 ? SyncStatuses.Dequeue() : base.GetSyncStatus();
		}

		public override Hashtable Ping(Hashtable clientInfo)
		{
			Pings++;
			return base.Ping(clientInfo);
		}

		public override void UnRegClient()
		{
			Unregistrations++;
			base.UnRegClient();
		}

		public override int WriteRecords(DataTable tableSource)
		{
			// The count is recorded before the rows are stored, so a packet is counted even if the
			// base write fails.
			Packets.Add(tableSource.Rows.Count);
			return base.WriteRecords(tableSource);
		}

		public override void RegClient(string clientID, Hashtable clientInfo)
		{
			Registrations++;
			ClientID = clientID;
			ClientInfo = clientInfo;
			base.RegClient(clientID, clientInfo);
		}
	}
}
