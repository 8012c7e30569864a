using System;
using Foundation;

namespace Valvavan.MacBLE
{
    public static class MacUtils
    {
        #region Parameter conversion methods to BleManager->BleDevice->BlePeripheral data
        internal static NSUuid GetParamAsUuid(NSDictionary parameters, string name)
        {
            // Returns null when the key is absent or holds another type.
            return parameters.ValueForKey(new NSString(name)) as NSUuid;
        }

        internal static int GetParamAsInt(NSDictionary parameters, string name)
        {
            // A missing key or a value that is not an NSNumber yields null here, and the explicit
            // cast then throws instead of returning 0.
            return (int)(parameters.ValueForKey(new NSString(name)) as NSNumber);
        }

        internal static string GetParamAsString(NSDictionary parameters, string name)
        {
            // A missing key or a non-NSString value yields null, which the conversion passes through
            // as a null string.
            return parameters.ValueForKey(new NSString(name)) as NSString;
        }

        internal static bool GetParamAsBool(NSDictionary parameters, string name)
        {
            // As with the int reader, a missing key or a non-number value makes the cast throw
            // rather than return false.
            return (bool)(parameters.ValueForKey(new NSString(name)) as NSNumber);
        }

        /// <summary> 
        /// Application dependent conversion from .NET to NSObject value
        /// </summary>
        public static NSObject GetNSObject(string value)
        {
            // Null maps to NSNull because native collections cannot hold a null entry.
            if (value == null)
                return NSNull.Null;
            else
                return new NSString(value);
        }

        /// <summary> 
        /// Application dependent conversion from .NET to NSObject value
        /// </summary>
        public static NSObject GetNSObject(int value)
        {
            return new NSNumber(value);
        }

        /// <summary> 
        /// Application dependent conversion from .NET to NSObject value
        /// </summary>
        public static NSObject GetNSObject(bool value)
        {
            return new NSNumber(value);
        }

        /// <summary> 
        /// Application dependent conversion from .NET to NSObject value
        /// </summary>
        public static NSObject GetNSObject(Version value)
        {
            return new NSString(value.ToString(3));
        }

        /// <summary> 
        /// Application dependent conversion from .NET to NSObject value
        /// </summary>
        public static NSObject GetNSObject(long value)
        {
            return new NSNumber(value);
        }

        /// <summary> 
        /// Application dependent conversion from .NET to NSObject value
        /// </summary>
        public static NSObject GetNSObject(double value)
        {
            return new NSNumber(value);
        }

        #endregion
    }
}
