/*
 * Connects to OPC DA servers, one per configured task, and moves tag values between them and the
 * driver base class. StartTask opens the server at the task URL, builds an active group holding
 * one item per configured tag address, records the server and group in two dictionaries, and
 * passes the group to IOBuilder. IOBuilder gives ReadAndSend to the base-class read helper and
 * Write to the base-class write helper. Reads multiply numeric values by each tag's scale before
 * publishing them, and writes divide by that scale before sending.
 */
using TORDEVAN;
using System.Text;
using TitaniumAS.Opc.Client.Common;
using TitaniumAS.Opc.Client.Da;
using TitaniumAS.Opc.Client.Da.Browsing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace dxopcdacli
{
    public class OpcDaCli : DXDriver<OpcDaCliConfig, OpcDaCliConfigTask, OpcDaCliConfigJson, DriverConfigTaskJson>
    {
        protected override ModuleType DEFAULT_MODULETYPE { get { return ModuleType.Client; } }
        protected override string DEFAULT_ADDINNAME { get { return "OPC DA Client"; } }
        /// <summary>
        /// Header row of the default tag CSV; each later row describes one tag with these eight
        /// columns.
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT { get {return @"disable,name,description,address,type,length,default,scale"+"\n"; } }

        /// <summary>
        /// Connected servers keyed by task id; TryAdd keeps the first entry, so a second task with
        /// the same id is not recorded here.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentDictionary<string, OpcDaServer?> client_device_list = new System.Collections.Concurrent.ConcurrentDictionary<string, OpcDaServer?>();
        /// <summary>
        /// Each server's item group, keyed by server; StopDevices walks these keys to disconnect.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentDictionary<OpcDaServer?, OpcDaGroup> client_group_list = new System.Collections.Concurrent.ConcurrentDictionary<OpcDaServer?, OpcDaGroup>();

        public OpcDaCli(CommandLineOption _cmdline, ILogger<OpcDaCli> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime) { }

        protected override void IOBuilder(dynamic client, OpcDaCliConfigTask task, CancellationToken token)
        {
            // StartTask passes the group it built, so the dynamic argument is converted back to
            // OpcDaGroup here.
            OpcDaGroup group = client;

            TriggerTask(task, token, () =>
            {
                this.ReadAndSend(group, task);
            });
            WriteProcess(task, token, (name2value) =>
            {
                Write(token, group, task, name2value);
            });
        }

        /// <summary>
        /// Returns true whether or not the connection succeeded; failures are only logged through
        /// the catch block.
        /// </summary>
        protected override bool StartTask(OpcDaCliConfigTask task, CancellationToken token)
        {
            try
            {
                // The task URL must parse as a Uri, or the constructor throws and the catch logs
                // the failure.
                OpcDaServer server = new OpcDaServer(new Uri(task.url));
                server.Connect();
                // Nothing is registered when Connect returns without the server being connected,
                // so that task gets no read or write callbacks.
                if (server.IsConnected)
                {
                    base.status.LogSuccess($"OPC DA client {task.id} successfully connected to {task.url}");
                    this.client_device_list.TryAdd(task.id, server);
                    // ItemsGroup sets this only when at least one item fails to be added; the
                    // group is still stored and used afterwards.
                    string msg = null;

                    OpcDaGroup group = ItemsGroup(server, task, ref msg);
                    if (!string.IsNullOrWhiteSpace(msg))
                    {
                        base.status.LogError(msg);
                    }
                    // Stored before IOBuilder so StopDevices can reach the server even while
                    // callbacks are running.
                    this.client_group_list.TryAdd(server, group);
                    var group_browser = new OpcDaBrowserAuto(server);

                    this.IOBuilder(group, task, token);
                }
            }
            catch (Exception e)
            {
                base.status.LogException(e, $"OPC DA client {task.id} failed to connect to {task.url}");
            }

            return true;
        }

        protected override void StopDevices()
        {
            base.status.LogInformation($"Stopping OPC DA client(s)...");
            // Only servers that got a group are disconnected; entries in client_device_list alone
            // are not visited.
            if (this.client_group_list.Any())
            {
                foreach (var entry in this.client_group_list)
                    entry.Key.Disconnect();
            }
        }

        #region OPC DA functions
        /// <summary>
        /// Creates an active group named after the task id and adds one active item per configured
        /// tag, using the tag address as the OPC item id. Any failed item overwrites msg with the
        /// same fixed text, so the message says only that some item failed, not which one or how
        /// many.
        /// </summary>
        public static OpcDaGroup ItemsGroup(OpcDaServer server, OpcDaCliConfigTask x, ref string msg)
        {
            var group = server.AddGroup(x.id);
            group.IsActive = true;

            var defaultItems = new List<OpcDaItemDefinition>();
            x.dataVal.ForEach(i =>
            {
                var convertTagItem = new OpcDaItemDefinition
                {
                    ItemId = i.address,
                    IsActive = true
                };
                defaultItems.Add(convertTagItem);
            });
            var tags = defaultItems.ToArray();
            var result = group.AddItems(tags);
            foreach (var resultItem in result)
            {
                if (resultItem.Error.Failed)
                {
                    msg = $"Failed to add item into group.";
                }
            }

            return group;
        }

        /// <summary>
        /// Walks the server's address space depth first and appends every item id to fullList. The
        /// first call passes null, which is replaced by "*". An element can be an item and also
        /// have children, in which case it is both added and descended into.
        /// </summary>
        public static void BrowseChildren(IOpcDaBrowser browser, List<string> fullList, string? itemId = null)
        {
            OpcDaBrowseElement[] elements = browser.GetElements(itemId ?? "*");
            foreach (OpcDaBrowseElement element in elements)
            {
                if (element.IsItem)
                {
                    fullList.Add(element.ItemId);
                }

                if (element.HasChildren)
                {
                    BrowseChildren(browser, fullList, element.ItemId);
                }
            }
        }//BrowseChildren

        /// <summary>
        /// Writes the CSV text only when no file exists at filePath, so an existing file is never
        /// overwritten.
        /// </summary>
        public static void CsvForTagName(string filePath, StringBuilder outputCsv)
        {
            // Check if the file exists 
            if (!File.Exists(filePath))
            {
                File.WriteAllTextAsync(filePath, outputCsv.ToString());
            }
        }
        #endregion//OPCDA

        /// <summary>
        /// Reads every item in the group straight from the device rather than the server cache,
        /// then publishes each value as a tag named from the configuration.
        /// </summary>
        private void ReadAndSend(OpcDaGroup group, OpcDaCliConfigTask x)
        {
            var opcItemValues = group.Read(group.Items, OpcDaDataSource.Device);
            for (var i = 0; i < opcItemValues.Length; i++)
            {
                var opcItemValue = opcItemValues[i];
                var value = opcItemValue.Value;
                // Matches the configured tag whose address equals the returned item id; when
                // several match, the first one's scale and name are used.
                var tTags = x.dataVal.Where(i => string.Equals(i.address,
                opcItemValue.Item.ItemId));

                // Null values and values from unmatched items skip scaling and are passed on
                // unchanged.
                if (tTags != null && tTags.Any() && opcItemValue.Value != null)
                {
                    // Only the ten numeric types below are scaled; any other type, such as a
                    // string or bool, keeps the raw value.
                    Type opcItemValueType = value.GetType();
                    if (opcItemValueType == typeof(sbyte))
                    {
                        var convertValue = Convert.ToSByte(value);
                        // Each branch multiplies by scale and casts back to the item's own type,
                        // so the published tag keeps the type the server reported. For example, an
                        // Int32 raw value of 10 with scale 2 becomes 20.
                        value = (sbyte)(tTags.FirstOrDefault().scale * convertValue);
                    }
                    else if (opcItemValueType == typeof(Int16))
                    {
                        var convertValue = Convert.ToInt16(value);
                        value = (Int16)(tTags.FirstOrDefault().scale * convertValue);
                    }
                    else if (opcItemValueType == typeof(Int32))
                    {
                        var convertValue = Convert.ToInt32(value);
                        value = (Int32)(tTags.FirstOrDefault().scale * convertValue);
                    }
                    else if (opcItemValueType == typeof(Int64))
                    {
                        var convertValue = Convert.ToInt64(value);
                        value = (Int64)(tTags.FirstOrDefault().scale * convertValue);
                    }
                    else if (opcItemValueType == typeof(byte))
                    {
                        var convertValue = Convert.ToByte(value);
                        value = (byte)(tTags.FirstOrDefault().scale * convertValue);
                    }
                    else if (opcItemValueType == typeof(UInt16))
                    {
                        var convertValue = Convert.ToUInt16(value);
                        value = (UInt16)(tTags.FirstOrDefault().scale * convertValue);
                    }
                    else if (opcItemValueType == typeof(UInt32))
                    {
                        var convertValue = Convert.ToUInt32(value);
                        value = (UInt32)(tTags.FirstOrDefault().scale * convertValue);
                    }
                    else if (opcItemValueType == typeof(UInt64))
                    {
                        var convertValue = Convert.ToUInt64(value);
                        value = (UInt64)(tTags.FirstOrDefault().scale * convertValue);
                    }
                    else if (opcItemValueType == typeof(Single))
                    {
                        var convertValue = Convert.ToSingle(value);
                        value = (Single)(tTags.FirstOrDefault().scale * convertValue);
                    }
                    else if (opcItemValueType == typeof(Double))
                    {
                        var convertValue = Convert.ToDouble(value);
                        value = (Double)(tTags.FirstOrDefault().scale * convertValue);
                    }
                }

                // The timestamp is the local clock at publish time, not the server's timestamp.
                var opcTagData = new TagData(tTags.FirstOrDefault().name, DateTime.Now, value);

                this.SetTag(opcTagData, null, x.uniqueTaskId);
            }
        }

        /// <summary>
        /// Sends the values in name2value to the server items whose configured tags have those
        /// names. Cancellation is checked before each tag, so tags already written stay written.
        /// </summary>
        private void Write(CancellationToken token, OpcDaGroup group, OpcDaCliConfigTask x, Dictionary<string, object> name2value)
        {
            // Only configured tags are written; keys in name2value with no matching tag name are
            // ignored.
            var matchedTags = x.dataVal.Where(i => name2value.ContainsKey(i.name)).ToList();

            foreach (var tTag in matchedTags)
            {
                if (token.IsCancellationRequested)
                    break;
                if (name2value.TryGetValue(tTag.name, out var value))
                {
                    // Looks up the group item by address, the same key ItemsGroup used when adding
                    // it.
                    var corrOpcItem = group.Items.FirstOrDefault(i => i.ItemId == tTag.address);
                    var itemToWrite = new[] { corrOpcItem };
                    // The configured type, compared in lower case, decides the conversion; an
                    // unrecognised type falls through to default and nothing is written for that
                    // tag.
                    switch (tTag.type.ToLower())
                    {
                        case "boolean":
                        case "bool":
                            bool sboolvalue = Convert.ToBoolean(value);
                            group.Write(itemToWrite, new object[] { sboolvalue });
                            break;
                        case "byte":
                            byte bvalue = Convert.ToByte(value);
                            // Scaled types divide by scale to undo the multiplication in
                            // ReadAndSend, so 20 with scale 2 is written as 10; a scale of 0
                            // writes 0.
                            byte sbytevalue = (byte)(tTag.scale != 0 ? bvalue / tTag.scale : 0);
                            group.Write(itemToWrite, new object[] { sbytevalue });
                            break;
                        case "char":
                            // Bool, char, datetime and string values are written without scaling.
                            char scharvalue = Convert.ToChar(value);
                            group.Write(itemToWrite, new object[] { scharvalue });
                            break;
                        case "datetime":
                            DateTime sdatetimevalue = Convert.ToDateTime(value);
                            group.Write(itemToWrite, new object[] { sdatetimevalue });
                            break;
                        case "double":
                        // "float" is handled like "double" and is sent as a double.
                        case "float":
                            double value6 = Convert.ToDouble(value);
                            double sdoublevalue = (tTag.scale != 0 ? value6 / tTag.scale : 0);
                            group.Write(itemToWrite, new object[] { sdoublevalue });
                            break;
                        case "short":
                        case "int16":
                            Int16 svalue = Convert.ToInt16(value);
                            Int16 sshortvalue = (Int16)(tTag.scale != 0 ? svalue / tTag.scale : 0);
                            group.Write(itemToWrite, new object[] { sshortvalue });
                            break;
                        case "int32":
                        case "int":
                            int ivalue = Convert.ToInt32(value);
                            int sintvalue = (int)(tTag.scale != 0 ? ivalue / tTag.scale : 0);
                            group.Write(itemToWrite, new object[] { sintvalue });
                            break;
                        case "long":
                        case "int64":
                            Int64 value14 = Convert.ToInt64(value);
                            Int64 slongvalue = (Int64)(tTag.scale != 0 ? value14 / tTag.scale : 0);
                            group.Write(itemToWrite, new object[] { slongvalue });
                            break;
                        case "string":
                        case "str":
                            string svalue2 = Convert.ToString(value);
                            group.Write(itemToWrite, new object[] { svalue2 });
                            break;
                        case "ushort":
                        case "uint16":
                            ushort value32 = Convert.ToUInt16(value);
                            ushort value33 = (ushort)(tTag.scale != 0 ? value32 / tTag.scale : 0);
                            group.Write(itemToWrite, new object[] { value33 });
                            break;
                        case "uint":
                        case "uint32":
                            uint value34 = Convert.ToUInt32(value);
                            uint value35 = (uint)(tTag.scale != 0 ? value34 / tTag.scale : 0);
                            group.Write(itemToWrite, new object[] { value35 });
                            break;
                        case "uint64":
                        case "ulong":
                            ulong value36 = Convert.ToUInt64(value);
                            ulong value37 = (ulong)(tTag.scale != 0 ? value36 / tTag.scale : 0);
                            group.Write(itemToWrite, new object[] { value37 });
                            break;
                        default:
                            break;
                    }
                }
            }
        }//Write
    }
}
