/*
 * Log levels, numbered so that a level can also be passed as an int.
 */
namespace GameLoader
{
    public enum LogLevel
    {
        NONE = 0,
        DEBUG = 1,
        INFO = 2,
        WARIN = 3,
        ERROR = 4,
        EXCEPT = 5,
        ALL = 6
    }
}
