/*
 * Combines lock by login and logon by login, password and device id with setters for a separate
 * locker and unlocker.
 */
using System.Threading.Tasks;

namespace Valvavan.SDK
{
    public interface IWorkstationLockerUnlocker
    {
        Task LockAsync(string login);
        Task LogonAsync(string login, string password, string deviceId);
        void SetLocker(IWorkstationLocker locker);
        void SetUnlocker(IWorkstationUnlocker unlocker);
    }
}
