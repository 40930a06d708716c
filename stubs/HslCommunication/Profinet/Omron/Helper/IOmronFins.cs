// HslCommunication replacement: the writes both Omron FINS clients (TCP, UDP) offer.
namespace HslCommunication.Profinet.Omron.Helper
{
    public interface IOmronFins
    {
        OperateResult Write(string address, bool value);
        OperateResult Write(string address, short value);
        OperateResult Write(string address, ushort value);
        OperateResult Write(string address, int value);
        OperateResult Write(string address, uint value);
        OperateResult Write(string address, long value);
        OperateResult Write(string address, ulong value);
        OperateResult Write(string address, float value);
        OperateResult Write(string address, double value);
    }
}
