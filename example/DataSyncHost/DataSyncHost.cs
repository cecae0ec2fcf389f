/*
 * Example host of the data sync pump: does the part of the host service that loads it, and no
 * more. It sets the process-wide log parameters and the local database, fills the Run parameters,
 * prints every event of the pump (a cycle and new data are always permitted), turns typed lines
 * into commands and stops the pump at the end of its input.
 *
 * Start: mono DataSyncHost.exe SERVER_LOCATION CLIENT_DATABASE
 * Lines: "sales on" or "sales off" (send only sales), "lic 1=2,3=1" (licence counts), "status".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QuaneRen.MP2003.DataProviders;
using QuaneRen.MP2003.Globals;
using QuaneRen.MP2003.SyncService.DataManager;
using QuaneRen.MP2003.SyncService.DataSyncClient;

namespace DataSyncHost
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: mono DataSyncHost.exe SERVER_LOCATION CLIENT_DATABASE");
				return;
			}
			MPLogInfoHolder.LogParam.SystemID = 1;
			MPLogInfoHolder.LogParam.SAreaID = 1;
			MPBaseMediator.DefaultDataBase = args[1];

			Hashtable conParams = new Hashtable();
			conParams[DBConst.PumpServerLocation] = args[0];
			conParams[DBConst.PumpPingTime] = 5000;
			conParams[DBConst.PumpErrorTime] = 10000;
			conParams[DBConst.PacketSize] = 100;
			conParams[DBConst.PumpReplyTimeout] = 30000;
			conParams[DBConst.PumpNumReconnect] = 3;
			conParams[DBConst.PumpPacketsInterval] = 0;
			conParams[DBConst.PumpDirMaxPackets] = 0;
			conParams[DBConst.PumpCycleSrvDisconnect] = false;
			conParams[DBConst.PumpSendOnlySales] = false;
			conParams[DBConst.PumpIsScheduled] = false;
			conParams[DBConst.SystemName] = "POS1";
			conParams[DBConst.SalesArea] = "1";
			conParams[DBConst.SystemType] = SystemType.FrontOffice;
			conParams[DBConst.RoleType] = RoleType.DataSyncClient;
			conParams[DBConst.UseSAreaMgr] = false;
			conParams[DBConst.PumpLicConnections] = new Dictionary<int, int>();

			MPDataServerClient pump = new MPDataServerClient();
			pump.StartCycleRequest += (s, e) => Console.WriteLine("host: cycle requested, permitted");
			pump.NewData += (s, e) => Console.WriteLine("host: new data on the server: {0}, receiving permitted", e.HasNewData);
			pump.EndRecieveData += (s, e) => Console.WriteLine("host: receiving ended, successful: {0}", e.IsSuccessful);
			pump.EndCycle += (s, e) => Console.WriteLine("host: cycle ended, successful: {0}", e.IsSuccessful);
			pump.InfoChanged += (s, e) => Console.WriteLine("host: info: {0}", e.Info);
			pump.LicUpdated += (s, e) => Console.WriteLine("host: licences: {0}",
				e.LicInfoList == null ? e.Type.ToString() : string.Join(", ", e.LicInfoList));
			pump.Run(conParams);

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 2 && words[0] == "sales")
					pump.PostCommand(new Hashtable { { SyncCommands.ChangeSendOnlySales, words[1] == "on" } });
				else if (words.Length == 2 && words[0] == "lic")
				{
					Dictionary<int, int> counts = new Dictionary<int, int>();
					foreach (string pair in words[1].Split(','))
						counts[int.Parse(pair.Split('=')[0])] = int.Parse(pair.Split('=')[1]);
					pump.PostCommand(new Hashtable { { SyncCommands.ChangeLicNumConnections, counts } });
				}
				else if (line.Trim() == "status")
				{
					IMPDataPumpInfo info = pump;
					Console.WriteLine("host: running {0}, online {1}, in cycle {2}, waiting {3}, last success {4}, last failed {5}",
						info.IsRunning, info.IsOnline, info.InCycle, info.IsWaiting, info.LastSucceededTransTime, info.LastTransFailed);
				}
				else if (words.Length > 0)
					Console.WriteLine("host: lines are: sales on|off, lic KEY=COUNT[,KEY=COUNT...], status");
			}
			pump.Stop();
		}
	}
}
