/*
 * Holds one monitoring log entry (type, timestamp, log tag, message) whose properties are set once
 * in the constructor, and maps it to and from a JObject under the keys "type", "date", "logTag"
 * and "message". Equality and hashing compare all four properties.
 */
using System;
using Commons;
using Newtonsoft.Json.Linq;

namespace Commons.Monitoring
{
    public class MonitoringLogItem
    {
        public MonitoringLogItem(MonitoringLogType type, DateTime date, string logTag, string message)
        {
            this.Type = type;
            this.Date = date;
            this.LogTag = logTag;
            this.Message = message;
        }

        public MonitoringLogType Type { get; private set; }
        public DateTime Date { get; private set; }
        public string LogTag { get; private set; }
        public string Message { get; private set; }

        /// <summary>
        /// The enum is stored by its member name, which FromJSON parses back with ToEnum; renaming
        /// a MonitoringLogType member makes JSON written earlier fail to map to that member.
        /// </summary>
        public JObject ToJSON()
        {
            return new JObject()
            {
                ["type"] = Type.ToString(),
                ["date"] = Utils.Helper.dateToString(this.Date),
                ["logTag"] = this.LogTag,
                ["message"] = this.Message,
            };
        }

        /// <summary>
        /// Each field is read as a string first; date parsing is left to Utils.Helper.parseDate and
        /// must accept the format dateToString produces.
        /// </summary>
        public static MonitoringLogItem FromJSON(JObject json)
        {
            return new MonitoringLogItem(
                type: Utils.Helper.ToEnum<MonitoringLogType>(Utils.Helper.getString(json, "type")),
                date: Utils.Helper.parseDate(Utils.Helper.getString(json, "date")),
                logTag: Utils.Helper.getString(json, "logTag"),
                message: Utils.Helper.getString(json, "message")
                );
        }

        /// <summary>
        /// A null LogTag or Message on both sides counts as a match, because string == treats two
        /// nulls as equal.
        /// </summary>
        protected bool Equals(MonitoringLogItem other)
        {
            return this.Type == other.Type
                && this.Date.Equals(other.Date)
                && this.LogTag == other.LogTag
                && this.Message == other.Message;
        }
        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Compares exact runtime types rather than using an is-check, which keeps Equals
            // symmetric if a subclass is compared with a base instance.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((MonitoringLogItem)obj);
        }

        /// <summary>
        /// Combines the four properties Equals checks, which keeps the item usable as a dictionary
        /// key or in a HashSet.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(this.Type, this.Date, this.LogTag, this.Message);
        }
    }
}
