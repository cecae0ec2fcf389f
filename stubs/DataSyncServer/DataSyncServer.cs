/*
 * Stand-in for the central data sync server, which can't be had here. A console program that
 * publishes one singleton object over .NET Remoting (TCP, bound to 127.0.0.1): the sync mediator
 * and the server's read and write streams, over a SQLite database of its own made from
 * src/Schema.sql plus the synced tables, read and written through MPBaseMediator. It serves one
 * client, keeps its registration and status text, opens sessions with status Continue, answers
 * pings from its ClientInfo and DataSyncConfig tables, and licenses nothing. Each call that
 * changes its state prints one line.
 *
 * Start: mono DataSyncServer.exe PORT DATABASE [NAME]; the object is at tcp://127.0.0.1:PORT/NAME
 * (NAME defaults to DataSyncServer). Ctrl+C stops it.
 */
using System;
using System.Collections;
using System.Data;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using QuaneRen.MP2003.DataProviders;
using QuaneRen.MP2003.Globals;
using QuaneRen.MP2003.SyncService.DataSync;

namespace Stubs
{
	public class DataSyncServer : MarshalByRefObject, IMPSyncMediator, IMPDataBaseReadStreamEx, IMPDataBaseWriteStream
	{
		private readonly MPBaseMediator dataBase = new MPBaseMediator();
		private MPSyncStatus status = MPSyncStatus.Finished;
		private string clientID;
		private Hashtable clientInfo;
		private string statusText;

		public DataSyncServer(string dataBasePath)
		{
			dataBase.Open(dataBasePath, false, false);
		}

		public static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: mono DataSyncServer.exe PORT DATABASE [NAME]");
				return;
			}
			string name = args.Length > 2 ? args[2] : "DataSyncServer";
			Publish(int.Parse(args[0]), name, new DataSyncServer(args[1]));
			Console.WriteLine("Data sync server stand-in at tcp://127.0.0.1:{0}/{1}", args[0], name);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Listens on 127.0.0.1:port and publishes the server under name; the channel is returned
		/// so that it can be unregistered.
		/// </summary>
		public static IChannel Publish(int port, string name, DataSyncServer server)
		{
			BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider();
			provider.TypeFilterLevel = TypeFilterLevel.Full;
			Hashtable props = new Hashtable();
			props["name"] = "DataSyncServer" + port;
			props["port"] = port;
			props["bindTo"] = "127.0.0.1";
			TcpServerChannel channel = new TcpServerChannel(props, provider);
			ChannelServices.RegisterChannel(channel, false);
			RemotingServices.Marshal(server, name);
			return channel;
		}

		/// <summary>
		/// The singleton lives as long as the program.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		private static void Print(string format, params object[] args)
		{
			Console.WriteLine("server: " + format, args);
		}

		#region IMPSyncMediator

		public virtual MPSyncStatus GetSyncStatus()
		{
			return status;
		}

		public virtual void RegClient(string clientID, Hashtable clientInfo)
		{
			this.clientID = clientID;
			this.clientInfo = clientInfo;
			Print("client {0} registered: system {1}, host {2}, sales area {3}, requested {4}, {5}",
				clientID, clientInfo[SyncConst.ClientInfo.SystemName], clientInfo[SyncConst.ClientInfo.HostName],
				clientInfo[SyncConst.ClientInfo.SalesArea], clientInfo[SyncConst.ClientInfo.SalesAreaRequest],
				clientInfo[SyncConst.ClientInfo.SystemType]);
		}

		public virtual void UnRegClient()
		{
			Print("client {0} unregistered", clientID);
			clientID = null;
			clientInfo = null;
		}

		public virtual MPSyncStatus StartSession()
		{
			status = MPSyncStatus.Continue;
			Print("session opened for client {0}", clientID);
			return status;
		}

		public bool IsClientRegistered(string clientID, string sareaID, string clientHost)
		{
			return clientInfo != null && this.clientID == clientID &&
				Equals(clientInfo[SyncConst.ClientInfo.SalesArea], sareaID) &&
				Equals(clientInfo[SyncConst.ClientInfo.HostName], clientHost);
		}

		public void SetClientStatus(string statusText)
		{
			this.statusText = statusText;
			Print("client {0} status: {1}", clientID, statusText);
		}

		public void ConfirmStatus(MPSyncStatus statusToConfirm)
		{
			Print("client {0} confirmed status {1}", clientID, statusToConfirm);
		}

		public bool IsSyncRun()
		{
			return true;
		}

		/// <summary>
		/// The server's clock in ticks, the client's Locked, WaitUpdates and blocking flags from
		/// ClientInfo, the timings from DataSyncConfig; no licence date, processing unlicensed.
		/// </summary>
		public virtual Hashtable Ping(Hashtable clientInfo)
		{
			Hashtable reply = new Hashtable();
			reply[SyncConst.ClientInfo.ServerUtcTime] = DateTime.UtcNow.Ticks.ToString();
			lock (dataBase)
			{
				DataTable info = dataBase.GetDir(SyncConst.ClientInfo.TableName);
				foreach (string key in new string[] { SyncConst.ClientInfo.Locked, SyncConst.ClientInfo.WaitUpdates,
					SyncConst.ClientInfo.Server2ClientBlocked, SyncConst.ClientInfo.Client2ServerBlocked })
					reply[key] = GetValue(info, key);
				DataTable config = dataBase.GetDir(SyncConst.DataSyncConfig.TableName);
				foreach (string key in new string[] { SyncConst.DataSyncConfig.PingTime, SyncConst.DataSyncConfig.DataQuant,
					SyncConst.DataSyncConfig.ReplyTimeout, SyncConst.DataSyncConfig.ErrorBlockingTime })
					reply[key] = GetValue(config, key);
			}
			reply[SyncConst.ClientInfo.LicExpiredDate] = null;
			reply[SyncConst.ClientInfo.IsProcessingLicensed] = bool.FalseString;
			return reply;
		}

		private static string GetValue(DataTable settings, string key)
		{
			DataRow row = settings.Rows.Find(key);
			return row == null || row[SyncConst.ClientInfo.Value] is DBNull ? null : (string)row[SyncConst.ClientInfo.Value];
		}

		#endregion IMPSyncMediator

		#region Streams

		public DataTable OpenReadStream(string dirName, string condWhere, string condOrder, string saleAreaID, bool markRecordsAsRead)
		{
			lock (dataBase)
				return dataBase.OpenReadStream(dirName, condWhere, condOrder, saleAreaID, markRecordsAsRead);
		}

		public DataTable ReadRecords(int maxRecCount, out bool isEof)
		{
			lock (dataBase)
				return dataBase.ReadRecords(maxRecCount, out isEof);
		}

		public DataTable GetLastRecords(out bool isEof)
		{
			lock (dataBase)
				return dataBase.GetLastRecords(out isEof);
		}

		public void FinishReading()
		{
			lock (dataBase)
				dataBase.FinishReading();
		}

		public void OpenWriteStream(DataTable tableSchema)
		{
			lock (dataBase)
				dataBase.OpenWriteStream(tableSchema);
		}

		public virtual int WriteRecords(DataTable tableSource)
		{
			return WriteRecords(tableSource, null);
		}

		public int WriteRecords(DataTable tableSource, Hashtable ignoredFields)
		{
			lock (dataBase)
			{
				int count = dataBase.WriteRecords(tableSource, ignoredFields);
				Print("{0} rows of {1} stored", count, tableSource.TableName);
				return count;
			}
		}

		public void FinishWriting()
		{
			lock (dataBase)
				dataBase.FinishWriting();
		}

		#endregion Streams
	}
}
