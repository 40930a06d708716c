/*
 * Runtime form of one task. It copies the device fields from the JSON form on top of what the base
 * task constructor sets, and it carries failure-tracking state that the JSON never holds.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;

namespace pelmeno
{
    public class ABEIPConfigTask : TORDEVAN.DriverConfigTask<ABEIPConfigTask, ABEIPConfigData, TORDEVAN.DriverConfigDataCsv>
    {
        public string deviceType { get; set; }
        public byte deviceID { get; set; }
        public byte O_T_InstanceID { get; set; } // Originator to Target
        public byte T_O_InstanceID { get; set; } // Target to Originator

        // Connection health tracking
        public int consecutiveFailures { get; set; }
        /// <summary>
        /// The constructor never sets these health fields, so each new task starts with zero
        /// failures, circuitOpen false and circuitOpenedAt at DateTime.MinValue.
        /// </summary>
        public bool circuitOpen { get; set; }
        public DateTime circuitOpenedAt { get; set; }

        public ABEIPConfigTask() : base() { }
        public ABEIPConfigTask(ABEIPConfigTaskJson src, string configPath, string moduleId, ref List<TORDEVAN.StatusMessage> msg) : base(src, configPath, moduleId, ref msg)
        {
            // With a null source the device fields keep their defaults: deviceType null and the
            // byte ids zero.
            if (src != null)
            {
                deviceType = src.deviceType;
                deviceID = src.deviceID;
                O_T_InstanceID = src.O_T_InstanceID;
                T_O_InstanceID = src.T_O_InstanceID;
            }
        }

        public override ABEIPConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<TORDEVAN.StatusMessage> msg)
        {
            return new ABEIPConfigTask(src, srcPath, moduleId, ref msg);
        }
    }
}
