/*
 * The connection of the sync thread to the data sync server: the client channel, the server
 * object at serverLocation and its streams, and the delegates through which every call is made.
 */
using System;
using QuaneRen.MP2003.Globals;
using QuaneRen.MP2003.DataProviders;
using QuaneRen.MP2003.SyncService.DataSync;

namespace QuaneRen.MP2003.SyncService.DataSyncClient
{
	using Globals = QuaneRen.Globals;

	public partial class DataSyncClientThread
	{
		/// <summary>
		/// The proxy connects on its first call, so the server is asked whether it runs before the
		/// client counts as connected; a missing address, an unreachable server or no reply within
		/// replyTimeout leaves isOnline false.
		/// </summary>
		private void ConnectToServer()
		{
			try
			{
				OnInfoChanged(CultureStrings.Connecting);
				if (string.IsNullOrEmpty(serverLocation))
					throw new DataSyncClientException(CultureStrings.SeverAddressNotSuppl);

				RegisterChannel();
				syncMediator = (IMPSyncMediator)Activator.GetObject(typeof(IMPSyncMediator), serverLocation);
				serverReadStream = (IMPDataBaseReadStreamEx)syncMediator;
				serverWriteStream = (IMPDataBaseWriteStream)syncMediator;

				srvGetSyncStatus = new GetSyncStatusDelegate(syncMediator.GetSyncStatus);
				srvRegClient = new RegClientDelegate(syncMediator.RegClient);
				srvUnRegClient = new UnRegClientDelegate(syncMediator.UnRegClient);
				srvStartSession = new StartSessionDelegate(syncMediator.StartSession);
				srvIsClientRegistered = new IsClientRegisteredDelegate(syncMediator.IsClientRegistered);
				srvSetClientStatus = new SetClientStatusDelegate(syncMediator.SetClientStatus);
				srvPing = new PingDelegate(syncMediator.Ping);
				srvConfirmStatus = new ConfirmStatusDelegate(syncMediator.ConfirmStatus);
				srvIsSyncRun = new IsSyncRunDelegate(syncMediator.IsSyncRun);

				srvOpenReadStream = new OpenReadStreamDelegate(serverReadStream.OpenReadStream);
				srvFinishReading = new FinishReadingDelegate(serverReadStream.FinishReading);
				srvReadRecords = new ReadRecordsDelegate(serverReadStream.ReadRecords);
				srvGetLastRecords = new GetLastRecordsDelegate(serverReadStream.GetLastRecords);
				srvOpenWriteStream = new OpenWriteStreamDelegate(serverWriteStream.OpenWriteStream);
				srvFinishWriting = new FinishWritingDelegate(serverWriteStream.FinishWriting);
				srvWriteRecords = new WriteRecordsDelegate(serverWriteStream.WriteRecords);

				bool isSyncRun;
				if (!SrvIsSyncRun(out isSyncRun))
					ThrowReplyTimeout();
				isOnline = true;
				Globals.Log.Write(CultureStrings.Connected, Globals.Log.MessageType.MESSAGE, MPLogInfoHolder.GetLogInfo(MsgCommon));
			}
			catch (Exception err)
			{
				isOnline = false;
				Globals.Log.Write(CultureStrings.ErrConnReserve, Globals.Log.MessageType.WARNING, MPLogInfoHolder.GetLogInfo(WrnCommon));
				Globals.Log.Write(err, MPLogInfoHolder.GetLogInfo(WrnCommon));
			}
		}
	}
}
