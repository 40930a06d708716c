// HslCommunication replacement: what every Modbus client (TCP, UDP, RTU over TCP, RTU) offers its callers.
using HslCommunication.LogNet;

namespace HslCommunication.ModBus
{
    public interface IModbus
    {
        ILogNet LogNet { get; set; }

        OperateResult<short[]> ReadInt16(string address, ushort length);
        OperateResult<ushort[]> ReadUInt16(string address, ushort length);
        OperateResult<int[]> ReadInt32(string address, ushort length);
        OperateResult<uint[]> ReadUInt32(string address, ushort length);
        OperateResult<long[]> ReadInt64(string address, ushort length);
        OperateResult<ulong[]> ReadUInt64(string address, ushort length);
        OperateResult<float[]> ReadFloat(string address, ushort length);
        OperateResult<double[]> ReadDouble(string address, ushort length);
        OperateResult<string> ReadString(string address, ushort length);

        Task<OperateResult<short[]>> ReadInt16Async(string address, ushort length);
        Task<OperateResult<ushort[]>> ReadUInt16Async(string address, ushort length);
        Task<OperateResult<int[]>> ReadInt32Async(string address, ushort length);
        Task<OperateResult<uint[]>> ReadUInt32Async(string address, ushort length);
        Task<OperateResult<long[]>> ReadInt64Async(string address, ushort length);
        Task<OperateResult<ulong[]>> ReadUInt64Async(string address, ushort length);
        Task<OperateResult<float[]>> ReadFloatAsync(string address, ushort length);
        Task<OperateResult<double[]>> ReadDoubleAsync(string address, ushort length);
        Task<OperateResult<string>> ReadStringAsync(string address, ushort length);

        OperateResult Write(string address, bool value);
        OperateResult Write(string address, bool[] values);
        OperateResult Write(string address, ushort value);
        OperateResult Write(string address, ushort[] values);
    }
}
