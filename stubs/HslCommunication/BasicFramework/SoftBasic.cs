// HslCommunication replacement: byte helpers the callers use.
namespace HslCommunication.BasicFramework
{
    public static class SoftBasic
    {
        // "0A1B..." : two upper-case hex digits per byte, no separator.
        public static string ByteToHexString(byte[] data) => Convert.ToHexString(data ?? Array.Empty<byte>());
    }
}
