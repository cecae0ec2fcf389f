/*
 * Wraps a DataSyncClientThread worker behind the data pump interfaces. Run checks the parameters,
 * creates the worker, subscribes to its events and starts it. Stop halts the worker and
 * unsubscribes. The worker's events are raised again with this object as sender, so subscribers
 * never see the worker itself. Status properties read straight through to the worker and give
 * false or null before the first Run. The role type taken at start picks the event codes used for
 * logging. Stop does not drop the worker reference, so a later Run replaces it.
 */
using System;
using System.Runtime.Remoting.Messaging;
using QuaneRen.Globals;
using QuaneRen.MP2003.Globals;
using QuaneRen.MP2003.SyncService.DataPump;
using QuaneRen.MP2003.SyncService.DataManager;
using QuaneRen.MP2003.DataProviders;

namespace QuaneRen.MP2003.SyncService.DataSyncClient
{
	/// <summary>
	/// Обеспечивает загрузку данных с центрального сервера.
	/// </summary>
	public sealed class MPDataServerClient : IMPDataPump, IMPDataPumpInfo
	{
		/// <summary>
		/// Set by Run before the worker starts and never set back to null, so the null checks below
		/// only cover the time before the first Run.
		/// </summary>
		private DataSyncClientThread clientThread = null;
		/// <summary>
		/// Stays OTHER until Run reads the role from the parameters; the log code properties use
		/// it, so anything logged before then uses OTHER's codes.
		/// </summary>
		private RoleType roleType = RoleType.OTHER;

		/// <summary>
		/// Событие, генерируется, когда обнаружено получение новых данных
		/// </summary>
		public event NewDataCheckedEventHandler NewData;
		/// <summary>
		/// Событие, генерируется в конце получения новых данных за текущий цикл.
		/// </summary>
		public event EndRecieveDataEventHandler EndRecieveData;
		/// <summary>
		/// Событие, генерируется при начале нового цикла запроса.
		/// </summary>
		public event StartCycleRequestEventHandler StartCycleRequest;
		/// <summary>
		/// Событие, генерируется в конце цикла запроса.
		/// </summary>
		public event EndCycleEventHandler EndCycle;
		/// <summary>
		/// Событие, генерируется при изменении параметров сессии.
		/// </summary>
		public event InfoChangedEventHandler InfoChanged;
		/// <summary>
		/// Событие, генерируется при получении запроса на выполнение команды.
		/// Для выполнения команды обработчик должен вернуть значение EventStatus.
		/// </summary>
		public event QueryCommandEventHandler QueryCommand;
		/// <summary>
		/// Событие, генерируется при первом обновлении остатка лицензий.
		/// </summary>
		public event LicUpdatedEventHandler LicUpdated;

		public MPDataServerClient()
		{
		}

		#region IMPDataPump implementation

		/// <summary>
		/// Запускает клиентский сервис.
		/// </summary>
		/// <param name="conParams">Параметры для подключения. Обязательные параметры RoleType.</param>
		public void Run(System.Collections.Hashtable conParams)
		{
			// The outer catch logs every failure, including those from the checks below, with the
			// role's error code and rethrows it unchanged.
			try
			{
				// RoleType is the only key checked here; the whole table is handed to the worker
				// as it is.
				if (!conParams.Contains(DBConst.RoleType))
				{
					throw new DataSyncClientException(CultureStrings.ParamAbsent + DBConst.RoleType);
				}

				// The cast is needed because IsRunning is implemented explicitly. A second Run
				// while the worker is running is refused instead of starting a second worker.
				if (((IMPDataPump)this).IsRunning)
				{
					string msg = CultureStrings.SyncClientAlreadyRunning;
					Log.Write(msg, Log.MessageType.ERROR, MPLogInfoHolder.GetLogInfo(ErrCommon));
					throw new MPSyncException(msg);
				}
				// Read before any logging below, so the start messages carry this role's codes.
				roleType = (RoleType)conParams[DBConst.RoleType];
				Log.Write(CultureStrings.SyncStarting, Log.MessageType.MESSAGE, MPLogInfoHolder.GetLogInfo(MsgCommon));
				clientThread = new DataSyncClientThread(conParams);
				// Handlers are attached before the worker starts, so events it raises as soon as
				// it starts reach subscribers.
				RegisterEvents();
				try
				{
					clientThread.Run();
				}
				catch (Exception)
				{
					// Handlers are detached after a failed start so the unused worker keeps no
					// references to this object's handlers; the error still reaches the outer
					// catch for logging.
					UnRegisterEvents();
					throw;
				}
				Log.Write(CultureStrings.SyncStarted, Log.MessageType.MESSAGE, MPLogInfoHolder.GetLogInfo(MsgCommon));
			}
			catch (Exception ex)
			{
				Log.Write(ex, MPLogInfoHolder.GetLogInfo(ErrCommon));
				throw;
			}
		}

		/// <summary>
		/// Tормозит работу клиентского сервера.
		/// </summary>
		public void Stop()
		{
			try
			{
				// Stopping an idle or never started client does nothing and logs nothing.
				if (!((IMPDataPump)this).IsRunning ) return;
				Log.Write(CultureStrings.SyncStopping, Log.MessageType.MESSAGE, MPLogInfoHolder.GetLogInfo(MsgCommon));

				// Handlers stay attached until the worker's Stop returns, so events raised during
				// that call still pass through.
				clientThread.Stop();
				UnRegisterEvents();

				Log.Write(CultureStrings.SyncStopped, Log.MessageType.MESSAGE, MPLogInfoHolder.GetLogInfo(MsgCommon));
			} 
			catch (Exception ex)
			{
				Log.Write(ex, this);
				throw;
			}
		}

		/// <summary>
		/// Посылает команду на сервер.
		/// </summary>
		/// <param name="cmdParam">Имя команды и параметры</param>
		public void PostCommand(System.Collections.Hashtable cmdParam)
		{
			// Before the first Run the command is dropped with a warning instead of an exception.
			// Once a worker exists, the command is passed to it whether or not it is running.
			if (clientThread == null)
			{
				Log.Write(CultureStrings.ErrPostCommand, Log.MessageType.WARNING, null);
				return;
			}
			clientThread.PostCommand(cmdParam);
		}

		/// <summary>
		/// Возвращает роль процесса
		/// </summary>
		/// <returns></returns>
		public RoleType GetRoleType()
		{
			// Reads the role from the worker once Run has made one, and the cached roleType field
			// before that.
			return clientThread != null ? clientThread.GetRoleType() : roleType;
		}

		/// <summary>
		/// Both interfaces declare IsRunning, so each gets its own explicit implementation with the
		/// same check; it is false until a worker exists.
		/// </summary>
		bool IMPDataPump.IsRunning
		{
			get { return clientThread != null && clientThread.IsRunning; }
		}
		#endregion

		#region IMPDataPumpInfo implementation
		bool IMPDataPumpInfo.IsRunning
		{
			get { return clientThread != null && clientThread.IsRunning; }
		}
		/// <summary>
		/// Устанавливет есть ли соединение с сервером.
		/// </summary>
		public bool IsOnline
		{
			get { return clientThread != null && clientThread.IsOnline; }
		}
		/// <summary>
		/// Устанвливает выполняется ли цикл запроса
		/// </summary>
		public bool InCycleRequest
		{
			get { return clientThread != null && clientThread.InCycleRequest; }
		}
		/// <summary>
		/// Устанавливает выполняется ли цикл загрузки данных.
		/// </summary>
		public bool InCycle
		{
			get { return clientThread != null && clientThread.InCycle; }
			set { clientThread.InCycle = value; }
		}
		/// <summary>
		/// Устанвливает выполняется ли транзакция
		/// </summary>
		public bool InTransaction
		{
			get { return clientThread != null && clientThread.InTransaction; }
		}
		/// <summary>
		/// Возвращает время посдедней успешной транзакции
		/// </summary>
		public string LastSucceededTransTime
		{
			get 
			{ 
				if (clientThread != null)
				{
					return clientThread.LastSucceededTransTime;
				}
				return null;
			}
		}
		/// <summary>
		/// Устанавливает произошла ли ошибка последней транзакции
		/// </summary>
		public bool LastTransFailed
		{
			get { return clientThread != null && clientThread.LastTransFailed; }
		}
		/// <summary>
		/// Возвращает информацию о ходе последней транзакции
		/// </summary>
		public string LastTransInfo
		{
			get { return null; }
		}
		/// <summary>
		/// Устанавливает, ждет ли процесс загрузки данных доступа к диспетчеру синхронизации
		/// </summary>
		public bool IsWaiting
		{
			get { return clientThread != null && clientThread.IsWaiting; }
		}
		/// <summary>
		/// Возвращает код ошибки для регистрации в журнале
		/// </summary>
		private int ErrCommon 
		{
			get
			{
				// Computed on every read, so the codes follow the role most recently set by Run.
				return LogEventCodes.ErrCommon(roleType);
			}
		}
		/// <summary>
		/// Возвращает код предупреждения для регистрации в журнале
		/// </summary>
		private int WrnCommon 
		{
			get
			{
				return LogEventCodes.WrnCommon(roleType);
			}
		}
		/// <summary>
		/// Возвращает код сообщения для регистрации в журнале
		/// </summary>
		private int MsgCommon 
		{
			get
			{
				return LogEventCodes.MsgCommon(roleType);
			}
		}

		#endregion

		#region My DataSyncClientThread events handlers
		/// <summary>
		/// Обработчик события первого обнаружения новых данных на сервере.
		/// </summary>
		private void OnNewData (object sender, NewDataEventArgs args)
		{
			// Each handler passes the worker's arguments on unchanged but with this object as
			// sender; with no subscribers the event is dropped.
			if (NewData != null)
			{
				NewData(this, args);
			}
		}
		/// <summary>
		/// Обработчик события окончания загрузки данных с сервера.
		/// </summary>
		private void OnEndRecieveData (object sender, EndReceiveDataEventArgs args)
		{
			if (EndRecieveData != null)
			{
				EndRecieveData(this, args);
			}
		}
		/// <summary>
		/// Обработчик события начала цикла запроса на для загрузки данных с сервера.
		/// </summary>
		private void OnStartCycleRequest (object sender, StartCycleRequestEventArgs args)
		{
			if (StartCycleRequest != null)
			{
				StartCycleRequest(this, args);
			}
		}
		/// <summary>
		/// Обработчик события окончания цикла запроса.
		/// </summary>
		private void OnEndCycle (object sender, EndCycleEventArgs args)
		{
			if (EndCycle != null)
			{
				EndCycle(this, args);
			}
		}
		/// <summary>
		/// Обработчик события изменения параметров сессии.
		/// </summary>
		private void OnInfoChanged(object sender, InfoEventArgs arg)
		{
			if (InfoChanged != null)
			{
				InfoChanged(this, arg);
			}
		}
		/// <summary>
		/// Обработчик события первого получения остатка лицензий.
		/// </summary>
		private void OnLicUpdated(object sender, LicUpdatedEventArgs arg)
		{
			if (LicUpdated != null)
			{
				LicUpdated(this, arg);
			}
		}
		#endregion

		/// <summary>
		/// Called only after Run creates a new worker; each subscription here matches one removal
		/// in UnRegisterEvents.
		/// </summary>
		private void RegisterEvents()
		{
			if (clientThread != null)
			{
				clientThread.EndRecieveData += new EndRecieveDataEventHandler (this.OnEndRecieveData);
				clientThread.NewData += new NewDataCheckedEventHandler (this.OnNewData);
				clientThread.StartCycleRequest +=new StartCycleRequestEventHandler (this.OnStartCycleRequest);
				clientThread.EndCycle +=new EndCycleEventHandler(this.OnEndCycle);
				clientThread.InfoChanged +=new InfoChangedEventHandler(this.OnInfoChanged);
				clientThread.LicUpdated +=new LicUpdatedEventHandler(this.OnLicUpdated);
			}
		}

		/// <summary>
		/// Removal uses new delegates to the same methods, which delegate equality treats as the
		/// ones added. Calling it twice does no harm, because removing an absent handler does
		/// nothing.
		/// </summary>
		private void UnRegisterEvents()
		{
			if (clientThread != null)
			{
				clientThread.EndRecieveData -= new EndRecieveDataEventHandler (this.OnEndRecieveData);
				clientThread.NewData -= new NewDataCheckedEventHandler (this.OnNewData);
				clientThread.StartCycleRequest -=new StartCycleRequestEventHandler (this.OnStartCycleRequest);
				clientThread.EndCycle -=new EndCycleEventHandler(this.OnEndCycle);
				clientThread.InfoChanged -=new InfoChangedEventHandler(this.OnInfoChanged);
				clientThread.LicUpdated -=new LicUpdatedEventHandler(this.OnLicUpdated);
			}
		}
	
    }
}
