/*
 * Holds one monitoring event (type, timestamp, category, tag, message) as a value whose properties
 * can only be set by the constructor, and converts it to and from a JObject. ToJSON and FromJSON
 * use the same five keys, so an item written by one can be read back by the other. Equality and
 * hashing cover all five properties, so two separately built items with the same values compare
 * equal.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Commons.Monitoring
{
    public class MonitoringEventItem
    {
        public MonitoringEventItem(MonitoringEventType type, DateTime date, string category, string tag, string message)
        {
            this.Type = type;
            this.Date = date;
            this.Category = category;
            this.Tag = tag;
            this.Message = message;
        }

        public MonitoringEventType Type { get; private set; }
        public DateTime Date { get; private set; }
        public string Category { get; private set; }
        public string Tag { get; private set; }
        public string Message { get; private set; }

        /// <summary>
        /// Type is written as the enum member's name and Date is turned into text by
        /// Utils.Helper.dateToString; the three strings go in unchanged, so a null string becomes a
        /// JSON null value.
        /// </summary>
        public JObject ToJSON()
        {
            return new JObject()
            {
                ["type"] = Type.ToString(),
                ["date"] = Utils.Helper.dateToString(this.Date),
                ["category"] = this.Category,
                ["tag"] = this.Tag,
                ["message"] = this.Message,
            };
        }
        /// <summary>
        /// Reads each key back as a string and converts type and date through Utils.Helper, so the
        /// text must match what ToJSON writes for the round trip to hold.
        /// </summary>
        public static MonitoringEventItem FromJSON(JObject json)
        {
            return new MonitoringEventItem(
                type: Utils.Helper.ToEnum<MonitoringEventType>(Utils.Helper.getString(json, "type")),
                date: Utils.Helper.parseDate(Utils.Helper.getString(json, "date")),
                category: Utils.Helper.getString(json, "category"),
                tag: Utils.Helper.getString(json, "tag"),
                message: Utils.Helper.getString(json, "message")
            );
        }

        /// <summary>
        /// String properties use ordinal == comparison, where two nulls count as equal;
        /// DateTime.Equals compares ticks only, so dates that differ only in Kind count as equal.
        /// </summary>
        protected bool Equals(MonitoringEventItem other)
        {
            return this.Type == other.Type
                && this.Date.Equals(other.Date)
                && this.Category == other.Category
                && this.Tag == other.Tag
                && this.Message == other.Message;
        }
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Requires the exact runtime type, so a subclass instance is never equal to a base
            // instance even when all five properties match.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((MonitoringEventItem)obj);
        }
        /// <summary>
        /// Hashes the same five properties that Equals compares, so any two equal items get the
        /// same hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(this.Type, this.Date, this.Category, this.Tag, this.Message);
        }
    }
}
