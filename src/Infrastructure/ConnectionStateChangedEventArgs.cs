/*
 * Carries a connection's state before and after a change; BleDevice reads NewState to reload the
 * key's properties on Connected.
 */
using System;

namespace Valvavan.Infrastructure
{
    public class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionState OldState { get; }
        public ConnectionState NewState { get; }

        public ConnectionStateChangedEventArgs(ConnectionState oldState, ConnectionState newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }
}
