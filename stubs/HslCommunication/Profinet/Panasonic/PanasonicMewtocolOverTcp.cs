// HslCommunication replacement: Panasonic Mewtocol (ASCII command/response with BCC) over TCP.
// Addresses: D (data registers, RD/WD) and the relay areas X, Y, R, L read/written as words (RCC/WCC) or as
// contacts (WCS); "R10.3" is bit 3 of word R10 (contact R0103). Words travel low byte first.
using System.Text;
using System.Text.RegularExpressions;
using HslCommunication.Core;
using HslCommunication.Core.Device;

namespace HslCommunication.Profinet.Panasonic
{
    public class PanasonicMewtocolOverTcp : DeviceWordNet
    {
        public byte Station { get; set; }

        public PanasonicMewtocolOverTcp(string ipAddress, int port, byte station = 238) : base(ipAddress, port, DataFormat.DCBA)
        {
            Station = station;
        }

        private static (char area, int word, int bit) Parse(string address)
        {
            var m = Regex.Match(address ?? "", @"^([DXYRL])(\d+)(?:\.(\d+))?$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new FormatException($"Unsupported Mewtocol address '{address}'.");
            return (char.ToUpper(m.Groups[1].Value[0]), int.Parse(m.Groups[2].Value), m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0);
        }

        private static string Bcc(string s) => s.Aggregate(0, (x, c) => x ^ c).ToString("X2");

        // Sends "%{station}#{body}{BCC}\r", returns the answer's text after "$" and its 2-letter command.
        private string Command(string body)
        {
            var text = $"%{Station:X2}#{body}";
            Send(Encoding.ASCII.GetBytes(text + Bcc(text) + "\r"));
            var answer = new List<byte>();
            for (byte b = 0; b != '\r'; answer.Add(b)) b = ReceiveExact(1)[0];
            var r = Encoding.ASCII.GetString(Received(answer.ToArray())).TrimEnd('\r');
            if (r.Length < 6 || r[0] != '%') throw new InvalidDataException($"Bad Mewtocol answer '{r}'.");
            if (r[3] == '!') throw new DeviceError(int.Parse(r.Substring(4, 2)), $"Mewtocol error {r.Substring(4, 2)}.");
            return r[6..^2];
        }

        protected override byte[] ReadWords(string address, ushort length)
        {
            var a = Parse(address);
            var hex = a.area == 'D' ? Command($"RDD{a.word:D5}{a.word + length - 1:D5}") : Command($"RCC{a.area}{a.word:D4}{a.word + length - 1:D4}");
            var data = Convert.FromHexString(hex);
            if (data.Length < length * 2) throw new InvalidDataException("Mewtocol answer holds fewer words than asked.");
            return data[..(length * 2)];
        }

        protected override void WriteWords(string address, byte[] value)
        {
            var a = Parse(address);
            int end = a.word + value.Length / 2 - 1;
            var hex = Convert.ToHexString(value);
            Command(a.area == 'D' ? $"WDD{a.word:D5}{end:D5}{hex}" : $"WCC{a.area}{a.word:D4}{end:D4}{hex}");
        }

        protected override bool[] ReadBits(string address, ushort length)
        {
            var a = Parse(address);
            var words = ReadWords($"{a.area}{a.word}", (ushort)((a.bit + length + 15) / 16));
            return ByteTransform.TransBool(words, a.bit, length);
        }

        protected override void WriteBit(string address, bool value)
        {
            var a = Parse(address);
            if (a.area == 'D') throw new FormatException($"'{address}' is not a contact: bits are written in X, Y, R, L.");
            Command($"WCS{a.area}{a.word:D3}{a.bit:X1}{(value ? 1 : 0)}");
        }
    }
}
