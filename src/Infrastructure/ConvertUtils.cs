/*
 * Converts a DateTime to whole Unix seconds, first moving local or unspecified times to UTC.
 */
using System;

namespace Valvavan.Infrastructure
{
    public static class ConvertUtils
    {
        public static long ConvertToUnixTime(DateTime dt)
        {
            return new DateTimeOffset(dt.ToUniversalTime()).ToUnixTimeSeconds();
        }
    }
}
