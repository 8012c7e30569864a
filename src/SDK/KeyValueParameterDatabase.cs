/*
 * Keeps string settings in the caller's list, guarded by a single lock, and raises Changed after
 * every save and after any delete that removes an entry. Keys are matched with ordinal string
 * equality, and the first match wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvavan.SDK
{
    public class KeyValueParameterDatabase : IKeyValueParameterDatabase
    {
        private readonly List<KeyValueParameter> parameters;
        private readonly object locker = new object();

        public KeyValueParameterDatabase(List<KeyValueParameter> parameters)
        {
            // The list is stored as given, not copied, so the caller sees every change made here.
            this.parameters = parameters;
        }

        public string Get(string key)
        {
            lock (locker)
            {
                // Returns null when the key is missing.
                return parameters.FirstOrDefault(x => x.Key == key)?.Value;
            }
        }

        public event EventHandler Changed;

        public void Save(string key, string value)
        {
            lock (locker)
            {
                KeyValueParameter parameter = parameters.FirstOrDefault(x => x.Key == key);
                if (parameter != null)
                {
                    parameter.Value = value;
                }
                else
                {
                    parameters.Add(new KeyValueParameter(key, value));
                }

                // Changed fires even when the value is unchanged, and handlers run while the lock
                // is held.
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Delete(string key)
        {
            lock (locker)
            {
                KeyValueParameter parameter = parameters.FirstOrDefault(x => x.Key == key);
                if (parameter != null)
                {
                    parameters.Remove(parameter);
                    Changed?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
