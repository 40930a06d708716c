/*
 * Publishes configured tags as OPC UA variables under one folder object, keeps each value in an
 * in-memory data source, and pushes client writes on to a tag store. Startup registers two
 * namespaces and then calls CreateCliRef, which reads the configuration and creates the folder and
 * its variables. Each variable gets a DataSourceAddress in its UserData. The Read, Write and
 * monitoring overrides look for that address and hand any other node to the base manager. Write,
 * WriteTagValues and the monitoring handlers all report changes through NotifyDataChange, which
 * runs under the source's lock. valueList is the shared list that WriteTagValues searches by tag
 * name.
 */
using System;
using System.Linq;
using TORDEVAN;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;
using System.Collections.Generic;
using ad;
using dxopcuasvr;
using StatusCode = UnifiedAutomation.UaBase.StatusCode;

namespace Annotations
{
    /// <summary>
    /// UA服务器节点管理器的类
    /// 基类:BaseNodeManager
    /// </summary>
    class TagNodeManager : BaseNodeManager
    {
        /// <summary>
        /// opcua配置信息文件
        /// </summary>
        private OpcUaConfigTask opcUaConfig;
        /// <summary>
        /// Receives the converted values of client writes through Set in Write; WriteTagValues does
        /// not touch it.
        /// </summary>
        private Tags tags;
        /// <summary>
        /// Logger used for trace and error messages in Startup, Shutdown and WriteTagValues.
        /// </summary>
        private Status status;

        /// <summary>
        /// Zero until Startup assigns it from AddNamespaceUri; CreateCliRef uses it for the
        /// folder's NodeId and BrowseName.
        /// </summary>
        private ushort NAMESPACE_INDEX;
        /// <summary>
        /// Assigned in Startup before NAMESPACE_INDEX, so its URI is registered first; the class
        /// only exposes it through AliasNamespaceIndex.
        /// </summary>
        private ushort ALIAS_NAMESPACE_INDEX;
        /// <summary>
        /// 顶上模型的数据
        /// </summary>
        private List<ValueDataSource> valueList = new List<ValueDataSource>();

        /// <summary>
        /// Startup overwrites the backing field, so a value set before Startup does not survive it.
        /// </summary>
        public ushort NamespaceIndex
        {
            get { return NAMESPACE_INDEX; }
            set { NAMESPACE_INDEX = value; }
        }

        public ushort AliasNamespaceIndex
        {
            get { return ALIAS_NAMESPACE_INDEX; }
            set { ALIAS_NAMESPACE_INDEX = value; }
        }

        /// <summary>
        /// 构建函数，基类BaseNodeManager构造函数的参数为ServerManager对象和命名空间数组。
        /// </summary>
        /// <param name="server"></param>
        public TagNodeManager(ServerManager server, OpcUaConfigTask opcUaConfig, Tags tags, Status status) : base(server, Array.Empty<string>())
        {
            // The references are stored without checks; Startup, Shutdown and Write use them, so
            // they must not be null. The base constructor gets no namespaces because Startup adds
            // them.
            this.opcUaConfig = opcUaConfig;
            this.tags = tags;
            this.status = status;
        }

        /// <summary>
        /// UA服务器节点管理器关闭之前需要做的事
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
        }
        /// <summary>
        /// UA服务器节点管理器启动开始
        /// </summary>
        ///
        public override void Startup()
        {
            try
            {
                // base.Startup runs first, and the namespaces must be registered before
                // CreateCliRef, which builds NodeIds from NAMESPACE_INDEX.
                status.LogTrace(Strings.A(), Array.Empty<object>());
                base.Startup();

                ALIAS_NAMESPACE_INDEX = AddNamespaceUri(Strings.a());
                NAMESPACE_INDEX = AddNamespaceUri(Strings.B());

                // Needs NAMESPACE_INDEX to be set and opcUaConfig to be loaded; any exception it
                // raises lands in the catch below.
                CreateCliRef();
            }
            catch (Exception ex)
            {
                status.LogError(Strings.b() + ex.Message, Array.Empty<object>());
                // The error is logged and then rethrown so the caller still sees the failed
                // startup.
                throw;
            }
        }

        /// <summary>
        /// UA服务器节点管理器关闭
        /// </summary>
        /// 
        public override void Shutdown()
        {

            try
            {
                status.LogTrace(Strings.C(), Array.Empty<object>());
                base.Shutdown();
            }
            catch (Exception ex)
            {
                // Errors during shutdown are only traced and then swallowed, so Shutdown does not
                // throw.
                status.LogTrace(Strings.c() + ex.Message, Array.Empty<object>());
            }



        }

        /// <summary>
        /// 读取节点值，不属于本管理器数据源的节点交由基类处理
        /// </summary>
        protected override DataValue Read(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, QualifiedName dataEncoding)
        {
            // Only variables created by CreateCliRef carry a DataSourceAddress; any other node,
            // including mapped model nodes, is read by the base manager.
            DataSourceAddress userData = nodeHandle.UserData as DataSourceAddress;

            if (userData == null)
            {
                return base.Read(context, nodeHandle, indexRange, dataEncoding);
            }
            DataValue result = null;
            ValueDataSource valueDataSource = userData.Source;

            // If bit 1 of AccessLevel is clear, the read fails at once and the source is not
            // touched; CreateCliRef sets AccessLevel to 3, so its variables pass this check.
            if ((valueDataSource.AccessLevel & 1) == 0)
            {
                //BadNotReadable(0x803A0000)
                return new DataValue(2151284736u);
            }
            // The lock keeps a concurrent Write from changing the value while it is read; a bad
            // status from the source is returned unchanged.
            lock (valueDataSource.Lock)
            {
                result = valueDataSource.Read(userData.ComponentIndex);

                if (result.StatusCode.IsBad())
                {
                    return result;
                }
            }
            // An index range may only apply to arrays, strings or byte strings. For example, a
            // scalar Int32 (ValueRank -1) read with range "1" gets status 2151088128u and no
            // value.
            if (!string.IsNullOrEmpty(indexRange))
            {
                if (result.WrappedValue.TypeInfo.ValueRank < 0 && result.WrappedValue.TypeInfo.BuiltInType != BuiltInType.ByteString && result.WrappedValue.TypeInfo.BuiltInType != BuiltInType.String)
                {
                    return new DataValue
                    {
                        StatusCode = 2151088128u
                    };
                }
                // The base manager slices the value and applies any requested encoding.
                return base.ApplyIndexRangeAndEncoding(nodeHandle, result, indexRange, dataEncoding);
            }
            // If there is no index range but an encoding is named, only the encoding is applied.
            if (!QualifiedName.IsNull(dataEncoding))
            {
                return base.ApplyIndexRangeAndEncoding(nodeHandle, result, null, dataEncoding);
            }
            return result;
        }
        /// <summary>
        /// 写入节点值，并把写入的值同步到标签
        /// </summary>
        protected override StatusCode? Write(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, DataValue value)
        {
            // t becomes the timestamp of the TagData sent to the tag store; if the client sent no
            // source timestamp, local time is used. source.Write below still receives
            // value.SourceTimestamp as the client sent it.
            DateTime t = value.SourceTimestamp == DateTime.MinValue ? DateTime.Now : value.SourceTimestamp;
            DataSourceAddress dataSourceAddress = nodeHandle.UserData as DataSourceAddress;
            if (dataSourceAddress == null)
            {
                // Nodes that are neither data-source variables nor MappedNodes go straight to the
                // base manager.
                if (!(nodeHandle.UserData is BaseNodeManager.MappedNode mappedNode))
                {
                    return base.Write(context, nodeHandle, indexRange, value);
                }
                // For mapped analog items of type double with an EURange, the value is checked
                // against the range first. For example, with EURange 0..100 a write of 150 returns
                // 2151415808u and the base write never runs.
                AnalogItemModel<double> analogItemModel = mappedNode.Mapping.Instance as AnalogItemModel<double>;
                if (analogItemModel != null)
                {
                    double rangeValue = value.WrappedValue.ToDouble();
                    if(analogItemModel.EURange!=null)
                    {
                        if (analogItemModel.EURange.Low > rangeValue || analogItemModel.EURange.High < rangeValue)
                        {
                            return 2151415808u;
                        }
                    }
                }
                return base.Write(context, nodeHandle, indexRange, value);
            }
            // Any write that carries a server timestamp is refused before the value is read or
            // checked.
            if (value.ServerTimestamp != DateTime.MinValue)
            {
                return 2155020288u;
            }
            // The current value is read outside the lock only to work out flag, which is true when
            // the value or status differs from what is stored. flag is later passed as
            // semanticsChanged to NotifyDataChange.
            DataValue dataValue = dataSourceAddress.Source.Read(dataSourceAddress.ComponentIndex);
            bool flag = !UnifiedAutomation.UaBase.Utils.IsEqual(dataValue.WrappedValue, value.WrappedValue) || dataValue.StatusCode != value.StatusCode;
            // t2 starts at 0u, the value that IsGood accepts, and ends up as the result of
            // source.Write or of the index-range update.
            StatusCode t2 = 0u;
            ValueDataSource source = dataSourceAddress.Source;
            // If bit 2 of AccessLevel is clear, the write is refused before anything is stored.
            if ((source.AccessLevel & 2) == 0)
            {
                return 2151350272u;
            }
            if ((source.AccessLevel & 0x40) == 0 && value.SourceTimestamp != DateTime.MinValue || value.ServerTimestamp != DateTime.MinValue)
            {
                return 2155020288u;
            }
            // A write that carries a non-zero status is only accepted when bit 0x20 of AccessLevel
            // is set.
            if (value.StatusCode != 0 && (source.AccessLevel & 0x20) == 0)
            {
                return 2155020288u;
            }
            Variant variant = value.WrappedValue;
            // The lock covers the read-modify-write for index ranges, the store, the tag update
            // and the notification, so they run as one step for this source.
            lock (source.Lock)
            {
                // For a partial write, the stored array is read, cloned, patched and rewritten
                // whole. For example, stored [1,2,3,4] with range "1:2" and value [9,8] becomes
                // [1,9,8,4].
                if (!string.IsNullOrEmpty(indexRange))
                {
                    DataValue dataValue2 = source.Read(dataSourceAddress.ComponentIndex);
                    if (dataValue2.StatusCode.IsBad())
                    {
                        // If the current value can't be read, there is nothing to patch, so the
                        // fixed code 2151088128u is returned.
                        return 2151088128u;
                    }
                    object dstArray = dataValue2.Value;
                    TypeInfo typeInfo = dataValue2.WrappedValue.TypeInfo;
                    try
                    {
                        NumericRange indexRange2 = NumericRange.Parse(indexRange);
                        // Cloning means the array held by the source is never changed in place,
                        // even when UpdateRange fails halfway.
                        dstArray = TypeUtils.Clone(dstArray);
                        t2 = indexRange2.UpdateRange(ref dstArray, variant.Value);
                        if (StatusCode.IsBad(t2))
                        {
                            return t2;
                        }
                        // The patched array keeps the TypeInfo of the stored value, not the type
                        // of the client's partial value.
                        variant = new Variant(dstArray, typeInfo);
                    }
                    catch (Exception exception)
                    {
                        // A bad range string or an error while updating becomes the status
                        // returned to the client.
                        return new StatusCode(exception);
                    }
                }
                // The client's status and source timestamp are stored with the value; t2 decides
                // whether the tag store and subscribers hear about it.
                t2 = source.Write(dataSourceAddress.ComponentIndex, variant, value.StatusCode, value.SourceTimestamp);
                Variant variant2 = variant;

                // Holds at most one TagData, keyed by the variable's TagName; it is only filled
                // for non-ExtensionObject values written with a Good status.
                List<TagData> classTag = new List<TagData>();
                if (variant2.DataType != BuiltInType.ExtensionObject)
                {
                    if (value.StatusCode.IsGood())
                    {
                        // Each built-in type is converted to the matching CLR type before it goes
                        // to the tag store. Types without a case leave classTag empty, so the tag
                        // store gets nothing while the source still holds the value.
                        switch (variant2.DataType)
                        {
                            case BuiltInType.Boolean:
                                {
                                    bool data = variant2.ToBoolean();
                                    TagData item = new TagData(dataSourceAddress.TagName, t, data);
                                    classTag.Add(item);
                                    break;
                                }
                            case BuiltInType.SByte:
                                {
                                    sbyte data2 = variant2.ToSByte();
                                    TagData item2 = new TagData(dataSourceAddress.TagName, t, data2);
                                    classTag.Add(item2);
                                    break;
                                }
                            case BuiltInType.Byte:
                                {
                                    byte data3 = variant2.ToByte();
                                    TagData item3 = new TagData(dataSourceAddress.TagName, t, data3);
                                    classTag.Add(item3);
                                    break;
                                }
                            case BuiltInType.Int16:
                                {
                                    short data4 = variant2.ToInt16();
                                    TagData item4 = new TagData(dataSourceAddress.TagName, t, data4);
                                    classTag.Add(item4);
                                    break;
                                }
                            case BuiltInType.UInt16:
                                {
                                    ushort data5 = variant2.ToUInt16();
                                    TagData item5 = new TagData(dataSourceAddress.TagName, t, data5);
                                    classTag.Add(item5);
                                    break;
                                }
                            // Integer and Enumeration are converted as int, the same as Int32.
                            case BuiltInType.Int32:
                            case BuiltInType.Integer:
                            case BuiltInType.Enumeration:
                                {
                                    int data6 = variant2.ToInt32();
                                    TagData item6 = new TagData(dataSourceAddress.TagName, t, data6);
                                    classTag.Add(item6);
                                    break;
                                }
                            case BuiltInType.UInt32:
                            case BuiltInType.UInteger:
                                {
                                    uint data7 = variant2.ToUInt32();
                                    TagData item7 = new TagData(dataSourceAddress.TagName, t, data7);
                                    classTag.Add(item7);
                                    break;
                                }
                            case BuiltInType.Float:
                                {
                                    float data8 = variant2.ToFloat();
                                    TagData item8 = new TagData(dataSourceAddress.TagName, t, data8);
                                    classTag.Add(item8);
                                    break;
                                }
                            case BuiltInType.Int64:
                                {
                                    long data9 = variant2.ToInt64();
                                    TagData item9 = new TagData(dataSourceAddress.TagName, t, data9);
                                    classTag.Add(item9);
                                    break;
                                }
                            // Number is converted as ulong, the same as UInt64.
                            case BuiltInType.UInt64:
                            case BuiltInType.Number:
                                {
                                    ulong data10 = variant2.ToUInt64();
                                    TagData item10 = new TagData(dataSourceAddress.TagName, t, data10);
                                    classTag.Add(item10);
                                    break;
                                }
                            case BuiltInType.Double:
                                {
                                    double data11 = variant2.ToDouble();
                                    TagData item11 = new TagData(dataSourceAddress.TagName, t, data11);
                                    classTag.Add(item11);
                                    break;
                                }
                            // These types reach the tag store as the text from Variant.ToString().
                            case BuiltInType.String:
                            case BuiltInType.DateTime:
                            case BuiltInType.Guid:
                            case BuiltInType.ByteString:
                            case BuiltInType.XmlElement:
                                {
                                    string data12 = variant2.ToString();
                                    TagData item12 = new TagData(dataSourceAddress.TagName, t, data12);
                                    classTag.Add(item12);
                                    break;
                                }
                            case BuiltInType.StatusCode:
                                {
                                    // Only the numeric code is formatted, through the format
                                    // string from Strings.D().
                                    string data14 = string.Format(Strings.D(), variant2.ToStatusCode().Code);
                                    TagData item14 = new TagData(dataSourceAddress.TagName, t, data14);
                                    classTag.Add(item14);
                                    break;
                                }
                            case BuiltInType.QualifiedName:
                                {
                                    // Namespace index and name are combined through the format
                                    // string from Strings.d().
                                    string data15 = string.Format(Strings.d(), variant2.ToQualifiedName().NamespaceIndex, variant2.ToQualifiedName().Name);
                                    TagData item15 = new TagData(dataSourceAddress.TagName, t, data15);
                                    classTag.Add(item15);
                                    break;
                                }
                            case BuiltInType.LocalizedText:
                                {
                                    string data16 = string.Format(Strings.E(), variant2.ToLocalizedText().Locale, variant2.ToLocalizedText().Text);
                                    TagData item16 = new TagData(dataSourceAddress.TagName, t, data16);
                                    classTag.Add(item16);
                                    break;
                                }
                            case BuiltInType.NodeId:
                                {
                                    string data13 = variant2.ToNodeId().ToString();
                                    TagData item13 = new TagData(dataSourceAddress.TagName, t, data13);
                                    classTag.Add(item13);
                                    break;
                                }
                            case BuiltInType.ExpandedNodeId:
                                {
                                    ExpandedNodeId expandedNodeId = variant2.ToExpandedNodeId();
                                    // The namespace URI and server index of the ExpandedNodeId are
                                    // dropped; only id type, identifier and namespace index are
                                    // kept in the text.
                                    string data17 = new NodeId(expandedNodeId.IdType, expandedNodeId.Identifier, expandedNodeId.NamespaceIndex).ToString();
                                    TagData item17 = new TagData(dataSourceAddress.TagName, t, data17);
                                    classTag.Add(item17);
                                    break;
                                }
                        }
                    }
                }

                // The tag store is updated only when a value was converted and the source accepted
                // the write.
                if (classTag.Any() && t2.IsGood())
                {
                    tags.Set(classTag, null);
                }
                if (t2.IsGood())
                {
                    // initialUpdate is false, and flag decides the filtering. When the value and
                    // status are unchanged, flag is false, so only items whose trigger is
                    // StatusValueTimestamp are called back.
                    NotifyDataChange(context, dataSourceAddress.Source, dataSourceAddress.ComponentIndex, false, flag);
                }
            }
            return t2;
        }

        /// <summary>
        /// 开始数据监视，并立即通知当前值
        /// </summary>
        protected override DataMonitoringResult StartDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemCreateRequest settings, DataChangeEventHandler callback)
        {
            // Only data-source variables are monitored here; all other nodes use the base manager.
            DataSourceAddress userData = itemHandle.NodeHandle.UserData as DataSourceAddress;
            if (userData == null)
            {
                return base.StartDataMonitoring(context, itemHandle, settings, callback);
            }
            ValueDataSource source = userData.Source;
            // The server validates the sampling settings before anything is registered, and a bad
            // validation result goes back to the client as is.
            DataMonitoringResult dataMonitoringResult = base.Server.ValidateDataMonitoringRequest(context, itemHandle.NodeHandle, settings.ItemToMonitor, settings.RequestedParameters, null);
            if (dataMonitoringResult.StatusCode.IsBad())
            {
                return dataMonitoringResult;
            }
            lock (userData.Source.Lock)
            {
                // StatusValue is the default trigger; a DataChangeFilter in the request replaces
                // it.
                DataChangeTrigger trigger = DataChangeTrigger.StatusValue;
                if (settings.RequestedParameters.Filter != null && settings.RequestedParameters.Filter.Body != null)
                {
                    trigger = ExtensionObject.GetObject<DataChangeFilter>(settings.RequestedParameters.Filter).Trigger;
                }
                // The item is registered under the source's component index with its own index
                // range, encoding and mode, so NotifyDataChange can select it later.
                source.StartMonitoring(userData.ComponentIndex, itemHandle, settings.ItemToMonitor.IndexRange, settings.ItemToMonitor.DataEncoding, settings.MonitoringMode, trigger, callback);

                // Sends the current value at once. initialUpdate true gets past the trigger filter
                // in NotifyDataChange.
                NotifyDataChange(context, userData.Source, userData.ComponentIndex, initialUpdate: true, semanticsChanged: true);

            }

            return dataMonitoringResult;
        }

        protected override DataMonitoringResult ModifyDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemModifyRequest settings)
        {
            DataSourceAddress userData = itemHandle.NodeHandle.UserData as DataSourceAddress;
            if (userData == null)
            {
                return base.ModifyDataMonitoring(context, itemHandle, settings);
            }
            // No ItemToMonitor is passed because a modify request only changes parameters.
            DataMonitoringResult dataMonitoringResult = base.Server.ValidateDataMonitoringRequest(context, itemHandle.NodeHandle, null, settings.RequestedParameters, null);
            if (dataMonitoringResult.StatusCode.IsBad())
            {
                return dataMonitoringResult;
            }
            if (userData.Source.MonitoredItems != null)
            {
                // As in StartDataMonitoring, StatusValue is the default unless the request carries
                // a DataChangeFilter.
                DataChangeTrigger trigger = DataChangeTrigger.StatusValue;
                if (settings.RequestedParameters.Filter != null && settings.RequestedParameters.Filter.Body != null)
                {
                    trigger = ExtensionObject.GetObject<DataChangeFilter>(settings.RequestedParameters.Filter).Trigger;
                }
                DataSourceMonitoredItem[] monitoredItems = userData.Source.MonitoredItems;
                foreach (DataSourceMonitoredItem dataSourceMonitoredItem in monitoredItems)
                {
                    dataSourceMonitoredItem.DataChangeTrigger = trigger;
                }
            }
            return dataMonitoringResult;
        }

        protected override StatusCode? StopDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle)
        {
            DataSourceAddress userData = itemHandle.NodeHandle.UserData as DataSourceAddress;
            if (userData == null)
            {
                return base.StopDataMonitoring(context, itemHandle);
            }
            lock (userData.Source.Lock)
            {
                // The item is removed under the source lock so a notification running at the same
                // time does not see it half removed; the method then reports 0u.
                userData.Source.StopMonitoring(userData.ComponentIndex, itemHandle.MonitoredItemId);
            }
            return 0u;
        }

        protected override StatusCode? SetDataMonitoringMode(RequestContext context, MonitoredItemHandle itemHandle, MonitoringMode monitoringMode, MonitoringParameters parameters)
        {
            DataSourceAddress userData = itemHandle.NodeHandle.UserData as DataSourceAddress;
            if (userData == null)
            {
                return base.SetDataMonitoringMode(context, itemHandle, monitoringMode, parameters);
            }
            lock (userData.Source.Lock)
            {
                // The mode is stored first so that NotifyDataChange sees it. Any mode other than
                // Disabled then gets the current value right away as an initial update.
                userData.Source.SetMonitoringMode(userData.ComponentIndex, itemHandle.MonitoredItemId, monitoringMode);
                if (monitoringMode != MonitoringMode.Disabled)
                {
                    NotifyDataChange(context, userData.Source, userData.ComponentIndex, initialUpdate: true, semanticsChanged: true);
                }
            }
            return 0u;
        }

        private void CreateCliRef()
        {
            // The folder is placed under the standard Objects folder through an Organizes
            // reference. Its NodeId and BrowseName both come from opcUaConfig.id in
            // NAMESPACE_INDEX.
            CreateObjectSettings createObjectSettings = new CreateObjectSettings();
            createObjectSettings.ParentNodeId = UnifiedAutomation.UaBase.ObjectIds.ObjectsFolder;
            createObjectSettings.ReferenceTypeId = UnifiedAutomation.UaBase.ReferenceTypeIds.Organizes;
            createObjectSettings.RequestedNodeId = new NodeId(opcUaConfig.id, NAMESPACE_INDEX);
            createObjectSettings.BrowseName = new UnifiedAutomation.UaBase.QualifiedName(opcUaConfig.id, NAMESPACE_INDEX);
            createObjectSettings.TypeDefinitionId = UnifiedAutomation.UaBase.ObjectTypeIds.FolderType;
            CreateObjectSettings createObjectSettings2 = createObjectSettings;

            UnifiedAutomation.UaBase.ObjectNode objectNodeid = CreateObject(Server.DefaultRequestContext, createObjectSettings2);

            //遍历配置文件里面所有的值
            if (opcUaConfig.dataVal.Any())
            {
                // Each configured entry becomes one variable. It is a component of the folder,
                // which owns it.
                foreach (var vv in opcUaConfig.dataVal)
                {
                    // The entry's address is parsed as a full NodeId, so a variable can sit in a
                    // different namespace from the folder; its BrowseName uses that parsed
                    // namespace index.
                    UnifiedAutomation.UaBase.NodeId nodeidStr = UnifiedAutomation.UaBase.NodeId.Parse(vv.address);
                    CreateVariableSettings createVariableSettings2 = new CreateVariableSettings();
                    createVariableSettings2.BrowseName = new UnifiedAutomation.UaBase.QualifiedName(vv.name, nodeidStr.NamespaceIndex);
                    createVariableSettings2.DisplayName = new UnifiedAutomation.UaBase.LocalizedText(vv.name);
                    createVariableSettings2.ParentNodeId = objectNodeid.NodeId;
                    createVariableSettings2.ParentAsOwner = true;
                    createVariableSettings2.ReferenceTypeId = UnifiedAutomation.UaBase.ReferenceTypeIds.HasComponent;
                    createVariableSettings2.TypeDefinitionId = UnifiedAutomation.UaBase.VariableTypeIds.DataItemType;
                    CreateVariableSettings createVariableSettings3 = createVariableSettings2;
                    // The type text picks the DataType; a text with no match becomes String.
                    createVariableSettings3.DataType = ParseDataTypeId(vv.type);
                    createVariableSettings3.ModellingRuleId = UnifiedAutomation.UaBase.ObjectIds.ModellingRule_Mandatory;
                    createVariableSettings3.RequestedNodeId = nodeidStr;
                    // Every variable is scalar, and AccessLevel 3 sets both bits that Read (1) and
                    // Write (2) test.
                    createVariableSettings3.ValueRank = -1;
                    createVariableSettings3.AccessLevel = 3;
                    CreateVariableSettings createVariableSettings = createVariableSettings3;
                    UnifiedAutomation.UaBase.VariableNode variableNodeid = CreateVariable(Server.DefaultRequestContext, createVariableSettings);

                    // If CreateVariable returns null, the entry gets no data source and no
                    // configuration.
                    if (variableNodeid != null)
                    {
                        DataVariableDataSource nodeDataSource = new DataVariableDataSource();
                        // The source's TypeInfo follows the node that was created, so the DataType
                        // and ValueRank chosen above also govern the stored value.
                        nodeDataSource.TypeInfo = new UnifiedAutomation.UaBase.TypeInfo(variableNodeid.DataType, variableNodeid.ValueRank, Server.TypeManager);
                        nodeDataSource.Timestamp = DateTime.UtcNow;
                        nodeDataSource.Status =  0u;
                        nodeDataSource.SimulationType = SimulationType.None;
                        // The node's AccessLevel is copied so that the bit checks in Read, Write
                        // and NotifyDataChange see the same access as the node.
                        nodeDataSource.AccessLevel = variableNodeid.AccessLevel;
                        // The configured name is the key that WriteTagValues matches against
                        // WriteValue.UserData.
                        nodeDataSource.UserData = vv.name;
                        // Starts with a zero, false or empty value of the CLR type that matches
                        // the type text.
                        nodeDataSource.Value = CreateDefaultVariant(vv.type);
                        // The same lock guards valueList in WriteTagValues.
                        lock (valueList)
                        {
                            valueList.Add(nodeDataSource);
                        }
                        // Attaches the DataSourceAddress (component 0, named vv.name) that Read,
                        // Write and the monitoring overrides look for in the node's UserData.
                        SetVariableConfiguration(variableNodeid.NodeId, 3u, new DataSourceAddress(nodeDataSource,0, vv.name));
                    }
                }
            }
        }

        /// <summary>
        /// 拿到对应值，并循环报告的方式通知客户端数据发生了改变
        /// </summary>
        /// <param name="context"></param>
        /// <param name="source"></param>
        /// <param name="componentIndex"></param>
        /// <param name="initialUpdate"></param>
        /// <param name="semanticsChanged"></param>
        private void NotifyDataChange(RequestContext context, ValueDataSource source, int componentIndex, bool initialUpdate = false, bool semanticsChanged = true)
        {
            // Monitor locks are re-entrant, so the recursive calls below and the call into Read
            // can take source.Lock again on the same thread.
            lock (source.Lock)
            {
                // A null array means no client monitors this source, so there is nothing to send.
                DataSourceMonitoredItem[] monitoredItems = source.MonitoredItems;
                if (monitoredItems == null)
                {
                    return;
                }
                DataValue dataValue = null;
                for (int i = 0; i < monitoredItems.Length; i++)
                {
                    DataSourceMonitoredItem dataSourceMonitoredItem = monitoredItems[i];
                    // Items for other components and disabled items are skipped. When the call is
                    // neither an initial update nor marked as semantics changed, only items with
                    // the StatusValueTimestamp trigger are notified.
                    if (dataSourceMonitoredItem.ComponentIndex != componentIndex || dataSourceMonitoredItem.MonitoringMode == UnifiedAutomation.UaBase.MonitoringMode.Disabled||(!semanticsChanged && !initialUpdate && dataSourceMonitoredItem.DataChangeTrigger != UnifiedAutomation.UaBase.DataChangeTrigger.StatusValueTimestamp))
                    {
                        continue;
                    }
                    DataValue dataValue2 = null;
                    // For component 0, a source without read bit 1 sends each item the status
                    // alone, with no value, and skips the read.
                    if (componentIndex == 0)
                    {
                        StatusCode statusCode = 0u;
                        if ((source.AccessLevel & 1) == 0)
                        {
                            statusCode = 2151284736u;
                        }
                        if (statusCode.IsBad())
                        {
                            dataSourceMonitoredItem.Callback(context, dataSourceMonitoredItem.ItemHandle, new DataValue(statusCode), true);
                            continue;
                        }
                    }
                    // Items with an index range or encoding get their own sliced value through
                    // Read. All other items share a single read of the source, made once per call.
                    if (!string.IsNullOrEmpty(dataSourceMonitoredItem.IndexRange) || !QualifiedName.IsNull(dataSourceMonitoredItem.DataEncoding))
                    {
                        dataValue2 = Read(context, dataSourceMonitoredItem.ItemHandle.NodeHandle, dataSourceMonitoredItem.IndexRange, dataSourceMonitoredItem.DataEncoding);
                    }
                    if (dataValue2 == null)
                    {
                        if (dataValue == null)
                        {
                            dataValue = source.Read(dataSourceMonitoredItem.ComponentIndex);
                        }
                        dataValue2 = dataValue;
                    }
                    // After the first update, the semantics-changed bit is added for component 0
                    // while the source's flag is set. The flag is cleared after the loop so later
                    // updates don't carry it.
                    if (!initialUpdate && componentIndex == 0 && source.SemanticsHaveChanged)
                    {
                        dataValue2.StatusCode = dataValue2.StatusCode.SetSemanticsChanged(true);
                    }
                    dataSourceMonitoredItem.Callback(context, dataSourceMonitoredItem.ItemHandle, dataValue2, true);
                }
                if (componentIndex == 0)
                {
                    source.SemanticsHaveChanged = false;
                }
                bool flag = false;
                // If a changed non-zero component appears in TriggersValueChange, component 0 is
                // notified too, and flag records this.
                if (source.TriggersValueChange != null && componentIndex != 0)
                {
                    for (int j = 0; j < source.TriggersValueChange.Length; j++)
                    {
                        if (source.TriggersValueChange[j] == componentIndex)
                        {
                            NotifyDataChange(context, source, 0, initialUpdate: false, semanticsChanged: true);
                            flag = true;
                            break;
                        }
                    }
                }
                // When component 0 changed, directly or through the step above, each component in
                // TriggeredByValueChange is notified as well.
                if (source.TriggeredByValueChange != null && (componentIndex == 0 || flag))
                {
                    for (int k = 0; k < source.TriggeredByValueChange.Length; k++)
                    {
                        NotifyDataChange(context, source, source.TriggeredByValueChange[k], initialUpdate: false, semanticsChanged: true);
                    }
                }
            }
        }

        /// <summary>
        /// 写入一些数值类型
        /// </summary>
        public IList<StatusCode> WriteTagValues(IList<WriteValue> valueList1)
        {
            // Statuses line up with the input only when both lists are non-empty and at least one
            // name matches. Otherwise, or after an exception, the list comes back empty or partly
            // filled.
            IList<StatusCode> statusCodes = new List<StatusCode>();
            try
            {
                lock (valueList)
                {
                    if (valueList1.Any() && valueList.Any())
                    {
                        // Names come from WriteValue.UserData.ToString(). A null UserData or a
                        // duplicate name makes ToDictionary or the Select throw; the catch below
                        // logs it and the list built so far is returned.
                        List<string> nodeNames = valueList1.Select(a => a.UserData.ToString()).ToList();
                        Dictionary<string, Variant> dictNode = valueList1.ToDictionary(a => a.UserData.ToString(), a => a.Value.WrappedValue);
                        // Narrows valueList to the sources whose configured name appears in the
                        // request.
                        var listSource = valueList.Where(a => nodeNames.Contains(a.UserData.ToString())).ToList();
                        if (listSource.Any())
                        {
                            for (int i = 0; i < valueList1.Count; i++)
                            {
                                string nodeName = valueList1[i].UserData.ToString();
                                ValueDataSource source = listSource.FirstOrDefault(a => a.UserData.ToString() == nodeName);
                                Variant variant;
                                if (source != null && dictNode.TryGetValue(nodeName, out variant))
                                {
                                    // Writes component 0 directly with status 0u and the current
                                    // UTC time. This skips the access-level checks in Write and
                                    // does not update the tag store.
                                    StatusCode codeG = source.Write(0, variant, 0u, DateTime.UtcNow);
                                    if (codeG.IsGood())
                                    {
                                        // Uses the default arguments (initialUpdate false,
                                        // semanticsChanged true), so every enabled item on
                                        // component 0 is notified whatever its trigger.
                                        NotifyDataChange(Server.DefaultRequestContext, source, 0);
                                    }
                                    statusCodes.Add(codeG);
                                }
                                else
                                {
                                    // An unmatched name still adds a status, which keeps each
                                    // status at the same index as its request.
                                    statusCodes.Add(0x80340000u); // BadNodeIdUnknown
                                }
                            }
                        }
                    }
                }
            }catch (Exception ex)
            {
                status.LogError(Strings.e(), ex.Message);
            }

            return statusCodes;
        }

        public static NodeId ParseDataTypeId(string val)
        {
            // Matching ignores case, so "INT16" and "int16" both give Int16; ToLower throws on a
            // null val. Three cases compare against texts from Strings at run time.
            switch(val.ToLower())
            {
                case "boolean":
                case "bool":
                    return UnifiedAutomation.UaBase.DataTypeIds.Boolean;
                case "int32":
                    return UnifiedAutomation.UaBase.DataTypeIds.Int32;
                case "int8":
                    return UnifiedAutomation.UaBase.DataTypeIds.SByte;
                case var name when name == Strings.g():
                    return UnifiedAutomation.UaBase.DataTypeIds.Byte;
                case "int16":
                    return UnifiedAutomation.UaBase.DataTypeIds.Int16;
                case "uint16":
                    return UnifiedAutomation.UaBase.DataTypeIds.UInt16;
                case "uint32":
                    return UnifiedAutomation.UaBase.DataTypeIds.UInt32;
                case var name when name == Strings.j():
                    return UnifiedAutomation.UaBase.DataTypeIds.Float;
                case "int64":
                    return UnifiedAutomation.UaBase.DataTypeIds.Int64;
                case "uint64":
                    return UnifiedAutomation.UaBase.DataTypeIds.UInt64;
                case var name when name == Strings.k():
                    return UnifiedAutomation.UaBase.DataTypeIds.Double;
                case "str":
                case "string":
                    return UnifiedAutomation.UaBase.DataTypeIds.String;
            }
            // A type text with no match falls back to String, like "str" and "string".
            return UnifiedAutomation.UaBase.DataTypeIds.String;
        }

        public static Variant CreateDefaultVariant(string val)
        {
            // Gives the zero, false or empty value for the same type texts as ParseDataTypeId, so
            // the first value matches the node's DataType for those texts.
            Variant variant = default(Variant);
            switch (val.ToLower())
            {
                case "boolean":
                case "bool":
                    variant = false;
                    break;
                case "int32":
                    variant = 0;
                    break;
                case "int8":
                    variant = (sbyte)0;
                    break;
                case var name when name == Strings.g():
                    variant = (byte)0;
                    break;
                case "int16":
                    variant = (Int16)0;
                    break;
                case "uint16":
                    variant = (UInt16)0;
                    break;
                case "uint32":
                    variant = (UInt32)0;
                    break;
                case var name when name == Strings.j():
                    variant = (float)0;
                    break;
                case "int64":
                    variant = (Int64)0;
                    break;
                case "uint64":
                    variant = (UInt64)0;
                    break;
                case var name when name == Strings.k():
                    variant = (double)0;
                    break;
                case "str":
                case "string":
                    variant = string.Empty;
                    break;
                // A type text with no match gets a double zero here.
                default: 
                    variant = (double)0; 
                    break;
            }
            return variant;
        }
    }
}
