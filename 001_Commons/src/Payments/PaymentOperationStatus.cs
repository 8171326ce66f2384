namespace Commons.Payments
{
    /// <summary>
    /// State of a payment operation: pending, succeeded or failed. The other names, from other
    /// generations of the code and the terminal services, are aliases of these three, so a loop
    /// waiting on one spelling ends on a status returned in another. Stored and sent as
    /// ToString() text, which gives the first name of each value, and read back with ToEnum,
    /// which takes any of them.
    /// </summary>
    public enum PaymentOperationStatus
    {
        Pending,
        Success,
        Failed,

        New = Pending,
        CREATED = Pending,
        PENDING = Pending,
        Wait = Pending,
        Working = Pending,
        PROCESSING = Pending,
        EXECUTING = Pending,

        SUCCESS = Success,
        Completed = Success,
        Done = Success,
        Finished = Success,

        FAILED = Failed,
        Error = Failed,
        ERROR = Failed,
        Cancel = Failed
    }
}
