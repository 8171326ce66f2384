using System;
using System.Collections.Generic;
using System.Linq;
using Commons.Monitoring;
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
        // Weak, so the facades of modules dropped by a restart are not kept alive.
        private static readonly List<WeakReference<MonitoringFacade>> instances = new List<WeakReference<MonitoringFacade>>();

        private readonly object eventsLock = new object();
        private readonly Dictionary<string, MonitoringEventItem> events = new Dictionary<string, MonitoringEventItem>();
        private readonly ILogger logger;

        public MonitoringFacade(ILogger logger)
        {
            this.logger = logger;
            lock (instancesLock)
            {
                instances.RemoveAll(r => !r.TryGetTarget(out _));
                instances.Add(new WeakReference<MonitoringFacade>(this));
            }
        }

        public void AddErrorEvent(string category, string tag, string message)
        {
            AddEvent(MonitoringEventType.Error, category, tag, message);
        }

        public void AddWarningEvent(string category, string tag, string message)
        {
            AddEvent(MonitoringEventType.Warning, category, tag, message);
        }

        /// <summary>
        /// A null tag clears every event of the category.
        /// </summary>
        public void ClearEvents(string category, string tag)
        {
            List<MonitoringEventItem> cleared;
            lock (eventsLock)
            {
                cleared = events.Values.Where(e => e.Category == category && (tag == null || e.Tag == tag)).ToList();
                foreach (var e in cleared)
                    events.Remove(Key(e.Category, e.Tag));
            }
            foreach (var e in cleared)
                logger?.Log(LOG_TAG, "Cleared: " + e.Category + " " + e.Tag);
        }

        private void AddEvent(MonitoringEventType type, string category, string tag, string message)
        {
            var key = Key(category, tag);
            lock (eventsLock)
            {
                // A repeat of the open event is not logged again.
                if (events.TryGetValue(key, out var existing) && existing.Type == type && existing.Message == message)
                    return;
                events[key] = new MonitoringEventItem(type, DateTime.Now, category, tag, message);
            }
            if (type == MonitoringEventType.Error)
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
                foreach (var reference in instances)
                {
                    if (!reference.TryGetTarget(out var instance))
                        continue;
                    lock (instance.eventsLock)
                    {
                        instance.events.Clear();
                    }
                }
                instances.Clear();
            }
        }
    }
}
