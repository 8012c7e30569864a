/*
 * Creates long operations and looks them up by integer id.
 */
namespace Valvavan.SDK
{
    public interface ILongOperationsManager
    {
        LongOperation Create();
        LongOperation Get(int id);
        void Shutdown();
    }
}
