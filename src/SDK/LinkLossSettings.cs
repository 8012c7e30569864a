/*
 * Plain settable link-loss options for a key, with no logic; Proximity is an unbounded int.
 */
namespace Valvavan.SDK
{
    public class LinkLossSettings
    {
        public bool IsEnabled { get; set; }
        public bool UseTrustedPlaces { get; set; }
        public bool SoundOnValvavanKey { get; set; }
        public string RingtoneId { get; set; }
        public int Proximity { get; set; }
    }
}
