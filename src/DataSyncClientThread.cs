/*
 * Runs one background thread that repeats a synchronisation cycle until stopped. Each cycle waits
 * for the host's permission, connects and registers, pings the server, opens a session, sends
 * pending local directory rows and then fetches newer server rows into the local database. Every
 * remote call goes through a delegate started asynchronously and polled, so each wait is bounded
 * by replyTimeout and by the isTerminated flag that Stop sets. The send and receive steps share
 * the syncStatus field, use per-call retry counters and throw AbortException to end a cycle.
 * Execute sorts each failure kind, releases the local connection and reports the result through
 * events before starting the next cycle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Net.Sockets;
using QuaneRen.MP2003.Globals;
using QuaneRen.MP2003.DataProviders;
using QuaneRen.MP2003.SyncService.DataSync;
using QuaneRen.MP2003.SyncService.DataPump;

namespace QuaneRen.MP2003.SyncService.DataSyncClient
{
	using Globals = QuaneRen.Globals;

	public partial class DataSyncClientThread
	{
		/// <summary>
		/// The worker thread created by Run; Stop joins it and sets it back to null, and IsRunning
		/// reads whether it is alive.
		/// </summary>
		private Thread thread;
		private IMPSyncMediator syncMediator;
		/// <summary>
		/// Last status returned by the server; every retry loop overwrites it before deciding to
		/// continue, wait or abort, and IsWaiting and the SyncAborted log message read it.
		/// </summary>
		private MPSyncStatus syncStatus;
		private string serverLocation;
		private string systemName;
		private string primarySalesArea;
		/// <summary>
		/// Sales area sent as the requested area at registration and passed to every server read
		/// stream; primarySalesArea instead comes from the log parameters and is reported as the
		/// workstation's own area.
		/// </summary>
		private string salesArea;
		private string systemId;
		
		private bool useSAreaMgr = false;
		private Exception lastError;
		/// <summary>
		/// isOnline, isRegister and isLostConnect together make up IsOnline; connection-level
		/// exceptions in Execute clear isOnline and isRegister so the next cycle reconnects and
		/// registers again, while the retry loops set and clear isLostConnect around broken
		/// sockets.
		/// </summary>
		private bool isOnline;
		private bool isRegister;
		private bool inCycle;
		private bool inCycleRequest;
		/// <summary>
		/// Set by Stop and cleared by Run; every wait loop and retry loop checks it, so the worker
		/// thread notices a stop within one polling step.
		/// </summary>
		private bool isTerminated;
		private bool isLostConnect;
		private bool inTransaction;
		private bool lastTransFailed;
		private bool connectError;
		private string lastSucceededTransTime;

		private IMPDataBaseReadStreamEx serverReadStream;
		private IMPDataBaseWriteStream serverWriteStream;
		private IMPDataBaseReadStream localReadStream;
		private IMPDataBaseWriteStream localWriteStream;
		private IMPDataBase localDataBase;

		private IClientChannelSinkProvider sinkProvider;

		/// <summary>
		/// Pause in milliseconds after each sent packet; 0 sends packets back to back.
		/// </summary>
		private int packetsInterval = 0;
		/// <summary>
		/// Upper limit of packets sent for one directory per cycle; 0 means no limit.
		/// </summary>
		private int dirMaxPackets = 0;

		private bool sendOnlySales;
		private bool isScheduled;

		/// <summary>
		/// Set from each ping reply; when true, Execute skips the receive direction
		/// (Server2ClientBlocked) or the send direction (Client2ServerBlocked) for that cycle.
		/// </summary>
		private bool Server2ClientBlocked = false;
		private bool Client2ServerBlocked = false;
		/// <summary>
		/// When true, a successful cycle ends by unregistering from the server and clearing
		/// isOnline, so every cycle connects and registers afresh.
		/// </summary>
		private bool cycleSrvDisconnect = false;

		private bool isSmallEditionMode = false;

		private RoleType roleType = RoleType.DataSyncClient;
		private SystemType systemType = SystemType.FrontOffice;
		/// <summary>
		/// Licence connection counts keyed by integer; PostCommand replaces them only when
		/// HasChangedLicEntry finds a difference, and they are sent to the server at registration.
		/// </summary>
		private Dictionary<int, int> licNumConnections = new Dictionary<int, int>();
		/// <summary>
		/// Starts true and is set again by PostCommand, so Execute calls RegisterClient on the
		/// first cycle and after every licence change, even while already registered.
		/// </summary>
		private bool licNumConnectionsChanged = true;
		private SysLogSendType sysLogSendType = SysLogSendType.Transfer;
		private ThreadPriority threadPriority = ThreadPriority.Normal;
		/// <summary>
		/// Defaults in milliseconds (packetSize is a row count). The constructor overwrites all of
		/// them except timeDelta, and LoadSettings can overwrite them again from the local
		/// DataSyncConfig table in each cycle.
		/// </summary>
		private int pingTime = 20000;
		private int packetSize = 1000;
		private int replyTimeout = 30000;
		private int errorSleepTime = 60000;
		/// <summary>
		/// Largest tolerated gap in milliseconds between the server clock and the local UTC clock
		/// before Ping resets the system time; only LoadSettings changes it.
		/// </summary>
		private int timeDelta = 60000;
		private int maxNumReconnect = 3;

		/// <summary>
		/// Every listed key must be present, or a DataSyncClientException naming the missing key is
		/// thrown before any field is set. Thread priority, syslog send type, channel sink provider
		/// and small-edition mode are optional and keep their defaults when absent.
		/// </summary>
		public DataSyncClientThread(Hashtable conParams)
		{
			if ( !conParams.Contains(DBConst.PumpPingTime) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.PumpPingTime );
			if ( !conParams.Contains(DBConst.PumpErrorTime) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.PumpErrorTime );
			if ( !conParams.Contains(DBConst.PacketSize) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.PacketSize );
			if ( !conParams.Contains(DBConst.PumpServerLocation) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.PumpServerLocation );
			if ( !conParams.Contains(DBConst.SystemName) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.SystemName );
			if ( !conParams.Contains(DBConst.PumpReplyTimeout) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.PumpReplyTimeout );
			if ( !conParams.Contains(DBConst.SalesArea) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.SalesArea );
			if ( !conParams.Contains(DBConst.PumpNumReconnect) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.PumpNumReconnect );
			if ( !conParams.Contains(DBConst.PumpPacketsInterval) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.PumpPacketsInterval );
			if ( !conParams.Contains(DBConst.PumpDirMaxPackets) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.PumpDirMaxPackets );
			if ( !conParams.Contains(DBConst.PumpCycleSrvDisconnect) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.PumpCycleSrvDisconnect );
			if ( !conParams.Contains(DBConst.SystemType) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.SystemType );
			if ( !conParams.Contains(DBConst.RoleType) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.RoleType );
			if ( !conParams.Contains(DBConst.PumpSendOnlySales) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.PumpSendOnlySales );
			if ( !conParams.Contains(DBConst.PumpIsScheduled) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.PumpIsScheduled );
			if ( !conParams.Contains(DBConst.UseSAreaMgr) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.UseSAreaMgr );
			if ( !conParams.Contains(DBConst.PumpLicConnections) )
							throw new DataSyncClientException( CultureStrings.ParamAbsent + DBConst.PumpLicConnections);

			// Numeric and boolean values go through Convert, so they may arrive as strings or
			// numbers. Enum, string and dictionary values are cast directly and must already have
			// the exact type, otherwise an InvalidCastException is thrown.
			pingTime = Convert.ToInt32(conParams[DBConst.PumpPingTime]);
			errorSleepTime = Convert.ToInt32(conParams[DBConst.PumpErrorTime]);
			packetSize = Convert.ToInt32(conParams[DBConst.PacketSize]);
			replyTimeout = Convert.ToInt32(conParams[DBConst.PumpReplyTimeout]);
			maxNumReconnect = Convert.ToInt32(conParams[DBConst.PumpNumReconnect]);
			packetsInterval = Convert.ToInt32(conParams[DBConst.PumpPacketsInterval]);
			dirMaxPackets = Convert.ToInt32(conParams[DBConst.PumpDirMaxPackets]);
			sendOnlySales = Convert.ToBoolean(conParams[DBConst.PumpSendOnlySales]);
			cycleSrvDisconnect = Convert.ToBoolean(conParams[DBConst.PumpCycleSrvDisconnect]);
			systemType = (SystemType)conParams[DBConst.SystemType];
			roleType = (RoleType)conParams[DBConst.RoleType];
			serverLocation = (string)conParams[DBConst.PumpServerLocation];
			// The system id and the primary sales area come from the process-wide log parameters,
			// not from conParams.
			systemId = MPLogInfoHolder.LogParam.SystemID.ToString();
			systemName = (string)conParams[DBConst.SystemName];
			primarySalesArea = MPLogInfoHolder.LogParam.SAreaID.ToString();
			salesArea = (string) conParams[DBConst.SalesArea];
			isScheduled = Convert.ToBoolean( conParams[DBConst.PumpIsScheduled]);
			useSAreaMgr = Convert.ToBoolean( conParams[DBConst.UseSAreaMgr]);
			licNumConnections = (Dictionary<int, int>)conParams[DBConst.PumpLicConnections];

			if ( conParams.Contains(DBConst.PumpSysLogSendType) )
				sysLogSendType = (SysLogSendType)conParams[DBConst.PumpSysLogSendType];

			if ( conParams.Contains(DBConst.PumpThreadPriority) )
				threadPriority = (ThreadPriority)conParams[DBConst.PumpThreadPriority];

            if (conParams.Contains(DBConst.PumpSyncProvider))
                sinkProvider = (IClientChannelSinkProvider)conParams[DBConst.PumpSyncProvider];

            if (conParams.Contains(DBConst.IsSmallEditionMode))
                isSmallEditionMode = (bool)conParams[DBConst.IsSmallEditionMode];
		}

		// Делегаты удаленных методов сервера
		private delegate MPSyncStatus	GetSyncStatusDelegate();
		private delegate void			RegClientDelegate(string clientID, 
															Hashtable clientInfo);
		private delegate void			UnRegClientDelegate();
		private delegate MPSyncStatus	StartSessionDelegate();
		private delegate bool			IsClientRegisteredDelegate(string clientID, 
																	string sareaID, 
																	string clientHost);
		private delegate void			SetClientStatusDelegate(string statusText);
		private delegate Hashtable		PingDelegate(Hashtable clientInfo);
		private delegate void			ConfirmStatusDelegate(MPSyncStatus statusToConfirm);
		private delegate bool			IsSyncRunDelegate();

		private delegate DataTable		OpenReadStreamDelegate(string dirName, 
																string condWhere,
																string condOrder,
																string saleAreaID,
																bool markRecordsAsRead);
		private delegate void			FinishReadingDelegate();
		private delegate DataTable		ReadRecordsDelegate(int maxRecCount, out bool isEof);
		private delegate DataTable		GetLastRecordsDelegate(out bool isEof);
		private delegate void			OpenWriteStreamDelegate(DataTable tableSchema);
		private delegate void			FinishWritingDelegate();
		private delegate int			WriteRecordsDelegate(DataTable tableSource);

		/// <summary>
		/// Each field holds a server method as a delegate. The Srv wrappers below start it with
		/// BeginInvoke, so the worker can stop waiting after replyTimeout or on isTerminated
		/// instead of blocking inside a remote call.
		/// </summary>
		private GetSyncStatusDelegate		srvGetSyncStatus;
			private RegClientDelegate			srvRegClient;
			private UnRegClientDelegate			srvUnRegClient;
			private StartSessionDelegate		srvStartSession;
			private IsClientRegisteredDelegate	srvIsClientRegistered;
		private SetClientStatusDelegate		srvSetClientStatus;
		private PingDelegate				srvPing;
		private ConfirmStatusDelegate		srvConfirmStatus;
		private IsSyncRunDelegate			srvIsSyncRun;

		private OpenReadStreamDelegate		srvOpenReadStream;
			private FinishReadingDelegate		srvFinishReading;
			private ReadRecordsDelegate			srvReadRecords;
			private GetLastRecordsDelegate		srvGetLastRecords;
		private OpenWriteStreamDelegate		srvOpenWriteStream;
			private FinishWritingDelegate		srvFinishWriting;
			private WriteRecordsDelegate		srvWriteRecords;
		#region Events

			public event NewDataCheckedEventHandler	NewData;
			public event EndRecieveDataEventHandler	EndRecieveData;
			public event StartCycleRequestEventHandler	StartCycleRequest;
			public event EndCycleEventHandler		EndCycle;
			public event InfoChangedEventHandler	InfoChanged;
			public event DirUpdatedEventHandler		DirUpdated;
			public event LicUpdatedEventHandler		LicUpdated;

			/// <summary>
			/// Most raisers are called from the worker thread, so handlers run there and hold up
			/// the sync cycle while they execute; Run and Stop raise InfoChanged on the caller's
			/// thread.
			/// </summary>
			private void OnNewData(NewDataEventArgs args)
			{
				if ( NewData != null )
					NewData(this, args);
			}

			private void OnEndRecieveData(bool isSuccessful)
			{
				if ( EndRecieveData != null )
				{
					EndReceiveDataEventArgs args = new EndReceiveDataEventArgs(isSuccessful);
					EndRecieveData(this, args);
				}
			}

			/// <summary>
			/// Cancel stays false when nobody subscribes, so without a StartCycleRequest handler
			/// the permission loop in Execute ends at once.
			/// </summary>
			private void OnStartCycleRequest( out bool cancel )
			{
				cancel = false;
				if ( StartCycleRequest != null )
				{
					StartCycleRequestEventArgs args = new StartCycleRequestEventArgs();
					StartCycleRequest(this, args);
					cancel = args.Cancel;
				}
			}

			private void OnEndCycle(bool isSuccessful)
			{
				if ( EndCycle != null )
				{
					EndCycleEventArgs args = new EndCycleEventArgs(isSuccessful);
					EndCycle(this, args);
				}
			}

			/// <summary>
			/// Always reports RoleType.BackClient, whatever roleType this instance has.
			/// </summary>
			private void OnInfoChanged(string info)
			{
				if ( InfoChanged != null )
					InfoChanged(this, new InfoEventArgs(info, RoleType.BackClient));
			}

			private void OnDirUpdated(string dirName, int numRecords)
			{
				if ( DirUpdated != null )
					DirUpdated(this, new DirUpdatedEventArgs(dirName, numRecords));
			}

			private void OnLicUpdated(LicUpdatedEventArgs args)
			{
				if ( LicUpdated != null )
					LicUpdated(this, args);
			}

			private void OnLicUpdated(List<KeyValuePair<int, bool>> licInfoList)
			{
				if ( LicUpdated != null )
					LicUpdated(this, new LicUpdatedEventArgs(licInfoList));
			}

		#endregion Events

		/// <summary>
		/// A non-null error is logged, posted to the notification service and marks the last
		/// transaction as failed; null only clears the failure flag. In both cases the notification
		/// for the previous error is withdrawn, so at most one notification from this instance is
		/// outstanding.
		/// </summary>
		private void SetError(Exception err)
		{
			if (err != null)
			{
				lastTransFailed = true;
				Globals.Log.Write(err, MPLogInfoHolder.GetLogInfo(ErrCommon));
				Globals.NotifyService.AddMessage(err);
			}
			else
				lastTransFailed = false;

			if (lastError != null)
				Globals.NotifyService.DeleteMessage(lastError);
			lastError = err;
		}

		/// <summary>
		/// Accepts only "1" or bool.TrueString ("True"), compared exactly, so "true" or "yes" yield
		/// false.
		/// </summary>
		private bool StringToBool(string value)
		{
			return value == "1" || value == bool.TrueString;
		}

		/// <summary>
		/// Copies one setting into the ping data only when the row exists and its value is not
		/// DBNull; Rows.Find requires the settings table to have a primary key. A null table is
		/// skipped.
		/// </summary>
		private void SetPingInfo(DataTable settingsTable, Hashtable clientInfo, string key)
		{
			if (settingsTable == null)
				return;

			DataRow row = settingsTable.Rows.Find(key);
			if (row != null && !(row[SyncConst.ClientInfo.Value] is DBNull))
				clientInfo.Add(key, (string)row[SyncConst.ClientInfo.Value]);
		}

		#region Properties and constants
		public string LastSucceededTransTime
		{
			get { return lastSucceededTransTime; }
		}

		public bool IsRunning 
		{
			get { return thread != null && thread.IsAlive; }
		}
		/// <summary>
		/// клиент зарегистрирован на сервере
		/// и мы можем работать с ним
		/// </summary>
		public bool IsOnline
		{
			// All three must hold: connected, registered, and no broken socket seen in the current
			// retry loop.
			get { return isOnline && isRegister && !isLostConnect; }
		}
		/// <summary>
		/// Запрошена обработка транзакции, но обработка
		/// ещё не разрешена
		/// </summary>
		public bool InCycleRequest
		{
			get { return inCycleRequest; }
		}
		/// <summary>
		/// Разрешена обработка транзакции
		/// </summary>
		public bool InCycle
		{
			set { inCycle = value; }
			get { return inCycle; }
		}

		public bool InTransaction
		{
			get { return inTransaction; }
		}

		/// <summary>
		/// True for every status other than Continue and Abort, for example Stop, Error or
		/// Finished.
		/// </summary>
		public bool IsWaiting
		{
			get { return syncStatus != MPSyncStatus.Continue && syncStatus != MPSyncStatus.Abort; }
		}

		public bool LastTransFailed
		{
			get { return lastTransFailed; }
		}

		#endregion Properties and constants

		// Синхронизация в направлении к серверу

		/// <summary>
		/// Данные последней синхронизации выясняются
		/// из таблицы данных о синхронизации.
		/// </summary>
		private void SendUpdateToServer()
		{
			// Only rows with SyncDir 0 are sent to the server, in SyncPriority order; rows with
			// SyncDir 1 are the ones GetDirsForUpdate receives.
			DataTable dataSyncDirs = localDataBase.GetDir(
				SyncConst.DataSyncDirs.TableName,
				SyncConst.DataSyncDirs.SyncDir + "=0",
				SyncConst.DataSyncDirs.SyncPriority, "",false);

			foreach( DataRow dataSyncDirsRow in dataSyncDirs.Rows)
			{
				// На сервере будем отправлять директорию двухфазном режиме.
				// Сначала отправим запрос на открытие директории.
				// В случае успеха будем отправлять пакеты данных из директории.
				// Потом отправим запрос на закрытие директории.
				// Так как мы имеем дело с удаленными объектами,
				// то при взаимодействии нужно учитывать возможность
				// временной отмены связи.
				int numReconnect = 0;
				// Loops until this directory is sent. A server Error status waits errorSleepTime
				// and retries without counting; Stop or Abort is confirmed and ends the cycle; a
				// SocketException counts as one reconnect attempt.
				while (true)
				{
					try
					{

						// Проверим, не пришло ли запроса на остановку клиента
						// Если пришло, то остановимся.
						if (isTerminated)
						{
							Globals.Log.Write(CultureStrings.ClientStopping,
											Globals.Log.MessageType.Warning,
											this);
							throw new AbortException();
						}
				
						// Запросим у сервера статус синхронизации
						// Если запрос провалится, то вылетим из программы

						if (!SrvGetSyncStatus(out syncStatus))
							ThrowReplyTimeout();

						// A successful status call shows the connection works again, so the
						// lost-connection flag is cleared before the status is acted on.
						isLostConnect = false;
						// Если сервер попросит остановить синхронизацию,
						// то вылетим из программы
						if (syncStatus == MPSyncStatus.Stop || 
							syncStatus == MPSyncStatus.Abort)
						{
							Globals.Log.Write( String.Format("MPSyncStatus is {0}", syncStatus),
											   Globals.Log.MessageType.Warning, this);
							if (!SrvConfirmStatus(syncStatus))
								ThrowReplyTimeout();

							throw new AbortException();
						}
						// Если сервер в состоянии ошибки
						// подождём немного и попробуем ещё раз
						if (syncStatus == MPSyncStatus.Error)
						{
							if (!SrvConfirmStatus(syncStatus))
								ThrowReplyTimeout();
							Sleep(errorSleepTime);
							continue;
						}
						// Any other status, such as Continue, lets the directory be sent;
						// exceptions other than SocketException from SendDirToServer leave both
						// this loop and the method.
						SendDirToServer((string)dataSyncDirsRow[SyncConst.DataSyncDirs.DirName]);
						break; // Синхронизация прошла без ошибок. Можно выходить
					}
					catch (SocketException)
					{
						Globals.Log.Write(
							CultureStrings.ConnectionBroken,
							Globals.Log.MessageType.Warning,
							MPLogInfoHolder.GetLogInfo(WrnCommon));
						isLostConnect = true;
						Sleep(errorSleepTime);
						// The counter is checked after the wait. With maxNumReconnect 3, the fifth
						// consecutive SocketException (counter 4 > 3) aborts, after it too has
						// waited errorSleepTime.
						if (numReconnect > maxNumReconnect) // Если попыток связи нет, то выходим из программы
							throw new AbortException();
						numReconnect++;	// Увеличим счётчик попыток соединения
					}
				}
			}
		}

		/// <summary>
		/// отправляет dirName на сервер
		/// </summary>
		/// <param name="dirName"> имя директории</param>
		private void SendDirToServer(string dirName)
		{
			// The SysLog table is skipped entirely when only sales are to be sent or when its send
			// type is Delete; the first case is logged, the second is silent.
			if (dirName == SyncConst.SysLog.TableName && sendOnlySales)
			{
				string mes = String.Format(CultureStrings.DirMissed, dirName );
				Globals.Log.Write(mes, Globals.Log.MessageType.Transfer, MPLogInfoHolder.GetLogInfo(MsgCommon));
				return;
			}

			if (dirName == SyncConst.SysLog.TableName && sysLogSendType == SysLogSendType.Delete )
				return;

			//Выставим время начала передачи.
			DateTime startTime = DateTime.Now;

			// dirOpened records whether the server write stream is open. It is opened once for the
			// first non-empty packet and finished once, at the end or on error.
			bool dirOpened = false, eof = false;
			int numRecords = 0, sentRecords = 0;
			int packetNumber = 0;

			// Local reading and any open local transaction are ended first, so packet reads and
			// MarkLocalAsRead start from a known connection state; the rollback discards whatever
			// was pending.
			try
			{
				//Перед отправкой данных необходимо завершить
				//чтение.
				localReadStream.FinishReading();

				// По запросу сервера потока будет прерываться транзакция
				// т. о. нечего делать дополнительные действия
				if (localDataBase.InTransaction())
					localDataBase.EndTransaction(false);

				// SysLog with the LockTransfer send type uses its own query; every other case uses
				// the generic query for dirName.
				PrepQuery getDirToSendQuery = dirName == SyncConst.SysLog.TableName && sysLogSendType == SysLogSendType.LockTransfer?
					StreamQueryHelper.GetSysLogToSendQuery():
					StreamQueryHelper.GetDirToSendQuery(dirName);

				// The same query is rerun for every packet without an offset, so progress depends
				// on MarkLocalAsRead changing each sent row before the next read.
				while (!eof)
				{
					// получим очередной пакет данных из локальной СУБД
					// requires: connection.open && tableSource exists
					if (dirName == SyncConst.SysLog.TableName && sendOnlySales)
					{
						// sendOnlySales can be switched by PostCommand from another thread while
						// this loop runs, so it is checked again before every SysLog packet.
						string mes = String.Format(CultureStrings.DirSendingAborted, dirName );
						Globals.Log.Write(mes, Globals.Log.MessageType.Transfer, MPLogInfoHolder.GetLogInfo(MsgCommon));
						break;
					}

					// Reads at most packetSize rows. The table name is set to dirName so that both
					// the table sent to the server and the update built by GetMarkAsReadQuery
					// carry the directory name.
					DataTable tableSource = localDataBase.GetDir(getDirToSendQuery, packetSize);
					tableSource.TableName = dirName;

					// tableSchema - пустая копия таблицы, соответствующей
					// локальной таблице.
					DataTable tableSchema = tableSource.Clone();

					// Увеличим счётчик прочитанных записей
					numRecords += tableSource.Rows.Count;

					// Если количество проитанных записей меньше
					// обозначенного размера пакета, то
					// это последний дамп
					if (tableSource.Rows.Count < packetSize)
						eof = true;

					// For SysLog, nothing is sent until at least 3 rows have been read in total.
					// With 2 pending rows the loop breaks before the server stream is opened, and
					// the rows stay unmarked for a later cycle.
					if (dirName == SyncConst.SysLog.TableName && numRecords < 3)
						break;

					// The server stream is opened on the first packet that has rows, so a
					// directory with nothing pending causes no server traffic. Example with
					// packetSize 1000 and 2500 pending rows: packets of 1000, 1000 and 500 are
					// read, and the last one sets eof.
					if ((tableSource.Rows.Count > 0) && !dirOpened)
					{
						// Activity tables listed in SkipLogTransferInfo are transferred without
						// start and finish log lines.
						if (!SkipLogTransferInfo(dirName)) // Синхронизация SalesArea не портит LastTransferTime и LastOnlineUtcTime
							Globals.Log.Write(string.Format(CultureStrings.DirSendStarted, dirName),
										  Globals.Log.MessageType.Transfer,
										  MPLogInfoHolder.GetLogInfo(MsgCommon));

						// requires: tableSchema exists
						if (!SrvOpenWriteStream(tableSchema))
							ThrowReplyTimeout();
						dirOpened = true;
					}

					// Once the stream is open, every packet read afterwards is sent, including the
					// short one that ends the loop.
					if (dirOpened)
					{
						sentRecords += tableSource.Rows.Count;
						OnInfoChanged(string.Format(CultureStrings.DirSending, dirName, numRecords));
						// requires: tableSource(and all rows) exists
						SendRecordsToServer(tableSource);

						// Задержим процесс, если нужно, для предотвращения перегрузки сервера.
						if (packetsInterval > 0)
							   Thread.Sleep(packetsInterval);

					}

					//Установим признак того, что запись на сервере успешно
					//завершена, что счётчик обновлений на сервере имеет верное
					//значение
					MarkLocalAsRead(localDataBase, tableSource);
					// Rows are marked only after SendRecordsToServer returned. If sending throws,
					// marking is skipped and the same rows are read again in a later cycle.
					packetNumber++;

					//Если мы отправили максимально допустимое количество пакетов следует
					//завершить отправку, т. к. возможно у нас есть ошибка в данных, которые
					//мы никак не можем передать
					if ((dirMaxPackets != 0) && (packetNumber >= dirMaxPackets))
					{
						// Example: with dirMaxPackets 5 the loop stops after the fifth packet and
						// the remaining rows wait for the next cycle; the open server stream is
						// still finished below.
						string mes = String.Format(CultureStrings.DirSendingSuspended, dirName, dirMaxPackets);
						Globals.Log.Write(mes, Globals.Log.MessageType.Transfer, MPLogInfoHolder.GetLogInfo(MsgCommon));
						break;
					}
				}
				if (dirOpened)
				{
					if (sentRecords > 0 && !SkipLogTransferInfo(dirName))
					{// Синхронизация SalesArea не портит LastTransferTime и LastOnlineUtcTime
						TimeSpan execTime = DateTime.Now - startTime;
						Globals.Log.Write( string.Format(CultureStrings.DirSent,
										dirName, execTime.Hours, execTime.Minutes, execTime.Seconds, sentRecords),
										Globals.Log.MessageType.Transfer,
										MPLogInfoHolder.GetLogInfo(MsgCommon));
					}
					// Finishing the server write stream ends the two-phase transfer; a timeout
					// here aborts the cycle even though every packet was sent.
					if (!SrvFinishWriting())
						ThrowReplyTimeout();
				}
			}
			catch (Exception err)
			{
				// AbortException is not logged here because Execute logs it. The cleanup repeats
				// the steps at the start of the method, and the server stream is finished without
				// checking for a timeout before the exception is rethrown.
				if ( !(err is AbortException) )
					Globals.Log.Write( err, MPLogInfoHolder.GetLogInfo(ErrCommon ));

				localReadStream.FinishReading();
				
				// По запросу сервера потока будет прерываться транзакция
				// т. о. нечего делать дополнительные действия
				if (localDataBase.InTransaction())
					localDataBase.EndTransaction(false);

				if (dirOpened) SrvFinishWriting();
				throw;
			}
		}

		/// <summary>
		/// Отпарвка данных на сервер
		/// </summary>
		/// <param name="tableSource">При выполнении функции
		///	должнен существовать экземпляр класса
		///	DataTable с полным набором записей,
		///	предназначенных для отправки</param>
		private void SendRecordsToServer(DataTable tableSource)
		{

			// Marks the cycle as transferring data; Execute resets the flag at the start of each
			// cycle and in every handler.
			inTransaction = true;

			int numReconnect = 0;
			// Same status handling as the directory loop, with Finished added as a reason to stop.
			// A write that times out re-sends the same table after errorSleepTime, and ends in a
			// reply-timeout abort once the counter passes maxNumReconnect.
			while (true)
			{
				try
				{
					// Проверим, не пришло ли запроса на остановку клиента
					// Если пришло, то остановимся.
					if (isTerminated)
					{
						Globals.Log.Write("Client stopping", Globals.Log.MessageType.Warning,  this);
						throw new AbortException();
					}
					
					// Запросим у сервера статус синхронизации
					// Если запрос провалится, то вылетим из программы

					if (!SrvGetSyncStatus(out syncStatus))
						ThrowReplyTimeout();

					// Если сервер попросит прервать синхронизацию,
					// то вылетим из программы
					if (syncStatus == MPSyncStatus.Abort)
					{
						Globals.Log.Write( "MPSyncStatus: Abort", Globals.Log.MessageType.Warning, this);
						if (!SrvConfirmStatus(syncStatus))
							ThrowReplyTimeout();
						throw new AbortException();
					}
					// Если сеанс передачи данных уже завершен,
					// то вылетим из программы
					if (syncStatus == MPSyncStatus.Finished)
					{
						if (!SrvConfirmStatus(syncStatus))
							ThrowReplyTimeout();
						throw new AbortException();
					}
					// Если сервер в состоянии ошибки
					// подождём немного и попробуем ещё раз
					if (syncStatus == MPSyncStatus.Error)
					{
						if (!SrvConfirmStatus(syncStatus))
							ThrowReplyTimeout();
						Sleep(errorSleepTime);
						continue;
					}

					// SrvWriteRecords returns false only on a timeout. A failing server call
					// throws from EndInvoke instead, and anything but a SocketException leaves the
					// loop.
					if (!SrvWriteRecords(tableSource))
					{
						Sleep(errorSleepTime);
						if (numReconnect > maxNumReconnect)
							ThrowReplyTimeout();
						numReconnect++;
					}
					else
					{
						isLostConnect = false;
						break;
					}

				}
				catch (SocketException)
				{
					Globals.Log.Write(CultureStrings.ConnectionBroken,
									Globals.Log.MessageType.Warning,
									MPLogInfoHolder.GetLogInfo(WrnCommon));
					isLostConnect = true;
					Sleep(errorSleepTime);
					if (numReconnect > maxNumReconnect) // Если попыток связи нет, то выходим из программы
						throw new AbortException();

					numReconnect++;	// Увеличим счётчик попыток соединения
				}
			} // while
		}

		/// <summary>
		/// Sets the update-number field to 1 on every row of the packet, with one parameterised
		/// update per row keyed by the table's primary key. A transaction is opened only if none is
		/// active, and only that one is committed or rolled back, so a caller's transaction stays
		/// in the caller's hands. An empty table returns before the cast and the query are built.
		/// </summary>
		private static void MarkLocalAsRead(IMPDataBase dataBase, DataTable dir)
		{
			if (dir.Rows.Count == 0)
				return;

			bool isBeginTransaction = false;

			// The database object must also implement IMPDbCommandExecuter, otherwise this cast
			// throws InvalidCastException.
			IMPDbCommandExecuter dbCommandExecuter = (IMPDbCommandExecuter)dataBase;

			try
			{
				if (!dataBase.InTransaction())
				{
					dataBase.BeginTransaction();
					isBeginTransaction = true;
				}

				PrepQuery markAsReadQuery = GetMarkAsReadQuery(dir);


				foreach (DataRow row in dir.Rows)
				{
					// Only the primary-key parameters are refreshed for each row; the query and
					// its parameter collection are built once for the whole packet.
					for (int i = 0; i < dir.PrimaryKey.Length; i++)					
					{
						DataColumn primaryCol = dir.PrimaryKey[i];
						markAsReadQuery.Parameters.SetValue(primaryCol.ColumnName, row[primaryCol]);
					}

					dbCommandExecuter.ExecuteNonQuery(markAsReadQuery);
				}

				if (isBeginTransaction)
					dataBase.EndTransaction(true);
			}
			catch (Exception err)
			{
				Globals.Log.Write(err);
				if( isBeginTransaction )
					dataBase.EndTransaction(false);
                
				throw;
			}
		}

		/// <summary>
		/// For a two-column key this builds "update T set F=1 where K1=&lt;prefix&gt;K1 and
		/// K2=&lt;prefix&gt;K2", with one parameter per key column named after the column. A table
		/// without a primary key throws MPException, because no row could be addressed.
		/// </summary>
		public static PrepQuery GetMarkAsReadQuery(DataTable dirSchema)
		{
			if (dirSchema.PrimaryKey.Length == 0)
				throw new MPException(string.Format(CultureStrings.PrimaryKeysListIsEmpty, dirSchema.TableName));

			QueryParamCollection par = new QueryParamCollection();
			string query = string.Format( "update {0} set {1}=1 where ",
				dirSchema.TableName,
				SyncConst.UpdateNumField);

			for (int i = 0; i < dirSchema.PrimaryKey.Length; i++)					
			{
				DataColumn primaryCol = dirSchema.PrimaryKey[i];
				query += string.Format("{1}={0}{1}", 
					QueryParam.ParamsPref,
					primaryCol.ColumnName);

				par.Add( new QueryParam(dirSchema.TableName, primaryCol.ColumnName, primaryCol.ColumnName) );

				// Key conditions are joined with "and" and the last column gets none, so a
				// single-column key yields just "K=<prefix>K".
				if(i < dirSchema.PrimaryKey.Length-1)
					query += " and ";
			}

			return new PrepQuery(query, par);
		}
		
		// Синхронизация в направлении к клиенту

		/// <summary>
		/// запрашивает данные с сервера и обновляет у себя в базе
		/// </summary>
		private void ReceiveUpdateFromServer()
		{
			DataTable localDirs;
			// GetDirsForUpdate also raises the UpdateNum of matching localDirs rows to the server
			// values, which the loop below reads as the target number.
			Hashtable dirForUpdate = GetDirsForUpdate( out localDirs );
			if ( dirForUpdate.Keys.Count > 0 )
			{
				//  Запрещая синхронизацию, мы в потоке перечитываем
				// в базе состояние запрета на получение данных
				OnInfoChanged( CultureStrings.WaitReceivePermission );
				// With updates pending, the host is asked through NewData. If a handler sets
				// Cancel, the method returns without raising EndRecieveData and the stored update
				// numbers stay unchanged, so the same range is offered again next cycle.
				NewDataEventArgs args = new NewDataEventArgs(true);
				OnNewData( args );
				if ( args.Cancel )
				{
					// В очередной раз нам запретили рецепцию.
					// Будем считать, что в этом цикле
					// обновлений не было.
					return;
				}
			}else
			{
				// Обновлений не было
				NewDataEventArgs args = new NewDataEventArgs(false);
				OnNewData( args );
				return;
			}
				

			// Directories are processed in the SyncPriority order of localDirs; the Hashtable only
			// says which ones to fetch and from which local number. The key lookup is
			// case-sensitive and matches the DirName values the table was filled from.
			foreach (DataRow syncDirsRow in localDirs.Rows)
			{
				if ( dirForUpdate.Contains(syncDirsRow[SyncConst.DataSyncDirs.DirName]) )
				{
					int numReconnect = 0;
					string dirName = Convert.ToString(syncDirsRow[SyncConst.DataSyncDirs.DirName]);
					while (true)
					{
						try
						{
							// Проверим, не пришло ли запроса на остановку клиента
							// Если пришло, то остановимся.
							if (isTerminated)
							{
								Globals.Log.Write("Client stopping", Globals.Log.MessageType.Warning,  this);
								throw new AbortException();
							}

							// Запросим у сервера статус синхронизации
							// Если запрос провалится, то вылетим из программы
							if (!SrvGetSyncStatus(out syncStatus))
								ThrowReplyTimeout();

							isLostConnect = false;

							// Если сервер попросит остановить синхронизацию,
							// то вылетим из программы
							if (syncStatus == MPSyncStatus.Stop || 
								syncStatus == MPSyncStatus.Abort)
							{
								Globals.Log.Write( String.Format("MPSyncStatus is {0}", syncStatus),
									Globals.Log.MessageType.Warning, this);
								if (!SrvConfirmStatus(syncStatus))
									ThrowReplyTimeout();

								throw new AbortException();
							}
							// Если сервер в состоянии ошибки
							// подождём немного и попробуем ещё раз
							if (syncStatus == MPSyncStatus.Error)
							{
								if (!SrvConfirmStatus(syncStatus))
									ThrowReplyTimeout();
								Sleep(errorSleepTime);
								continue;
							}

							// Получаем от сервера данные обо всех Dirs,
							// которые нужно обновить на этом хосте
							DateTime startTime = DateTime.Now;

							// The DataSyncDirs table itself gets no start log line; the "received"
							// line below is written for every directory.
							if (string.Compare(dirName, SyncConst.DataSyncDirs.TableName, true) != 0)
							{
								string message = String.Format(CultureStrings.DirReceiveStarted, dirName);
								Globals.Log.Write(message, Globals.Log.MessageType.Transfer,
									MPLogInfoHolder.GetLogInfo(MsgCommon));
							}

							// Example: local 5 and server 9 give localUpdateNum 5 and
							// remoteUpdateNum 9, so rows with update numbers 6 to 9 are fetched
							// and 9 is then stored locally.
							int localUpdateNum = Convert.ToInt32( dirForUpdate[dirName] );
							int remoteUpdateNum = Convert.ToInt32( syncDirsRow[SyncConst.DataSyncDirs.UpdateNum] );

							int numRecords = ReceiveDirFromServer(dirName, localUpdateNum, remoteUpdateNum);
							// The new number is stored only after all packets were written. A
							// failure in between leaves the old number, so the whole range is
							// requested again next cycle.
							SetSyncUpdateNum(dirName, remoteUpdateNum);

							TimeSpan execTime = DateTime.Now - startTime;
							string receivedMessage = String.Format(CultureStrings.DirReceived,dirName,
									execTime.Hours, execTime.Minutes, execTime.Seconds, numRecords);
							Globals.Log.Write(receivedMessage, Globals.Log.MessageType.Transfer,
								MPLogInfoHolder.GetLogInfo(MsgCommon));

							// ReceiveDirFromServer returns the number of records written.
							if (numRecords > 0)
								OnDirUpdated(dirName, numRecords);
							break; // Синхронизация прошла без ошибок. Можно выходить

						}
						catch (SocketException)
						{
							Globals.Log.Write(
								CultureStrings.ConnectionBroken,
								Globals.Log.MessageType.Warning,
								MPLogInfoHolder.GetLogInfo(WrnCommon));
							isLostConnect = true;
							Sleep(errorSleepTime);
							if (numReconnect >  maxNumReconnect) // Если попыток связи нет, то выходим из программы
								throw new AbortException();
							numReconnect++;	// Увеличим счётчик попыток соединения
						}
					} // while
				}
			} // foreach
			OnEndRecieveData(true);
		}

		/// <summary>
		/// запрашивает с сервера локальную директорию dirName
		/// </summary>
		/// <param name="dirName">имя локальной директории</param>
		/// <returns> количество полученных записей</returns>
		private int ReceiveDirFromServer(string dirName, 
										int localUpdateNum, 
										int remoteUpdateNum )
		{
			try
			{
				if (!SrvSetClientStatus(string.Format( CultureStrings.DirReceiveStarted, dirName ) ))
					ThrowReplyTimeout();
				// Перед получением данных необходимо завершить
				// запись в таблицу.

				localWriteStream.FinishWriting();

				// По запросу сервера потока будет прерываться транзакция
				// т. о. нечего делать дополнительные действия
				if (localDataBase.InTransaction())
					localDataBase.EndTransaction(false);

				DataTable serverTransfer = null;

				string transType = "";
				// Only the BackAccountTrans table passes its TransType column, in the ordering
				// argument; every other directory passes an empty string.
				if ( String.Compare(dirName, SyncConst.BackAccountTrans.TableName, true ) == 0 )
					transType = SyncConst.BackAccountTrans.TransType;

				// Selects update numbers above the local value and up to the server value; the
				// numbers are formatted into the text rather than passed as parameters.
				string condition = string.Format( "{0}>{1} and {0}<={2}", 
					SyncConst.UpdateNumField,
					localUpdateNum,
					remoteUpdateNum
					);

				// The returned table is the schema of the server stream; below it is used to open
				// the local write stream for every packet.
				if (!SrvOpenReadStream(dirName, condition, 
										 transType,
										salesArea,
										false, out serverTransfer))
					ThrowReplyTimeout();

				bool Eof = false;
				int numRecord = 0;
				int receivedRecords = 0;

				// Fields named by active sales-area manager actions for this directory are left
				// out of the local write.
				Hashtable ignoredFields = GetIgnoredFields(dirName);

				while (!Eof)
				{
					//считываем с сервера порцию записей
					DataTable srcTable = ReceiveRecordsFromServer(out Eof);

					// receivedRecords sums received rows for the progress message, while numRecord
					// sums the rows the local stream reports as written.
					receivedRecords += srcTable.Rows.Count;
					OnInfoChanged(string.Format( CultureStrings.DirReceiving, dirName, receivedRecords)); 

					// For each packet, the local write stream is opened, written and finished
					// inside its own transaction, so a packet is either fully applied or rolled
					// back in the catch below.
					localDataBase.BeginTransaction();

					// Откроем локальный поток записи
					// requires: localWriteDataSource exists
					localWriteStream.OpenWriteStream(serverTransfer);

					//записываем полученные записи в локальную
					//директорию

					numRecord += localWriteStream.WriteRecords(srcTable, ignoredFields);

					//завершаем запись в таблицу
					localWriteStream.FinishWriting();

					localDataBase.EndTransaction(true);
				}
				return numRecord;
			}
			catch (Exception)
			{
				// Ends local writing and rolls back the current packet's transaction before the
				// exception goes on to the caller.
				localWriteStream.FinishWriting();
				// По запросу сервера потока будет прерываться транзакция
				// т. о. нечего делать дополнительные действия
				if (localDataBase.InTransaction())
					localDataBase.EndTransaction(false);				
				throw;
			}
		}

		/// <summary>
		/// Достает данные с сервера
		/// </summary>
		/// <param name="eof">true - если больше записей не будет</param>
		/// <returns> экземпляр класса DataTable</returns>
		private DataTable ReceiveRecordsFromServer(out bool eof)
		{
			// The table is returned as read; eof is the server's end flag from the same call.
			DataTable result = null;

			// refetchLast switches later attempts from reading a new packet to fetching the last one
			// again. It is set after a read times out or a socket breaks, so a packet whose
			// request failed is fetched again rather than replaced by a fresh read.
			bool refetchLast = false;
			int numReconnect = 0;

			inTransaction = true;
			while (true)
			{
				try
				{
					// Проверим, не пришло ли запроса на остановку клиента
					// Если пришло, то остановимся.
					if (isTerminated)
					{
						Globals.Log.Write("Client stopping", Globals.Log.MessageType.Warning,  this);
						throw new AbortException();
					}

					if (!SrvGetSyncStatus(out syncStatus))
						ThrowReplyTimeout();

					// Если сервер попросит прервать синхронизацию,
					// то вылетим из программы
					if (syncStatus == MPSyncStatus.Abort)
					{
						Globals.Log.Write("MPSyncStatus is Abort",
										Globals.Log.MessageType.Warning,  this);
						if (!SrvConfirmStatus(syncStatus))
							ThrowReplyTimeout();
						throw new AbortException();
					}
					// Если сервер в состоянии ошибки
					// подождём немного и попробуем ещё раз
					if (syncStatus == MPSyncStatus.Error)
					{
						if (!SrvConfirmStatus(syncStatus))
							ThrowReplyTimeout();
						Sleep(errorSleepTime);
						continue;
					}

					// Re-fetch path: a timeout retries the same call after errorSleepTime and
					// aborts once the counter passes maxNumReconnect; on eof the server read
					// stream is finished.
					if (refetchLast)
					{
						if (!SrvGetLastRecords(out eof, out result)) 
						{
							Sleep(errorSleepTime);
							if (numReconnect > maxNumReconnect)
								ThrowReplyTimeout();
							numReconnect++;
							continue;
						}
						if (eof && !SrvFinishReading())
							ThrowReplyTimeout();

						isLostConnect = false;

						break;
					}

					// Normal path: one packet of at most packetSize rows; on the final packet the
					// server read stream is finished before returning.
					if (SrvReadRecords(packetSize, out eof, out result))
					{
						if (eof && !SrvFinishReading())		// requires: serverReadDataSource exists
							ThrowReplyTimeout();

						isLostConnect = false;
						
						break;
					}

					//приходится перечитывать
					refetchLast = true;
					// Timeouts on both paths share one counter, so with maxNumReconnect 3 the
					// fifth failed attempt in total ends the cycle.
					Sleep(errorSleepTime);
					if (numReconnect > maxNumReconnect)
						ThrowReplyTimeout();

					numReconnect++;
				}
				catch (SocketException)
				{
					Globals.Log.Write(CultureStrings.ConnectionBroken,
						Globals.Log.MessageType.Warning,
						MPLogInfoHolder.GetLogInfo(WrnCommon));
					isLostConnect = true;
					// A broken socket also switches to re-fetching, whichever call was in
					// progress.
					refetchLast = true;
					Sleep(errorSleepTime);
					if (numReconnect > maxNumReconnect) // Если попыток связи нет, то выходим из программы
						throw new AbortException();

					numReconnect++;	// Увеличим счётчик попыток соединения
				}
			}
			return result;
		}

		/// <summary>
		/// Stores the new update number for one directory with a parameterised update; it is called
		/// only after the directory has been received completely.
		/// </summary>
		private void SetSyncUpdateNum(string dirName, int updateNum)
		{
			IMPDbCommandExecuter cmdExec = (IMPDbCommandExecuter)localDataBase;

			string SQL = string.Format("update {1} set {2}={0}{2} where {3}={0}{3}",
				QueryParam.ParamsPref,
				SyncConst.DataSyncDirs.TableName,
				SyncConst.DataSyncDirs.UpdateNum,
				SyncConst.DataSyncDirs.DirName);
			QueryParamCollection par = new QueryParamCollection();

			par.Add(new QueryParam(SyncConst.DataSyncDirs.TableName, 
									SyncConst.DataSyncDirs.UpdateNum, 
									SyncConst.DataSyncDirs.UpdateNum, updateNum));
			par.Add( new QueryParam(SyncConst.DataSyncDirs.TableName, 
									SyncConst.DataSyncDirs.DirName, 
									SyncConst.DataSyncDirs.DirName, dirName));

			cmdExec.ExecuteNonQuery(new PrepQuery(SQL, par));
		}

		/// <summary>
		/// Returns a map from directory name to local update number for every directory where the
		/// server is ahead. It also returns localDirs with those rows' UpdateNum raised to the
		/// server value, in memory only; SetSyncUpdateNum later stores them one at a time.
		/// </summary>
		private Hashtable GetDirsForUpdate(out DataTable localDirs)
		{
			// В первую очередь нам нужно определить какие
			// директории требуется синхронизировать
			// по таблицам обновлений на клиенте и сервере.
			// В таблице с обновлениями на клиенте
			// в каждой строке содержится количество
			// обновлений на клиенте.
			Hashtable result = new Hashtable();
			// Читаем все локальные директории с обновлениями
			localDirs = localDataBase.GetDir(
				SyncConst.DataSyncDirs.TableName,
				SyncConst.DataSyncDirs.SyncDir + "=1",
				SyncConst.DataSyncDirs.SyncPriority, "",false);

			#region Получаем с сервера директорию с обновлениями

			bool eof;
			DataTable serverDataSource = null;
			// Открываем серверный поток чтения
			if (!SrvOpenReadStream(
				SyncConst.DataSyncDirs.TableName, 
				SyncConst.DataSyncDirs.SyncDir + "=1",
				SyncConst.DataSyncDirs.SyncPriority, salesArea, false ,out serverDataSource))
				ThrowReplyTimeout();

			// Считываем все серверные обновления
			DataTable serverDirs = null;
			// A single read of up to 1000 rows supplies every server row compared below.
			if (!SrvReadRecords(1000, out eof, out serverDirs))
				ThrowReplyTimeout();

			if (!SrvFinishReading())
				ThrowReplyTimeout();
			#endregion Получаем с сервера директорию с обновлениями

			#region Сравнение обновлений
			//В локальной таблице с обновлениями отдельно
			//для каждой строки смотрим, что в серверной
			//таблице есть такая же строка,
			// и одновременно количество обновлений на сервере
			// выше, чем у нас.

			foreach (DataRow localRow in localDirs.Rows)
			{
				string	dirName = (string)localRow[SyncConst.DataSyncDirs.DirName];
				Hashtable	ignoredFields = GetIgnoredFields( dirName );

				// Ignored directories are left out of the result and also skip the server-row
				// check below.
				if ( IsDirToIgnore( dirName, ignoredFields ) )
				{
					// Директория попадает под фильтр,
					// переключая Salesarea. Поэтому, 
					// соответствующие ей обновления перетирать
					// нельзя! Иначе они будут потеряны 
					// навсегда!
					continue;
				}
				// Rows.Find needs a primary key on the received server table. A directory known
				// locally but absent on the server throws and ends the cycle.
				DataRow serverRow = serverDirs.Rows.Find(dirName);
				if(serverRow == null)
				{
					throw new DataSyncClientException(CultureStrings.DataSyncDirsAbsent + localRow[SyncConst.DataSyncDirs.DirName]);
				}

				// строку обновлений на сервере
				// нужно сравнить с соответствующей строкой на клиенте
				int  serverUpdateNum = Convert.ToInt32(serverRow[SyncConst.DataSyncDirs.UpdateNum]);
				int localUpdateNum = Convert.ToInt32(localRow[SyncConst.DataSyncDirs.UpdateNum]);

				// A local number above the server's means the two copies disagree, so the cycle
				// fails; equal numbers mean nothing to receive. Example: local 5 and server 9 add
				// the entry with value 5 and set the local row to 9.
				if (localUpdateNum > serverUpdateNum)
					throw new DataSyncClientException(
						string.Format(CultureStrings.ErrUpdateNum, localRow[SyncConst.DataSyncDirs.DirName]));
				else if (localUpdateNum < serverUpdateNum)
				{
					result.Add(localRow[SyncConst.DataSyncDirs.DirName], localUpdateNum);
					localRow[SyncConst.DataSyncDirs.UpdateNum] = serverUpdateNum;
				}
			}
			#endregion Сравнение обновлений
			
			return result;
		}

		/// <summary>
		/// Case-insensitive match against the three activity tables.
		/// </summary>
		private static bool SkipLogTransferInfo(string dirName)
		{
			// Синхронизация некоторых таблиц не портит LastTransferTime и LastOnlineUtcTime
			if( String.Compare(SyncConst.ClientActivity.TableName,dirName, true) == 0 ||
				String.Compare(SyncConst.ClntSyncActivity.TableName, dirName, true) == 0 ||
				String.Compare(SyncConst.ClntListActivity.TableName, dirName, true) == 0)
				return true;

			return false;
		}
		/// <summary>
		/// A system that is not BackOffice never receives BackAccountTrans. Otherwise a directory
		/// is ignored only when the sales-area manager is in use and one of its local primary-key
		/// columns, compared case-insensitively, is among the ignored fields.
		/// </summary>
		private bool IsDirToIgnore(string dirName, Hashtable ignoredFields)
		{
			if ((systemType != SystemType.BackOffice) &&
				(String.Compare(dirName, SyncConst.BackAccountTrans.TableName, true) == 0))
			{
				return true;
			}

			if (ignoredFields == null ||
				ignoredFields.Count == 0 ||
				!useSAreaMgr)
			{
				return false;
			}

			DataTable localSchema = localDataBase.GetDirSchema(dirName);

			foreach( DataColumn clientCol in localSchema.PrimaryKey )
			{
				foreach ( DictionaryEntry field in ignoredFields )
				{
					if ( String.Compare(clientCol.ColumnName,
						(string)field.Key, true) == 0 )
					{
						return true;
					}
				}
			}
			return false;
		}

		// Регистрация нового клиента на сервере
		private void RegisterClient()
		{
			// isRegister is cleared first, so any failure leaves the client unregistered.
			// licNumConnectionsChanged is cleared before the data is built, so a change posted by
			// PostCommand during registration sets it again and forces another registration next
			// cycle.
			try
			{
				OnInfoChanged(CultureStrings.Registration);
				isRegister = false;
                licNumConnectionsChanged = false;

				// Отправляем на сервер сообщение о доступе к нему
				Hashtable clientInfo = new Hashtable();
				// Имя системы с которой работает механизм синхронизации
				clientInfo.Add(SyncConst.ClientInfo.SystemName, systemName);
				// Имя хоста с которым синхронизируется сервер
				clientInfo.Add(SyncConst.ClientInfo.HostName, Environment.MachineName);
				//Рабочая область системы
				clientInfo.Add(SyncConst.ClientInfo.SalesArea, primarySalesArea);
				//Запрашиваемая область продаж по сети
				clientInfo.Add(SyncConst.ClientInfo.SalesAreaRequest, salesArea);
				//Тип системы
				clientInfo.Add(SyncConst.ClientInfo.SystemType, systemType.ToString());

				// On Unix the licence dictionary is sent as a Hashtable copy; elsewhere the
				// dictionary object itself is sent.
				clientInfo.Add(SyncConst.ClientInfo.LicNumConnections, Environment.OSVersion.Platform != PlatformID.Unix ? (object)licNumConnections : new Hashtable(licNumConnections));
				clientInfo.Add(SyncConst.ClientInfo.IsSmallEditionMode, isSmallEditionMode.ToString());

				bool isSyncRun = false;
				if (!SrvIsSyncRun(out isSyncRun))
					ThrowReplyTimeout();

				// Registration happens only while the server reports a running sync. Otherwise the
				// method returns normally with isRegister false, and Execute ends the cycle as
				// unsuccessful.
				if (isSyncRun)
				{
					if (!SrvRegClient(systemId, clientInfo))
						ThrowReplyTimeout();

					isRegister = true;

					if (systemType == SystemType.QuickResto)
						OnLicUpdated(new LicUpdatedEventArgs(LicUpdatedEventArgs.UpdateType.ManualActivation));
				}
			}
			catch (MPSyncException err)
			{
				// Only MPSyncException is logged here; other exceptions pass unlogged to Execute's
				// handlers.
				Globals.Log.Write(err, this);
				isRegister = false;
				throw;
			}
		}

        /// <summary>
        /// Registers a TCP client channel under a fixed name only if no channel of that name exists
        /// yet, so a repeated call does nothing; the sink provider from the constructor may be
        /// null.
        /// </summary>
        private void RegisterChannel()
        {
            //Регистрация канала обмена между нити сервера и синхронизирующей нитью
            string channelName = "4486C82E-B97D-45d5-AF71-96EA32AF6119";
            // если на данном адресе ещё нет канала, зарегистрируем его
            IChannel channel = ChannelServices.GetChannel(channelName);

            if (channel == null)
            {
                TcpClientChannel _channel = new TcpClientChannel(channelName, sinkProvider);

                ChannelServices.RegisterChannel(_channel, false);
            }
        }

		/// <summary>
		/// Sets isTerminated and blocks in Join until Execute returns. All waits poll that flag, so
		/// the wait lasts about one polling step plus whatever local database call or event handler
		/// is running. Called from a handler on the worker thread, Join would wait for its own
		/// thread indefinitely.
		/// </summary>
		public void Stop()
		{
			// Если нить уже остановлена, выходим из процедуры
			if (thread == null || !thread.IsAlive)
				return;

			OnInfoChanged(CultureStrings.SyncStopping);

			// Если нить выполняется, остановим её
			if (thread != null && thread.IsAlive)
			{
				isTerminated = true;

				// Ждём, пока нить остановится
				thread.Join();
				thread = null;
			}
			OnInfoChanged( CultureStrings.SyncStopped );
		}

		/// <summary>
		/// A live thread makes this log a warning and throw DataSyncClientException. A stopped
		/// thread object is replaced, since a Thread cannot be started twice, and isTerminated is
		/// reset before Start so an earlier Stop does not end the new thread at once.
		/// </summary>
		public void Run()
		{
			OnInfoChanged( CultureStrings.SyncStarting );
			// Если нить, выполняющая синхронизацию, уже запущена,
			// ничего не будем делать.
			if (thread != null && thread.IsAlive)
			{
                string mess = CultureStrings.ClientAlreadyRunning;
				Globals.Log.Write(mess,Globals.Log.MessageType.Warning,  
								MPLogInfoHolder.GetLogInfo(WrnCommon));

				throw new DataSyncClientException( mess );
			}

			if( thread == null || thread.ThreadState == ThreadState.Stopped)
				thread = new Thread( new ThreadStart(Execute) );
			// Запустим нить, о предварительном
			// уничтожении при необходимости,
			// позаботится обёртка.
			if ( thread != null && !thread.IsAlive )
			{
				// A background thread does not keep the process alive on exit.
				thread.IsBackground = true;
				isTerminated = false;
				thread.Priority = threadPriority;
				thread.Start();
			}
			OnInfoChanged( CultureStrings.SyncStarted );
		}

		/// <summary>
		/// Only the DataSyncClient role reads its timings from the local DataSyncConfig table.
		/// Values are stored as strings and parsed with int.Parse, so a non-numeric value throws
		/// FormatException and ends the cycle through Execute's general handler. Ping has just
		/// written the server's values to that table, so they take effect in the same cycle.
		/// </summary>
		private void LoadSettings()
		{
			if (roleType != RoleType.DataSyncClient)
				return;

			localReadStream.FinishReading();
			localWriteStream.FinishWriting();

			DataTable localDataSource = localDataBase.GetDir( SyncConst.DataSyncConfig.TableName);

			if (localDataSource == null)
				return;

			// Missing rows or DBNull values keep the current setting; TimeDelta is read here, but
			// Ping does not write it.
			DataRow row = localDataSource.Rows.Find(SyncConst.DataSyncConfig.TimeDelta);
			if (row != null && !(row[SyncConst.DataSyncConfig.Value] is DBNull))
				timeDelta = int.Parse( (string)row[SyncConst.DataSyncConfig.Value] );

			row = localDataSource.Rows.Find(SyncConst.DataSyncConfig.PingTime);
			if (row != null && !(row[SyncConst.DataSyncConfig.Value]is DBNull))
				pingTime = int.Parse((string)row[SyncConst.DataSyncConfig.Value]);

			row = localDataSource.Rows.Find(SyncConst.DataSyncConfig.DataQuant);
			if (row != null && !(row[SyncConst.DataSyncConfig.Value]is DBNull))
				packetSize = int.Parse((string)row[SyncConst.DataSyncConfig.Value]);

			row = localDataSource.Rows.Find(SyncConst.DataSyncConfig.ReplyTimeout);
			if (row != null && !(row[SyncConst.DataSyncConfig.Value]is DBNull))
				replyTimeout = int.Parse((string)row[SyncConst.DataSyncConfig.Value]);

			row = localDataSource.Rows.Find(SyncConst.DataSyncConfig.ErrorBlockingTime);
			if (row != null && !(row[SyncConst.DataSyncConfig.Value]is DBNull))
				errorSleepTime = int.Parse((string)row[SyncConst.DataSyncConfig.Value]);
		}

		/// <summary>
		/// Sends the host identity and several locally stored status values, then uses the reply to
		/// correct the clock, rewrite the local ClientInfo table and, for the DataSyncClient role,
		/// the DataSyncConfig table, and update the blocking flags. A reply without the server time
		/// makes Int64.Parse throw and ends the cycle.
		/// </summary>
		private void Ping()
		{
			OnInfoChanged(CultureStrings.PingStarted);
			Hashtable clientInfo = new Hashtable();

			DataTable localDataSource = localDataBase.GetDir(SyncConst.ClientInfo.TableName);

			clientInfo.Add(SyncConst.ClientInfo.HostName,Environment.MachineName);
			clientInfo.Add(SyncConst.ClientInfo.SalesArea,primarySalesArea);
			clientInfo.Add(SyncConst.ClientInfo.SystemName, systemName);
			clientInfo.Add(SyncConst.ClientInfo.PingTime, pingTime.ToString());

			// Все вспомогательные параметры необходимо передать
			SetPingInfo(localDataSource, clientInfo, SyncConst.ClientInfo.CashierId);
			SetPingInfo(localDataSource, clientInfo, SyncConst.ClientInfo.CashierName);
			SetPingInfo(localDataSource, clientInfo, SyncConst.ClientInfo.FreeDiskSpace);
			SetPingInfo(localDataSource, clientInfo, SyncConst.ClientInfo.Locked);
			SetPingInfo(localDataSource, clientInfo, SyncConst.ClientInfo.StatusText);
			SetPingInfo(localDataSource, clientInfo, SyncConst.ClientInfo.WaitUpdates);

			Hashtable serverInfo = null;

			// В ответ хэш с параметрами: модулем системы, который
			// обновляет клиента, временем ожидания перед
			// окончанием последнего сеанса, если пинги не
			// проходили.
			if (!SrvPing(clientInfo, out serverInfo))
				ThrowReplyTimeout();

			// The server time arrives as a tick count in a string. Example: with timeDelta 60000,
			// a server clock 90 seconds ahead gives 90000 > 60000 and the system clock is set; a
			// 30-second gap is left alone.
			DateTime serverUtcTime = new DateTime(Int64.Parse((string)serverInfo[SyncConst.ClientInfo.ServerUtcTime]));

			if (Math.Abs((serverUtcTime - DateTime.UtcNow).TotalMilliseconds) > timeDelta)
			{
				new LocalTime().SetUtcTime(serverUtcTime);
			}

			// Запишем полученные при последнем ping-е
			// от сервера сведения в
			// файловую СУБД клиента.
			localDataSource.Rows.Clear();

			// The table is rebuilt with exactly three rows, Locked, WaitUpdates and
			// LicExpiredDate, whose values come straight from the reply; a null licence date is
			// stored as DBNull.
			localDataSource.Rows.Add(
				new object[] {
								 SyncConst.ClientInfo.Locked, 
								 serverInfo[SyncConst.ClientInfo.Locked]
							 }
				);
			localDataSource.Rows.Add(
				new object[] {
								 SyncConst.ClientInfo.WaitUpdates,
								 serverInfo[SyncConst.ClientInfo.WaitUpdates]
							 }
				);
			localDataSource.Rows.Add(
				new object[] {
								 SyncConst.ClientInfo.LicExpiredDate,
								 ((DateTime?) serverInfo[SyncConst.ClientInfo.LicExpiredDate]).HasValue
									? Globals.DateTimeHelper.ToLogDate(((DateTime?) serverInfo[SyncConst.ClientInfo.LicExpiredDate]).Value)
									: (object) DBNull.Value
							 }
				);
			localDataBase.UpdateDir(localDataSource);

			// The four timing values from the server replace the stored config rows; LoadSettings
			// reads them back later in the same cycle.
			if(roleType == RoleType.DataSyncClient)
			{
				localDataSource = localDataBase.GetDir(SyncConst.DataSyncConfig.TableName);

				localDataSource.Rows.Clear();

				localDataSource.Rows.Add(
					new object[] {
									 SyncConst.DataSyncConfig.PingTime,
									 serverInfo[SyncConst.DataSyncConfig.PingTime]
								 }
				);
				localDataSource.Rows.Add(
					new object[] {
									 SyncConst.DataSyncConfig.DataQuant,
									 serverInfo[SyncConst.DataSyncConfig.DataQuant]
								 }
				);
				localDataSource.Rows.Add(
					new object[] {
									 SyncConst.DataSyncConfig.ReplyTimeout,
									 serverInfo[SyncConst.DataSyncConfig.ReplyTimeout]
								 }
				);
				localDataSource.Rows.Add(
					new object[] {
									 SyncConst.DataSyncConfig.ErrorBlockingTime,
									 serverInfo[SyncConst.DataSyncConfig.ErrorBlockingTime]
								 }
				);

				localDataBase.UpdateDir(localDataSource);
			}

			// The blocking flags apply to the current cycle, because Execute checks them before
			// each direction.
			Server2ClientBlocked = StringToBool((string)serverInfo[SyncConst.ClientInfo.Server2ClientBlocked]);
			Client2ServerBlocked = StringToBool((string)serverInfo[SyncConst.ClientInfo.Client2ServerBlocked]);

			// Licence state is reported only when the reply carries this key, as a one-entry list
			// under key 10.
			if (serverInfo.ContainsKey(SyncConst.ClientInfo.IsProcessingLicensed))
			{
				var licInfoList = new List<KeyValuePair<int, bool>>();
				bool prevIsProcessingLicensed = StringToBool((string)serverInfo[SyncConst.ClientInfo.IsProcessingLicensed]);
				licInfoList.Add(new KeyValuePair<int, bool>(10, prevIsProcessingLicensed));
				OnLicUpdated(licInfoList);
			}
		}

		/// <summary>
		/// Synchronized locks on this instance, so concurrent commands are applied one at a time;
		/// the worker thread does not take that lock and picks up the changed fields the next time
		/// it reads them.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void PostCommand(Hashtable cmdParam)
		{
			// Commands are dropped with a warning while the thread is not running, so settings
			// posted before Run are not kept.
			if (!IsRunning)
			{
				Globals.Log.Write(CultureStrings.ErrPostCommand, Globals.Log.MessageType.Warning,
								MPLogInfoHolder.GetLogInfo( WrnCommon));
				return;
			}
			if (cmdParam.ContainsKey(SyncCommands.ChangeSendOnlySales))
				sendOnlySales = Convert.ToBoolean(cmdParam[SyncCommands.ChangeSendOnlySales]);

            if (cmdParam.ContainsKey(SyncCommands.ChangeLicNumConnections))
			{
				Dictionary<int, int> stations = (Dictionary<int, int>) cmdParam[SyncCommands.ChangeLicNumConnections];
                // An equal licence map is ignored, so it causes no extra registration.
                if (HasChangedLicEntry(licNumConnections, stations))
				{
					licNumConnections = stations;
                    licNumConnectionsChanged = true;
				}
			}
		}

		public RoleType GetRoleType()
		{
			return roleType;
		}

		/// <summary>
		/// The maps are equal when they have the same count and every key of the previous map
		/// exists in the new one with the same value; equal counts plus this one-way check cover
		/// every key. Example: {1:2, 3:4} against {1:2, 3:5} returns true at key 3.
		/// </summary>
		private static bool HasChangedLicEntry(Dictionary<int, int> prevStations, Dictionary<int, int> stations)
		{
			if (prevStations.Count != stations.Count)
				return true;
			
			foreach (int prevStatKey in prevStations.Keys)
			{
				// проверка на отсутствие ключей
				if (!stations.ContainsKey(prevStatKey))
					return true;

				// сравнение элементов с одинаковыми ключами
				int prevStatVal = prevStations[prevStatKey];
				int statVal = stations[prevStatKey];
				if (prevStatVal != statVal)
					return true;
			}

			// все ключи одинаковы, элементы с одинакоыми ключами одинаковы => коллекции одинаковые
			return false;
		}

		/// <summary>
		/// Any role other than DataSyncClient connects as BackClient.
		/// </summary>
		private RoleType GetConnectionRoleType()
		{
			return roleType == RoleType.DataSyncClient ?
				roleType : RoleType.BackClient;
		}

		#region local db connection

		/// <summary>
		/// Always closes any previous connection first, so a connection left open by a cycle that
		/// ended early is released here. The same database object also serves as read and write
		/// stream, so all three fields refer to one connection.
		/// </summary>
		private void RequestLocalConnection()
		{
			ReleaseLocalConnection();

			localDataBase = new MPBaseMediator();
			localDataBase.Open(null, false, false);

			localReadStream = (IMPDataBaseReadStream)localDataBase;
			localWriteStream = (IMPDataBaseWriteStream)localDataBase;
		}

		/// <summary>
		/// The fields are nulled even when already null, so a second call does not close the
		/// connection again.
		/// </summary>
		private void ReleaseLocalConnection()
		{
			if (localDataBase != null)
				localDataBase.Close();
			localDataBase = null;
			localReadStream = null;
			localWriteStream = null;
		}

		#endregion local db connection

		/// <summary>
		/// One iteration per cycle: wait, ask the host for permission while pinging, connect,
		/// register, ping and load settings, open a server session, send, receive, and report the
		/// result through EndCycle. Each handler below resets the cycle flags, releases the local
		/// connection and reports failure, so every cycle starts from the same state.
		/// </summary>
		private void Execute()
		{
			try
			{
				// Инициализация синхронизирующей нити

				bool First = true;
				// First suppresses the pingTime pause so the first cycle starts at once; with
				// isScheduled no pause is ever taken.
				isRegister = false;
				isOnline = false;

				while (true)
				{
					// Вызывая исключения, мы останавливаем
					// синхронизацию. Поэтому в finally ставим всё в 
					// исходное состояние.
					try
					{
						// The cycle flags are reset at the top of every iteration, whatever the
						// previous one did.
						inCycle = false;
						inCycleRequest = false;
						inTransaction = false;
						if (isTerminated)
							break;

                        // Сообщаем на сервер о конце цикла нити

                        if (isRegister && isOnline && !SrvSetClientStatus(CultureStrings.WaitCycle))
							ThrowReplyTimeout();

						OnInfoChanged( CultureStrings.WaitCycle );
						// Делаем паузу в начале очередного цикла синхронизации
						if (!First && !isScheduled )
							Sleep(pingTime);

						First = false;

						// Сбрасываем признак ошибки нити синхронизации
						SetError(null);
						// Выходим, если нить терминирована. 
						if (isTerminated)
							break;

                        // Сообщаем приложению о начале цикла и запрашиваем разрешения на произведение
						// синхронизации.

                        // Запрос на выполнение транзакции и её разрешение

                        bool allowInCycle = true;
						inCycleRequest = true;
                        
                        OnInfoChanged( CultureStrings.WaitCyclePermission );
						// Null forces a ping on the first pass of the permission loop.
						DateTime? lastPingTime = null;
						#region SyncActivity requests & isOnline check
						RequestLocalConnection();
						// allowInCycle receives the Cancel flag from StartCycleRequest, so the
						// loop repeats while a handler refuses. Each pass sleeps one second and,
						// once registered, pings at most once per pingTime, so the server keeps
						// hearing from the client while the host refuses.
						while(allowInCycle)
						{
							// Returning here skips the unregistration below, but the finally block
							// still releases the local connection.
							if ( isTerminated )
								return;

							OnStartCycleRequest(out allowInCycle);
							if (allowInCycle)
							{
								if (isRegister)
								{
									// Пинг в начале очередного повторения запроса на выполнение транзакции
									if (!lastPingTime.HasValue || (DateTime.Now - lastPingTime.Value).TotalMilliseconds >= pingTime)
									{
										Ping();
										lastPingTime = DateTime.Now;
									}
								}
								Sleep(1000);
							}
						}
						#endregion SyncActivity requests & isOnline check

						// экслюзивный доступ к локальной СУБД предоставляется только за время транзакции
						inCycle = true;
						inCycleRequest = false;
						
						OnInfoChanged( CultureStrings.CyclePermitted );

						#region Server connection

						// Если клиент не связан с сервером, то
						// установим соединение.

						if (!isOnline)
							ConnectToServer();

						// Если мы не смогли связаться
						// с сервером, то сообщим приложению
						// о том, что цикл завершён неудачно.
						// и вернёмся к началу
						if(!isOnline)
						{
							// isOnline is checked again after the connection attempt; the local
							// connection from the permission loop stays open until the next
							// RequestLocalConnection.
							OnEndCycle(false);
							continue;
						}

						bool isSyncRun = false;
						// A sync that is not running on the server ends the cycle as unsuccessful
						// without changing the registration.
						if (!SrvIsSyncRun(out isSyncRun) || !isSyncRun)
						{
							OnEndCycle(false);	// Сообщаем хосту о том, что нить не проработала
							continue;
						}
						#endregion Server connection

						if( isTerminated ) break;

						// Проверка регистрации

						#region Check registration
						if ( !isRegister || licNumConnectionsChanged )
						{
							// Если клиент не зарегистрирован,
							//зарегистрируем его
							RegisterClient();
						}

						// Если клиент всё ещё не связан
						// с сервером, то сообщим хосту о том,
						// что нить не проработала и
						// вернёмся к началу

						if( !isRegister )
						{
							OnEndCycle( false );
							continue;
						}
						#endregion Check registration

						//Проверим, что сервер остался на месте, таким образом, что мы не потеряли его за
						//время, отведённое для регистрации
						
						Ping();
						// Ping comes first because it writes the config table that LoadSettings
						// reads.
						LoadSettings();

						//На этом моменте приложение-хост
						//могло сбросить флаг синхронизации,
						//поэтому имеет смысл проверить его ещё раз

						if( isTerminated )
							break;

						// Запросим разрешение на начало синхронизации,
						// сервер должен открыть объекты Mediator-ов обменов потоков данных
						#region ASK for a sync session

                        if( !SrvStartSession(out syncStatus))
							ThrowReplyTimeout();

						// подтверждаем полученный статус
						if( !SrvConfirmStatus(syncStatus))
							ThrowReplyTimeout();

						// Any status but Continue ends the cycle; only Abort drops the
						// registration, so the next cycle registers again.
						if (syncStatus != MPSyncStatus.Continue)
						{
							if(syncStatus == MPSyncStatus.Abort )
								isRegister = false;

							// Освободим локальную СУБД
							ReleaseLocalConnection();
							// Сообщим приложению, что обмена данными не будет
							OnEndCycle( false );
							continue;
						}
						#endregion ASK for a sync session

						// Ещё раз, посольку приложение-хост могло уже сбросить синхронизацию
						if( isTerminated )
							break;
						// Синхронизируем клиента с сервером

						#region post => server (отправить изменения)
						if (!Client2ServerBlocked)
							SendUpdateToServer();
						#endregion post => server

                        // Ещё раз, посольку приложение-хост могло уже сбросить синхронизацию
						if( isTerminated )
							break;

						// Синхронизируем сервер с клиентом
						#region srv => post (прием изменений)
						if (!Server2ClientBlocked)
							ReceiveUpdateFromServer();
						#endregion srv => post

						// Обновим некоторые параметры
						lastSucceededTransTime = DateTime.Now.ToString("yyyyMMddHHmmss");
						// Clears the failure flag and the error notification after both directions
						// have completed.
						SetError( null );

						// Закрываем локальную СУБД
						ReleaseLocalConnection();
                        // Завершить транзакцию синхронизации
						if (cycleSrvDisconnect)
						{
							isRegister = false;
							SrvUnRegClient();
							isOnline = false;
						}

						// Успешная синхронизация
						OnEndCycle( true );

					}//try
					#region catch
					// Если перехвачено исключение, которое не отменило синхронизацию,
					// отменим синхронизацию и попробуем ещё раз
					catch ( SocketException err )
					{
						// Socket and remoting failures drop both the connection and the
						// registration, so the next cycle reconnects; the socket error is logged
						// only if the client had been registered.
						if (isRegister)
							Globals.Log.Write( err,
								MPLogInfoHolder.GetLogInfo( WrnCommon));
						OnInfoChanged( CultureStrings.Error );
						isOnline = false;
						isRegister = false;
						lastTransFailed = true;
						inTransaction = false;

						// Закрываем локальную СУБД
						ReleaseLocalConnection();
						OnEndRecieveData( false );
						OnEndCycle( false );
						inCycle = false;
					}
					catch ( System.Runtime.Remoting.RemotingException err)
					{
						Globals.Log.Write( err,
							MPLogInfoHolder.GetLogInfo( WrnCommon));
						OnInfoChanged( CultureStrings.Error );
						isOnline = false;
						isRegister = false;
						lastTransFailed = true;
						inTransaction = false;

						// Закрываем локальную СУБД
						ReleaseLocalConnection();
						OnEndRecieveData( false );
						OnEndCycle( false );
						inCycle = false;
					}
					// Остановка синхронизации
					catch (AbortException err )
					{
						// An abort keeps isOnline, so the next cycle reuses the connection and
						// only registers again; the server receives an empty status text.
						Globals.Log.Write( err, Globals.Log.MessageType.Warning );
						Globals.Log.Write(
							string.Format(CultureStrings.SyncAborted, syncStatus),
							Globals.Log.MessageType.Warning,
							MPLogInfoHolder.GetLogInfo(WrnCommon));
						OnInfoChanged( CultureStrings.Error );
						isRegister = false;
						lastTransFailed = true;
						inTransaction = false;

						// Закрываем локальную СУБД
						ReleaseLocalConnection();
						OnEndRecieveData( false );
						OnEndCycle( false );
						inCycle = false;
						SendErrorStatus( "" );
					}
					// blocked
					catch (MPSyncBlockedException err )
					{
						// A blocked sync keeps both the connection and the registration and
						// reports nothing to the server.
						Globals.Log.Write( err,
							MPLogInfoHolder.GetLogInfo( WrnCommon));
						OnInfoChanged(CultureStrings.SyncBlocked);
						lastTransFailed = true;
						inTransaction = false;

						// Закрываем локальную СУБД
						ReleaseLocalConnection();
						OnEndRecieveData( false );
						OnEndCycle( false );
						inCycle = false;
					}
					// Остановка синхронизации по причине Exception-а на сервере
					catch (MPSyncException err )
					{
						// Server-side sync errors drop the registration, report the message to the
						// server and wait errorSleepTime before the next cycle.
						Globals.Log.Write( err,
										   MPLogInfoHolder.GetLogInfo( WrnCommon));
						OnInfoChanged( CultureStrings.Error );
						isRegister = false;
						lastTransFailed = true;
						inTransaction = false;

						// Закрываем локальную СУБД
						ReleaseLocalConnection();
						OnEndRecieveData( false );
						OnEndCycle( false );
						inCycle = false;
						SendErrorStatus( err );
						Sleep(errorSleepTime);
					}
					// Остановка синхронизации по причине ошибки на клиенте
					catch (MPDbException err)
					{
						// Local database errors are also published through SetError, unlike the
						// cases above, so the host sees a notification until a later cycle clears
						// it.
						Globals.Log.Write(err);
						SetError( err );
						OnInfoChanged( CultureStrings.Error );

						isRegister = false;
						inTransaction = false;

						// Закрываем локальную СУБД
						ReleaseLocalConnection();
						OnEndRecieveData( false );
						OnEndCycle( false );
						inCycle = false;
						SendErrorStatus( err );
						Sleep(errorSleepTime);
					}
					// Остановка синхронизации по другой причине
					catch (Exception err )
					{
						// Any other exception resets the connection and the registration; a
						// licence exception for the system type checked below is also reported as
						// a deactivation.
						Globals.Log.Write( err );
						SetError( err );
						OnInfoChanged( CultureStrings.Error );
						
						isOnline = false;
						isRegister = false;
						inTransaction = false;

						// Закрываем локальную СУБД
						ReleaseLocalConnection();

						if (err is Globals.License.MPLicenseException && systemType == SystemType.QuickResto)
							OnLicUpdated(new LicUpdatedEventArgs(LicUpdatedEventArgs.UpdateType.Deactivation));
						
						OnEndRecieveData( false );
						OnEndCycle( false );
						inCycle = false;
						SendErrorStatus( err );
						Sleep(errorSleepTime);
					}
					#endregion catch
				}
				// Отменим регистрацию клиента на сервере
				if (syncMediator != null && isOnline)
					SrvUnRegClientNoWait();
			}
			catch (Exception err)
			{
				// Reached only when code inside one of the handlers above throws, or before the
				// loop starts; the thread then ends and IsRunning becomes false.
				SetError( err );
				isOnline = false;
				inTransaction = false;
				inCycle = false;
			}
			finally
			{
				// Освободим ресурсы локальной СУБД
				inTransaction = false;
				inCycle = false;
				// Runs on every exit, including the early return from the permission loop.
				ReleaseLocalConnection();
			}
		}

		/// <summary>
		/// Waits in 50 ms steps until the deadline passes or Stop sets isTerminated, whichever
		/// comes first. It returns normally in both cases, so callers check isTerminated
		/// themselves. Example: 60000 ms means up to 1200 steps; a negative time returns at once.
		/// </summary>
		private void Sleep(int time)
		{
			DateTime endWait = DateTime.UtcNow + new TimeSpan(0, 0, 0, 0, time);
			while (!isTerminated && DateTime.UtcNow < endWait)
				Thread.Sleep(50);
		}

		/// <summary>
		/// Failures of the status report, including an AbortException from a stop during the wait,
		/// are swallowed so they do not replace the error being handled.
		/// </summary>
		private void SendErrorStatus( Exception err )
		{
			try
			{
				SrvSetClientStatus(string.Format(CultureStrings.Error2, err.Message));
			}
			catch ( Exception) {} // Заглушим ошибку в сетевом обмене. 
		}

		private void SendErrorStatus( string msg)
		{
			try
			{
				SrvSetClientStatus(msg);
			}
			catch ( Exception) {} // Заглушим ошибку в сетевом обмене. 
		}
		

		/// <summary>
		/// Код события в лог-журнале. Записывается с большим номером 
		/// Для устранения столконовений с кодами событий в других прилжениях
		/// Так же следует иметь ввиду, что код события объявляется как 
		/// константа, то есть является незаменяемым.  Но для случая единого 
		/// функционального клиента код события определяется, как параметр.
		/// </summary>
		private int ErrCommon
		{
			get
			{
				// Event codes depend on the role, so one instance logs under the codes of the role
				// it was built for.
				return LogEventCodes.ErrCommon( roleType );
			}
		}

		private int WrnCommon
		{
			get
			{
				return LogEventCodes.WrnCommon( roleType );
			}
		}
		private int MsgCommon
		{
			get
			{
				return LogEventCodes.MsgCommon( roleType );
			}
		}


		/// <summary>
		/// Only the BackClient role with the sales-area manager in use filters fields; otherwise an
		/// empty table is returned. The result is a set, with field names as keys and null values,
		/// and it never contains the update-number field, so the sync counter is always written.
		/// </summary>
		private Hashtable GetIgnoredFields(string dirName)
		{
			Hashtable ignoredFields = new Hashtable();
			if (roleType != RoleType.BackClient || !useSAreaMgr)
				return ignoredFields;

			IMPDbCommandExecuter cmd = (IMPDbCommandExecuter)localDataBase;

			// dirName is embedded as a quoted literal with single quotes doubled. The query picks
			// the distinct field names of this directory whose action is active and whose field
			// and action rows are not marked deleted.
			string sql =
				String.Format("select distinct {0} from {1} where " +
				"{2}='{3}' and " +
				" {4} in (select {5} from {6} where {7}=1 and {8}=0) and "+
				"{8}=0",
				SyncConst.SAMgrActionFields.FieldName,
				SyncConst.SAMgrActionFields.TableName,
				SyncConst.SAMgrActionFields.DirName,dirName == null ? null : dirName.Replace("'", "''"),
				SyncConst.SAMgrActionFields.ActionID,
				SyncConst.SAMgrAction.ActionID,
				SyncConst.SAMgrAction.TableName,
				SyncConst.SAMgrAction.IsActive,
				SyncConst.DelFlagField
				);

			DataTable actionFields = cmd.GetDir(sql);

			foreach (DataRow fieldRow in actionFields.Rows)
			{
				string fieldName = Convert.ToString(fieldRow[SyncConst.SAMgrActionFields.FieldName]);
				if(String.Compare(fieldName, SyncConst.UpdateNumField, true) == 0)
					continue;
				ignoredFields[fieldRow[SyncConst.SAMgrActionFields.FieldName]] = null;
			}
			return ignoredFields;
		}
		#region Методы для работы с сервером
		/// <summary>
		/// Each Srv wrapper starts its delegate asynchronously and returns false if no reply came
		/// within replyTimeout, leaving out values at their defaults (Abort here). Exceptions
		/// raised by the server call surface from EndInvoke, so socket and remoting errors reach
		/// the retry loops from these wrappers.
		/// </summary>
		private bool SrvGetSyncStatus(out MPSyncStatus status)
		{
			IAsyncResult asyncResult = null;
			status = MPSyncStatus.Abort;

			asyncResult = srvGetSyncStatus.BeginInvoke(null, null);

			if (!SleepComplete(asyncResult))
				return false;
			status = srvGetSyncStatus.EndInvoke(asyncResult);
			return true;
		}

		/// <summary>
		/// Регистрирует клиента. При необходимости
		/// создает серверный поток чтения для клиента
		/// </summary>

		private bool SrvRegClient(string clientID, Hashtable clientInfo)
		{
			IAsyncResult asyncResult = null;

			asyncResult = srvRegClient.BeginInvoke(clientID, clientInfo, null, null);

			if (!SleepComplete(asyncResult))
				return false;
			srvRegClient.EndInvoke(asyncResult);
			return true;
		}

		/// <summary>
		/// Отменяет регистрацию клиента. 
		/// При необходимости закрывает серверный поток чтения для клиента
		/// </summary>
		private bool SrvUnRegClient()
		{
			IAsyncResult asyncResult = null;

			asyncResult = srvUnRegClient.BeginInvoke(null, null);

			if (!SleepComplete(asyncResult))
				return false;
			srvUnRegClient.EndInvoke(asyncResult);
			return true;
		}

		/// <summary>
		/// Отменяет регистрацию клиента. 
		/// При необходимости закрывает серверный поток чтения для клиента
		/// </summary>
		private void	SrvUnRegClientNoWait()
		{
			// EndInvoke is not called here, so the worker can exit without waiting for the
			// server's answer.
			srvUnRegClient.BeginInvoke(null, null);
		}

		private bool SrvStartSession(out MPSyncStatus syncStatus)
		{
			IAsyncResult asyncResult = null;
			syncStatus = MPSyncStatus.Abort;

			asyncResult = srvStartSession.BeginInvoke(null, null);

			if (!SleepComplete(asyncResult))
				return false;
			syncStatus = srvStartSession.EndInvoke(asyncResult);
			return true;
		}

		private bool SrvIsClientRegistered(string clientID, 
			string sareaID, string clientHost, out bool isRegistered)
		{
			IAsyncResult asyncResult = null;
			isRegistered = false;

			asyncResult = srvIsClientRegistered.BeginInvoke(clientID, sareaID, clientHost, null, null);

			if (!SleepComplete(asyncResult))
				return false;
			isRegistered = srvIsClientRegistered.EndInvoke(asyncResult);
			return true;
		}

		private bool SrvSetClientStatus(string statusText)
		{
			IAsyncResult asyncResult = null;

			asyncResult = srvSetClientStatus.BeginInvoke(statusText, null, null);

			if (!SleepComplete(asyncResult))
				return false;
			srvSetClientStatus.EndInvoke(asyncResult);
			return true;
		}

		private bool SrvPing(Hashtable clientInfo, out Hashtable serverInfo)
		{
			IAsyncResult asyncResult = null;
			serverInfo = null;

			asyncResult = srvPing.BeginInvoke(clientInfo, null, null);

			if (!SleepComplete(asyncResult))
				return false;
			serverInfo = srvPing.EndInvoke(asyncResult);
			return true;
		}

		private bool SrvConfirmStatus(MPSyncStatus statusToConfirm)
		{
			IAsyncResult asyncResult = null;

			asyncResult = srvConfirmStatus.BeginInvoke(statusToConfirm, null, null);

			if (!SleepComplete(asyncResult))
				return false;
			srvConfirmStatus.EndInvoke(asyncResult);
			return true;
		}

		private bool SrvIsSyncRun( out bool isSyncRun )
		{
			IAsyncResult asyncResult = null;
			isSyncRun = false;

			asyncResult = srvIsSyncRun.BeginInvoke(null, null);

			if (!SleepComplete(asyncResult))
				return false;
			isSyncRun = srvIsSyncRun.EndInvoke(asyncResult);
			return true;
		}

		private bool SrvOpenReadStream(string dirName, string condWhere, string condOrder,
			string saleAreaID, bool markRecordsAsRead, out DataTable tableSchema)
		{
			IAsyncResult asyncResult = null;
			tableSchema = null;

			asyncResult = srvOpenReadStream.BeginInvoke(dirName, 
				condWhere, 
				condOrder, 
				saleAreaID, 
				markRecordsAsRead,
				null, null);

			if (!SleepComplete(asyncResult))
				return false;
			tableSchema = srvOpenReadStream.EndInvoke(asyncResult);
			return true;
		}

		private bool SrvFinishReading()
		{
			IAsyncResult asyncResult = null;

			asyncResult = srvFinishReading.BeginInvoke(null, null);

			if (!SleepComplete(asyncResult))
				return false;
			srvFinishReading.EndInvoke(asyncResult);
			return true;
		}

		private bool SrvReadRecords(int maxRecCount, out bool isEof, out DataTable resTable)
		{
			IAsyncResult asyncResult = null;
			resTable = null;
			isEof = false;

			// The out argument given to BeginInvoke is only a placeholder; the real eof value
			// comes from EndInvoke.
			asyncResult = srvReadRecords.BeginInvoke(maxRecCount, out isEof, null, null);

			if (!SleepComplete(asyncResult))
				return false;
			resTable = srvReadRecords.EndInvoke(out isEof, asyncResult);
			return true;
		}

		private bool SrvGetLastRecords(out bool isEof, out DataTable resTable)
		{
			IAsyncResult asyncResult = null;
			resTable = null;
			isEof = false;

			asyncResult = srvGetLastRecords.BeginInvoke(out isEof, null, null);

			if (!SleepComplete(asyncResult))
				return false;
			resTable = srvGetLastRecords.EndInvoke(out isEof, asyncResult);
			return true;
		}

		private bool SrvOpenWriteStream(DataTable tableSchema)
		{
			IAsyncResult asyncResult = null;

			// The serialization format is chosen per platform, XML on Unix and binary elsewhere,
			// before the table is sent.
			tableSchema.RemotingFormat = Environment.OSVersion.Platform == PlatformID.Unix ? SerializationFormat.Xml : SerializationFormat.Binary;

			asyncResult = srvOpenWriteStream.BeginInvoke(tableSchema, null, null);

			if (!SleepComplete(asyncResult))
				return false;
			srvOpenWriteStream.EndInvoke(asyncResult);
			return true;
		}

		private bool SrvFinishWriting()
		{
			IAsyncResult asyncResult = null;

			asyncResult = srvFinishWriting.BeginInvoke(null, null);

			if (!SleepComplete(asyncResult))
				return false;
			srvFinishWriting.EndInvoke(asyncResult);
			return true;
		}

		private bool SrvWriteRecords(DataTable tableSource)
		{
			IAsyncResult asyncResult = null;

			tableSource.RemotingFormat = Environment.OSVersion.Platform == PlatformID.Unix ? SerializationFormat.Xml : SerializationFormat.Binary;

			asyncResult = srvWriteRecords.BeginInvoke(tableSource, null, null);

			if (!SleepComplete(asyncResult))
				return false;
			srvWriteRecords.EndInvoke(asyncResult);
			return true;
		}

		/// <summary>
		/// Polls every 10 ms until the call completes or replyTimeout passes; replyTimeout 30000
		/// allows about 3000 polls. A stop request throws AbortException here instead of returning,
		/// so every remote wait ends promptly. When it returns false, the call is left running and
		/// its result is not collected.
		/// </summary>
		private bool SleepComplete(IAsyncResult asyncResult)
		{
			DateTime endWait = DateTime.Now + new TimeSpan(0, 0, 0, 0, replyTimeout);

			while (!asyncResult.IsCompleted && DateTime.Now < endWait)
			{
				if( isTerminated )
				{
					Globals.Log.Write(CultureStrings.SyncStopping,
									Globals.Log.MessageType.Warning,  this);
					throw new AbortException();
				}

				Thread.Sleep(10);
			}

			return asyncResult.IsCompleted;
		}

		/// <summary>
		/// Timeouts become an AbortException, which Execute handles as an aborted cycle.
		/// </summary>
		private void ThrowReplyTimeout()
		{
			throw new	AbortException(CultureStrings.ReplyTimeout);
		}

		#endregion Методы для работы с сервером


		/// <summary>
		/// Sets the system clock: on Windows it fills a SystemTime structure and calls the kernel32
		/// functions, and on Unix it starts external clock commands.
		/// </summary>
		public class LocalTime
		{
			/// <summary>
			/// The sequential layout of eight shorts matches the Win32 SYSTEMTIME structure that
			/// the imported functions expect, so the field order must stay as it is.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
			private struct SystemTime
			{
				public short Year;
				public short Month;
				public short DayOfWeek;
				public short Day;
				public short Hour;
				public short Minute;
				public short Second;
				public short Milliseconds;
			}


			[DllImport("kernel32.dll")]
			private static extern bool SetLocalTime(ref SystemTime time);

			/// <summary>
			/// SetSystemTime takes UTC, and SetLocalTime takes local time.
			/// </summary>
			[DllImport("kernel32.dll")]
			private static extern bool SetSystemTime(ref SystemTime time);

			public void SetTime(DateTime localDateTime)
			{
				var time = CreateSystemTime(localDateTime);
				SetLocalTime(ref time);
			}

			/// <summary>
			/// Ping passes the server's UTC time here.
			/// </summary>
			public void SetUtcTime(DateTime utcDateTime)
			{
				if (Environment.OSVersion.Platform == PlatformID.Unix)
				{
					try
					{
						var now = DateTime.Now;
						// timedatectl is given local time, so the UTC value is shifted by the
						// current offset. Example: at UTC+3 the delta is 3 hours, and a server
						// time of 12:00:00 UTC is passed as 15:00:00 on the same date.
						var delta = (now - now.ToUniversalTime()).TotalHours;
						var time = new System.Diagnostics.ProcessStartInfo("timedatectl", String.Format("set-time '{0}'", utcDateTime.AddHours(delta).ToString("yyyy-MM-dd HH:mm:ss")));
						time.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
						time.RedirectStandardOutput = true;
						time.LoadUserProfile = true;
						time.UseShellExecute = false;
						time.CreateNoWindow = true;
						System.Diagnostics.Process.Start(time).WaitForExit();
					}
					catch (Exception err)
					{
						Globals.Log.Write(err, this);
					}

					try
					{
						// hwclock --systohc copies the current system time to the hardware clock,
						// so it is started once timedatectl has set the new time.
						var hw = new System.Diagnostics.ProcessStartInfo("hwclock", "--systohc");
						hw.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
						hw.RedirectStandardOutput = true;
						hw.LoadUserProfile = true;
						hw.UseShellExecute = false;
						hw.CreateNoWindow = true;
						System.Diagnostics.Process.Start(hw);
					}
					catch (Exception err)
					{
						Globals.Log.Write(err, this);
					}
				}
				else
				{
					var time = CreateSystemTime(utcDateTime);
					SetSystemTime(ref time);
				}
			}

			/// <summary>
			/// DayOfWeek casts Sunday to 0, the same numbering SYSTEMTIME uses; each component is
			/// narrowed to short.
			/// </summary>
			private static SystemTime CreateSystemTime(DateTime dateTime)
			{
				var time = new SystemTime();
				time.Year = (short) dateTime.Year;
				time.Month = (short) dateTime.Month;
				time.DayOfWeek = (short) dateTime.DayOfWeek;
				time.Day = (short) dateTime.Day;
				time.Hour = (short) dateTime.Hour;
				time.Minute = (short) dateTime.Minute;
				time.Second = (short) dateTime.Second;
				time.Milliseconds = (short) dateTime.Millisecond;
				return time;
			}
		}
	}
}
