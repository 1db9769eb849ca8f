using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CommonNamespace;
using Xunit;

namespace LanvoTia.Tests
{
    /// <summary>How TransmitProtocol frames requests and checks replies, against the device stand-in.</summary>
    public class FramingTests
    {
        /// <summary>
        /// The protocol kinds as ints for the InlineData rows; Read casts them back to
        /// ConnectionParams.ProtoType.
        /// </summary>
        const int Rtu = (int)ConnectionParams.ProtoType._modbusrtu, Rs = (int)ConnectionParams.ProtoType._modbusrtupc,
            Ascii = (int)ConnectionParams.ProtoType._modbusascii,
            Ppp = (int)ConnectionParams.ProtoType._ppp, Tcp = (int)ConnectionParams.ProtoType._modbustcp;

        [Fact]
        public void ModbusRsReadsRegistersOverASerialLine()
        {
            using (HostTests.Device device = new HostTests.Device("rs"))
            {
                TransmitChanelWorker worker = new TransmitChanelWorker(new Log());
                worker._params._type = ConnectionParams.ChanelType._directcom;
                worker._params._comname = device.Pty();
                // A baud rate of 0 must make Connect fail with commerror_error; the same worker
                // must then connect once the rate is set to 9600.
                worker._params._combaudRate = 0;
                Assert.Equal(TypeError.commerror_error, worker.Connect());
                worker._params._combaudRate = 9600;
                Assert.Equal(TypeError.no_error, worker.Connect());
                byte[] dest = new byte[4];
                byte code = 0;

                // Function 3 for two registers from address 0 at net address 240; two 16-bit
                // registers fill the four bytes of dest exactly.
                Assert.Equal(TypeError.no_error, ModbusProtocol.ReadModbus_03_04(new TransmitProtocol(worker), (ConnectionParams.ProtoType)Rs,
                    1000, 1, new Buffers(), 240, 3, 0, 2, dest, ref code, new Log(), new ModbusExtendErrors()));
                Assert.Equal(new byte[] { 0x05, 0x17, 0x02, 0x01 }, dest);
                worker.Disconnect();
            }
        }

        /// <summary>A reply with one bit changed at an offset (from the end when negative) is not taken.</summary>
        [Theory]
        [InlineData("rtu", Rtu, 0x03, -1)]     // CRC
        [InlineData("ascii", Ascii, 0x03, -3)] // LRC
        [InlineData("ppp", Ppp, 0x03, -2)]     // CRC
        [InlineData("mbap", Tcp, 0x03, 1)]     // transaction id
        [InlineData("rtu", Rtu, 0x48, 5)]      // transaction id, CRC made again
        public void RepliesThatFailTheirCheckAreNotTaken(string framing, int protoType, int function, int offset)
        {
            TcpListener listener = Listen(framing, reply =>
            {
                // A negative offset counts from the end, e.g. -1 on a 9-byte RTU reply gives index
                // 8, its last byte, and -3 on an ASCII reply hits a byte three from the end.
                int at = offset < 0 ? reply.Length + offset : offset;
                reply[at] ^= 1;
                // Only for RTU with a forward offset is the CRC worked out again and stored low
                // byte first, so the frame still passes its CRC and only the changed field is
                // wrong.
                if (framing == "rtu" && offset >= 0)
                {
                    ushort crc = DeviceSim.Crc.Crc16(reply, reply.Length - 2);
                    reply[reply.Length - 2] = (byte)crc;
                    reply[reply.Length - 1] = (byte)(crc >> 8);
                }
                return reply;
            });
            try
            {
                byte code = 0;
                // A reply that is not taken counts as no reply, so the read has to run out its 500
                // timeout.
                Assert.Equal(TypeError.timeout_error, Read(listener, protoType, function, 0, ref code));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Theory]
        [InlineData(0x03)]
        [InlineData(0x48)]
        public void AnExceptionReplyGivesItsCode(int function)
        {
            TcpListener listener = Listen("rtu", reply => reply);
            try
            {
                byte code = 0;
                Assert.Equal(TypeError.logicerror_error, Read(listener, Rtu, function, 1000, ref code));
                Assert.Equal(ModbusProtocol.illegal_data_address, code);
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>Two registers read at an address with 0x03 or 0x48 over a TCP connection to the listener.</summary>
        static TypeError Read(TcpListener listener, int protoType, int function, ushort address, ref byte code)
        {
            TransmitChanelWorker worker = new TransmitChanelWorker(new Log());
            worker._params._type = ConnectionParams.ChanelType._ipnet;
            worker._params._ipaddress = "127.0.0.1";
            worker._params._ipport = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Asserting the connect here makes a failed connection show up as such, not as a
            // timeout inside the read.
            Assert.Equal(TypeError.no_error, worker.Connect());
            TransmitProtocol tp = new TransmitProtocol(worker);
            byte[] dest = new byte[4];
            ushort id = 0;
            try
            {
                // Every function other than 0x03 goes to ReadWriteModbus_48, with id carried by
                // ref; the finally disconnects the worker even when the read throws.
                return function == 0x03
                    ? ModbusProtocol.ReadModbus_03_04(tp, (ConnectionParams.ProtoType)protoType, 500, 1, new Buffers(), 240, 3, address, 2, dest, ref code, new Log(), new ModbusExtendErrors())
                    : ModbusProtocol.ReadWriteModbus_48(tp, (ConnectionParams.ProtoType)protoType, 500, 1, new Buffers(), 240, ref id, address, 2, dest, 0, 0, null, ref code, new Log(), new ModbusExtendErrors(), 300);
            }
            finally
            {
                worker.Disconnect();
            }
        }

        /// <summary>The device stand-in serving examples/adi.dat in a framing, each reply passed through a change.</summary>
        static TcpListener Listen(string framing, Func<byte[], byte[]> change)
        {
            // Port 0 lets the system pick a free port; Read learns it from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            DeviceSim.Line line = new DeviceSim.Line(DeviceSim.Device.Load(File.ReadAllLines("adi.dat")), framing, false);
            // The thread serves exactly one client, reading until the client closes and Read
            // returns 0.
            new Thread(() =>
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        byte[] chunk = new byte[1024];
                        int n;
                        while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            // When Receive gives null, nothing is written back for that chunk.
                            byte[] reply = line.Receive(chunk.Take(n));
                            if (reply != null)
                                stream.Write(change(reply), 0, reply.Length);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// A logger that only keeps the message texts and ignores the lamp and buffer calls.
        /// </summary>
        class Log : ILogger
        {
            public readonly List<string> Messages = new List<string>();
            public void LampIn() { }
            public void LampOut() { }
            public void AddMessage(ClassError type, int code, string msg) { Messages.Add(msg); }
            public void ShowBuffer(string header, byte[] buffer, int offset, int count, bool isOut) { }
        }
    }
}
