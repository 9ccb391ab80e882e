/*
 * Log severities from OFF=0 through DEBUG=5, with NOUSE set apart at 10.
 */
namespace Com.Evritra.Fox.Common
{
    public enum LogLevel
    {
        OFF,
        FATAL,
        ERROR,
        WARN,
        INFO,
        DEBUG,
        NOUSE = 10,
    };
}
