/*
 * Runs a full device update in the background. Start claims a process-wide flag, then a task
 * switches the device into its bootloader, optionally uploads a new bootloader, uploads the
 * firmware and releases the boot connection. Progress, steps and the outcome are reported only
 * through the shared LongOperation, and only the already-updating check throws to Start's caller.
 */
using System;
using System.Threading.Tasks;
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    public class FirmwareUpdateManager : Logger, IFirmwareUpdateManager
    {
        /// <summary>
        /// Static, so at most one update runs across all instances. It is set under the lock in
        /// Start and cleared in the task's finally.
        /// </summary>
        static bool updateRunning = false;
        static object updateRunningLocker = new object();

        readonly LongOperation longOperation;
        readonly IBleConnectionManager connectionManager;

        public FirmwareUpdateManager(ILog log, IBleConnectionManager connectionManager, LongOperation longOperation)
            : base(nameof(FirmwareUpdateManager), log)
        {
            this.longOperation = longOperation;
            this.connectionManager = connectionManager;
        }

        public void Start(BleDevice device, bool updateBoot, string path)
        {
            // Checking and setting updateRunning under lock
            lock (updateRunningLocker)
            {
                if (longOperation.IsRunning || updateRunning)
                    throw new ValvavanException(ValvavanErrorCode.DeviceIsAlreadyUpdating);

                updateRunning = true;
            }

            // Start returns as soon as the task is queued; completion is signalled by
            // longOperation.Done.
            Task.Run(async () =>
            {
                try
                {
                    ValvavanCore.DisableProximityMonitoring();

                    longOperation.Start();

                    IBleConnection bootConnection;

                    // A device that is already in bootloader mode is used as it is, and the
                    // bootloader itself is then not updated.
                    if (device.IsBoot)
                    {
                        bootConnection = device.Connection;
                        updateBoot = false;
                    }
                    else
                    {
                        if (!connectionManager.SupportsDiscoveryAndDeviceManagement)
                            longOperation.SetStep(1, true);

                        var cmdReboot = new SystemActionCommand(SystemActionCommand.Param.GotoBootloader);
                        await cmdReboot.RunAsync(device);

                        // After the reboot command, the boot-mode device is reached through a
                        // separate connection obtained from the manager, and this can be cancelled
                        // through the operation's token.
                        bootConnection = await connectionManager.ConnectCorrespondingBootAsync(device.Connection, longOperation.CancellationToken);
                        await bootConnection.WaitForConnect(false, -1, longOperation.CancellationToken);
                    }

                    FirmwareImageUploader imageUploader = new FirmwareImageUploader(path, log);
                    if (updateBoot)
                    {
                        longOperation.SetStep(4, false);
                        // When a bootloader update is included, the two uploads share one bar:
                        // bootloader progress maps to 0–50 and firmware to 50–100, so firmware
                        // Progress 40 shows 70.
                        longOperation.TotalProgressCalculator = () => longOperation.TotalProgress = longOperation.Progress / 2;

                        await imageUploader.RunAsync(true, bootConnection, longOperation);

                        if (!connectionManager.SupportsDiscoveryAndDeviceManagement)
                            longOperation.SetStep(1, true);

                        // The uploader disconnects when it finishes, so the boot connection must
                        // be re-established before the firmware upload.
                        bootConnection = await connectionManager.ReconnectBootAsync(bootConnection, longOperation.CancellationToken);
                        await bootConnection.WaitForConnect(false, -1, longOperation.CancellationToken);
                    }

                    longOperation.SetStep(3, false);

                    if (updateBoot)
                        longOperation.TotalProgressCalculator = () => longOperation.TotalProgress = 50 + longOperation.Progress / 2;
                    else
                        longOperation.TotalProgressCalculator = () => longOperation.TotalProgress = longOperation.Progress;

                    await imageUploader.RunAsync(false, bootConnection, longOperation);

                    if (!connectionManager.SupportsDiscoveryAndDeviceManagement)
                        longOperation.SetStep(2, true);

                    await connectionManager.ReleaseBootAsync(bootConnection);

                    longOperation.SetStep(5, true);
                }
                catch (OperationCanceledException) // User cancelation
                {
                    longOperation.ErrorCode = ValvavanErrorCode.Cancelled;
                }
                catch(ValvavanException ex)
                {
                    longOperation.ErrorCode = ex.ErrorCode;
                    longOperation.ErrorMessage = ex.Message;
                    WriteLine(ex);
                }
                catch (Exception ex)
                {
                    longOperation.ErrorCode = ValvavanErrorCode.Failed;
                    longOperation.ErrorMessage = ex.FlattenMessage();
                    WriteLine(ex);
                }
                finally
                {
                    // Runs on every path, so the flag is cleared and proximity monitoring is
                    // re-enabled even after a failure.
                    longOperation.Done();
                    updateRunning = false;
                    ValvavanCore.EnableProximityMonitoring();
                }
            });
        }

        public void Cancel(int timeout)
        {
            longOperation.Cancel(timeout);
        }
    }
}
