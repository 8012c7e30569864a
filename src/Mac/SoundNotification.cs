/*
 * Implements the sound notification callbacks with empty bodies, so alarm on and off requests,
 * whatever the duration, have no effect.
 */
using Foundation;
using Valvavan.SDK;

namespace Valvavan.Mac
{
    public class SoundNotification : ISoundNotification
    {
        public void AlarmSoundOff()
        {
        }

        public void AlarmSoundOn(int duration)
        {
        }
    }
}
