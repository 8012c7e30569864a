/*
 * A named string setting whose key is fixed at construction and whose value can change.
 */
namespace Valvavan.SDK
{
    public class KeyValueParameter
    {
        public string Key { get; }
        public string Value { get; set; }

        public KeyValueParameter(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }
}
