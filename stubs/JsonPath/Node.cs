// Replacement for the JsonPath library's Node, written from its callers (dxrestapicli): a JSON text
// parsed (by Newtonsoft.Json) into a tree of lists, dictionaries and plain values.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonPath
{
    public class Node
    {
        public List<Node> AsList { get; } = new List<Node>();
        public Dictionary<string, Node> Dictionary { get; } = new Dictionary<string, Node>();
        public string Value { get; }
        public bool IsList { get; }
        public bool IsDictionary { get; }
        public int Count => IsList ? AsList.Count : Dictionary.Count;

        //  parent: the enclosing node (null for the root); the tree keeps no back link.
        public Node(string json, Node parent)
            : this(JToken.ReadFrom(new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None }))
        {
        }

        private Node(JToken token)
        {
            if (token is JArray a)
            {
                IsList = true;
                AsList.AddRange(a.Select(x => new Node(x)));
            }
            else if (token is JObject o)
            {
                IsDictionary = true;
                foreach (var p in o.Properties())
                    Dictionary[p.Name] = new Node(p.Value);
            }
            else
            {
                Value = Convert.ToString((token as JValue)?.Value, CultureInfo.InvariantCulture) ?? "";
            }
        }

        public override string ToString() => Value ?? "";

        public static implicit operator string(Node n) => n?.ToString();
    }
}
