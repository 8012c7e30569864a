/*
 * Registers long operations under increasing ids and looks them up by id. Every access to the
 * shared dictionary and counter happens under a lock on the dictionary, so operations created from
 * several threads get distinct ids.
 */
using System.Collections.Generic;

namespace Valvavan.SDK
{
    /// <summary> Hands out long operations with ids counting from 1, and finds them by id. </summary>
    public class LongOperationsManager : ILongOperationsManager
    {
        readonly Dictionary<int, LongOperation> operations = new Dictionary<int, LongOperation>();
        int lastId;

        public LongOperation Create()
        {
            lock (operations)
            {
                // The pre-increment gives the first operation id 1. Shutdown empties the table but
                // leaves the counter, so ids are not handed out again.
                var operation = new LongOperation(++lastId);
                operations.Add(operation.Id, operation);
                return operation;
            }
        }

        public LongOperation Get(int id)
        {
            lock (operations)
            {
                if (!operations.TryGetValue(id, out LongOperation operation))
                    throw new ValvavanException(ValvavanErrorCode.RecordNotFound, $"long operation {id}");
                return operation;
            }
        }

        public void Shutdown()
        {
            lock (operations)
            {
                foreach (var operation in operations.Values)
                    operation.Cancel(0);
                operations.Clear();
            }
        }
    }
}
