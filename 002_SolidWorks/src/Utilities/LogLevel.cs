namespace Utilities
{
    /// <summary>
    /// Both spellings of a level name the same level.
    /// </summary>
    public enum LogLevel
    {
        Info,
        Error,
        INFO = Info,
        SEVERE = Error
    }
}
