namespace Valvavan.SDK
{
    /// <summary> Sound notification interface </summary>
    public interface ISoundNotification
    {
        /// <summary> 
        /// Start alarm sound
        /// </summary>
        void AlarmSoundOn(int duration);

        /// <summary> 
        /// Stop alarm sound
        /// </summary>
        void AlarmSoundOff();
    }
}
