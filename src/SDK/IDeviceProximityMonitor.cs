using System;
using System.Threading.Tasks;

namespace Valvavan.SDK
{
    /// <summary>
    /// A per-device monitor that can lock and unlock the workstation.
    /// </summary>
    public interface IDeviceProximityMonitor
    {
        BleDevice Device { get; }

        // Properties
        bool IsEnabled { get; }
        bool IsManualUnlock { get; }
        
        /// <summary>The value of the proximity to lock the workstation</summary>
        int LockProximity { get; }

        /// <summary>The login that is used to unlock the workstation</summary>
        string UnlockLogin { get; }

        /// <summary>The password key that is used to unlock the workstation</summary>
        short UnlockPasswordKey { get; }

        /// <summary>The value of the proximity to unlock the workstation</summary>
        /// <remarks>The value must be greater than or equal to LockProximity value</remarks>
        int UnlockProximity { get; }

        /// <summary>
        /// Gets a value indicating whether the logon operation is allowed on this device.
        /// </summary>
        bool IsLogonAllowed { get; }
        
        bool IsDeviceConnected { get; }

        /// <summary>
        /// The latest proximity reading and the time it was taken.
        /// </summary>
        double LastProximity { get; }

        DateTime LastProximityTime { get; }

        // Methods

        /// <summary>
        /// Fires the DoLock event on this proximity monitor
        /// </summary>
        Task LockWorkstation();

        /// <summary>
        /// Tries to unlock the workstation via this proximity monitor. The related event will be fired upon unlock.
        /// If there is no credentials on the workstation, the operation will fail.
        /// </summary>
        /// <returns>Unlock operation result</returns>
        Task TryUnlockWorkstation();

        /// <summary>
        /// Settings can also be read and written as one object.
        /// </summary>
        ProximityMonitorSettings GetSettings();

        void SetSettings(ProximityMonitorSettings settings);

        void Shutdown();

        void ResetState();
    }
}
