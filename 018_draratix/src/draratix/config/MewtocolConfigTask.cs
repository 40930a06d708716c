/*
 * Holds the settings and working state of one Mewtocol task: the station and timeout copied from
 * JSON, circuit-breaker fields, and per-type batch address lists, address indexes and ranges. The
 * constructor fills only station and timeout, after the base class has read the common task
 * settings. All other members stay null, false or zero until other code assigns them.
 */
using System.Collections.Generic;
using TORDEVAN;

namespace draratix;
using System;

public class MewtocolConfigTask: DriverConfigTask<MewtocolConfigTask, MewtocolConfigData, MewtocolConfigDataCsv> {
    /// <summary>
    /// Being a byte, the station number is limited to 0–255.
    /// </summary>
    public byte        station     { get; set; }
    /// <summary>
    /// Typed as object, so the value is stored without conversion; the JSON default is the integer
    /// 3000.
    /// </summary>
    public object      timeout     { get; set; }

    // Circuit breaker
    public int  consecutiveFailures { get; set; }
    /// <summary>
    /// Only the state is kept here: no code in this class reads or changes the failure count, flag
    /// or open time.
    /// </summary>
    public bool circuitOpen        { get; set; }
    public DateTime circuitOpenedAt { get; set; }

    // Batch address lists per data type
    public List<KeyValuePair<string,string>> boolBatch   { get; set; }
    public List<KeyValuePair<string,string>> doubleBatch { get; set; }
    public List<KeyValuePair<string,string>> floatBatch  { get; set; }
    public List<KeyValuePair<string,string>> int16Batch  { get; set; }
    public List<KeyValuePair<string,string>> int32Batch  { get; set; }
    public List<KeyValuePair<string,string>> int64Batch  { get; set; }
    public List<KeyValuePair<string,string>> uint16Batch { get; set; }
    public List<KeyValuePair<string,string>> uint32Batch { get; set; }
    public List<KeyValuePair<string,string>> uint64Batch { get; set; }

    // Tags read via batch
    public HashSet<string> batchTagNames { get; set; }

    // Batch addresses, address indexes and ranges per data type
    public string[]                doublePaddedAddresses  { get; set; }
    public Dictionary<string, int> doubleAddressIndex     { get; set; }
    public List<(string, ushort)> doubleRanges           { get; set; }

    public string[]                floatPaddedAddresses  { get; set; }
    public Dictionary<string, int> floatAddressIndex     { get; set; }
    public List<(string, ushort)> floatRanges           { get; set; }

    public string[]                int16Addresses        { get; set; }
    public Dictionary<string, int> int16AddressIndex     { get; set; }
    public List<(string, ushort)> int16Ranges           { get; set; }

    public string[]                int32PaddedAddresses  { get; set; }
    public Dictionary<string, int> int32AddressIndex     { get; set; }
    public List<(string, ushort)> int32Ranges           { get; set; }

    public string[]                int64PaddedAddresses  { get; set; }
    public Dictionary<string, int> int64AddressIndex     { get; set; }
    public List<(string, ushort)> int64Ranges           { get; set; }

    public string[]                uint16Addresses       { get; set; }
    public Dictionary<string, int> uint16AddressIndex    { get; set; }
    public List<(string, ushort)> uint16Ranges          { get; set; }

    public string[]                uint32PaddedAddresses { get; set; }
    public Dictionary<string, int> uint32AddressIndex    { get; set; }
    public List<(string, ushort)> uint32Ranges          { get; set; }

    public string[]                uint64PaddedAddresses { get; set; }
    public Dictionary<string, int> uint64AddressIndex    { get; set; }
    public List<(string, ushort)> uint64Ranges          { get; set; }

    public MewtocolConfigTask() {}
    public MewtocolConfigTask(MewtocolConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg) : base(src, configPath, moduleId, ref msg) {
        // When src is null, timeout stays null and station stays 0 rather than taking the JSON
        // defaults of 3000 and 1.
        if(src != null) {
            this.timeout      = src.timeout;
            this.station      = src.station;
        }
    }
    /// <summary>
    /// Because src is dynamic, the constructor is chosen at run time, so an argument of the wrong
    /// type fails then and not at compile time.
    /// </summary>
    public override MewtocolConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg) => new(src, srcPath, moduleId, ref msg);
}
