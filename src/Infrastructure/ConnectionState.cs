namespace Valvavan.Infrastructure
{
    public enum ConnectionState
    {
        Disconnected,
        Connected,
        /// <summary> The peripheral lacks the key's service or characteristics. </summary>
        Invalid,
    }
}
