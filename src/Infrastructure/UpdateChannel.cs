namespace Valvavan.Infrastructure
{
    /// <summary> Firmware release channel, passed to the portal's firmware list as a number. </summary>
    public enum UpdateChannel
    {
    }
}
