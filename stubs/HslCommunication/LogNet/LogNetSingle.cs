// HslCommunication replacement: the message log a client writes its sent and received frames to.
namespace HslCommunication.LogNet
{
    public class HslMessageItem
    {
        public string KeyWord { get; set; }
        public string Text { get; set; }
        public DateTime Time { get; set; } = DateTime.Now;
        public int ThreadId { get; set; } = Environment.CurrentManagedThreadId;
        public override string ToString() => $"[DEBUG] {Time:yyyy-MM-dd HH:mm:ss.fff} Thread:[{ThreadId:D3}] {KeyWord} : {Text}";
    }

    public class HslEventArgs : EventArgs
    {
        public HslMessageItem HslMessage { get; set; }
    }

    public interface ILogNet
    {
        event EventHandler<HslEventArgs> BeforeSaveToFile;
        void WriteDebug(string keyWord, string text);
    }

    // Raises BeforeSaveToFile for each message, then appends it to the file when one is named.
    public class LogNetSingle : ILogNet
    {
        private readonly string fileName;
        public event EventHandler<HslEventArgs> BeforeSaveToFile;

        public LogNetSingle(string fileName) { this.fileName = fileName; }

        public void WriteDebug(string keyWord, string text)
        {
            var item = new HslMessageItem { KeyWord = keyWord, Text = text };
            BeforeSaveToFile?.Invoke(this, new HslEventArgs { HslMessage = item });
            if (!string.IsNullOrEmpty(fileName)) lock (this) File.AppendAllText(fileName, item + Environment.NewLine);
        }
    }
}
