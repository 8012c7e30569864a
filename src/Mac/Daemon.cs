/*
 * Runs the macOS background service that answers a client over a message port and drives the
 * Valvavan BLE devices through ValvavanCore. Init builds the environment, logger, BLE connection
 * manager and screen locker, hands them to the core, subscribes to device and adapter events, and
 * then starts the core, so it must run before any request arrives. ExecuteRequest takes an integer
 * request code and an NSDictionary of parameters and runs the matching handler on a thread-pool
 * task. Each handler fills a result dictionary, which SendResponse stamps with Result, ErrorCode
 * and ErrorMessage, archives, and sends back under the same code. Core and connection-manager
 * events are pushed to the client as ServerEvent messages, each built on its own background task.
 * Handlers share the logged-on session in user, which Logon sets and Logout clears, and the
 * proximityMonitoring counter, which decides whether proximity updates are pushed at all.
 */
using Foundation;
using Valvavan.Infrastructure;
using Valvavan.MacBLE;
using Valvavan.MaciosSDK;
using Valvavan.SDK;
using ObjCRuntime;
using ScreenLockerBinding;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Valvavan.Mac
{
	public class Daemon : PortDaemon
	{
		/// <summary>
		/// Created in Init after the native library is loaded. The same instance goes to
		/// ValvavanCore.Initialize and to LockOrUnlockMac.
		/// </summary>
		WorkstationLockerUnlocker lockerUnlocker;
		/// <summary>
		/// The session of the logged-on user, or null. Password-manager and firmware handlers throw
		/// LogonIsRequired while it is null, and long-operation updates are dropped while it is
		/// null.
		/// </summary>
		ServiceClientSession user;
		LinkLossNotification linkLossNotification;
		BleConnectionManager connectionManager;
		DeviceFactory deviceFactory;
		MacEnvironment environment;
		/// <summary>
		/// Counts the StartProximityMonitoring requests that have not been matched by a stop.
		/// OnProximityUpdated pushes events only while it is above zero. For example, two starts
		/// followed by one stop leave it at 1, so pushes continue.
		/// </summary>
		int proximityMonitoring;
		/// <summary>
		/// Guards the increments and decrements of proximityMonitoring, because requests run
		/// concurrently on thread-pool tasks.
		/// </summary>
		readonly object proximityMonitoringLocker = new object();
		/// <summary>
		/// Set only by Debug_UpdateFirmware, so that Debug_CancelFirmwareUpdate can reach the
		/// operation later.
		/// </summary>
		LongOperation firmwareUpdateLongOperation;

		public void Init()
		{
			// The environment and logger come first because every later constructor and both
			// ValvavanCore calls take them.
			environment = new MacEnvironment();
			log = new EventLogger(environment);
			linkLossNotification = new LinkLossNotification();
			connectionManager = new BleConnectionManager(false, log);
			deviceFactory = new DeviceFactory();

			// Configuration is loaded with the same environment and logger before
			// ValvavanCore.Initialize receives them.
			ValvavanCore.LoadConfig(environment, log);

			// Loads the native library from the directory that holds this assembly, before the HD
			// screen and virtual keyboard managers are constructed on the next line. A mode of 0
			// is passed, and the returned handle is not kept.
			Dlfcn.dlopen(GetCurrentExecutingDirectory() + "/libNativeFunctions.dylib", 0);
			lockerUnlocker = new WorkstationLockerUnlocker(new HDScreenManager(), new HDVirtualKeyboardManager(), log);

			ValvavanCore.Initialize(environment, log, connectionManager, deviceFactory, linkLossNotification, lockerUnlocker);

			// Subscriptions are made before ValvavanCore.Start, so events raised as soon as the
			// core starts already reach these handlers.
			ValvavanCore.BleDevicesManager.DeviceAdded += DeviceManager_DeviceAdded;
			ValvavanCore.BleDevicesManager.DeviceRemoved += DeviceManager_DeviceRemoved;
			connectionManager.DiscoveredDeviceAdded += ConnectionManager_DiscoveredDeviceAdded;
			connectionManager.DiscoveryStopped += ConnectionManager_DiscoveryStopped;
			connectionManager.AdapterStateChanged += ConnectionManager_AdapterStateChanged;

			ValvavanCore.Start();
		}

		public static string GetCurrentExecutingDirectory()
		{
			return System.IO.Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
		}

		void WriteLine(Exception ex)
		{
			// The null-conditional call makes logging a no-op until Init has assigned log. Only
			// the exception message is written, not its stack trace.
			log?.WriteLine("Daemon", ex.Message, LogErrorSeverity.Error);
		}

		void WriteDebugLine(string message)
		{
			log?.WriteLine("Daemon", message, LogErrorSeverity.Debug);
		}

		/// <summary>
		/// Adding or removing a device both push the whole device list, not a delta.
		/// OnDevicesUpdated catches its own errors inside its task, so this catch covers only
		/// scheduling that task.
		/// </summary>
		void DeviceManager_DeviceAdded(object sender, DeviceCollectionChangedEventArgs e)
		{
			try
			{
				OnDevicesUpdated();
			}
			catch (Exception ex)
			{
				WriteLine(ex);
			}
		}

		void DeviceManager_DeviceRemoved(object sender, DeviceCollectionChangedEventArgs e)
		{
			try
			{
				OnDevicesUpdated();
			}
			catch (Exception ex)
			{
				WriteLine(ex);
			}
		}

		/// <summary>
		/// Returns at once and does the work on a thread-pool task, so responses can arrive in a
		/// different order from the requests. A response carries only the request type as its code,
		/// so two concurrent requests of the same type are told apart only by fields the handlers
		/// echo back, such as Id.
		/// </summary>
		protected override void ExecuteRequest(int type, NSDictionary parameters)
		{
			Task.Run(async () =>
			{
				// Created outside the try, so fields a handler set before it threw, usually the
				// echoed Id, are still sent in the error response.
				NSMutableDictionary result = new NSMutableDictionary();
				try
				{
					// There is no default case. An unknown code runs nothing and gets an empty
					// result with Result true.
					switch ((ServerRequest)type)
					{
						case ServerRequest.Ping: Ping(result); break;
						case ServerRequest.MakeSound: await MakeSound(parameters); break;
						// Increments are serialized by proximityMonitoringLocker. The effect shows
						// up in OnProximityUpdated.
						case ServerRequest.StartProximityMonitoring: lock (proximityMonitoringLocker) proximityMonitoring++; break;
						// The guard keeps the counter from going below zero, so an unmatched stop
						// is ignored.
						case ServerRequest.StopProximityMonitoring: lock (proximityMonitoringLocker) if (proximityMonitoring > 0) proximityMonitoring--; break;
						case ServerRequest.InputTextViaHid: await InputText(parameters); break;
						case ServerRequest.Logon: await Logon(parameters, result); break;
						case ServerRequest.Logout: await Logout(parameters, result); break;
						case ServerRequest.StartDiscovery: StartDiscovery(); break;
						case ServerRequest.StopDiscovery: StopDiscovery(); break;
						case ServerRequest.ConnectDiscoveredDevice: ConnectDiscoveredDevice(parameters); break;
						case ServerRequest.GetAdapterState: GetAdapterState(result); break;
						case ServerRequest.GetDevices: GetDevices(result); break;
						case ServerRequest.InitializeDevice: await InitializeDevice(parameters, result); break;
						case ServerRequest.RemoveDevice: await RemoveDevice(parameters, result); break;
						case ServerRequest.UnregisterDevice: await UnregisterDevice(parameters, result); break;
						case ServerRequest.UpdateDevice: await UpdateDevice(parameters, result); break;
						case ServerRequest.GetStorageUsage: await GetStorageUsage(parameters, result); break;
						case ServerRequest.GetPmAccounts: GetPmAccounts(parameters, result); break;
						case ServerRequest.GetPmLogins: GetPmLogins(parameters, result); break;
						case ServerRequest.GetPmAccountsByAppInfo: GetPmAccountsByAppInfo(parameters, result); break;
						case ServerRequest.GetOtpAccountsByAppInfo: GetOtpAccountsByAppInfo(parameters, result); break;
						case ServerRequest.SavePmAccount: await SavePmAccount(parameters, result); break;
						case ServerRequest.RemovePmAccount: await RemovePmAccount(parameters, result); break;
						case ServerRequest.ReadPasswordFromDevice: await ReadPasswordFromDevice(parameters, result); break;
						case ServerRequest.ReadOtpFromDevice: await ReadOtpFromDevice(parameters, result); break;
						case ServerRequest.BackupDeviceData: BackupDeviceData(parameters, result); break;
						case ServerRequest.RestoreDeviceData: RestoreDeviceData(parameters, result); break;
						case ServerRequest.IsHasBackupPassword: IsHasBackupPassword(parameters, result); break;
						case ServerRequest.ReserveLongOperation: ReserveLongOperation(result); break;
						case ServerRequest.StopLongOperation: StopLongOperation(parameters, result); break;
						case ServerRequest.CheckForFirmwareUpdates: await CheckForFirmwareUpdates(result); break;
						case ServerRequest.DownLoadFirmware: DownloadFirmware(parameters); break;
						case ServerRequest.UpdateFirmware: UpdateFirmware(parameters); break;
						case ServerRequest.SkipFirmwareUpdate: SkipFirmwareUpdate(parameters); break;
						case ServerRequest.GetAvailableFwVersion: GetAvailableFwVersion(parameters, result); break;
						// Both request types go to the same method with only the device id. The
						// request type itself is not passed to it.
						case ServerRequest.LockMac:
						case ServerRequest.UnlockMac: await LockOrUnlockMac(parameters, result); break;
					}

					// Reached only when the handler completed without throwing. Handlers that
					// start work without awaiting it also report success here.
					SendResponse((ServerRequest)type, null, result);
				}
				catch (Exception ex)
				{
					// Any exception from a handler, including an awaited async failure or a null
					// parameter, ends up here and becomes an error response under the same request
					// code.
					SendResponse((ServerRequest)type, ex, result);
				}
			});
		}

		void SendResponse(ServerRequest code, Exception exception, NSMutableDictionary dic)
		{
			try
			{
				// With no exception, errorCode stays 0 and errorMessage stays null. A
				// ValvavanException contributes its own code, and any other exception maps to
				// UnknownError. For example, GetDevice failing gives Result false, ErrorCode
				// (int)DeviceNotFound and that exception's message.
				int errorCode = 0;
				string errorMessage = null;

				if (exception != null)
				{
					errorMessage = exception.Message;

					if (exception is ValvavanException valvavanException)
						errorCode = (int)(valvavanException.ErrorCode);
					else
						errorCode = (int)ValvavanErrorCode.UnknownError;
				}

				// Result is derived from the error code, not from whether an exception occurred.
				dic.SetValueForKey(GetNSObject(errorCode == 0), new NSString("Result"));
				dic.SetValueForKey(GetNSObject(errorCode), new NSString("ErrorCode"));
				dic.SetValueForKey(GetNSObject(errorMessage), new NSString("ErrorMessage"));

				// The client receives an NSKeyedArchiver archive of the dictionary, so it has to
				// unarchive it on its side.
				NSData data = NSKeyedArchiver.ArchivedDataWithRootObject(dic);

				SendDataToPort((int)code, data);
			}
			catch (Exception ex)
			{
				// If archiving or sending fails, the error is only logged, and the client gets no
				// response for this request.
				WriteLine(ex);
			}
		}

		void Ping(NSMutableDictionary result)
		{
			// The key is spelled "curentTime", which is exactly the name the client reads.
			// DateTime.Now.ToString formats the local time in the current culture.
			result.SetValueForKey(GetNSObject(DateTime.Now.ToString()), new NSString("curentTime"));
		}

		async Task MakeSound(NSDictionary parameters)
		{
			// The as cast yields null when Id is missing or is not an NSUuid. The AsString call
			// then throws, and this surfaces as UnknownError.
			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;
			BleDevice device = GetDevice(id.AsString());

			// Plays a notification pattern on the device immediately. The four numeric arguments
			// are passed as given.
			var cmd = new NotificationCommand(NotificationCommand.CommandParam.PlayPatternNow, 1, 1, 1, 1);
			await cmd.RunAsync(device);
		}

		async Task InputText(NSDictionary parameters)
		{
			// The NSString converts implicitly to a string and is null when the key is absent.
			string text = (parameters.ValueForKey(new NSString("Text")) as NSString);

			// Blank or whitespace-only text is ignored. The request still succeeds.
			if (!string.IsNullOrWhiteSpace(text))
			{
				// Text is typed through the first known device rather than a chosen one. With no
				// devices, nothing happens and Result is still true.
				BleDevice device = ValvavanCore.BleDevicesManager.GetFirst();
				if (device != null)
				{
					var cmd = new HidInputCommand(text);
					await cmd.RunAsync(device);
				}
			}
		}

		void IsHasBackupPassword(NSDictionary parameters, NSMutableDictionary result)
		{
			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;

			// Checks for a stored backup password by device id alone. No device lookup is made, so
			// an unknown id does not raise DeviceNotFound here.
			bool isHasBackup = BackupManager.IsHasPasswordOnDevice(id.AsString());

			result.SetValueForKey(id, new NSString("Id"));
			result.SetValueForKey(GetNSObject(isHasBackup), new NSString("IsHasBackupPassword"));
		}

		void BackupDeviceData(NSDictionary parameters, NSMutableDictionary result)
		{
			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;
			// The id is expected to come from an earlier ReserveLongOperation. A missing key makes
			// the as cast yield null, and Int32Value then throws.
			var longOperationId = (parameters.ValueForKey(new NSString("LongOperationId")) as NSNumber).Int32Value;
			var filePath = (parameters.ValueForKey(new NSString("FilePath")) as NSString).ToString();
			var password = (parameters.ValueForKey(new NSString("Password")) as NSString).ToString();

			var device = GetDevice(id.AsString());
			var longOperation = GetLongOperation(longOperationId);
			// The long operation carries progress and completion back to the client. Only the Id
			// is returned in this response.
			var bm = new BackupManager(device, filePath, longOperation);
			bm.StartBackup(password);

			result.SetValueForKey(id, new NSString("Id"));
		}

		void RestoreDeviceData(NSDictionary parameters, NSMutableDictionary result)
		{
			var id = (parameters.ValueForKey(new NSString("Id")) as NSUuid);
			var longOperationId = (parameters.ValueForKey(new NSString("LongOperationId")) as NSNumber).Int32Value;
			var filePath = (parameters.ValueForKey(new NSString("FilePath")) as NSString).ToString();
			var password = (parameters.ValueForKey(new NSString("Password")) as NSString).ToString();

			var device = GetDevice(id.AsString());
			var longOperation = GetLongOperation(longOperationId);
			var bm = new BackupManager(device, filePath, longOperation);
			// Mirrors BackupDeviceData with StartRestore. The password given must match the one
			// the backup was made with.
			bm.StartRestore(password);

			result.SetValueForKey(id, new NSString("Id"));
		}
		
		private LongOperation CreateLongOperation()
		{
			// The StateChanged handler captures this operation, so every state change of an
			// operation made here is forwarded through LongOperation_StateChanged. Operations
			// created any other way produce no events from this class.
			var longOperation = ValvavanCore.LongOperationsManager.Create();
			longOperation.StateChanged += (sender, e) => LongOperation_StateChanged(longOperation);
			return longOperation;
		}

		private LongOperation GetLongOperation(int id)
		{
			return ValvavanCore.LongOperationsManager.Get(id);
		}

		/// <summary>
		/// This is the first step of every long-running request. The client reserves an id here and
		/// then passes it as LongOperationId to backup, restore, firmware download or firmware
		/// update, and to StopLongOperation.
		/// </summary>
		void ReserveLongOperation(NSMutableDictionary result)
		{
			var longOperation = CreateLongOperation();
			result.SetValueForKey(GetNSObject(longOperation.Id), new NSString("LongOperationId"));
		}

		void StopLongOperation(NSDictionary parameters, NSMutableDictionary result)
		{
			var longOperationId = (parameters.ValueForKey(new NSString("LongOperationId")) as NSNumber).Int32Value;
			// Timeout is read alongside the id and passed as is to Cancel.
			var timeout = (parameters.ValueForKey(new NSString("Timeout")) as NSNumber).Int32Value;

			// Echoed before the lookup and Cancel, so the client can match even an error response
			// to its operation.
			result.SetValueForKey(GetNSObject(longOperationId), new NSString("LongOperationId"));

			LongOperation longOperation = GetLongOperation(longOperationId);
			longOperation.Cancel(timeout);
		}

		void LongOperation_StateChanged(LongOperation longOperation)
		{
			try
			{
				// Updates are forwarded to the logged-on session rather than sent directly. With
				// no session they are silently dropped.
				if (user == null)
				{
					return;
				}

				user.OnLongOperationUpdated(longOperation);
			}
			catch (Exception ex)
			{
				WriteLine(ex);
			}
		}

		/// <summary>
		/// Builds and sends a LongOperationUpdated event on a background task, so the caller,
		/// typically a StateChanged chain, is not blocked by archiving or the port.
		/// </summary>
		internal void OnLongOperationUpdated(LongOperation longOperation)
		{
			Task.Run(() =>
			{
				try
				{
					NSMutableDictionary result = new NSMutableDictionary();

					result.SetValueForKey(GetNSObject(longOperation.Id), new NSString("LongOperationId"));
					result.SetValueForKey(GetNSObject(longOperation.IsRunning), new NSString("IsRunning"));
					result.SetValueForKey(GetNSObject(longOperation.Progress), new NSString("Progress"));
					result.SetValueForKey(GetNSObject(longOperation.IsCanceled), new NSString("IsCanceled"));
					// Result reflects only whether ErrorMessage is blank. ErrorCode travels
					// separately and is not taken into account here.
					result.SetValueForKey(GetNSObject(string.IsNullOrWhiteSpace(longOperation.ErrorMessage)), new NSString("Result"));
					result.SetValueForKey(GetNSObject((int)longOperation.ErrorCode), new NSString("ErrorCode"));
					result.SetValueForKey(GetNSObject(longOperation.ErrorMessage), new NSString("ErrorMessage"));
					result.SetValueForKey(GetNSObject(longOperation.IsIndeterminate), new NSString("IsIndeterminate"));
					result.SetValueForKey(GetNSObject(longOperation.Step), new NSString("Step"));
					result.SetValueForKey(GetNSObject(longOperation.TotalProgress), new NSString("TotalProgress"));

					NSData data = NSKeyedArchiver.ArchivedDataWithRootObject(result);
					SendDataToPort((int)ServerEvent.LongOperationUpdated, data);
				}
				catch (Exception ex)
				{
					WriteLine(ex);
				}
			});
		}

		/// <summary>
		/// Pushes a FirmwareUpdateAvailable event with the same fields that GetAvailableFwVersion
		/// returns, plus the device Id converted from its string form to an NSUuid.
		/// </summary>
		internal void OnFirmwareUpdateAvailable(FirmwareUpdateInfo info)
		{
			Task.Run(() =>
			{
				try
				{
					NSMutableDictionary result = new NSMutableDictionary();

					result.SetValueForKey(new NSUuid(info.DeviceId), new NSString("Id"));
					result.SetValueForKey(GetNSObject(info.Title), new NSString("Title"));
					result.SetValueForKey(GetNSObject(info.Name), new NSString("Name"));
					result.SetValueForKey(GetNSObject(info.Version), new NSString("Version"));
					result.SetValueForKey(GetNSObject(info.Bootloader), new NSString("Bootloader"));
					result.SetValueForKey(GetNSObject(info.Url), new NSString("Url"));
					result.SetValueForKey(GetNSObject(info.Md5sum), new NSString("Md5sum"));
					result.SetValueForKey(GetNSObject(info.Changelog), new NSString("Changelog"));
					result.SetValueForKey(GetNSObject(info.ChangelogContent), new NSString("ChangelogContent"));

					NSData data = NSKeyedArchiver.ArchivedDataWithRootObject(result);
					SendDataToPort((int)ServerEvent.FirmwareUpdateAvailable, data);
				}
				catch (Exception ex)
				{
					WriteLine(ex);
				}
			});
		}

		async Task CheckForFirmwareUpdates(NSMutableDictionary result)
		{
			if (user == null)
				throw new ValvavanException(ValvavanErrorCode.LogonIsRequired);

			// Asks the session how many firmware updates it found and returns that count. The
			// false argument is passed as given.
			int count = await user.CheckFirmwareUpdateAsync(false);
			result.SetValueForKey(GetNSObject(count), new NSString("FoundUpdatesCount"));
		}

		void SkipFirmwareUpdate(NSDictionary parameters)
		{
			if (user == null)
				throw new ValvavanException(ValvavanErrorCode.LogonIsRequired);

			NSUuid id = MacUtils.GetParamAsUuid(parameters, "Id");
			string version = MacUtils.GetParamAsString(parameters, "Version");

			// The version string is parsed with System.Version. A malformed or missing value makes
			// that parse throw something other than ValvavanException, so the client sees
			// UnknownError.
			user.SkipFirmwareUpdateVersion(id.AsString(), new Version(version));
		}

		void GetAvailableFwVersion(NSDictionary parameters, NSMutableDictionary result)
		{
			if (user == null)
				throw new ValvavanException(ValvavanErrorCode.LogonIsRequired);

			NSUuid id = MacUtils.GetParamAsUuid(parameters, "Id");
			// Id is echoed before the device lookup, so a DeviceNotFound response still names the
			// device.
			result.SetValueForKey(id, new NSString("Id"));

			BleDevice device = GetDevice(id.AsString());
			var info = user.GetAvailableFirmwareVersion(device);

			result.SetValueForKey(GetNSObject(info.Title), new NSString("Title"));
			result.SetValueForKey(GetNSObject(info.Name), new NSString("Name"));
			result.SetValueForKey(GetNSObject(info.Version), new NSString("Version"));
			result.SetValueForKey(GetNSObject(info.Bootloader), new NSString("Bootloader"));
			result.SetValueForKey(GetNSObject(info.Url), new NSString("Url"));
			result.SetValueForKey(GetNSObject(info.Md5sum), new NSString("Md5sum"));
			result.SetValueForKey(GetNSObject(info.Changelog), new NSString("Changelog"));
			result.SetValueForKey(GetNSObject(info.ChangelogContent), new NSString("ChangelogContent"));
		}

		void DownloadFirmware(NSDictionary parameters)
		{
			int longOperationId = MacUtils.GetParamAsInt(parameters, "LongOperationId");
			string filePath = MacUtils.GetParamAsString(parameters, "FilePath");
			string url = MacUtils.GetParamAsString(parameters, "Url");
			string md5sum = MacUtils.GetParamAsString(parameters, "Md5sum");

			LongOperation lo = GetLongOperation(longOperationId);
			// The completion handler is attached before the download starts, so completion cannot
			// be missed. A finished, non-canceled download whose MD5 differs from the expected
			// one, compared case-insensitively, is marked FileIsCorrupted.
			lo.Compleated += (sender, e) =>
			{
				if (!lo.IsCanceled && !CryptUtils.GetFileMd5Hash(filePath).Equals(md5sum, StringComparison.OrdinalIgnoreCase))
				{
					lo.ErrorCode = ValvavanErrorCode.FileIsCorrupted;
				}
			};

			FileDownloader downloader = new FileDownloader(log, lo, url);

			// The download is started and not awaited here. The response only confirms the start,
			// and progress and outcome come through the long operation's events.
			downloader.RunAsync(filePath);
		}

		void UpdateFirmware(NSDictionary parameters)
		{
			var id = MacUtils.GetParamAsUuid(parameters, "Id");
			int longOperationId = MacUtils.GetParamAsInt(parameters, "LongOperationId");
			string filePath = MacUtils.GetParamAsString(parameters, "FilePath");
			bool updateBoot = MacUtils.GetParamAsBool(parameters, "UpdateBoot");
			LongOperation lo = GetLongOperation(longOperationId);
			var device = GetDevice(id.AsString());

			// The connection manager is handed to the update manager along with the long
			// operation, which reports progress and outcome. Start is not awaited here, so the
			// response confirms only that the update began.
			FirmwareUpdateManager firmwareUpdateManager = new FirmwareUpdateManager(log, connectionManager, lo);
			firmwareUpdateManager.Start(device, updateBoot, filePath);
		}

		#region Connection Manager

		void StartDiscovery()
		{
			// The connection manager's DiscoveredDeviceAdded and DiscoveryStopped events are
			// pushed to the client by the handlers further down.
			connectionManager.StartDiscovery();
		}

		void StopDiscovery()
		{
			connectionManager.StopDiscovery();
		}

		void ConnectDiscoveredDevice(NSDictionary parameters)
		{
			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;
			// The connection attempt is started and not awaited, so this response does not reflect
			// whether the connection succeeded.
			connectionManager.ConnectDiscoveredDeviceAsync(id.AsString(), null);
		}

		private void ConnectionManager_DiscoveredDeviceAdded(object sender, DiscoveredDeviceAddedEventArgs e)
		{
			// Each discovery is also written to the console, besides the port event below.
			Console.WriteLine($"Device discovered {e.DeviceName} {e.Id}");

			Task.Run(() =>
			{
				try
				{
					NSMutableDictionary result = new NSMutableDictionary();
					result.SetValueForKey(GetNSObject(e.DeviceName), new NSString("Name"));
					result.SetValueForKey(new NSUuid(e.Id), new NSString("Id"));
					// Proximity is derived from the advertised RSSI by BleUtils.RssiToProximity
					// rather than sent as raw signal strength.
					result.SetValueForKey(new NSNumber(BleUtils.RssiToProximity(e.Rssi)), new NSString("Proximity"));

					NSMutableDictionary resultDict = new NSMutableDictionary();
					// The device is nested under "discoveredDevice", so the client looks it up
					// under that key, not at the top level.
					resultDict.SetValueForKey(result, new NSString("discoveredDevice"));

					NSData data = NSKeyedArchiver.ArchivedDataWithRootObject(resultDict);

					SendDataToPort((int)ServerEvent.DeviceDiscovered, data);
				}
				catch (Exception ex)
				{
					WriteLine(ex);
				}
			});
		}

		private void ConnectionManager_DiscoveryStopped(object sender, EventArgs e)
		{
			Task.Run(() =>
			{
				try
				{
					// The event carries no payload. Only its code matters.
					SendDataToPort((int)ServerEvent.DiscoveryStopped, null);
				}
				catch (Exception ex)
				{
					WriteLine(ex);
				}
			});
		}

		private void ConnectionManager_AdapterStateChanged(object sender, AdapterStateChangedEventArgs e)
		{
			Task.Run(() =>
			{
				try
				{
					NSMutableDictionary result = new NSMutableDictionary();
					result.SetValueForKey(GetNSObject((int)e.OldState), new NSString("OldState"));
					result.SetValueForKey(GetNSObject((int)e.NewState), new NSString("NewState"));

					NSMutableDictionary resultDict = new NSMutableDictionary();
					resultDict.SetValueForKey(result, new NSString("adapterStateChanged"));

					NSData data = NSKeyedArchiver.ArchivedDataWithRootObject(resultDict);

					// The state change is sent before any reset, so the client learns of the
					// power-off first.
					SendDataToPort((int)ServerEvent.AdapterStateChanged, data);

					// When the adapter powers off, the proximity monitors are reset so that stale
					// proximity state is not kept across the outage.
					if (e.NewState == BluetoothAdapterState.PoweredOff)
					{
						WriteDebugLine("resetting proximity monitor state");
						ValvavanCore.ProximityMonitorsManager.ResetState();
					}
				}
				catch (Exception ex)
				{
					WriteLine(ex);
				}
			});
		}

		void GetAdapterState(NSMutableDictionary result)
		{
			var state = connectionManager.State;
			// The adapter state is sent as the integer value of the enum. GetDevices sends it
			// under the same key.
			result.SetValueForKey(GetNSObject((int)state), new NSString("adapterState"));
		}

		#endregion

		#region Session management

		async Task Logon(NSDictionary parameters, NSMutableDictionary result)
		{
			string login = parameters.ValueForKey(new NSString("Login")) as NSString;
			string password = parameters.ValueForKey(new NSString("Password")) as NSString;
			string host = parameters.ValueForKey(new NSString("Host")) as NSString;

			// The login fields are echoed back so the client can match the response to its
			// request.
			result.SetValueForKey(GetNSObject(login), new NSString("Login"));
			result.SetValueForKey(GetNSObject(password), new NSString("Password"));

			// Only one session exists at a time. A new logon shuts down the previous session
			// before replacing it.
			if (user != null)
			{
				user.Shutdown();
				user = null;
			}

			var updateChecker = new FirmwareUpdateChecker(log, ValvavanCore.BleDevicesManager);

			// The session is given this daemon and a firmware update checker over the core's
			// device manager. It is assigned to user before the logon call completes, so while
			// that call runs, and if it throws, other handlers see a non-null session.
			user = new ServiceClientSession(login, this, log, updateChecker);
			await user.LogonUserAsync(password, host);
		}

		async Task Logout(NSDictionary parameters, NSMutableDictionary result)
		{
			// With no session there is nothing to log out. The request still succeeds, with no
			// Login echoed.
			if (user == null)
				return;

			// The login is only echoed. The current session is logged out whatever login is given.
			string login = parameters.ValueForKey(new NSString("Login")) as NSString;

			result.SetValueForKey(GetNSObject(login), new NSString("Login"));

			await user.LogoutUserAsync();
			// Cleared only after the logout completes. If LogoutUserAsync throws, user keeps the
			// old session.
			user = null;
		}

		async Task LockOrUnlockMac(NSDictionary parameters, NSMutableDictionary result)
		{
			NSUuid id = MacUtils.GetParamAsUuid(parameters, "Id");
			result.SetValueForKey(id, new NSString("Id"));

			// The device id is passed as a string. The request type is not passed, so it has no
			// part in choosing between lock and unlock.
			await lockerUnlocker.LockOrUnlockMac(id.AsString());
		}
		#endregion

		#region Debug
		/// <summary>
		/// The Debug methods are public entry points that ExecuteRequest never calls. Each catches
		/// and logs its own errors, so a failure here does not propagate to the caller.
		/// </summary>
		public void Debug_StartDiscovery()
		{
			try
			{
				connectionManager.StartDiscovery();
			}
			catch (Exception ex)
			{
				WriteLine(ex);
			}
		}

		public void Debug_StopDiscovery()
		{
			try
			{
				connectionManager.StopDiscovery();
			}
			catch (Exception ex)
			{
				WriteLine(ex);
			}
		}

		/// <summary>
		/// async void has no task for the caller to observe. The surrounding try is therefore the
		/// only place this method's errors are handled.
		/// </summary>
		public async void Debug_ConnectDevice(string id)
		{
			try
			{

				// Prints the value returned by the awaited connection attempt to the console.
				Console.WriteLine(await connectionManager.ConnectDiscoveredDeviceAsync(id, null));
			}
			catch (Exception ex)
			{
				WriteLine(ex);
			}
		}

		public void Debug_RemoveDevice(string id)
		{
			try
			{
				// If no device has this id, Find's null result makes the Connection access throw.
				// The catch below logs that.
				var connection = ValvavanCore.BleDevicesManager.Find(id).Connection;
				connectionManager.RemoveConnection(connection);
			}
			catch (Exception ex)
			{
				WriteLine(ex);
			}
		}

		public void Debug_UpdateFirmware(string id)
		{
			try
			{
				var device = ValvavanCore.BleDevicesManager.Find(id);
				// The operation is kept in the field so that Debug_CancelFirmwareUpdate can cancel
				// this run later.
				firmwareUpdateLongOperation = CreateLongOperation();
				FirmwareUpdateManager firmwareUpdateManager = new FirmwareUpdateManager(log, connectionManager, firmwareUpdateLongOperation);
				// Boot update is requested with a fixed local image file.
				firmwareUpdateManager.Start(device, true, @"/Users/developer/Downloads/STr3_fw_v1.2.29_LE.img");
			}
			catch (Exception ex)
			{
				WriteLine(ex);
			}
		}

		/// <summary>
		/// Unlike Debug_UpdateFirmware, this neither stores the operation in
		/// firmwareUpdateLongOperation nor catches errors. Debug_CancelFirmwareUpdate cannot reach
		/// it, and exceptions go to the caller.
		/// </summary>
		public void UpdateFirmwareDebug(BleDevice device)
		{
			LongOperation lo = CreateLongOperation();
			FirmwareUpdateManager firmwareUpdateManager = new FirmwareUpdateManager(log, connectionManager, lo);
			firmwareUpdateManager.Start(device, true, @"/Users/developer/Downloads/STr3_fw_v1.2.29_LE.img");
		}

		public void Debug_CancelFirmwareUpdate()
		{
			if (firmwareUpdateLongOperation != null)
			{
				// A timeout of 0 is passed to Cancel. Nothing happens if no debug update was
				// started.
				firmwareUpdateLongOperation.Cancel(0);
			}
		}
		#endregion 

		#region Devices

		async Task InitializeDevice(NSDictionary parameters, NSMutableDictionary result)
		{
			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;
			string login = parameters.ValueForKey(new NSString("Login")) as NSString;
			string password = parameters.ValueForKey(new NSString("Password")) as NSString;

			result.SetValueForKey(id, new NSString("Id"));

			// Login and password are passed through unchanged to the core's device initialization.
			await ValvavanCore.BleDevicesManager.InitializeDeviceAsync(id.AsString(), login, password);
		}

		async Task UnregisterDevice(NSDictionary parameters, NSMutableDictionary result)
		{
			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;
			string login = parameters.ValueForKey(new NSString("Login")) as NSString;
			string password = parameters.ValueForKey(new NSString("Password")) as NSString;

			result.SetValueForKey(id, new NSString("Id"));

			// The device is unregistered first and then removed locally. If unregistering throws,
			// the removal is skipped.
			await ValvavanCore.BleDevicesManager.UnregisterDeviceAsync(id.AsString(), login, password);
			await ValvavanCore.BleDevicesManager.RemoveAsync(id.AsString());
		}

		async Task RemoveDevice(NSDictionary parameters, NSMutableDictionary result)
		{
			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;

			result.SetValueForKey(id, new NSString("Id"));

			// Only the local removal is done, with no unregister step, unlike UnregisterDevice.
			await ValvavanCore.BleDevicesManager.RemoveAsync(id.AsString());
		}

		async Task UpdateDevice(NSDictionary parameters, NSMutableDictionary result)
		{
			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;
			// All four numeric keys are required. A missing one makes the as cast yield null, the
			// property access then throws, and the client gets UnknownError.
			var isEnabled = (parameters.ValueForKey(new NSString("IsEnabled")) as NSNumber).BoolValue;
			var isManualUnlock = (parameters.ValueForKey(new NSString("IsManualUnlock")) as NSNumber).BoolValue;
			var unlockProximity = (parameters.ValueForKey(new NSString("UnlockProximity")) as NSNumber).Int32Value;
			var lockProximity = (parameters.ValueForKey(new NSString("LockProximity")) as NSNumber).Int32Value;
			string unlockLogin = parameters.ValueForKey(new NSString("UnlockLogin")) as NSString;
			string password = parameters.ValueForKey(new NSString("Password")) as NSString;

			ProximityMonitorSettings settings = new ProximityMonitorSettings
			{
				IsEnabled = isEnabled,
				IsManualUnlock = isManualUnlock,
				UnlockProximity = unlockProximity,
				LockProximity = lockProximity,
				UnlockLogin = unlockLogin,
				Password = password
			};

			// Everything except Password is echoed before the awaited update, so the values appear
			// even in an error response.
			result.SetValueForKey(id, new NSString("Id"));
			result.SetValueForKey(GetNSObject(settings.UnlockProximity), new NSString("UnlockProximity"));
			result.SetValueForKey(GetNSObject(settings.LockProximity), new NSString("LockProximity"));
			result.SetValueForKey(GetNSObject(settings.IsManualUnlock), new NSString("IsManualUnlock"));
			result.SetValueForKey(GetNSObject(settings.IsEnabled), new NSString("IsEnabled"));
			result.SetValueForKey(GetNSObject(settings.UnlockLogin), new NSString("UnlockLogin"));

			await ValvavanCore.ProximityMonitorsManager.UpdateMonitorSettingsAsync(id.AsString(), settings);
		}

		async Task GetStorageUsage(NSDictionary parameters, NSMutableDictionary result)
		{
			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;

			// A new storage wrapper is built for each request over the device found by id, which
			// throws DeviceNotFound for an unknown id.
			var storage = new BleDbStorage(GetDevice(id.AsString()));
			var report = await storage.GetUsageAsync();

			result.SetValueForKey(id, new NSString("Id"));

			// When the usage report is null, the response carries only Id.
			if (report != null)
			{
				result.SetValueForKey(GetNSObject(report.TotalSpace), new NSString("TotalSpace"));
				result.SetValueForKey(GetNSObject(report.FreeSpace), new NSString("FreeSpace"));
				result.SetValueForKey(GetNSObject(report.RecordCount), new NSString("RecordCount"));
			}
		}

		void GetPmAccounts(NSDictionary parameters, NSMutableDictionary result)
		{
			if (user == null)
				throw new ValvavanException(ValvavanErrorCode.LogonIsRequired);

			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;

			NSMutableArray array = new NSMutableArray();
			// Each account becomes one dictionary. HasOtpSecret is derived as OtpKey > 0, so the
			// secret itself is never returned. For example, OtpKey 0 gives false and 5 gives true.
			var accounts = user.GetPmAccounts(id.AsString());
			foreach (var pmAccount in accounts)
			{
				NSMutableDictionary item = new NSMutableDictionary();
				item.SetValueForKey(GetNSObject(pmAccount.Key), new NSString("Key"));
				item.SetValueForKey(GetNSObject(pmAccount.Name), new NSString("Name"));
				item.SetValueForKey(GetNSObject(pmAccount.Apps), new NSString("Apps"));
				item.SetValueForKey(GetNSObject(pmAccount.Urls), new NSString("Urls"));
				item.SetValueForKey(GetNSObject(pmAccount.Login), new NSString("Login"));
				item.SetValueForKey(GetNSObject(pmAccount.OtpKey > 0), new NSString("HasOtpSecret"));

				array.Add(item);
			}

			result.SetValueForKey(id, new NSString("Id"));
			result.SetValueForKey(array, new NSString("pmAccounts"));
		}

		void GetPmLogins(NSDictionary parameters, NSMutableDictionary result)
		{
			if (user == null)
				throw new ValvavanException(ValvavanErrorCode.LogonIsRequired);

			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;

			NSMutableArray array = new NSMutableArray();
			// Only the Login of each entry is returned, under "pmLogins".
			var logins = user.GetPmLogins(id.AsString());
			foreach (var login in logins)
			{
				NSMutableDictionary item = new NSMutableDictionary();
				item.SetValueForKey(GetNSObject(login.Login), new NSString("Login"));

				array.Add(item);
			}

			result.SetValueForKey(id, new NSString("Id"));
			result.SetValueForKey(array, new NSString("pmLogins"));
		}

		async Task SavePmAccount(NSDictionary parameters, NSMutableDictionary result)
		{
			if (user == null)
				throw new ValvavanException(ValvavanErrorCode.LogonIsRequired);

			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;
			// The Int32 is narrowed to short in an unchecked cast, so values outside -32768..32767
			// wrap. For example, 40000 becomes -25536.
			var key = (short)((parameters.ValueForKey(new NSString("Key")) as NSNumber).Int32Value);
			string name = (parameters.ValueForKey(new NSString("Name")) as NSString);
			string password = (parameters.ValueForKey(new NSString("Password")) as NSString);
			string login = (parameters.ValueForKey(new NSString("Login")) as NSString);
			string otpSecret = (parameters.ValueForKey(new NSString("OtpSecret")) as NSString);
			string apps = (parameters.ValueForKey(new NSString("Apps")) as NSString);
			string urls = (parameters.ValueForKey(new NSString("Urls")) as NSString);

			result.SetValueForKey(id, new NSString("Id"));

			// The account is saved through the session. Key, name, password, login, OTP secret,
			// apps and urls are passed unchanged after Key's narrowing.
			await user.SavePmAccountAsync(id.AsString(), key, name, password, login, otpSecret, apps, urls);
		}

		async Task RemovePmAccount(NSDictionary parameters, NSMutableDictionary result)
		{
			if (user == null)
				throw new ValvavanException(ValvavanErrorCode.LogonIsRequired);

			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;
			// Same narrowing as in SavePmAccount. The key selects which account on the device to
			// remove.
			var key = (short)((parameters.ValueForKey(new NSString("Key")) as NSNumber).Int32Value);

			result.SetValueForKey(id, new NSString("Id"));

			await user.RemovePmAccountAsync(id.AsString(), key);
		}

		async Task ReadPasswordFromDevice(NSDictionary parameters, NSMutableDictionary result)
		{
			if (user == null)
				throw new ValvavanException(ValvavanErrorCode.LogonIsRequired);

			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;
			var key = (short)((parameters.ValueForKey(new NSString("Key")) as NSNumber).Int32Value);

			result.SetValueForKey(id, new NSString("Id"));

			// The password read from the device is returned in plain form under "Password" in the
			// response dictionary.
			var password = await user.ReadPasswordFromDeviceAsync(id.AsString(), key);

			result.SetValueForKey(GetNSObject(password), new NSString("Password"));
		}

		async Task ReadOtpFromDevice(NSDictionary parameters, NSMutableDictionary result)
		{
			if (user == null)
				throw new ValvavanException(ValvavanErrorCode.LogonIsRequired);

			var id = parameters.ValueForKey(new NSString("Id")) as NSUuid;
			var key = (short)((parameters.ValueForKey(new NSString("Key")) as NSNumber).Int32Value);

			result.SetValueForKey(id, new NSString("Id"));

			var otp = await user.ReadOtpFromDeviceAsync(id.AsString(), key);

			// The OTP read from the device is returned under "Otp".
			result.SetValueForKey(GetNSObject(otp), new NSString("Otp"));
		}

		internal void NotifyAboutPmAccountsChanges(IDevicePasswordManager pm)
		{
			Task.Run(() =>
			{
				// The three change sets are read from the password manager once, up front. They
				// are then turned into separate arrays under newItems, changedItems and
				// deletedItems.
				PmAccountModel[] newItems = pm.GetNewItems();
				PmAccountModel[] changedItems = pm.GetChangedItems();
				short[] deletedItems = pm.GetDeletedItems();

				NSMutableArray newItemsArray = new NSMutableArray();
				NSMutableArray changedItemsArray = new NSMutableArray();
				NSMutableArray deletedItemsArray = new NSMutableArray();

				foreach (var pmAccount in newItems)
				{
					NSMutableDictionary item = new NSMutableDictionary();
					item.SetValueForKey(GetNSObject(pmAccount.Key), new NSString("Key"));
					item.SetValueForKey(GetNSObject(pmAccount.Name), new NSString("Name"));
					item.SetValueForKey(GetNSObject(pmAccount.Apps), new NSString("Apps"));
					item.SetValueForKey(GetNSObject(pmAccount.Urls), new NSString("Urls"));
					item.SetValueForKey(GetNSObject(pmAccount.Login), new NSString("Login"));
					item.SetValueForKey(GetNSObject(pmAccount.OtpKey > 0), new NSString("HasOtpSecret"));

					newItemsArray.Add(item);
				}

				foreach (var pmAccount in changedItems)
				{
					NSMutableDictionary item = new NSMutableDictionary();
					item.SetValueForKey(GetNSObject(pmAccount.Key), new NSString("Key"));
					item.SetValueForKey(GetNSObject(pmAccount.Name), new NSString("Name"));
					item.SetValueForKey(GetNSObject(pmAccount.Apps), new NSString("Apps"));
					item.SetValueForKey(GetNSObject(pmAccount.Urls), new NSString("Urls"));
					item.SetValueForKey(GetNSObject(pmAccount.Login), new NSString("Login"));
					item.SetValueForKey(GetNSObject(pmAccount.OtpKey > 0), new NSString("HasOtpSecret"));

					changedItemsArray.Add(item);
				}

				// Deleted entries carry only their Key, since no account data remains for them.
				foreach (var key in deletedItems)
				{
					NSMutableDictionary item = new NSMutableDictionary();
					item.SetValueForKey(GetNSObject(key), new NSString("Key"));
					deletedItemsArray.Add(item);
				}

				NSMutableDictionary result = new NSMutableDictionary();
				// One event covers all the changes for a single device, identified by pm.DeviceId.
				result.SetValueForKey(new NSUuid(pm.DeviceId), new NSString("Id"));
				result.SetValueForKey(newItemsArray, new NSString("newItems"));
				result.SetValueForKey(changedItemsArray, new NSString("changedItems"));
				result.SetValueForKey(deletedItemsArray, new NSString("deletedItems"));

				NSData data = NSKeyedArchiver.ArchivedDataWithRootObject(result);

				SendDataToPort((int)ServerEvent.PmAccountsChanged, data);
			});
		}

		void GetPmAccountsByAppInfo(NSDictionary parameters, NSMutableDictionary result)
		{
			if (user == null)
				throw new ValvavanException(ValvavanErrorCode.LogonIsRequired);

			string domain = parameters.ValueForKey(new NSString("Domain")) as NSString;
			string appName = parameters.ValueForKey(new NSString("AppName")) as NSString;
			string login = parameters.ValueForKey(new NSString("Login")) as NSString;

			// The application name fills both Description and ProcessName, and the domain and
			// login narrow the match.
			AppInfo appInfo = new AppInfo { Description = appName, Domain = domain, ProcessName = appName, Login = login };

			var pmAccountsByAppInfo = user.GetPmAccountsByAppInfo(appInfo);

			NSMutableArray pmAccountsByAppInfoArray = new NSMutableArray();

			foreach (var pmAccount in pmAccountsByAppInfo)
			{
				NSMutableDictionary item = new NSMutableDictionary();
				// Matches can come from several devices, so each item carries its own device id,
				// unlike GetPmAccounts.
				item.SetValueForKey(GetNSObject(pmAccount.DeviceId), new NSString("Id"));
				item.SetValueForKey(GetNSObject(pmAccount.Key), new NSString("Key"));
				item.SetValueForKey(GetNSObject(pmAccount.Name), new NSString("Name"));
				item.SetValueForKey(GetNSObject(pmAccount.Apps), new NSString("Apps"));
				item.SetValueForKey(GetNSObject(pmAccount.Urls), new NSString("Urls"));
				item.SetValueForKey(GetNSObject(pmAccount.Login), new NSString("Login"));
				item.SetValueForKey(GetNSObject(pmAccount.OtpKey > 0), new NSString("HasOtpSecret"));

				pmAccountsByAppInfoArray.Add(item);
			}

			// The request's domain, app name and login are echoed back so the client can pair this
			// response with its query.
			result.SetValueForKey(pmAccountsByAppInfoArray, new NSString("pmAccountsByAppInfo"));
			result.SetValueForKey(GetNSObject(domain), new NSString("Domain"));
			result.SetValueForKey(GetNSObject(appName), new NSString("AppName"));
			result.SetValueForKey(GetNSObject(login), new NSString("Login"));
		}

		void GetOtpAccountsByAppInfo(NSDictionary parameters, NSMutableDictionary result)
		{
			if (user == null)
				throw new ValvavanException(ValvavanErrorCode.LogonIsRequired);

			string domain = parameters.ValueForKey(new NSString("Domain")) as NSString;
			string appName = parameters.ValueForKey(new NSString("AppName")) as NSString;
			string login = parameters.ValueForKey(new NSString("Login")) as NSString;

			AppInfo appInfo = new AppInfo { Description = appName, Domain = domain, ProcessName = appName, Login = login };

			// Same request and response shape as GetPmAccountsByAppInfo. Only the session call
			// differs, and the results are written under the same "pmAccountsByAppInfo" key.
			var pmAccountsByAppInfo = user.GetOtpAccountsByAppInfo(appInfo);

			NSMutableArray pmAccountsByAppInfoArray = new NSMutableArray();

			foreach (var pmAccount in pmAccountsByAppInfo)
			{
				NSMutableDictionary item = new NSMutableDictionary();
				item.SetValueForKey(GetNSObject(pmAccount.DeviceId), new NSString("Id"));
				item.SetValueForKey(GetNSObject(pmAccount.Key), new NSString("Key"));
				item.SetValueForKey(GetNSObject(pmAccount.Name), new NSString("Name"));
				item.SetValueForKey(GetNSObject(pmAccount.Apps), new NSString("Apps"));
				item.SetValueForKey(GetNSObject(pmAccount.Urls), new NSString("Urls"));
				item.SetValueForKey(GetNSObject(pmAccount.Login), new NSString("Login"));
				item.SetValueForKey(GetNSObject(pmAccount.OtpKey > 0), new NSString("HasOtpSecret"));

				pmAccountsByAppInfoArray.Add(item);
			}

			result.SetValueForKey(pmAccountsByAppInfoArray, new NSString("pmAccountsByAppInfo"));
			result.SetValueForKey(GetNSObject(domain), new NSString("Domain"));
			result.SetValueForKey(GetNSObject(appName), new NSString("AppName"));
			result.SetValueForKey(GetNSObject(login), new NSString("Login"));
		}

		/// <summary>
		/// Handlers use this lookup instead of Find so that an unknown id becomes a DeviceNotFound
		/// error response instead of a null device.
		/// </summary>
		private BleDevice GetDevice(string deviceId)
		{
			var device = ValvavanCore.BleDevicesManager.Find(deviceId);
			if (device == null)
				throw new ValvavanException(ValvavanErrorCode.DeviceNotFound);
			return device;
		}

		internal void OnProximityUpdated()
		{
			// With no active monitoring requests, proximity changes are not sent at all.
			if (proximityMonitoring > 0)
			{
				Task.Run(() =>
				{
					try
					{
						NSMutableDictionary resultDict = new NSMutableDictionary();
						GetDevicesProximity(resultDict);

						NSData data = NSKeyedArchiver.ArchivedDataWithRootObject(resultDict);
						SendDataToPort((int)ServerEvent.ProximityUpdated, data);
					}
					catch (Exception ex)
					{
						WriteLine(ex);
					}
				});
			}
		}

		/// <summary>
		/// A lighter version of GetDevices that carries only Id and Proximity per device. It uses
		/// the same "storedDevices" key.
		/// </summary>
		private void GetDevicesProximity(NSMutableDictionary result)
		{
			NSMutableArray resultArray = new NSMutableArray();

			foreach (var device in ValvavanCore.BleDevicesManager.Devices)
			{
				NSMutableDictionary deviceDict = new NSMutableDictionary();
				deviceDict.SetValueForKey(new NSUuid(device.Id), new NSString("Id"));
				deviceDict.SetValueForKey(GetNSObject(device.Proximity), new NSString("Proximity"));

				resultArray.Add(deviceDict);
			}

			result.SetValueForKey(resultArray, new NSString("storedDevices"));
		}

		/// <summary>
		/// The button code is sent as the integer value of the enum, along with the device's Id as
		/// an NSUuid.
		/// </summary>
		internal void OnDeviceButtonPress(string deviceId, ButtonPressCode code)
		{
			Task.Run(() =>
			{
				try
				{
					NSMutableDictionary result = new NSMutableDictionary();
					result.SetValueForKey(new NSUuid(deviceId), new NSString("Id"));
					result.SetValueForKey(GetNSObject((int)code), new NSString("Code"));

					NSData data = NSKeyedArchiver.ArchivedDataWithRootObject(result);
					SendDataToPort((int)ServerEvent.DeviceButtonPress, data);
				}
				catch (Exception ex)
				{
					WriteLine(ex);
				}
			});
		}

		/// <summary>
		/// The push has the same layout as the GetDevices response, so the client can handle both
		/// with the same code.
		/// </summary>
		internal void OnDevicesUpdated()
		{
			Task.Run(() =>
			{
				try
				{
					NSMutableDictionary resultDict = new NSMutableDictionary();
					GetDevices(resultDict);

					NSData data = NSKeyedArchiver.ArchivedDataWithRootObject(resultDict);
					SendDataToPort((int)ServerEvent.DevicesUpdated, data);
				}
				catch (Exception ex)
				{
					WriteLine(ex);
				}
			});
		}

		private void GetDevices(NSMutableDictionary result)
		{
			NSMutableArray resultArray = new NSMutableArray();

			foreach (var device in ValvavanCore.BleDevicesManager.Devices)
			{
				// The monitor may be null for a device without proximity settings. The proximity
				// fields below then fall back to false, 0 or null.
				var monitor = ValvavanCore.ProximityMonitorsManager.FindMonitor(device);

				NSMutableDictionary deviceDict = new NSMutableDictionary();

				deviceDict.SetValueForKey(new NSUuid(device.Id), new NSString("Id"));
				deviceDict.SetValueForKey(GetNSObject(device.BatteryPercent), new NSString("BatteryPercent"));
				deviceDict.SetValueForKey(GetNSObject(device.IsLowBattery), new NSString("IsLowBattery"));
				deviceDict.SetValueForKey(GetNSObject(device.Proximity), new NSString("Proximity"));
				deviceDict.SetValueForKey(GetNSObject(device.IsError), new NSString("IsError"));
				deviceDict.SetValueForKey(GetNSObject(device.IsBoot), new NSString("IsBoot"));
				deviceDict.SetValueForKey(GetNSObject((int)device.ErrorCode), new NSString("ErrorCode"));
				deviceDict.SetValueForKey(GetNSObject(device.ErrorMessage), new NSString("ErrorMessage"));
				deviceDict.SetValueForKey(GetNSObject(device.IsConnected), new NSString("IsConnected"));
				// A device without a name is reported with a fixed placeholder name.
				deviceDict.SetValueForKey(GetNSObject(device.Name ?? "Valvavan-xxxxx"), new NSString("Name"));
				deviceDict.SetValueForKey(GetNSObject(device.DeviceType), new NSString("DeviceType"));
				// The device type is sent both as its raw value and as the readable string from
				// BleUtils.
				deviceDict.SetValueForKey(GetNSObject(BleUtils.GetHumanReadableDeviceType(device.DeviceType)), new NSString("DeviceTypeString"));
				deviceDict.SetValueForKey(GetNSObject(device.FirmwareVersion), new NSString("FirmwareVersion")); 
				deviceDict.SetValueForKey(GetNSObject(device.Temperature), new NSString("Temperature")); 
				deviceDict.SetValueForKey(GetNSObject(device.IsInitialized), new NSString("IsInitialized")); 
				deviceDict.SetValueForKey(GetNSObject(device.SerialNo), new NSString("SerialNo"));
				deviceDict.SetValueForKey(GetNSObject(device.ChipHardwareId), new NSString("ChipHardwareId"));
				deviceDict.SetValueForKey(GetNSObject(device.ChipId), new NSString("ChipId"));
				deviceDict.SetValueForKey(GetNSObject(device.MAC), new NSString("MAC"));
				deviceDict.SetValueForKey(GetNSObject(device.SoftdeviceVersion), new NSString("SoftdeviceVersion"));
				deviceDict.SetValueForKey(GetNSObject(device.BootloaderVersion), new NSString("BootloaderVersion"));
				deviceDict.SetValueForKey(GetNSObject(device.IsSupportsDynamicStorage), new NSString("IsSupportsDynamicStorage"));
				deviceDict.SetValueForKey(GetNSObject(device.IsPropertiesLoaded), new NSString("IsPropertiesLoaded"));
				deviceDict.SetValueForKey(GetNSObject((int)device.State), new NSString("State"));

				// Proximity monitor
				deviceDict.SetValueForKey(GetNSObject(monitor?.IsEnabled ?? false), new NSString("UseToLockUnlockPC"));
				deviceDict.SetValueForKey(GetNSObject(monitor?.LockProximity ?? 0), new NSString("LockProximity"));
				deviceDict.SetValueForKey(GetNSObject(monitor?.UnlockProximity ?? 0), new NSString("UnlockProximity"));
				deviceDict.SetValueForKey(GetNSObject(monitor?.UnlockLogin), new NSString("UnlockLogin"));
				deviceDict.SetValueForKey(GetNSObject(monitor?.UnlockPasswordKey ?? 0), new NSString("UnlockPasswordKey"));
				deviceDict.SetValueForKey(GetNSObject(monitor?.IsManualUnlock ?? false), new NSString("IsManualUnlock"));
				
				resultArray.Add(deviceDict);
			}

			result.SetValueForKey(resultArray, new NSString("storedDevices"));
			// The adapter state is added alongside the device list, so one response or push gives
			// the client both.
			result.SetValueForKey(GetNSObject((int)connectionManager.State), new NSString("adapterState"));
		}

		#endregion    
	}
}
