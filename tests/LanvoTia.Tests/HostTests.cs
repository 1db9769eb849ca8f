/*
 * Tests the whole driver through OpcHost.Program. Run writes a configuration with one Group_Chanel
 * holding a Connection element and one device group, followed by timed actions. It runs the host
 * on this thread for the given seconds and returns everything the host printed, which the tests
 * pick apart with Reads or match as substrings. Device starts DeviceSim on a free loopback port in
 * a background thread and can put a socat pty in front of it for serial and modem lines. The
 * actions mostly come at 3 seconds or later, leaving the driver time to connect first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace LanvoTia.Tests
{
    /// <summary>The driver as the host stand-in loads and runs it, against the device stand-in.</summary>
    [Collection("host")]
    public class HostTests
    {
        /// <summary>
        /// The TCP connection properties shared by every run; Device.Connection appends the port
        /// and the mode.
        /// </summary>
        const string Tcp = "<Property name=\"ConnectType\" value=\"IP network (TCP)\" /><Property name=\"IPAddress\" value=\"127.0.0.1\" />";

        [Fact]
        public void DescribeOffersChannelWithConnectionAndTheThreeDevices()
        {
            // TextWriter.Null, because only the description is wanted here; the channel is the
            // first Element below the root.
            XElement channel = XDocument.Parse(OpcHost.Program.LoadFactory(TextWriter.Null).CreateGenerator().GetDescription()).Root.Element("Element");

            string[] kinds = channel.Elements("Element").Select(e => (string)e.Attribute("kind")).ToArray();
            // The order is asserted too: Connection comes first, then the three device groups.
            Assert.Equal(new[] { "Connection", "Group_TV7HEATMETER", "Group_PCFLOWMETER", "Group_ADI" }, kinds);
            Assert.Contains(channel.Descendants("Element"), e => (string)e.Attribute("kind") == "DriverItem_Current_Discharge_LIN");
            Assert.Contains(channel.Element("Element").Elements("Property"), p => (string)p.Attribute("name") == "IPPort");
        }

        [Fact]
        public void ChannelConnectsOnWriteInManualModeAndByItselfInAutoMode()
        {
            using (Device device = new Device("mbap"))
            {
                // Manual mode: the read at 0.5 s comes before any write and gives False, the write
                // of true at 1 s connects, the read at 4 s gives True, the write of false at 4.5 s
                // disconnects, and the read at 6 s gives False again; both writes must answer 0.
                string manual = Run(device.Connection("ручной"), "Modbus TCP", 7,
                    "<Read item=\"Connection\" at=\"0.5\" /><Write item=\"Connection\" value=\"true\" at=\"1\" />" +
                    "<Read item=\"Connection\" at=\"4\" /><Write item=\"Connection\" value=\"false\" at=\"4.5\" />" +
                    "<Read item=\"Connection\" at=\"6\" />");
                Assert.Equal(new[] { "False", "True", "False" }, Reads(manual, "Connection"));
                Assert.Equal(2, Regex.Matches(manual, "Connection write result 0x00000000").Count);
                Assert.EndsWith("stopped", manual.Trim());

                // Auto mode: with no write at all, the channel is already connected when the read
                // comes at 3 s.
                string auto = Run(device.Connection("авто"), "Modbus TCP", 4, "<Read item=\"Connection\" at=\"3\" />");
                Assert.Equal(new[] { "True" }, Reads(auto, "Connection"));
            }
        }

        [Fact]
        public void AdiReadsCommonTunesAndCurrentAndPushesCurrentOnItsPeriod()
        {
            using (Device device = new Device("mbap"))
            {
                // The extra element gives Discharge_LIN an Interval of one second, so its value
                // must come through the item callback as a "value" line, not as a read answer.
                string output = Run(device.Connection("авто"), "Modbus TCP", 5,
                    "<Read item=\"DriverItem_Common_Serial\" at=\"3\" /><Read item=\"DriverItem_Common_SoftwareVersion\" at=\"3\" />" +
                    "<Read item=\"DriverItem_Tunes_Weight2\" at=\"3\" /><Read item=\"DriverItem_Current_Date\" at=\"3\" />",
                    "<Element kind=\"DriverItem_Current_Discharge_LIN\"><Property name=\"Interval\" value=\"00:00:01\" /></Element>");

                Assert.Equal(new[] { "123456" }, Reads(output, "DriverItem_Common_Serial"));
                Assert.Equal(new[] { "ПВ 03.05" }, Reads(output, "DriverItem_Common_SoftwareVersion"));
                Assert.Equal(new[] { "2.5" }, Reads(output, "DriverItem_Tunes_Weight2"));
                Assert.Equal(new[] { "2026-12-14 10:30:00" }, Reads(output, "DriverItem_Current_Date"));
                Assert.Contains("value DriverItem_Current_Discharge_LIN = 12.5 (q=0xC0", output);
            }
        }

        [Fact]
        public void AdiArchivesGiveTheRecordsOfTheRangeAndSkipABadCrc()
        {
            using (Device device = new Device("mbap"))
            {
                // Removing "\r" lets the "\n" in the expected strings match even where WriteLine
                // ends lines with "\r\n".
                string output = Run(device.Connection("авто"), "Modbus TCP", 6,
                    "<HistoryRead item=\"DriverItem_ArchSync_Hour_Pmid1\" start=\"2026-12-14 08:30:00\" end=\"2026-12-15 00:00:00\" at=\"3\" />" +
                    "<HistoryRead item=\"DriverItem_ArchSync_Daily_Pmid1\" start=\"2026-12-15 00:00:00\" end=\"2026-12-31 00:00:00\" at=\"3\" />" +
                    "<HistoryRead item=\"DriverItem_ArchSync_Month_Pmid1\" start=\"2026-01-01 00:00:00\" end=\"2026-12-31 00:00:00\" at=\"3\" />" +
                    "<Advise item=\"DriverItem_ArchSync_Hour_Pmid2\" start=\"2026-12-14 00:00:00\" at=\"3\" />" +
                    "<Read item=\"DriverItem_ArchSync_Hour_Pmid1\" at=\"3\" />" +
                    "<HistoryRead item=\"DriverItem_Current_V1\" start=\"2026-12-14 08:30:00\" end=\"2026-12-15 00:00:00\" at=\"3\" />").Replace("\r", "");

                // The host parses start and end as local time and prints answers in local time, so
                // the times here are read the same way. A range from 08:30 to the next midnight
                // must give just the one hourly record at 09:00.
                Assert.Contains("DriverItem_ArchSync_Hour_Pmid1 history: 1 values\n  12 (q=0xC0, 2026-12-14 09:00:00)\n", output);
                Assert.Contains("DriverItem_ArchSync_Daily_Pmid1 history: 1 values\n  5.5 (q=0xC0, 2026-12-15 09:00:00)\n", output);
                Assert.Contains("DriverItem_ArchSync_Month_Pmid1 history: 1 values\n  3.25 (q=0xC0, 2026-12-01 09:00:00)\n", output);
                // Advise from midnight gives every hourly record after that start, here the two at
                // 08:00 and 09:00.
                Assert.Contains("DriverItem_ArchSync_Hour_Pmid2 advise: 2 values\n  11 (q=0xC0, 2026-12-14 08:00:00)\n  13 (q=0xC0, 2026-12-14 09:00:00)\n", output);
                // A plain read of an archive item answers with this text as its value, not with an
                // error.
                Assert.Equal(new[] { "Use HDA client for archive variables!" }, Reads(output, "DriverItem_ArchSync_Hour_Pmid1"));
                // 0x80004005 is the E_FAIL HRESULT, which a history request on a current-value
                // item gets.
                Assert.Contains("DriverItem_Current_V1 history error 0x80004005", output);
            }
        }

        [Fact]
        public void AdiEventArchiveGivesTheEventTextsInTimeOrder()
        {
            using (Device device = new Device("mbap"))
            {
                string output = Run(device.Connection("авто"), "Modbus TCP", 5,
                    "<HistoryRead item=\"DriverItem_ArchAsync_Events_Record\" start=\"2026-12-01 00:00:00\" end=\"2026-12-31 00:00:00\" at=\"3\" />").Replace("\r", "");

                // Each event is one text value made of semicolon-separated fields, with the
                // event's time as its timestamp; the two must come out in time order.
                Assert.Contains("DriverItem_ArchAsync_Events_Record history: 2 values\n" +
                    "  14.12.26 08:15:00;0ч:0мин;---;Вкл.пит.;;;;; (q=0xC0, 2026-12-14 08:15:00)\n" +
                    "  14.12.26 09:20:00;1ч:5мин;---;Компенс.времени;0;30;0x00000000;; (q=0xC0, 2026-12-14 09:20:00)\n", output);
            }
        }

        [Theory]
        [InlineData("tcp", "mbap", "Modbus TCP")]
        [InlineData("tcp", "rtu", "Modbus RTU")]
        [InlineData("serial", "rtu", "Modbus RTU")]
        [InlineData("serial", "ascii", "Modbus ASCII")]
        [InlineData("modem", "rtu", "Modbus RTU")]
        public void AdiCurrentValuesReadOverEachLineAndFraming(string line, string framing, string protocol)
        {
            using (Device device = new Device(framing, line == "modem"))
            {
                // TCP lines use auto mode on the listener port; serial and modem lines go through
                // a socat pty.
                string connection = line == "tcp" ? device.Connection("авто") : device.SerialConnection(line == "modem");
                // The modem line gets a longer run and a later read, leaving room for the AT
                // exchange before the read.
                string output = Run(connection, protocol, line == "modem" ? 10 : 6,
                    "<Read item=\"DriverItem_Current_V1\" at=\"" + (line == "modem" ? 7 : 4) + "\" />");

                Assert.Equal(new[] { "111.5" }, Reads(output, "DriverItem_Current_V1"));
                if (line == "modem")
                    Assert.Equal(new[] { "ATDT5551234", "+++", "ATH" },
                        output.Split('\n').Where(l => l.StartsWith("log: Command \"AT") || l.StartsWith("log: Command \"+")).Select(l => l.Split('"')[1]).Skip(4).ToArray());
            }
        }

        /// <summary>The device stand-in serving examples/adi.dat on a free port, and a socat pty that leads to it.</summary>
        internal sealed class Device : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port, which Port then reads back.
            /// </summary>
            readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Set only by Pty; Dispose kills it if it is still running.
            /// </summary>
            Process _socat;

            public Device(string framing, bool modem = false, IEnumerable<string> data = null)
            {
                _listener.Start();
                DeviceSim.Device device = DeviceSim.Device.Load(data ?? File.ReadAllLines("adi.dat"));
                // A background thread, so a listener still running cannot keep the test process
                // alive.
                new Thread(() => DeviceSim.Program.Listen(_listener, device, framing, modem)) { IsBackground = true }.Start();
            }

            int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

            public string Connection(string mode)
            {
                return Tcp + "<Property name=\"IPPort\" value=\"" + Port + "\" /><Property name=\"Mode\" value=\"" + mode + "\" />";
            }

            /// <summary>A serial line to the device: the path of a socat pty.</summary>
            public string Pty()
            {
                // A fresh temporary path on each call; socat creates a link there to a pty and
                // relays it to the device's TCP port.
                string pty = Path.Combine(Path.GetTempPath(), "lanvotia-" + Guid.NewGuid().ToString("N"));
                _socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + pty + ",raw,echo=0 tcp:127.0.0.1:" + Port) { UseShellExecute = false });
                // Waits at most 50 × 100 ms = 5 s for the link to appear, then returns the path
                // anyway, so a link that never appears shows up later as a failed connect.
                for (int i = 0; i < 50 && !File.Exists(pty); i++)
                    Thread.Sleep(100);
                return pty;
            }

            public string SerialConnection(bool modem)
            {
                return "<Property name=\"ConnectType\" value=\"" + (modem ? "Модемное" : "Непосредственное") + "\" />" +
                    "<Property name=\"CommPort\" value=\"" + Pty() + "\" /><Property name=\"PhoneNumber\" value=\"5551234\" />" +
                    "<Property name=\"Mode\" value=\"авто\" />";
            }

            public void Dispose()
            {
                _listener.Stop();
                if (_socat != null && !_socat.HasExited)
                    _socat.Kill();
            }
        }

        /// <summary>The values of an item's read answers, in order.</summary>
        internal static string[] Reads(string output, string item)
        {
            // " read = " is 8 characters long. For item "X" and the line "X read = 2.5 (q=0xC0,
            // …)", the value starts at 1 + 8 = 9, " (q=" is at 12, and the length 12 − 9 = 3 gives
            // "2.5". Error answers ("read error") never match the prefix.
            return output.Split('\n').Where(l => l.StartsWith(item + " read = ")).Select(l => l.Substring(item.Length + 8, l.IndexOf(" (q=") - item.Length - 8)).ToArray();
        }

        /// <summary>Runs the host on one device; its items are those given and those the actions name.</summary>
        internal static string Run(string connection, string protocol, double seconds, string actions, string items = "", string group = "Group_ADI", int netAddress = 240)
        {
            // Adds an empty Element for each distinct DriverItem_ kind that the actions name,
            // unless items already holds that quoted kind, so an item passed in with properties is
            // not added twice. "Connection" has no DriverItem_ prefix and stays the channel's own
            // element. Since the host names an element by its kind when no name is given, the
            // actions can address items by kind.
            items += string.Concat(Regex.Matches(actions, "item=\"(DriverItem_[^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).Distinct()
                .Where(k => !items.Contains("\"" + k + "\"")).Select(k => "<Element kind=\"" + k + "\" />"));
            string config = Path.GetTempFileName();
            // The tree is channel, then Connection and the device group, with the group's
            // DriverItem_DevConnection carrying the net address and protocol before the items. The
            // actions follow the channel as siblings.
            File.WriteAllText(config,
                "<Configuration><Element kind=\"Group_Chanel\"><Element kind=\"Connection\">" + connection +
                "</Element><Element kind=\"" + group + "\"><Element kind=\"DriverItem_DevConnection\">" +
                "<Property name=\"NetAddress\" value=\"" + netAddress + "\" />" +
                "<Property name=\"DeviceProtocolType\" value=\"" + protocol + "\" />" +
                "</Element>" + items + "</Element></Element>" + actions + "</Configuration>");
            StringWriter output = new StringWriter();
            OpcHost.Program.Run(config, seconds, output);
            // Run blocks until its timer ends the message loop, so the file is no longer in use
            // when it is deleted.
            File.Delete(config);
            return output.ToString();
        }
    }
}
