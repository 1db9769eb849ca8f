using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace LanvoTia.Tests
{
    /// <summary>The driver as the host stand-in loads and runs it.</summary>
    public class HostTests
    {
        [Fact]
        public void DescribeOffersChannelWithConnectionAndTheThreeDevices()
        {
            XElement channel = XDocument.Parse(OpcHost.Program.LoadFactory(TextWriter.Null).CreateGenerator().GetDescription()).Root.Element("Element");

            string[] kinds = channel.Elements("Element").Select(e => (string)e.Attribute("kind")).ToArray();
            Assert.Equal(new[] { "Connection", "Group_TV7HEATMETER", "Group_PCFLOWMETER", "Group_ADI" }, kinds);
            Assert.Contains(channel.Descendants("Element"), e => (string)e.Attribute("kind") == "DriverItem_Current_Discharge_LIN");
            Assert.Contains(channel.Element("Element").Elements("Property"), p => (string)p.Attribute("name") == "IPPort");
        }

        [Fact]
        public void ChannelConnectsOnWriteInManualModeAndByItselfInAutoMode()
        {
            TcpListener listener = StartDevice();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;

                string manual = Run(port, "ручной", 7,
                    "<Read item=\"Connection\" at=\"0.5\" /><Write item=\"Connection\" value=\"true\" at=\"1\" />" +
                    "<Read item=\"Connection\" at=\"4\" /><Write item=\"Connection\" value=\"false\" at=\"4.5\" />" +
                    "<Read item=\"Connection\" at=\"6\" />");
                Assert.Equal(new[] { "False", "True", "False" }, Reads(manual, "Connection"));
                Assert.EndsWith("stopped", manual.Trim());

                string auto = Run(port, "авто", 4, "<Read item=\"Connection\" at=\"3\" />");
                Assert.Equal(new[] { "True" }, Reads(auto, "Connection"));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void AdiHourArchiveGivesTheRecordsOfTheRangeAndSkipsABadCrc()
        {
            TcpListener listener = StartDevice();
            try
            {
                string output = Run(((IPEndPoint)listener.LocalEndpoint).Port, "авто", 8,
                    "<HistoryRead item=\"DriverItem_ArchSync_Hour_Pmid1\" start=\"2026-12-14 08:30:00\" end=\"2026-12-15 00:00:00\" at=\"3\" />",
                    "<Element kind=\"DriverItem_ArchSync_Hour_Pmid1\" />");
                Assert.Contains("DriverItem_ArchSync_Hour_Pmid1 history: 1 values\n  12 (q=0xC0, 2026-12-14 09:00:00)", output.Replace("\r", ""));
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>The device stand-in serving examples/adi.dat on a free port.</summary>
        static TcpListener StartDevice()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            DeviceSim.Device device = DeviceSim.Device.Load(File.ReadAllLines("adi.dat"));
            new Thread(() => DeviceSim.Program.Listen(listener, device, true)) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>The values of an item's read answers, in order.</summary>
        static string[] Reads(string output, string item)
        {
            return output.Split('\n').Where(l => l.StartsWith(item + " read = ")).Select(l => l.Substring(item.Length + 8).Split(' ')[0]).ToArray();
        }

        static string Run(int port, string mode, double seconds, string actions, string items = "")
        {
            string config = Path.GetTempFileName();
            File.WriteAllText(config,
                "<Configuration><Element kind=\"Group_Chanel\"><Element kind=\"Connection\">" +
                "<Property name=\"ConnectType\" value=\"IP network (TCP)\" />" +
                "<Property name=\"IPAddress\" value=\"127.0.0.1\" />" +
                "<Property name=\"IPPort\" value=\"" + port + "\" />" +
                "<Property name=\"Mode\" value=\"" + mode + "\" />" +
                "</Element><Element kind=\"Group_ADI\"><Element kind=\"DriverItem_DevConnection\">" +
                "<Property name=\"NetAddress\" value=\"240\" />" +
                "<Property name=\"DeviceProtocolType\" value=\"Modbus TCP\" />" +
                "</Element>" + items + "</Element></Element>" + actions + "</Configuration>");
            StringWriter output = new StringWriter();
            OpcHost.Program.Run(config, seconds, output);
            File.Delete(config);
            return output.ToString();
        }
    }
}
