namespace Common
{
    /// <summary>
    /// Ascending order of importance: a follower drops what is below its minimum. The PascalCase
    /// names are the same values under the spelling some callers use.
    /// </summary>
    public enum LogSeverity
    {
        unspecified = 0,
        debug = 1,
        network = 2,
        pimp = 3,
        information = 4,
        success = 5,
        highlight = 6,
        security = 7,
        warning = 8,
        alert = 9,
        error = 10,

        Info = information,
        Status = success,
        Warning = warning,
        Error = error
    }
}
