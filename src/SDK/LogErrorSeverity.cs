/*
 * Log severities numbered from Error as 1 to Debug as 4.
 */
namespace Valvavan.SDK
{
    public enum LogErrorSeverity
    {
        Error = 1,
        Warning = 2,
        Information = 3,
        Debug = 4
    }
}
