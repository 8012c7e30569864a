/*
 * Contract for a BLE command whose message code can be read and set.
 */
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    public interface IBleCommand
    {
        BleMessageCode Code { get; set; }
    }
}
