/*
 * Supplies a default JSON configuration: one module with a single task at a local address and
 * station 238, whose data list points at a CSV file.
 */
using System.Collections.Generic;
using TORDEVAN;

namespace draratix;

public class MewtocolConfigJson: DriverConfigJson<MewtocolConfigTaskJson> {
    public static MewtocolConfigJson Default() => new() {
        id = "Mewtocol",
        meta = new BaseConfigMeta { name = "draratix" },
        update = new List<string>{"1000"},
        task = new List<MewtocolConfigTaskJson>(){
            new() {
                // These values differ from the fallback task in MewtocolConfig, which uses id
                // Mewtocol1 and wraps its trigger in an array.
                id = "plc1",
                url = "127.0.0.1:2000",
                trigger = 1000,
                timeout = 3000,
                station = 238,
                data = new List<Dictionary<string, object>>() {new Dictionary<string, object>() {{"$csv", "draratix.csv"}}}
            }
        }
    };
}
