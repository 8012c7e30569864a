namespace Valvavan.Infrastructure
{
    /// <summary> State of the password manager data loaded from a key. </summary>
    public enum LoadState
    {
        NotLoaded = 0,
        Loading,
        Loaded,
        Error,
    }
}
