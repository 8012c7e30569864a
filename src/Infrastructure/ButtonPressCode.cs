namespace Valvavan.Infrastructure
{
    /// <summary> The key's raw button press codes, as its button event carries them. </summary>
    public enum ButtonPressCode
    {
    }
}
