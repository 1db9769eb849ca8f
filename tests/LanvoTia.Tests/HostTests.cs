using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;

                string manual = Run(port, "ручной", "<Read item=\"Connection\" at=\"0.5\" />");
                Assert.Contains("Connection read = False", manual);
                Assert.False(listener.Pending());
                Assert.EndsWith("stopped", manual.Trim());

                Run(port, "ручной", "<Write item=\"Connection\" value=\"true\" at=\"0.5\" />");
                Assert.True(listener.Pending());
                listener.AcceptTcpClient().Close();

                Run(port, "авто", "");
                Assert.True(listener.Pending());
            }
            finally
            {
                listener.Stop();
            }
        }

        static string Run(int port, string mode, string actions)
        {
            string config = Path.GetTempFileName();
            File.WriteAllText(config,
                "<Configuration><Element kind=\"Group_Chanel\"><Element kind=\"Connection\">" +
                "<Property name=\"ConnectType\" value=\"IP network (TCP)\" />" +
                "<Property name=\"IPAddress\" value=\"127.0.0.1\" />" +
                "<Property name=\"IPPort\" value=\"" + port + "\" />" +
                "<Property name=\"Mode\" value=\"" + mode + "\" />" +
                "</Element></Element>" + actions + "</Configuration>");
            StringWriter output = new StringWriter();
            OpcHost.Program.Run(config, 1.5, output);
            File.Delete(config);
            return output.ToString();
        }
    }
}
