using System;

namespace TORDEVAN
{
    #region Class: Insure 
    //Data constructor contains a value and other values based on case
    public abstract class Data : System.ICloneable
    {
        private readonly object value;
        public object Value { get { return this.value; } }

        private readonly string role;
        public string Role { get { return role; } }


        // Shared-history dedup identity; null for events/requests.
        private string dedupKey;
        public string DedupKey { get { return dedupKey; } set { dedupKey = value; } }


        public Data(TagData tag, string role = "")
        {
            this.value = tag.Value;
            this.role = role;
        }

        public abstract object GetTime();
        public abstract DateTime GetDateTime();

        // Shallow copy so list objects aren't shared ~ https://stackoverflow.com/questions/7364020/clone-vs-copy-constructor-which-is-generally-considered-better
        public object Clone() { return MemberwiseClone(); }

        // Supports list equality when filtering
        public override bool Equals(object obj)
        {
            // Two instances with a null Value are equal whatever their times. Otherwise both Value
            // and GetTime must match, so time is compared in each subclass's GetTime form.
            if (obj is Data other)
            {
                // Check if both Value and Time are equal
                return Value != null ? Value.Equals(other.Value) && GetTime().Equals(other.GetTime()) : other.Value == null;
            }
            return false;
        }

        // We only compare Value and Time, ignoring the Role because MQTT doesn't split it out
        public override int GetHashCode()
        {
            // This must agree with Equals. A null Value hashes to 0 because Equals ignores time in
            // that case.
            return Value != null ? HashCode.Combine(Value, GetTime()) : 0;
        }


    }


    public class EpochFormat : Data
    {
        // Milliseconds since the Unix epoch (UTC).
        private readonly long time; //ms
        private long Time
        {
            get { return time; }
        }

        public EpochFormat(TagData tag, string role = "") : base(tag, role)
        {
            var midPoint = tag.Timestamp;

            //The time format for Epoch/Excel should be a long [time.TotalMilliseconds] only. No UtcOffset.
            //This is to be uniform across publication, saved data, and query
            midPoint = midPoint.ToUniversalTime();      // timepoint
            // The cast truncates toward zero, so 1.9 ms after the epoch is stored as 1.
            // ToUniversalTime treats an Unspecified timestamp as local.
            time = (long)(midPoint - DateTime.UnixEpoch).TotalMilliseconds; // convert to UTC before subtracting
        }

        public override object GetTime() { return this.Time; }
        public override DateTime GetDateTime() { return DateTimeOffset.FromUnixTimeMilliseconds(this.Time).UtcDateTime; }
    }


    public class StandardFormat : Data
    {
        private readonly DateTime time;
        private DateTime Time
        {
            get { return time; }
        }

        public StandardFormat(TagData tag, string role = "") : base(tag, role)
        {
            time = tag.Timestamp;
        }

        /// <summary>
        /// This returns a string, so Equals compares times at millisecond resolution. K writes Z
        /// for UTC, an offset for local and nothing for Unspecified times.
        /// </summary>
        public override object GetTime() { return this.Time.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffK"); }
        public override DateTime GetDateTime() { return this.Time; }
    }
    #endregion////Class
}
