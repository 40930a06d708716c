/*
 * JSON form of one task; a new instance has id "secs01" until the id is set.
 */
using TORDEVAN;

namespace dxsecsgem
{
    public class TORDEVANSecsConfigTaskJson : DriverConfigTaskJson
    {
        public TORDEVANSecsConfigTaskJson()
        {
            id = "secs01";
        }
    }
}
