// Stand-in for a metering device (TV7, PC, ADI): a Modbus slave that serves the register image
// and archive files of a hand-written data file, over TCP on 127.0.0.1 (a serial line reaches it
// through socat), in Modbus TCP, RTU, "Modbus RS", ASCII or PPP framing, or behind a modem.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceSim
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3 || args[0] != "tcp")
            {
                Console.Error.WriteLine("usage: DeviceSim tcp PORT DATAFILE [mbap|rtu|rs|ascii|ppp] [modem]");
                return 2;
            }
            Device device = Device.Load(File.ReadAllLines(args[2]));
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:{0}", ((IPEndPoint)listener.LocalEndpoint).Port);
            Listen(listener, device, args.Length < 4 ? "mbap" : args[3], args.Length > 4 && args[4] == "modem");
            return 0;
        }

        /// <summary>Serves each connection on its own thread until the listener stops.</summary>
        public static void Listen(TcpListener listener, Device device, string framing, bool modem = false)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, new Line(device, framing, modem))) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>Answers the requests of one connection until it closes.</summary>
        public static void Serve(TcpClient client, Line line)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] chunk = new byte[1024];
                int n;
                try
                {
                    while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        byte[] reply = line.Receive(chunk.Take(n));
                        if (reply != null)
                            stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }

    /// <summary>
    /// One line to the device: its framing and, on a modem line, the modem's command mode (AT
    /// commands answered OK, ATDT with CONNECT, "+++" after a pause back to commands).
    /// </summary>
    public class Line
    {
        private readonly Device _device;
        private readonly string _framing;
        private readonly List<byte> _input = new List<byte>();
        private readonly bool _modem;
        private bool _commands;
        private DateTime _last = DateTime.MinValue;

        public Line(Device device, string framing, bool modem)
        {
            _device = device;
            _framing = framing;
            _modem = _commands = modem;
        }

        /// <summary>Takes bytes off the line and gives what goes back, or null.</summary>
        public byte[] Receive(IEnumerable<byte> data)
        {
            bool pause = (DateTime.Now - _last).TotalSeconds >= 1;
            _last = DateTime.Now;
            _input.AddRange(data);
            if (_commands)
                return Command();
            if (_modem && pause && _input.SequenceEqual(Encoding.ASCII.GetBytes("+++")))
            {
                _input.Clear();
                _commands = true;
                return Encoding.ASCII.GetBytes("\r\nOK\r\n");
            }
            switch (_framing)
            {
                case "mbap": return Framing.Mbap(_input, _device);
                case "rtu": return Framing.Rtu(_input, _device, Crc.Crc16);
                case "rs": return Framing.Rtu(_input, _device, Crc.Crc16X25);
                case "ascii": return Framing.Ascii(_input, _device);
                case "ppp": return Framing.Ppp(_input, _device);
                default: throw new ArgumentException("unknown framing " + _framing);
            }
        }

        /// <summary>The modem's command mode: one answer per command line ending in CR.</summary>
        byte[] Command()
        {
            int end = _input.IndexOf((byte)'\r');
            if (end < 0)
                return null;
            string command = Encoding.ASCII.GetString(_input.Take(end).ToArray()).Trim().ToUpperInvariant();
            _input.RemoveRange(0, end + 1);
            string answer = "OK";
            if (command.StartsWith("ATD"))
            {
                Console.WriteLine("dialled {0}", command.Substring(4));
                _commands = false;
                answer = "CONNECT 9600";
            }
            else if (!command.StartsWith("AT"))
                answer = "ERROR";
            return Encoding.ASCII.GetBytes("\r\n" + answer + "\r\n");
        }
    }

    /// <summary>Frames on the line: each takes a whole request off the input and gives the reply.</summary>
    public static class Framing
    {
        /// <summary>Modbus TCP: a 6-byte header (transaction id, protocol, length) and the PDU with the unit.</summary>
        public static byte[] Mbap(List<byte> input, Device device)
        {
            if (input.Count < 6 || input.Count < 6 + (input[4] << 8 | input[5]))
                return null;
            int length = input[4] << 8 | input[5];
            byte[] request = input.Skip(6).Take(length).ToArray();
            byte[] header = input.Take(4).ToArray();
            input.RemoveRange(0, 6 + length);
            byte[] pdu = device.Answer(request);
            return header.Concat(new[] { (byte)(pdu.Length >> 8), (byte)pdu.Length }).Concat(pdu).ToArray();
        }

        /// <summary>RTU: the request with its CRC, low byte first; a frame with a bad CRC is not answered.</summary>
        public static byte[] Rtu(List<byte> input, Device device, Func<byte[], int, ushort> crc)
        {
            byte[] frame = input.ToArray();
            if (frame.Length < 4 || crc(frame, frame.Length - 2) != (frame[frame.Length - 2] | frame[frame.Length - 1] << 8))
                return null;
            input.Clear();
            return WithCrc(device.Answer(frame.Take(frame.Length - 2).ToArray()), crc);
        }

        /// <summary>ASCII: ':', the request and its LRC as hex pairs, CR LF; a bad LRC is not answered.</summary>
        public static byte[] Ascii(List<byte> input, Device device)
        {
            int start = input.LastIndexOf((byte)':'), end = input.IndexOf((byte)'\n', Math.Max(start, 0));
            if (start < 0 || end < 0)
                return null;
            string hex = Encoding.ASCII.GetString(input.Skip(start + 1).Take(end - start - 2).ToArray());
            input.Clear();
            byte[] frame = Enumerable.Range(0, hex.Length / 2).Select(i => byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber)).ToArray();
            if (frame.Length < 3 || Crc.Lrc(frame, frame.Length - 1) != frame[frame.Length - 1])
                return null;
            byte[] pdu = device.Answer(frame.Take(frame.Length - 1).ToArray());
            string reply = ":" + string.Concat(pdu.Concat(new[] { Crc.Lrc(pdu, pdu.Length) }).Select(b => b.ToString("X2"))) + "\r\n";
            return Encoding.ASCII.GetBytes(reply);
        }

        /// <summary>
        /// PPP: 0x7E, the RTU frame with 0x7D, 0x7E, 0x7F and bytes below 0x20 escaped as 0x7D and
        /// the byte XOR 0x20, 0x7F; a bad CRC is not answered.
        /// </summary>
        public static byte[] Ppp(List<byte> input, Device device)
        {
            int start = input.LastIndexOf(0x7E), end = input.IndexOf(0x7F, Math.Max(start, 0));
            if (start < 0 || end < 0)
                return null;
            List<byte> frame = new List<byte>();
            for (int i = start + 1; i < end; i++)
                frame.Add(input[i] == 0x7D ? (byte)(input[++i] ^ 0x20) : input[i]);
            input.Clear();
            byte[] reply = Rtu(frame, device, Crc.Crc16);
            if (reply == null)
                return null;
            List<byte> escaped = new List<byte> { 0x7E };
            foreach (byte b in reply)
                escaped.AddRange(b == 0x7D || b == 0x7E || b == 0x7F || b < 0x20 ? new[] { (byte)0x7D, (byte)(b ^ 0x20) } : new[] { b });
            escaped.Add(0x7F);
            return escaped.ToArray();
        }

        static byte[] WithCrc(byte[] pdu, Func<byte[], int, ushort> crc)
        {
            ushort c = crc(pdu, pdu.Length);
            return pdu.Concat(new[] { (byte)c, (byte)(c >> 8) }).ToArray();
        }
    }

    public static class Crc
    {
        /// <summary>CRC-32 (reflected 0xEDB88320, start and final XOR 0xFFFFFFFF).</summary>
        public static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte d in data)
            {
                crc ^= d;
                for (int b = 0; b < 8; b++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        /// <summary>CRC-16/Modbus: reflected polynomial 0xA001, start 0xFFFF.</summary>
        public static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        /// <summary>CRC-16/X-25: reflected polynomial 0x8408, start 0xFFFF, final XOR 0xFFFF.</summary>
        public static ushort Crc16X25(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
            }
            return (ushort)~crc;
        }

        /// <summary>LRC: the two's complement of the byte sum.</summary>
        public static byte Lrc(byte[] data, int length)
        {
            return (byte)-data.Take(length).Sum(b => b);
        }
    }

    /// <summary>
    /// The register image: register N holds bytes 2N and 2N+1 of a little-endian byte image, so a
    /// 32-bit value goes low register first; on the wire each register is big-endian.
    /// </summary>
    public class Device
    {
        private readonly byte[][] _image = { new byte[131072], new byte[131072] };  // holding, input
        private readonly bool[][] _mapped = { new bool[65536], new bool[65536] };
        private readonly bool[] _readonly = new bool[65536];
        /// <summary>Archive files by number: record 0 is the descriptor, then the records.</summary>
        private readonly Dictionary<int, List<byte[]>> _files = new Dictionary<int, List<byte[]>>();
        private static readonly string[] FileTypes = { "events", "hour", "daily", "month", "min" };
        /// <summary>Request registers (a 0x48 that writes there and reads) and the exception for a request no answer fits.</summary>
        private readonly Dictionary<int, byte> _requests = new Dictionary<int, byte>();
        private readonly List<KeyedAnswer> _answers = new List<KeyedAnswer>();

        /// <summary>The image values that answer a request whose written bytes start with the key (-1 matches any byte).</summary>
        class KeyedAnswer
        {
            public int Register;
            public int[] Key;
            public List<KeyValuePair<int, byte[]>> Values = new List<KeyValuePair<int, byte[]>>();
        }

        /// <summary>
        /// Lines "[input] TYPE REGISTER VALUE" (or "@BYTE" for a byte offset in the image) with TYPE u8 (one byte at the register's low byte),
        /// u16, i16, u32, i32, float, double, or "bytes REGISTER HEX..." (raw image bytes), or
        /// "zero REGISTER COUNT", "readonly REGISTER COUNT" (holding registers that refuse writes);
        /// "requests", "answer", "end" for answers keyed on a written request, "file", "record" for
        /// archive files; '#' starts a comment.
        /// </summary>
        public static Device Load(IEnumerable<string> lines)
        {
            Device device = new Device();
            int file = 0, request = 0;
            KeyedAnswer answer = null;
            foreach (string raw in lines)
            {
                string[] w = raw.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0)
                    continue;
                if (w[0] == "file")
                {
                    // file NUMBER TYPE RECORDLENGTH [CAPACITY]: the records that follow go into it
                    file = (int)Parse(w[1]);
                    device._files[file] = new List<byte[]> { Descriptor(0, Array.IndexOf(FileTypes, w[2]), (int)Parse(w[3]), w.Length > 4 ? (int)Parse(w[4]) : 0) };
                    continue;
                }
                if (w[0] == "record" || w[0] == "badrecord")
                {
                    device.AddRecord(file, w.Skip(1).ToArray(), w[0] == "badrecord");
                    continue;
                }
                if (w[0] == "requests")
                {
                    // requests REGISTER CODE: the answers that follow are keyed on what is written there
                    request = (int)Parse(w[1]);
                    device._requests[request] = (byte)Parse(w[2]);
                    continue;
                }
                if (w[0] == "answer" || w[0] == "end")
                {
                    // answer HEX...: the value lines up to "end" answer a request that writes these bytes ("..": any byte)
                    answer = w[0] == "end" ? null : new KeyedAnswer { Register = request, Key = w.Skip(1).Select(h => h == ".." ? -1 : (int)Parse("0x" + h)).ToArray() };
                    if (answer != null)
                        device._answers.Add(answer);
                    continue;
                }
                if (w[0] == "readonly")
                {
                    // readonly REGISTER COUNT: holding registers that refuse writes
                    for (long r = Parse(w[1]); r < Parse(w[1]) + Parse(w[2]); r++)
                        device._readonly[r] = true;
                    continue;
                }
                int space = w[0] == "input" ? 1 : 0;
                w = w.Skip(space).ToArray();
                int offset = w[1].StartsWith("@") ? (int)Parse(w[1].Substring(1)) : (int)Parse(w[1]) * 2;
                byte[] bytes = Value(w[0], w.Skip(2).ToArray());
                if (answer != null)
                    answer.Values.Add(new KeyValuePair<int, byte[]>(offset, bytes));
                else
                    Array.Copy(bytes, 0, device._image[space], offset, bytes.Length);
                for (int r = offset / 2; r <= (offset + bytes.Length - 1) / 2; r++)
                    device._mapped[space][r] = true;
            }
            return device;
        }

        /// <summary>The image bytes of one value: TYPE and its words.</summary>
        static byte[] Value(string type, string[] w)
        {
            byte[] bytes;
            switch (type)
            {
                case "u8": bytes = new[] { (byte)Parse(w[0]) }; break;
                case "u16": bytes = BitConverter.GetBytes((ushort)Parse(w[0])); break;
                case "i16": bytes = BitConverter.GetBytes((short)Parse(w[0])); break;
                case "u32": bytes = BitConverter.GetBytes((uint)Parse(w[0])); break;
                case "i32": bytes = BitConverter.GetBytes((int)Parse(w[0])); break;
                case "u64": bytes = BitConverter.GetBytes((ulong)Parse(w[0])); break;
                case "float": bytes = BitConverter.GetBytes(float.Parse(w[0], CultureInfo.InvariantCulture)); break;
                case "double": bytes = BitConverter.GetBytes(double.Parse(w[0], CultureInfo.InvariantCulture)); break;
                case "bytes": bytes = w.Select(h => byte.Parse(h, NumberStyles.HexNumber)).ToArray(); break;
                case "zero": bytes = new byte[Parse(w[0]) * 2]; break;
                default: throw new InvalidDataException("unknown value type " + type);
            }
            return bytes;
        }

        /// <summary>
        /// A record from "TYPE VALUE" pairs ("bytes" takes the hex pairs that follow), zero-padded and
        /// closed by its CRC-32 (a wrong one for a badrecord); the descriptor counts it.
        /// </summary>
        void AddRecord(int file, string[] w, bool bad)
        {
            List<byte[]> records = _files[file];
            int length = BitConverter.ToUInt16(records[0], 6);
            List<byte> record = new List<byte>();
            for (int i = 0; i < w.Length; i += 2)
            {
                string[] value = w[i] == "bytes" ? w.Skip(i + 1).TakeWhile(h => h.Length == 2 && Uri.IsHexDigit(h[0]) && Uri.IsHexDigit(h[1])).ToArray() : new[] { w[i + 1] };
                record.AddRange(Value(w[i], value));
                i += value.Length - 1;
            }
            byte[] data = record.Concat(new byte[Math.Max(0, length - 4 - record.Count)]).Take(length - 4).ToArray();
            uint crc = Crc.Crc32(data) ^ (bad ? 1u : 0u);
            records.Add(data.Concat(BitConverter.GetBytes(crc)).ToArray());
            int count = records.Count - 1;
            records[0] = Descriptor(count, BitConverter.ToUInt16(records[0], 8), length, BitConverter.ToUInt16(records[0], 4));
        }

        /// <summary>
        /// Record 0: length, record type, record count (the file's capacity: at least the records
        /// it holds), record length, file type, next index, total counter.
        /// </summary>
        static byte[] Descriptor(int count, int fileType, int recordLength, int capacity)
        {
            return new ushort[] { 16, 0, (ushort)Math.Max(Math.Max(count, 1), capacity), (ushort)recordLength, (ushort)fileType, (ushort)(count + 1) }
                .SelectMany(BitConverter.GetBytes).Concat(BitConverter.GetBytes((uint)count)).ToArray();
        }

        static long Parse(string s)
        {
            return s.StartsWith("0x") ? long.Parse(s.Substring(2), NumberStyles.HexNumber) : long.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>Answers one request PDU (unit address first, no checksum).</summary>
        public byte[] Answer(byte[] request)
        {
            lock (this)
            {
                byte unit = request[0], function = request[1];
                switch (function)
                {
                    case 0x03:
                    case 0x04:
                        {
                            int space = function == 0x03 ? 0 : 1;
                            int start = Word(request, 2), count = Word(request, 4);
                            if (!Mapped(space, start, count))
                                return Exception(unit, function, 2);
                            List<byte> reply = new List<byte> { unit, function, (byte)(count * 2) };
                            reply.AddRange(Registers(space, start, count));
                            return reply.ToArray();
                        }
                    case 0x10:
                        {
                            int start = Word(request, 2), count = Word(request, 4);
                            if (!Mapped(0, start, count) || !Writable(start, count))
                                return Exception(unit, function, 2);
                            Store(start, count, request, 7);
                            return request.Take(6).ToArray();
                        }
                    case 0x48:
                        {
                            // addr 48 read(2) readcount(2) write(2) writecount(2) bytes(2) tid(2) data:
                            // the write goes first, the reply echoes the transaction id
                            int read = Word(request, 2), readCount = Word(request, 4);
                            int write = Word(request, 6), writeCount = Word(request, 8);
                            if ((writeCount > 0 && (!Mapped(0, write, writeCount) || !Writable(write, writeCount))) || (readCount > 0 && !Mapped(0, read, readCount)))
                                return new[] { unit, (byte)0xC8, (byte)2, (byte)0, request[12], request[13] };
                            Store(write, writeCount, request, 14);
                            byte code;
                            if (readCount > 0 && _requests.TryGetValue(write, out code))
                            {
                                byte[] written = _image[0].Skip(write * 2).Take(writeCount * 2).ToArray();
                                KeyedAnswer answer = _answers.FirstOrDefault(a => a.Register == write && a.Key.Length <= written.Length
                                    && a.Key.Select((k, i) => k < 0 || k == written[i]).All(m => m));
                                if (answer == null)
                                    return new[] { unit, (byte)0xC8, code, (byte)0, request[12], request[13] };
                                foreach (KeyValuePair<int, byte[]> value in answer.Values)
                                    Array.Copy(value.Value, 0, _image[0], value.Key, value.Value.Length);
                            }
                            List<byte> reply = new List<byte> { unit, function, (byte)(readCount * 2 >> 8), (byte)(readCount * 2), request[12], request[13] };
                            reply.AddRange(Registers(0, read, readCount));
                            return reply.ToArray();
                        }
                    case 0x14:
                        {
                            // addr 14 07 06 file(2) record(2) length(2): data from byte 5
                            int fileNumber = Word(request, 4), recordNumber = Word(request, 6), count = Word(request, 8);
                            List<byte[]> records;
                            if (!_files.TryGetValue(fileNumber, out records) || recordNumber >= records.Count)
                                return Exception(unit, function, 2);
                            byte[] data = records[recordNumber].Concat(new byte[count * 2]).Take(count * 2).ToArray();
                            List<byte> reply = new List<byte> { unit, function, (byte)(data.Length + 2), (byte)(data.Length + 1), 6 };
                            for (int i = 0; i < data.Length; i += 2)
                            {
                                reply.Add(data[i + 1]);
                                reply.Add(data[i]);
                            }
                            return reply.ToArray();
                        }
                    default:
                        return Exception(unit, function, 1);
                }
            }
        }

        bool Mapped(int space, int start, int count)
        {
            return count > 0 && start + count <= 65536 && Enumerable.Range(start, count).All(r => _mapped[space][r]);
        }

        bool Writable(int start, int count)
        {
            return Enumerable.Range(start, count).All(r => !_readonly[r]);
        }

        IEnumerable<byte> Registers(int space, int start, int count)
        {
            for (int r = start; r < start + count; r++)
            {
                yield return _image[space][r * 2 + 1];
                yield return _image[space][r * 2];
            }
        }

        void Store(int start, int count, byte[] data, int offset)
        {
            for (int i = 0; i < count; i++)
            {
                _image[0][(start + i) * 2 + 1] = data[offset + i * 2];
                _image[0][(start + i) * 2] = data[offset + i * 2 + 1];
            }
        }

        static int Word(byte[] data, int offset)
        {
            return data[offset] << 8 | data[offset + 1];
        }

        static byte[] Exception(byte unit, byte function, byte code)
        {
            return new[] { unit, (byte)(function | 0x80), code };
        }
    }
}
