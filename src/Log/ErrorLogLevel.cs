namespace Gartetix.GartetixX.Log
{
    /// <summary>
    /// Level of a log entry.
    /// </summary>
    public enum ErrorLogLevel
    {
        Warning,
        ERROR
    }
}
