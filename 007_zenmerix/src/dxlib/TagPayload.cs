/*
 * Holds a value, its timestamp and a source label for one tag, with constructors that copy value
 * and timestamp from a TagData.
 */
namespace TORDEVAN
{
    using System;

    public class TagPayload
    {
        private string src_note;
        private object val_obj;
        private DateTime ts_note;

        public String Source
        {
            get { return src_note; }
            set { src_note = value; }
        }
        public object Value
        {
            get { return val_obj; }
            set { val_obj = value; }
        }
        public DateTime Timestamp
        {
            get { return ts_note; }
            set { ts_note = value; }
        }

        public TagPayload()
        {
        }

        /// <summary>
        /// The source is given explicitly here, while the TagData-only constructor takes it from
        /// the tag's Name.
        /// </summary>
        public TagPayload(String _src, TagData _data)
        {
            Source = _src;
            Value = _data.Value;
            Timestamp = _data.Timestamp;
        }
        public TagPayload(String _src, object _val, DateTime _ts)
        {
            Source = _src;
            Value = _val;
            Timestamp = _ts;
        }
        public TagPayload(TagData _data)
        {
            // Name is only the last path segment, so any topic prefix is not included in Source.
            Source = _data.Name;
            Value = _data.Value;
            Timestamp = _data.Timestamp;
        }

    }
}
