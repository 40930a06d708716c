/*
 * JSON shape of one task, adding timeout and station with defaults of 3000 and 1.
 */
using TORDEVAN;

namespace draratix;

public class MewtocolConfigTaskJson: DriverConfigTaskJson {
    public object  timeout { get; set; }
    public byte    station { get; set; }
    public MewtocolConfigTaskJson() {
        timeout = 3000;
        station = 1;
    }
}
