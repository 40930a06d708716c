/*
 * Turns one MemobusConfigTaskJson into a runtime task. It translates the text byte-order and
 * charset settings into HslCommunication DataFormat and .NET Encoding values. It also carries
 * mutable per-task state that other code fills in: poll batches, address lists, send and receive
 * counters, cycle-time and batch statistics keyed by int or string, and circuit-breaker fields.
 * The base constructor runs first, and this class then applies its own settings. Create lets
 * generic base code build instances from a dynamic source.
 */
using TORDEVAN;
using HslCommunication.Core;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

namespace dxmemobus
{
    public class MemobusConfigTask : DriverConfigTask<MemobusConfigTask, MemobusConfigData, DriverConfigDataCsv>
    {
        public int timeout { get; set; }
        public DataFormat dataFormat { get; set; }
        public Encoding encoding { get; set; }
        public bool stringReverse { get; set; }
        public byte cpufrom { get; set; }
        public byte cputo { get; set; }
        public List<MemobusConfigData> singlePollBatch { get; set; }
        public List<Dictionary<MemobusConfigData, int>> randomReadBatch { get; set; }
        public int batch { get; set; }
        public long recvCount { get; set; }
        public long sendCount { get; set; }
        public long maxCycleTime { get; set; }
        public long minCylcleTime { get; set; } = 9999999999;
        public ConcurrentDictionary<int, long> totalCycleTime { get; set; }
        public ConcurrentDictionary<int, int> batchCount { get; set; }
        public ConcurrentDictionary<string, long> sendTime { get; set; }
        public List<List<string>> randomAddresses { get; set; }
        // Circuit breaker state
        public int consecutiveFailures { get; set; }
        public bool circuitOpen { get; set; }
        public System.DateTime circuitOpenedAt { get; set; }

        public MemobusConfigTask() { }

        public MemobusConfigTask(MemobusConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg)
            : base(src, configPath, moduleId, ref msg)
        {
            // The collections are created only inside this branch, so a task built from a null
            // src, or with the parameterless constructor, leaves them null.
            if (src != null)
            {
                sendTime = new();
                singlePollBatch = new();
                randomReadBatch = new();
                randomAddresses = new();
                totalCycleTime = new();
                batchCount = new();

                cpufrom = src.cpufrom;
                cputo = src.cputo;
                timeout = src.timeout;

                // Falls back to ABCD when the setting is blank or unrecognised. Matching ignores
                // case, so "cdab" maps to CDAB and "xyz" maps to ABCD.
                dataFormat = DataFormat.ABCD;
                if (!string.IsNullOrWhiteSpace(src.dataFormat))
                {
                    switch (src.dataFormat.ToUpper())
                    {
                        case "BADC":
                            dataFormat = DataFormat.BADC;
                            break;
                        case "CDAB":
                            dataFormat = DataFormat.CDAB;
                            break;
                        case "DCBA":
                            dataFormat = DataFormat.DCBA;
                            break;
                        case "ABCD":
                            dataFormat = DataFormat.ABCD;
                            break;
                        default:
                            dataFormat = DataFormat.ABCD;
                            break;
                    }
                }
                // UTF8 is the default. If GetEncoding throws for the given name, an ERROR status
                // message is added and UTF8 is kept, so construction still completes.
                encoding = Encoding.UTF8;
                if (!string.IsNullOrWhiteSpace(src.charset))
                {
                    try
                    {
                        encoding = System.Text.Encoding.GetEncoding(src.charset);
                    }
                    catch (System.Exception x)
                    {
                        msg.Add(new StatusMessage() { Type = StatusType.ERROR, Message = $"Invalid charset '{src.charset}', falling back to UTF8. {x.Message}" });
                    }
                }

                // A missing flag means true, unlike the byte and int settings, which stay 0 when
                // absent.
                stringReverse = src.stringReverse ?? true;
            }
        }

        public override MemobusConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            return new MemobusConfigTask(src, srcPath, moduleId, ref msg);
        }
    }
}
