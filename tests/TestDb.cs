/*
 * Builds throwaway database files for tests and supplies the parameter table a host passes to the
 * pump. Create feeds Schema.sql plus optional extra SQL to Execute, which opens a connection
 * through Open, runs the whole text as one non-query and closes it. Query also goes through Open,
 * and Params fills a fresh Hashtable on each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using QuaneRen.MP2003.DataProviders;
using QuaneRen.MP2003.Globals;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataSyncClient.Tests
{
	/// <summary>
	/// Fresh database files made from Schema.sql, and the parameters that a host gives the pump.
	/// </summary>
	static class TestDb
	{
		/// <summary>
		/// Each call makes a new GUID-named file in the base directory, so tests never share data;
		/// extra sql is appended after the schema text and runs in the same batch.
		/// </summary>
		public static string Create(string sql = "")
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Guid.NewGuid() + ".db");
			Execute(path, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql")) + sql);
			return path;
		}

		public static void Execute(string path, string sql)
		{
			MPBaseMediator db = Open(path);
			db.ExecuteNonQuery(new PrepQuery(sql, new QueryParamCollection()));
			db.Close();
		}

		public static MPBaseMediator Open(string path)
		{
			MPBaseMediator db = new MPBaseMediator();
			db.Open(path, false, false);
			return db;
		}

		public static DataTable Query(string path, string sql)
		{
			MPBaseMediator db = Open(path);
			try
			{
				return ((IMPDbCommandExecuter)db).GetDir(sql);
			}
			finally
			{
				// Close runs in finally, so the connection is closed even when GetDir throws.
				db.Close();
			}
		}

		public static Hashtable Params(string serverLocation)
		{
			Hashtable p = new Hashtable();
			p[DBConst.PumpPingTime] = 100;
			p[DBConst.PumpErrorTime] = 100;
			p[DBConst.PacketSize] = 2;
			// Only the server location comes from the caller; every other entry is fixed.
			p[DBConst.PumpServerLocation] = serverLocation;
			p[DBConst.SystemName] = "POS1";
			p[DBConst.PumpReplyTimeout] = 5000;
			p[DBConst.SalesArea] = "7";
			p[DBConst.PumpNumReconnect] = 1;
			p[DBConst.PumpPacketsInterval] = 0;
			p[DBConst.PumpDirMaxPackets] = 0;
			p[DBConst.PumpCycleSrvDisconnect] = false;
			p[DBConst.SystemType] = SystemType.FrontOffice;
			p[DBConst.RoleType] = RoleType.DataSyncClient;
			p[DBConst.PumpSendOnlySales] = false;
			p[DBConst.PumpIsScheduled] = false;
			p[DBConst.UseSAreaMgr] = false;
			p[DBConst.PumpLicConnections] = new Dictionary<int, int> { { 1, 2 } };
			return p;
		}
	}
}
