namespace Valvavan.SDK
{
    public class ProximityMonitorSettings
    {
        public bool IsEnabled { get; set; }
        public bool IsManualUnlock { get; set; }
        public int UnlockProximity { get; set; }
        public int LockProximity { get; set; }
        public string UnlockLogin { get; set; }
        /// <summary> Only carried from the UI to the key; the monitors keep UnlockPasswordKey instead. </summary>
        public string Password { get; set; }
        public short UnlockPasswordKey { get; set; }
        public bool IsPinEnabled { get; set; }
        public string Salt { get; set; }
        public string Token { get; set; }
    }
}
