/*
 * Carries the Bluetooth adapter's state before and after a change, so handlers can act on the
 * transition and not only on the new state.
 */
using System;

namespace Valvavan.SDK
{
    public class AdapterStateChangedEventArgs : EventArgs
    {
        public BluetoothAdapterState OldState { get; }
        public BluetoothAdapterState NewState { get; }

        public AdapterStateChangedEventArgs(BluetoothAdapterState oldState, BluetoothAdapterState newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }
}
