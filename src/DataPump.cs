/*
 * The events by which a data pump talks to the host service that loads it: their handlers and
 * arguments. The pump interfaces themselves are in DataManager.cs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using QuaneRen.MP2003.Globals;

namespace QuaneRen.MP2003.SyncService.DataPump
{
	public delegate void NewDataCheckedEventHandler(object sender, NewDataEventArgs args);
	public delegate void EndRecieveDataEventHandler(object sender, EndReceiveDataEventArgs args);
	public delegate void StartCycleRequestEventHandler(object sender, StartCycleRequestEventArgs args);
	public delegate void EndCycleEventHandler(object sender, EndCycleEventArgs args);
	public delegate void InfoChangedEventHandler(object sender, InfoEventArgs args);
	public delegate void DirUpdatedEventHandler(object sender, DirUpdatedEventArgs args);
	public delegate void LicUpdatedEventHandler(object sender, LicUpdatedEventArgs args);
	public delegate void QueryCommandEventHandler(object sender, EventArgs args);

	/// <summary>
	/// Whether the server has new data; a handler sets Cancel to refuse receiving it now.
	/// </summary>
	public class NewDataEventArgs : CancelEventArgs
	{
		public NewDataEventArgs(bool hasNewData)
		{
			HasNewData = hasNewData;
		}

		public bool HasNewData { get; private set; }
	}

	/// <summary>
	/// A handler sets Cancel to refuse the cycle for now; the pump asks again a second later.
	/// </summary>
	public class StartCycleRequestEventArgs : CancelEventArgs
	{
	}

	public class EndReceiveDataEventArgs : EventArgs
	{
		public EndReceiveDataEventArgs(bool isSuccessful)
		{
			IsSuccessful = isSuccessful;
		}

		public bool IsSuccessful { get; private set; }
	}

	public class EndCycleEventArgs : EventArgs
	{
		public EndCycleEventArgs(bool isSuccessful)
		{
			IsSuccessful = isSuccessful;
		}

		public bool IsSuccessful { get; private set; }
	}

	public class InfoEventArgs : EventArgs
	{
		public InfoEventArgs(string info, RoleType roleType)
		{
			Info = info;
			RoleType = roleType;
		}

		public string Info { get; private set; }
		public RoleType RoleType { get; private set; }
	}

	public class DirUpdatedEventArgs : EventArgs
	{
		public DirUpdatedEventArgs(string dirName, int numRecords)
		{
			DirName = dirName;
			NumRecords = numRecords;
		}

		public string DirName { get; private set; }
		public int NumRecords { get; private set; }
	}

	/// <summary>
	/// Either a manual activation or deactivation, or the licence state of each licensed part
	/// (key: the part, value: licensed).
	/// </summary>
	public class LicUpdatedEventArgs : EventArgs
	{
		public enum UpdateType { ManualActivation, Deactivation }

		public LicUpdatedEventArgs(UpdateType type)
		{
			Type = type;
		}

		public LicUpdatedEventArgs(List<KeyValuePair<int, bool>> licInfoList)
		{
			LicInfoList = licInfoList;
		}

		public UpdateType? Type { get; private set; }
		public List<KeyValuePair<int, bool>> LicInfoList { get; private set; }
	}
}
