/*
 * Connects to IEC 61850 servers over MMS, one connection per configured task, and moves values
 * between server data attributes and driver tags. StartTask groups each task's addresses with
 * ArrangeTags, connects and browses the server, starts a background retry loop, and hands the
 * connection to IOBuilder, which wires periodic AutoRead and on-demand WriteTag. Values arrive by
 * polling grouped variables per logical device or, when subscription is set, through report
 * callbacks on a created data set. Both paths give the i-th returned value to the i-th tag stored
 * in tagRef_Map under "taskId/logicalDevice", so tag order must match value order.
 */
using TORDEVAN;
using IEC61850.Client;
using IEC61850.Common;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace dxiec61850
{
    public class IEC61850Master : DXDriver<IEC61850Config, IEC61850ConfigTask, IEC61850ConfigJson, IEC61850ConfigTaskJson>
    {
        protected override string DEFAULT_ADDINNAME { get; } = "IEC 61850 MMS";

        protected override ModuleType DEFAULT_MODULETYPE { get; } = ModuleType.DRIVER;
        /// <summary>
        /// Header row of the generated tag list; CreateTagListFile writes each row in this same
        /// column order.
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT { get; } = "disable,name,description,address,fc,type,length,default,scale";

        /// <summary>
        /// One connection per task id; StopDevices aborts every connection held here.
        /// </summary>
        private ConcurrentDictionary<string, IedConnection>  connectionList = new();

        /// <summary>
        /// Tag names per task id, limited to the first maxPoll configured entries when maxPoll is
        /// positive.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> connection_monitoredItemsList = new();

        /// <summary>
        /// Key is "taskId/logicalDevice"; the list position of each (tag name, type) pair must line
        /// up with the variable list in tag_address_map and with the members of the report data
        /// set.
        /// </summary>
        private ConcurrentDictionary<string, List<Tuple<string, string>>> tagRef_Map = new();

        public IEC61850Master(CommandLineOption _cmdline, ILogger<IEC61850Master> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {

        }

        private void reportHandler(Report report, object parameter)
        {
            MmsValue values = report.GetDataSetValues();
            string dataSetName = report.GetDataSetName().Split('_', 2)[1];
            for (int i = 0; i < values.Size(); i++)
            {
                Tuple<string, string> tagRef = tagRef_Map[((IEC61850ConfigTask)parameter).id + '/' + dataSetName][i];
                // All values in one report share the report timestamp, converted from MMS
                // milliseconds.
                SetTag(tagRef.Item1, MmsValue.MsTimeToDateTimeOffset(report.GetTimestamp()).DateTime, GetMMSValue(values.GetElement(i), tagRef.Item2, tagRef.Item1));              
            }
            
        }

        protected override void IOBuilder(object client, IEC61850ConfigTask task, CancellationToken token)
        {
            // The client is always the IedConnection created in StartTask.
            var con = (IedConnection)client;

            /* Start Auto Read Mechanism */
            TriggerTask(task, token, () =>
            {
                AutoRead(con, task);
            });


            /* Start Write Value Mechanism */
            WriteProcess(task, token, name2value =>
            {
                WriteTag(con, task, name2value);
            });
        }

        /// <summary>
        /// Returns whether the first connection attempt succeeded; a missing or invalid URL, or an
        /// exception during setup, returns false and starts no background work.
        /// </summary>
        protected override bool StartTask(IEC61850ConfigTask task, CancellationToken token)
        {
            if (!String.IsNullOrWhiteSpace(task.url))
            {
                // An empty host or a port above 65535 counts as an invalid URL.
                if (!Common.ReadServerSetting(task.url, out string server, out int port, 3881) || string.IsNullOrEmpty(server) || port > 65535)
                {
                    status.LogWarning($"Failed to load IEC 61850 Master {task.id}. Invalid URL: {task.url}.");

                }
                else
                {
                    try
                    {
                        
                        IedConnection con = new IedConnection();

                        // If a connection already exists for this task id, it is reused and the
                        // new object is discarded.
                        if (!connectionList.TryAdd(task.id, con))
                        {
                            con = connectionList[task.id];
                        }

                        // Tag maps must exist before ConnectMms, because Browse may enable
                        // reporting and reports can reach reportHandler right away.
                        ArrangeTags(task);

                        /* Spawn Separate thread for establish connection and manage data acquire */
                        ConnectMms(con, task, server, port);
                        List<IEC61850ConfigData> subTask;
                        // For example, maxPoll 5 with 3 configured tags takes GetRange(0, 3);
                        // maxPoll 0 keeps all tags.
                        if (task.maxPoll > 0)
                        {
                            subTask = task.dataVal.GetRange(0, Math.Min(task.maxPoll, task.dataVal.Count));
                        }
                        else
                        {
                            subTask = task.dataVal;
                        }
                        if (subTask.Any())
                        {
                            connection_monitoredItemsList[task.id] = subTask.Select(t => t.name).ToList();
                        }
                       

                        // The retry loop runs on the thread pool, so StartTask does not wait for
                        // it.
                        Task.Run(async () => {
                            
                            await Reconnect(con, task, server, port, token);
                        });
                        IOBuilder(con, task, token);

                        return task.connected;
                    }
                    catch (Exception e)
                    {
                        status.LogDebug(e.ToString());
                    }
                }
            }
            else
            {
                status.LogWarning("Failed to load IEC 61850 Master " + task.id + ". URL is not configured.");
                
            }

            return false;
        }


        protected override void StopDevices()
        {
            status.LogInformation("Stopping IEC 61850 Master(s)...");

            // Aborting closes each connection; the state handler then skips status changes because
            // the application is stopping.
            foreach (IedConnection item in connectionList.Values)
            {
                item.Abort();
            }
        }
        /* Thread 1 : Establish IEC61850 connection and post connection initialization process */

        private void ConnectMms(IedConnection con, IEC61850ConfigTask device, string server, int port)
        {
            try
            {
                // Assigning with "=" replaces the handler, so repeated calls from Reconnect do not
                // stack handlers.
                con.StateChanged = (connection, newState) =>
                {
                    switch (newState)
                    {
                        case IedConnectionState.IED_STATE_CLOSED:
                            if (device.connected)
                            {
                                status.LogDebug($"Connection to {server}:{port} is closed.");
                                SetDeviceOffline(device);
                            }
                                

                            // While the application is stopping, the task status and connected
                            // flag are left as they were.
                            if (!appLifetime.ApplicationStopping.IsCancellationRequested)
                            {
                                if(device.connected)
                                    status.LogDebug($"Failed to connect IEC 61850 Master {device.id} to server {server}:{port}.");

                                // Status code 0 marks the task offline, 1 marks it connected.
                                SetTaskStatusCode(device, 0, "");
                                device.connected = false;
                            }
                            break;
                        case IedConnectionState.IED_STATE_CONNECTED:
                            status.LogSuccess($"Successfully connect IEC 61850 Master {device.id} at URL: {server}:{port}.");
                            SetTaskStatusCode(device, 1, "");
                            device.connected = true;
                            break;
                    }
                };

                // The watchdog value is the connect timeout; a negative value makes
                // Convert.ToUInt32 throw, which the catch below turns into a disconnected task.
                con.ConnectTimeout = Convert.ToUInt32(device.watchdog);

                con.MaxPduSize = device.maxPdu;

                // A failed connect throws, leaving connected false so Reconnect tries again.
                con.Connect(server, port);

                // Browsing runs after every successful connect, so the tag list files and the
                // subscription setup are rebuilt after each reconnect.
                Browse(con, device);

            } catch(Exception)
            {
                device.connected = false;
            }
        }
        /* Thread 2 : For reconnect connection, check device availability */
        private async Task Reconnect(IedConnection con,IEC61850ConfigTask device ,string server, int port, CancellationToken token)
        {
            // Checks every 10 seconds; cancellation also interrupts Task.Delay, which ends the
            // loop with an exception inside Task.Run.
            while (!token.IsCancellationRequested)
            {
                if (!device.connected)
                {
                    ConnectMms(con, device, server, port);
                }

                await Task.Delay(TimeSpan.FromMilliseconds(10000), token); 
            }
        }

        /* Thread 3 : For task thats running Auto Read phase*/
        protected void AutoRead(IedConnection con, IEC61850ConfigTask device)
        {
            // Subscription tasks get values only from reports, so polling is skipped for them.
            if (device.connected && !device.subscription)
            {
                try {

                    var mmsCon = con.GetMmsConnection();
                    foreach(KeyValuePair<string, List<string>> pairs in device.tag_address_map)
                    {
                        int index = 0;
                        // One request per logical device: the key is the domain and the list holds
                        // variable names in ArrangeTags order.
                        var values = mmsCon.ReadMultipleVariables(pairs.Key, pairs.Value);
                        foreach(MmsValue value in values)
                        {
                            // The running index pairs each returned value with the tag at the same
                            // position.
                            Tuple<string, string> tagRef = tagRef_Map[device.id + '/' + pairs.Key][index++];
                            SetTag(tagRef.Item1, DateTime.Now, GetMMSValue(value, tagRef.Item2, tagRef.Item1), null, device.uniqueTaskId);
                        }
                    }

                } catch (Exception)
                {
                    // If any batch read fails, every configured tag is read one by one, including
                    // tags already set by earlier batches; the functional constraint is wrapped in
                    // brackets, e.g. "MX" becomes "[MX]", for getFC.
                    device.dataVal.ForEach(x =>
                    {
                        try
                        {
                            SetTag(x.name, DateTime.Now, GetMMSValue(con.ReadValue(x.address, ObjectReference.getFC("[" + x.fc + "]")), x.type, x.name), null, device.uniqueTaskId);
                        } catch( Exception e)
                        {
                            status.LogDebug($"Failed to read tag {x.name}. {e.ToString()}");
                        }
                        
                    });

                }

            }
            
        }

        /* Thread 4 : For task thats running Write Process*/
        protected void WriteTag(IedConnection con, IEC61850ConfigTask device, Dictionary<string, Object> name2value)
        {

            // Only configured tags named in the request are written; unknown names are ignored.
            foreach(IEC61850ConfigData x in device.dataVal.Where(x => name2value.ContainsKey(x.name)))
            {
                status.LogDebug("Received write request from tag " + x.name);
                /* Name2value (name, value)*/
                /* FC typecast from string to FunctionalConstraints*/
                if(name2value.TryGetValue(x.name, out object write_value) && Enum.TryParse(typeof(FunctionalConstraint), x.fc , true, out object functionalConstraints))
                {
                    // The functional constraint is parsed case-insensitively and tags with an
                    // unparsable value are skipped. The dynamic cast picks the MmsValue
                    // constructor from the runtime type of the value, so a type with no matching
                    // constructor throws at runtime.
                    con.WriteValue(x.address ?? "", (FunctionalConstraint) functionalConstraints, new MmsValue((dynamic)write_value));
                    status.LogDebug("Successfully write value to tag " + x.name);

                }
            }


        }
     
        /// <summary>
        /// Builds the per-task batch read lists and tag positions. For address
        /// "LD1/MMXU1.TotW.mag.f" with fc "MX", the domain is "LD1" and the variable becomes
        /// "MMXU1$MX$TotW$mag$f". A path that already holds '$', or any path on a subscription
        /// task, is stored unchanged. An address without '/' throws, is logged, and the loop moves
        /// to the next tag.
        /// </summary>
        private void ArrangeTags( IEC61850ConfigTask device )
        {
            foreach(var item in device.dataVal)
            {
                try
                {
                    String[] dataRef_DOPath = item.address.Split('/');
                    String dataRef = dataRef_DOPath[0];
                    if (!device.tag_address_map.ContainsKey(dataRef))
                    {
                        device.tag_address_map.Add(dataRef, new List<String>());
                    }

                    if (!tagRef_Map.ContainsKey(device.id + '/' + dataRef))
                    {
                        tagRef_Map.TryAdd(device.id + '/' + dataRef, new List<Tuple<string, string>>());
                    }

                    tagRef_Map[device.id + '/' + dataRef].Add(new Tuple<string, string>(item.name, item.type));

                    if (!dataRef_DOPath[1].Contains('$') && !device.subscription)
                    {
                        var doPath = dataRef_DOPath[1].Split('.');
                        var objectReference = doPath[0] + '$' + item.fc;
                        for (int j = 1; j < doPath.Length; j++)
                        {
                            objectReference = objectReference + '$' + doPath[j];
                        }
                        device.tag_address_map[dataRef].Add(objectReference);
                    }
                    else
                    {
                        device.tag_address_map[dataRef].Add(dataRef_DOPath[1]);
                    }
                    
                } catch(Exception e)
                {
                    status.LogDebug($"Failed to arrange tag for batch reading. {e.ToString()}");
                }
                    
            }
        }

        private string GetMmsType(MmsType mmstype)
        {
            // Maps an MMS type to the driver type name written to the tag list; every other type
            // becomes "string".
            return mmstype switch
            {
                MmsType.MMS_BOOLEAN => "bool",
                MmsType.MMS_INTEGER => "int32",
                MmsType.MMS_UNSIGNED => "uint32",
                MmsType.MMS_FLOAT => "real32",
                _ => "string"
            };
        }

        /// <summary>
        /// A structure is reduced to its first element, recursively, until a scalar is reached. A
        /// driver type containing "64" selects the wide conversion, so "int64" uses ToInt64 and
        /// "real32" uses ToFloat. A data access error returns null after logging.
        /// </summary>
        private object? GetMMSValue(MmsValue value, string dxtype , string name)
        {
            MmsType mmsType = value.GetType();
            
            switch (mmsType)
            {
                case MmsType.MMS_STRUCTURE:
                    return GetMMSValue(value.GetElement(0), dxtype, name);
                case MmsType.MMS_BIT_STRING:
                    return value.BitStringToUInt32();


                case MmsType.MMS_INTEGER:
                    if (dxtype.Contains("64"))
                    {
                        return value.ToInt64();
                    }
                    else
                    {
                        return value.ToInt32();
                    }


                case MmsType.MMS_FLOAT:
                    if (dxtype.Contains("64"))
                    {
                        return value.ToDouble();
                    }
                    else
                    {
                        return value.ToFloat();
                    }

                case MmsType.MMS_BOOLEAN:
                    // Booleans are converted through their text form.
                    return ParseAPI.ToBool(value.ToString());

                case MmsType.MMS_DATA_ACCESS_ERROR:
                    status.LogDebug($"Unable to find tag {name} in server");
                    return null;

                default:
                    return value.ToString();
            }

        }

        private void Browse(IedConnection con, IEC61850ConfigTask device)
        {
            try
            {
                // Walks logical devices, then logical nodes, collecting data attributes for the
                // tag list and report control block references for subscription.
                var logicalDeviceDirectory = con.GetServerDirectory(false);
                foreach (var ldName in logicalDeviceDirectory)
                {

                    List<IEC61850ConfigDataCsv> AllAddress = new();
                    List<String> rcblist = new();
                    // Each logical node reference has the form "LD/LN".
                    foreach(String logicalDeviceRef in con.GetLogicalDeviceDirectory(ldName).Select(x => ldName + '/' + x)) {
                        foreach(var logicNodeRef in con.GetLogicalNodeDirectory(logicalDeviceRef, ACSIClass.ACSI_CLASS_DATA_OBJECT))
                        {
                            // Data object references have the form "LD/LN.DO", and InsertTag
                            // descends into them.
                            InsertTag(con, logicalDeviceRef + '.' + logicNodeRef, ref AllAddress);
                        }

                        foreach (var logicNodeRef in con.GetLogicalNodeDirectory(logicalDeviceRef, ACSIClass.ACSI_CLASS_DATA_SET))
                        {
                            string reference = logicalDeviceRef + '$' + logicNodeRef;
                            
                            DataSet dataSet = con.ReadDataSetValues(reference, null);
                            var values = dataSet.GetValues();
                            foreach(var item in con.GetDataSetDirectory(dataSet.GetReference()))
                            {
                            }
                        }

                        foreach (var logicNodeRef in con.GetLogicalNodeDirectory(logicalDeviceRef, ACSIClass.ACSI_CLASS_URCB))
                        {
                            // Report control blocks are named "LD/LN.RP.name" for unbuffered and
                            // "LD/LN.BR.name" for buffered ones.
                            rcblist.Add(logicalDeviceRef + ".RP." + logicNodeRef);
                        }

                        foreach (var logicNodeRef in con.GetLogicalNodeDirectory(logicalDeviceRef, ACSIClass.ACSI_CLASS_BRCB))
                        {
                            rcblist.Add(logicalDeviceRef + ".BR." + logicNodeRef);
                            
                        }
                    }

                    // One tag list file is written per logical device.
                    CreateTagListFile(ldName, AllAddress);

                    /* Establish data subscription */

                    if (device.subscription)
                    {
                        // reportHandler recovers the logical device name from the text after
                        // "@newds_".
                        String datasetRef = "@newds_" + ldName;
                        // Members are the tags whose address contains the logical device name, in
                        // dataVal order, each with its constraint appended, e.g.
                        // "LD1/MMXU1.TotW.mag.f[MX]".
                        con.CreateDataSet(datasetRef, device.dataVal.Where(x => x.address.Contains(ldName)).Select(x => x.address + '[' + x.fc + ']').ToList());
                        // Get RCB
                        


                        ReportControlBlock rcb = con.GetReportControlBlock(rcblist.First());
                        // Current block values are read first, changed locally, then written back
                        // in one step by SetRCBValues; only the first block found for this logical
                        // device is used.
                        rcb.GetRCBValues();
                        rcb.InstallReportHandler(reportHandler, device);
                        rcb.SetDataSetReference(datasetRef);
                        // Reports are sent on data update, data change and general interrogation;
                        // the integrity period is 5000 ms.
                        rcb.SetTrgOps(TriggerOptions.DATA_UPDATE | TriggerOptions.GI | TriggerOptions.DATA_CHANGED);
                        rcb.SetGI(true);
                        rcb.SetIntgPd(5000);
                        rcb.SetRptEna(true);
                        rcb.SetRCBValues();
                    }
                }
            } catch (Exception e)
            {
                status.LogDebug($"Failed to browse IEC 61850 Master {device.id}. {e.ToString()}");
            }
            
        }

        /// <summary>
        /// Lists leaf attributes under a data reference. Structured attributes are searched
        /// recursively until non-structure members are reached, and each leaf adds one row. The row
        /// name is the reference with '/' replaced by '.', followed by the directory entry.
        /// </summary>
        private void InsertTag(IedConnection con, String dataRef, ref List<IEC61850ConfigDataCsv> allTags)
        {
            foreach(var accessedVariableRef in con.GetDataDirectoryFC(dataRef))
            {
                String tagRef = dataRef + '.' + ObjectReference.getElementName(accessedVariableRef);
                MmsVariableSpecification varSpec = con.GetVariableSpecification(tagRef, ObjectReference.getFC(accessedVariableRef));
                if(varSpec.GetType() != MmsType.MMS_STRUCTURE)
                {
                    allTags.Add(new IEC61850ConfigDataCsv
                    {
                        disable = "false",
                        name = dataRef.Replace('/','.') + '.' + accessedVariableRef,
                        address = tagRef,
                        fc = ObjectReference.getFC(accessedVariableRef).ToString(),
                        type = GetMmsType(varSpec.GetType()),
                        length = "-1",
                        scale = "",
                        @default = "",
                        description = ""

                    });
                } else
                {
                    // Goes one level deeper with the structure's full reference as the new parent.
                    InsertTag(con, tagRef, ref allTags);

                }
            }
        }

        /// <summary>
        /// Writes the tag list next to the configuration file. If the logical device name would
        /// move the resolved folder elsewhere, the file is skipped; folder names are compared
        /// case-insensitively on Windows. An existing file is never overwritten, and an empty list
        /// writes nothing.
        /// </summary>
        private void CreateTagListFile(string ldName, List<IEC61850ConfigDataCsv> AllAddress)
        {
            string baseDir = Path.GetDirectoryName(cmdline.config);
            string filePath = Path.Combine(baseDir, "dxiec61850_" + ldName + ".all.csv");
            string baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir));
            string fileDir = Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? "");
            if (!string.Equals(baseFull, fileDir, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            {
                status.LogWarning($"Skipped tag list file for logical device {ldName}. File name leaves the configuration folder.");
                return;
            }
            if (AllAddress.Any() && !File.Exists(filePath))
            {
                StreamWriter fs = File.CreateText(filePath);
                fs.WriteLine(CSV_DEFAULT_CONTENT);
                foreach (IEC61850ConfigDataCsv item in AllAddress)
                {
                    // Description, default and scale are left empty and length is fixed at -1.
                    string content = String.Format("false,{0},,{1},{2},{3},-1,,", item.name, item.address, item.fc, item.type);
                    fs.WriteLine(content);
                }
                
                fs.Close();
                status.LogDebug("Successfully browsed all available tag for logical device " + ldName);
            }
        }
    }
}
