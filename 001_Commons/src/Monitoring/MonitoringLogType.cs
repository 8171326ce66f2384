namespace Commons.Monitoring
{
    /// <summary>
    /// Kind of a monitoring log line, as ILogger writes them (Log, LogError).
    /// </summary>
    public enum MonitoringLogType
    {
        Info,
        Error
    }
}
