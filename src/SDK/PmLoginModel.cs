/*
 * Holds a short key with its login string, both set once in the constructor.
 */
namespace Valvavan.SDK
{
    public class PmLoginModel
    {
        public short Key { get; }
        public string Login { get; }

        public PmLoginModel(short key, string login)
        {
            Key = key;
            Login = login;
        }
    }
}
