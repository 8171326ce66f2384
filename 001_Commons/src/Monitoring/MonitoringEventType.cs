namespace Commons.Monitoring
{
    /// <summary>
    /// Kind of a monitoring event, as MonitoringFacade raises them (AddErrorEvent,
    /// AddWarningEvent).
    /// </summary>
    public enum MonitoringEventType
    {
        Error,
        Warning
    }
}
