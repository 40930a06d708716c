/*
 * JSON shape of one task's device settings. The constructor presets deviceType to "1756/1769", so
 * a source that never sets it keeps that value.
 */
namespace pelmeno
{
    public class ABEIPConfigTaskJson : TORDEVAN.DriverConfigTaskJson
    {
        public string deviceType { get; set; } // CompactLogix/ControlLogix 1756/1769
        public byte deviceID { get; set; }
        public byte O_T_InstanceID { get; set; } // Originator to Target
        public byte T_O_InstanceID { get; set; } // Target to Originator

        public ABEIPConfigTaskJson()
        {
            this.deviceType = "1756/1769";
        }
    }
}
