/*
 * Lock-only contract; WorkstationLockerUnlocker.SetLocker refuses it by throwing.
 */
using System.Threading.Tasks;

namespace Valvavan.SDK
{
    public interface IWorkstationLocker
    {
        Task LockWorkstationAsync();
    }
}
