/*
 * Maps one CSV data row to a data entry and turns its text addressEx column into an integer.
 */
using TORDEVAN;

namespace draratix;

public class MewtocolConfigDataCsv : DriverConfigDataCsv {
    public string addressEx { get; set; }
}

public class MewtocolConfigData : DriverConfigData<MewtocolConfigData> {
    public int addressEx { get; set; }
    public MewtocolConfigData() {}
    public MewtocolConfigData(MewtocolConfigDataCsv src, string moduleId, string taskid) : base(src, moduleId, taskid) {
        // Null, empty or non-numeric text yields 0, so "12" becomes 12 and "D12" becomes 0.
        this.addressEx = int.TryParse(src.addressEx, out var value) ? value : 0;
    }
    public override MewtocolConfigData Create(dynamic src, string moduleId = null, string taskid = null) => new(src, moduleId, taskid);
}
