// HslCommunication replacement: connection types the callers name (a server's session, a client's pipe settings).
namespace HslCommunication.Core.Net
{
    // The session (TCP client or serial line) a server request came from.
    public class PipeSession { }

    public delegate void DataReceivedDelegate(object sender, PipeSession session, byte[] data);

    public class CommunicationPipe
    {
        // false: the connection is opened for each request and closed after it.
        public bool IsPersistentConnection { get; set; } = true;
    }
}
