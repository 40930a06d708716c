// Value data sources behind the server's variable nodes (namespace ad): the node value, its monitored items and
// the address (source, component, tag name) that TagNodeManager keeps as each node's user data.
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaServer;

namespace ad
{
    public enum SimulationType { None }

    public class DataSourceMonitoredItem
    {
        public int ComponentIndex { get; set; }
        public MonitoredItemHandle ItemHandle { get; set; }
        public string IndexRange { get; set; }
        public QualifiedName DataEncoding { get; set; }
        public MonitoringMode MonitoringMode { get; set; }
        public DataChangeTrigger DataChangeTrigger { get; set; }
        public DataChangeEventHandler Callback { get; set; }
    }

    public abstract class ValueDataSource
    {
        public readonly object Lock = new object();
        public byte AccessLevel { get; set; }
        public object UserData { get; set; }
        public bool SemanticsHaveChanged { get; set; }
        public int[] TriggersValueChange { get; set; }
        public int[] TriggeredByValueChange { get; set; }
        public DataSourceMonitoredItem[] MonitoredItems { get; private set; }

        public abstract DataValue Read(int componentIndex);
        public abstract StatusCode Write(int componentIndex, Variant value, StatusCode status, DateTime timestamp);

        public void StartMonitoring(int componentIndex, MonitoredItemHandle itemHandle, string indexRange, QualifiedName dataEncoding, MonitoringMode monitoringMode, DataChangeTrigger trigger, DataChangeEventHandler callback)
        {
            var item = new DataSourceMonitoredItem { ComponentIndex = componentIndex, ItemHandle = itemHandle, IndexRange = indexRange, DataEncoding = dataEncoding, MonitoringMode = monitoringMode, DataChangeTrigger = trigger, Callback = callback };
            MonitoredItems = (MonitoredItems ?? Array.Empty<DataSourceMonitoredItem>()).Append(item).ToArray();
        }

        public void StopMonitoring(int componentIndex, uint monitoredItemId)
        {
            MonitoredItems = MonitoredItems?.Where(i => i.ComponentIndex != componentIndex || i.ItemHandle.MonitoredItemId != monitoredItemId).ToArray();
            if (MonitoredItems?.Length == 0)
                MonitoredItems = null;
        }

        public void SetMonitoringMode(int componentIndex, uint monitoredItemId, MonitoringMode monitoringMode)
        {
            foreach (var item in MonitoredItems ?? Array.Empty<DataSourceMonitoredItem>())
                if (item.ComponentIndex == componentIndex && item.ItemHandle.MonitoredItemId == monitoredItemId)
                    item.MonitoringMode = monitoringMode;
        }
    }

    /// <summary>A variable's value (component 0) with its status and source timestamp.</summary>
    public class DataVariableDataSource : ValueDataSource
    {
        public TypeInfo TypeInfo { get; set; }
        public DateTime Timestamp { get; set; }
        public StatusCode Status { get; set; }
        public SimulationType SimulationType { get; set; }
        public Variant Value { get; set; }

        public override DataValue Read(int componentIndex) =>
            new DataValue { WrappedValue = Value, StatusCode = Status, SourceTimestamp = Timestamp, ServerTimestamp = DateTime.UtcNow };

        public override StatusCode Write(int componentIndex, Variant value, StatusCode status, DateTime timestamp)
        {
            Value = value;
            Status = status;
            Timestamp = timestamp == DateTime.MinValue ? DateTime.UtcNow : timestamp;
            return 0u;
        }
    }

    public class DataSourceAddress
    {
        public ValueDataSource Source { get; }
        public int ComponentIndex { get; }
        public string TagName { get; }

        public DataSourceAddress(ValueDataSource source, int componentIndex, string tagName)
        {
            Source = source;
            ComponentIndex = componentIndex;
            TagName = tagName;
        }
    }
}
