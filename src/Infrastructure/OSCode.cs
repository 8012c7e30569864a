/*
 * Operating system codes; only the Mac is listed, as 1.
 */
namespace Valvavan.Infrastructure
{
    public enum OSCode
    {
        Mac = 1,
    }
}
