/*
 * The contract of the central data sync server as the sync client calls it over .NET Remoting:
 * the session status and the server object's methods. The server object also serves the read
 * and write streams of QuaneRen.MP2003.DataProviders.
 */
using System.Collections;

namespace QuaneRen.MP2003.SyncService.DataSync
{
	/// <summary>
	/// Статус сеанса синхронизации на сервере.
	/// </summary>
	public enum MPSyncStatus { Continue, Abort, Stop, Error, Finished }

	/// <summary>
	/// Серверный объект синхронизации.
	/// </summary>
	public interface IMPSyncMediator
	{
		MPSyncStatus GetSyncStatus();
		/// <summary>
		/// clientInfo holds the ClientInfo keys of the client's system, host, sales areas, system
		/// type and licence counts.
		/// </summary>
		void RegClient(string clientID, Hashtable clientInfo);
		void UnRegClient();
		MPSyncStatus StartSession();
		bool IsClientRegistered(string clientID, string sareaID, string clientHost);
		void SetClientStatus(string statusText);
		/// <summary>
		/// Answers with the server's UTC time in ticks (a string), the client's Locked, WaitUpdates
		/// and LicExpiredDate, the timings of DataSyncConfig, the blocking flags and the licence
		/// state.
		/// </summary>
		Hashtable Ping(Hashtable clientInfo);
		void ConfirmStatus(MPSyncStatus statusToConfirm);
		bool IsSyncRun();
	}
}
