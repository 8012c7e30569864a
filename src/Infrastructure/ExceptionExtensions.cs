/*
 * Joins exception messages into one space-separated line by walking inner exceptions depth first.
 */
using System;
using System.Collections.Generic;

namespace Valvavan.Infrastructure
{
    public static class ExceptionExtensions
    {
        /// <summary> The messages of the exception and of all its inner exceptions, in order. </summary>
        public static string FlattenMessage(this Exception ex)
        {
            var messages = new List<string>();
            Collect(ex, messages);
            return string.Join(" ", messages);
        }

        static void Collect(Exception ex, List<string> messages)
        {
            if (ex == null)
                return;

            // An aggregate's own message is left out; each inner exception is followed in order
            // instead, so a failed Task shows the messages of its causes.
            if (ex is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                    Collect(inner, messages);
                return;
            }

            messages.Add(ex.Message);
            Collect(ex.InnerException, messages);
        }
    }
}
