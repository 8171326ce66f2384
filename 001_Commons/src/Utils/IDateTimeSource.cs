namespace Commons.Utils
{
    public interface IDateTimeSource
    {
        /// <summary>The checked time: throws while the clock is not trusted.</summary>
        DateTime Now { get; }

        /// <summary>The time without the check.</summary>
        DateTime NowUnsafe { get; }
    }
}
