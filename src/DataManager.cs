/*
 * The interfaces by which the host service runs a data pump and reads its state.
 */
using System.Collections;
using QuaneRen.MP2003.Globals;

namespace QuaneRen.MP2003.SyncService.DataManager
{
	public interface IMPDataPump
	{
		void Run(Hashtable conParams);
		void Stop();
		void PostCommand(Hashtable cmdParam);
		RoleType GetRoleType();
		bool IsRunning { get; }
	}

	public interface IMPDataPumpInfo
	{
		bool IsRunning { get; }
		bool IsOnline { get; }
		bool InCycleRequest { get; }
		bool InCycle { get; set; }
		bool InTransaction { get; }
		string LastSucceededTransTime { get; }
		bool LastTransFailed { get; }
		string LastTransInfo { get; }
		bool IsWaiting { get; }
	}
}
