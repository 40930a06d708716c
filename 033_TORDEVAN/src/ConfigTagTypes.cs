// Editor types of ConfigTag (src/TORDEVAN/ConfigTag.cs), written from its uses (they exist nowhere else): a config
// value published as a $cfg.val tag, a CSV row update of $cfg.set/.../update, a schema, a $cfg.meta entry, the CSV
// schema it reads from the entry assembly's res/csv-schema.json, and the $cfg.ret reply.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TORDEVAN
{
    //  Where a config value comes from: the JSON file as a whole, a JSON leaf, a CSV file name ("$csv"), a CSV row.
    public enum ConfigSource { Unknown, JsonFile, Json, CsvFileName, Csv }

    public class ConfigTagValue
    {
        public string Path { get; set; }
        public object Value { get; set; }
        public ConfigSource Source { get; set; }
        public long Index { get; set; }
        public DateTime Time { get; set; }
        public Type Type => Value?.GetType();
    }

    //  A CSV row update: state "*" replaces row, "-" empties it, "+" (row < 0) appends content; the reply's state
    //  is the new row index of an appended row, or "!" with the error as content.
    public class ConfigCsvUpdate
    {
        public long row { get; set; }
        public string state { get; set; }
        public string content { get; set; }
    }

    public class ConfigSchema
    {
        public ConfigSource Type { get; set; }
        public string Path { get; set; }
        public string Schema { get; set; }
    }

    public class ConfigMeta
    {
        public string Project { get; set; }
        public string Parent { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public DateTime? Time { get; set; }
        public long? Row { get; set; }
        public string Type { get; set; }
        public string Icon { get; set; }
        public List<string> Children { get; set; }
        public bool? Alive { get; set; }
        public ConfigSchema Schema { get; set; }
    }

    public class ConfigSchemaCsv
    {
        public ConfigSchemaCsvProperties properties { get; set; }
    }

    public class ConfigSchemaCsvProperties
    {
        public List<ConfigSchemaCsvColumn> columns { get; set; }
    }

    public class ConfigSchemaCsvColumn
    {
        public string field { get; set; }
        public string label { get; set; }
        public string type { get; set; }
        public string width { get; set; }
        public bool required { get; set; }
        public bool invisible { get; set; }
    }

    public class ConfigResponse
    {
        public bool ok { get; set; }
        public string error { get; set; }

        public static ConfigResponse Success() => new ConfigResponse { ok = true };
        public static ConfigResponse Failed(string error) => new ConfigResponse { ok = false, error = error };
        public override string ToString() => JsonConvert.SerializeObject(this);
    }
}
