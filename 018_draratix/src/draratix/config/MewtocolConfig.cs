/*
 * Builds the Mewtocol driver configuration from its JSON form. The base driver config does the
 * common parsing, and this class adds one fallback task when the JSON has no task list. Create
 * lets generic code build instances without naming the type.
 */
using System.Collections.Generic;
using TORDEVAN;

namespace draratix;

public class MewtocolConfig: DriverConfig<MewtocolConfig, MewtocolConfigTask, MewtocolConfigTaskJson> {
    public MewtocolConfig() {}
    public MewtocolConfig(MewtocolConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg) {
        // Only a present config with a null task list gets the fallback. A null src adds nothing,
        // and an empty but non-null list stays empty.
        if (src is not null && src.task is null) {
            this.task.Add(new MewtocolConfigTask(new MewtocolConfigTaskJson {
                enable      = true,
                id          = "Mewtocol1",
                url         = "127.0.0.1:2000",
                station     = 238,
                trigger     = new object[]{1000},
                timeout     = 3000,
                readOnly    = false,
                data        = new List<Dictionary<string, object>>() {new Dictionary<string, object>() {{"$csv", "draratix.csv"}}}
            }, srcPath, this.id, ref msg)); }
    }
    public override MewtocolConfig Create (dynamic src, string srcPath, ref List<StatusMessage> msg) => new(src, srcPath, ref msg);
}
