namespace ValnovanUtil
{
    /// <summary>
    /// A line is logged when its level is at or below the configured one, so DEBUG (6) logs all.
    /// </summary>
    public enum LogLevel
    {
        ERROR = 3,
        WARNING = 4,
        INFO = 5,
        DEBUG = 6
    }
}
