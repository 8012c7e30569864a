/*
 * Contract for a string key-value store with get, save and delete that raises Changed.
 */
using System;

namespace Valvavan.SDK
{
    public interface IKeyValueParameterDatabase
    {
        event EventHandler Changed;

        void Delete(string key);

        string Get(string key);

        void Save(string key, string value);
    }
}
