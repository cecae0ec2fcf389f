/*
 * Shared constants and types of the point-of-sale system that the sync client uses: the keys of
 * the pump parameters and commands, the names of the synced tables and their columns, the role
 * and system kinds, the log event codes with the process-wide log parameters, and the exceptions
 * that cross the wire between the client and the data sync server.
 */
using System;
using System.Runtime.Serialization;

namespace QuaneRen.MP2003.Globals
{
	public enum RoleType { OTHER, DataSyncClient, BackClient }

	public enum SystemType { FrontOffice, BackOffice, QuickResto }

	/// <summary>
	/// Transfer sends the whole SysLog, LockTransfer only the cash desk and document events,
	/// Delete none of it.
	/// </summary>
	public enum SysLogSendType { Transfer, Delete, LockTransfer }

	/// <summary>
	/// Ключи параметров, которые хост передаёт насосу данных.
	/// </summary>
	public static class DBConst
	{
		public const string PumpPingTime = "PumpPingTime";
		public const string PumpErrorTime = "PumpErrorTime";
		public const string PacketSize = "PacketSize";
		public const string PumpServerLocation = "PumpServerLocation";
		public const string SystemName = "SystemName";
		public const string PumpReplyTimeout = "PumpReplyTimeout";
		public const string SalesArea = "SalesArea";
		public const string PumpNumReconnect = "PumpNumReconnect";
		public const string PumpPacketsInterval = "PumpPacketsInterval";
		public const string PumpDirMaxPackets = "PumpDirMaxPackets";
		public const string PumpCycleSrvDisconnect = "PumpCycleSrvDisconnect";
		public const string SystemType = "SystemType";
		public const string RoleType = "RoleType";
		public const string PumpSendOnlySales = "PumpSendOnlySales";
		public const string PumpIsScheduled = "PumpIsScheduled";
		public const string UseSAreaMgr = "UseSAreaMgr";
		public const string PumpLicConnections = "PumpLicConnections";
		public const string PumpSysLogSendType = "PumpSysLogSendType";
		public const string PumpThreadPriority = "PumpThreadPriority";
		public const string PumpSyncProvider = "PumpSyncProvider";
		public const string IsSmallEditionMode = "IsSmallEditionMode";
	}

	/// <summary>
	/// Ключи команд PostCommand.
	/// </summary>
	public static class SyncCommands
	{
		public const string ChangeSendOnlySales = "ChangeSendOnlySales";
		public const string ChangeLicNumConnections = "ChangeLicNumConnections";
	}

	/// <summary>
	/// Имена таблиц и полей синхронизации; Schema.sql создаёт таблицы под этими именами.
	/// </summary>
	public static class SyncConst
	{
		/// <summary>
		/// Every synced table has this field: 0 for a row not yet sent and 1 once sent, or the
		/// server's update number of a received row.
		/// </summary>
		public const string UpdateNumField = "SyncUpdateNum";
		public const string DelFlagField = "DelFlag";

		public static class DataSyncDirs
		{
			public const string TableName = "DataSyncDirs";
			public const string DirName = "DirName";
			public const string SyncDir = "SyncDir";
			public const string SyncPriority = "SyncPriority";
			public const string UpdateNum = "UpdateNum";
		}

		/// <summary>
		/// Both the table's value column and the keys of the ping and registration data.
		/// </summary>
		public static class ClientInfo
		{
			public const string TableName = "ClientInfo";
			public const string Value = "Value";
			public const string SystemName = "SystemName";
			public const string HostName = "HostName";
			public const string SalesArea = "SalesArea";
			public const string SalesAreaRequest = "SalesAreaRequest";
			public const string SystemType = "SystemType";
			public const string LicNumConnections = "LicNumConnections";
			public const string IsSmallEditionMode = "IsSmallEditionMode";
			public const string PingTime = "PingTime";
			public const string CashierId = "CashierId";
			public const string CashierName = "CashierName";
			public const string FreeDiskSpace = "FreeDiskSpace";
			public const string Locked = "Locked";
			public const string StatusText = "StatusText";
			public const string WaitUpdates = "WaitUpdates";
			public const string LicExpiredDate = "LicExpiredDate";
			public const string ServerUtcTime = "ServerUtcTime";
			public const string Server2ClientBlocked = "Server2ClientBlocked";
			public const string Client2ServerBlocked = "Client2ServerBlocked";
			public const string IsProcessingLicensed = "IsProcessingLicensed";
		}

		public static class DataSyncConfig
		{
			public const string TableName = "DataSyncConfig";
			public const string Value = "Value";
			public const string TimeDelta = "TimeDelta";
			public const string PingTime = "PingTime";
			public const string DataQuant = "DataQuant";
			public const string ReplyTimeout = "ReplyTimeout";
			public const string ErrorBlockingTime = "ErrorBlockingTime";
		}

		public static class SysLog
		{
			public const string TableName = "SysLog";
			public const string EventCode = "EventCode";
		}

		public static class SAMgrAction
		{
			public const string TableName = "SAMgrAction";
			public const string ActionID = "ActionID";
			public const string IsActive = "IsActive";
		}

		public static class SAMgrActionFields
		{
			public const string TableName = "SAMgrActionFields";
			public const string ActionID = "ActionID";
			public const string DirName = "DirName";
			public const string FieldName = "FieldName";
		}

		public static class BackAccountTrans
		{
			public const string TableName = "BackAccountTrans";
			public const string TransType = "TransType";
		}

		public static class ClientActivity
		{
			public const string TableName = "ClientActivity";
		}

		public static class ClntSyncActivity
		{
			public const string TableName = "ClntSyncActivity";
		}

		public static class ClntListActivity
		{
			public const string TableName = "ClntListActivity";
		}
	}

	/// <summary>
	/// Коды событий журнала: общие коды ошибки, предупреждения и сообщения каждой роли и диапазоны
	/// кодов кассы и обработки документов.
	/// </summary>
	public static class LogEventCodes
	{
		public enum CashDesk { CashDeskMin = 1000, CashDeskMax = 2000 }

		public enum DocManager { ProcessingMin = 3000, ProcessingMax = 4000 }

		/// <summary>
		/// Each role has its own ten codes from 9000 on: 1 error, 2 warning, 3 message.
		/// </summary>
		public static int ErrCommon(RoleType role)
		{
			return 9000 + (int)role * 10 + 1;
		}

		public static int WrnCommon(RoleType role)
		{
			return 9000 + (int)role * 10 + 2;
		}

		public static int MsgCommon(RoleType role)
		{
			return 9000 + (int)role * 10 + 3;
		}
	}

	/// <summary>
	/// LogParam holds the process-wide log parameters that the host sets; GetLogInfo gives a copy
	/// of them with an event code, the source of a log entry.
	/// </summary>
	public class MPLogInfoHolder
	{
		public static readonly MPLogInfoHolder LogParam = new MPLogInfoHolder();

		public int SystemID;
		public int SAreaID;
		public int EventCode;

		public static MPLogInfoHolder GetLogInfo(int code)
		{
			MPLogInfoHolder info = (MPLogInfoHolder)LogParam.MemberwiseClone();
			info.EventCode = code;
			return info;
		}
	}

	[Serializable()]
	public class MPException : Exception
	{
		public MPException() {}
		public MPException(string message) : base(message) {}
		protected MPException(SerializationInfo si, StreamingContext ctx) : base(si, ctx) {}
	}

	/// <summary>
	/// A failure of the sync session, raised by the server.
	/// </summary>
	[Serializable()]
	public class MPSyncException : MPException
	{
		public MPSyncException(string message) : base(message) {}
		protected MPSyncException(SerializationInfo si, StreamingContext ctx) : base(si, ctx) {}
	}

	/// <summary>
	/// The server has blocked the client for a while.
	/// </summary>
	[Serializable()]
	public class MPSyncBlockedException : MPSyncException
	{
		public MPSyncBlockedException(string message) : base(message) {}
		protected MPSyncBlockedException(SerializationInfo si, StreamingContext ctx) : base(si, ctx) {}
	}

	/// <summary>
	/// A failure of the local database.
	/// </summary>
	[Serializable()]
	public class MPDbException : MPException
	{
		public MPDbException(string message) : base(message) {}
		protected MPDbException(SerializationInfo si, StreamingContext ctx) : base(si, ctx) {}
	}

	/// <summary>
	/// Ends the current sync cycle.
	/// </summary>
	[Serializable()]
	public class AbortException : MPException
	{
		public AbortException() {}
		public AbortException(string message) : base(message) {}
		protected AbortException(SerializationInfo si, StreamingContext ctx) : base(si, ctx) {}
	}
}
