/*
 * Plain data holder for a comparison: a tag, an operator string and a value of any type, each
 * behind a public property.
 */
using System.Text.Json.Serialization;

namespace TORDEVAN
{
    public class Comparison
    {
        private string tag { get; set; }
        public string Tag { get => tag; set => tag = value; }

        private string op { get; set; }
        public string Op { get { return op; } set { op = value; } }

        private object value { get; set; }
        public object Value { get { return value; } set { this.value = value; } }

    }
}
