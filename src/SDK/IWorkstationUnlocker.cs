/*
 * Unlock-only contract; WorkstationLockerUnlocker.SetUnlocker refuses it by throwing.
 */
using System.Threading.Tasks;

namespace Valvavan.SDK
{
    public interface IWorkstationUnlocker
    {
        Task SendLogonWorkstationAsync(string login, string pass, string deviceId);
    }
}
