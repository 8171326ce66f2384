using System;
using System.Collections.Generic;
using System.Linq;
using Commons.Utils;

namespace FiscalCore.Utils.Monitoring
{
    /// <summary>
    /// Open monitoring events of one fiscal module, kept in memory by category and tag and logged
    /// when they appear or clear, so a state that repeats on every retry is logged once. A new
    /// event replaces the open one of the same category and tag. No monitoring server is known,
    /// so nothing is sent anywhere.
    /// </summary>
    public class MonitoringFacade
    {
        private const string LOG_TAG = "Monitoring";

        private static readonly object instancesLock = new object();
        private static readonly List<MonitoringFacade> instances = new List<MonitoringFacade>();

        private readonly object eventsLock = new object();
        private readonly Dictionary<string, MonitoringEvent> events = new Dictionary<string, MonitoringEvent>();
        private readonly ILogger logger;

        public MonitoringFacade(ILogger logger)
        {
            this.logger = logger;
            lock (instancesLock)
            {
                instances.Add(this);
            }
        }

        public void AddErrorEvent(string category, string tag, string message)
        {
            AddEvent(true, category, tag, message);
        }

        public void AddWarningEvent(string category, string tag, string message)
        {
            AddEvent(false, category, tag, message);
        }

        /// <summary>
        /// A null tag clears every event of the category.
        /// </summary>
        public void ClearEvents(string category, string tag)
        {
            List<MonitoringEvent> cleared;
            lock (eventsLock)
            {
                cleared = events.Values.Where(e => e.Category == category && (tag == null || e.Tag == tag)).ToList();
                foreach (var e in cleared)
                    events.Remove(Key(e.Category, e.Tag));
            }
            foreach (var e in cleared)
                logger?.Log(LOG_TAG, "Cleared: " + e.Category + " " + e.Tag);
        }

        private void AddEvent(bool isError, string category, string tag, string message)
        {
            var key = Key(category, tag);
            lock (eventsLock)
            {
                // A repeat of the open event is not logged again.
                if (events.TryGetValue(key, out var existing) && existing.IsError == isError && existing.Message == message)
                    return;
                events[key] = new MonitoringEvent(isError, DateTime.Now, category, tag, message);
            }
            if (isError)
                logger?.LogError(LOG_TAG, category + " " + tag + ": " + message);
            else
                logger?.Log(LOG_TAG, "Warning: " + category + " " + tag + ": " + message);
        }

        private static string Key(string category, string tag) => category + "\n" + tag;

        /// <summary>
        /// Drops the events of every instance at service shutdown.
        /// </summary>
        public static void Terminate()
        {
            lock (instancesLock)
            {
                foreach (var instance in instances)
                {
                    lock (instance.eventsLock)
                    {
                        instance.events.Clear();
                    }
                }
                instances.Clear();
            }
        }

        public class MonitoringEvent
        {
            public MonitoringEvent(bool isError, DateTime date, string category, string tag, string message)
            {
                IsError = isError;
                Date = date;
                Category = category;
                Tag = tag;
                Message = message;
            }

            public bool IsError { get; }
            public DateTime Date { get; }
            public string Category { get; }
            public string Tag { get; }
            public string Message { get; }
        }
    }
}
