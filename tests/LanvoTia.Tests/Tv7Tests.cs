using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Device_TV7_Internal;
using Xunit;

namespace LanvoTia.Tests
{
    /// <summary>The TV7 heat meter through the driver as the host stand-in runs it, against examples/tv7.dat.</summary>
    [Collection("host")]
    public class Tv7Tests
    {
        [Theory]
        [InlineData("0x040A", "4", "4.10")]
        [InlineData("0x0501", "4M", "5.01")]
        public void ConnectReadsTheCommonItems(string version, string model, string software)
        {
            string output = Run(5, Reads("Common_Model", "Common_SoftwareVersion", "Common_HardwareVersion", "Common_Serial"), "", "u16 @18 " + version);

            Assert.Equal(new[] { model }, HostTests.Reads(output, "DriverItem_Common_Model"));
            Assert.Equal(new[] { software }, HostTests.Reads(output, "DriverItem_Common_SoftwareVersion"));
            Assert.Equal(new[] { "1.02" }, HostTests.Reads(output, "DriverItem_Common_HardwareVersion"));
            Assert.Equal(new[] { "7001234" }, HostTests.Reads(output, "DriverItem_Common_Serial"));
        }

        [Fact]
        public void ArchiveRangeItemsReadTheDatesTheDeviceHolds()
        {
            string[] names = { "StartHour", "EndHour", "StartDaily", "EndDaily", "StartMonth", "EndMonth", "StartItogi", "EndItogi", "Reset" };
            string output = Run(5, Reads(names.Select(n => "ArchRange_" + n).ToArray()));

            Assert.Equal(new[] { "2026-12-01 00:00:00", "2026-12-14 10:00:00", "2026-11-01 09:00:00", "2026-12-14 09:00:00",
                "2026-01-01 09:00:00", "2026-12-01 09:00:00", "2026-12-01 00:00:00", "2026-12-14 00:00:00", "2026-01-01 00:00:00" },
                names.SelectMany(n => HostTests.Reads(output, "DriverItem_ArchRange_" + n)));
        }

        [Fact]
        public void TunesReadTheSettingsOfEachDatabase()
        {
            string[] names = { "System_ReportHour", "System_ChangeBd_UseBd2", "BD_1_Pipe_1_K", "BD_1_Pipe_1_Pmax", "BD_1_Wi_1_txThreaty", "BD_2_Wi_1_txThreaty" };
            string output = Run(5, Reads(names.Select(n => "Tunes_" + n).ToArray()));

            Assert.Equal(new[] { "9", "True", "10", "1.6", "5", "6" }, names.SelectMany(n => HostTests.Reads(output, "DriverItem_Tunes_" + n)));
        }

        [Theory]
        [InlineData(3, "61")]
        [InlineData(5, "59")]
        public void CurrentValuesReadPerPipeAndWiAndArePushed(int system, string pipe6)
        {
            string[] names = { "Chrono", "Pipe_1_t", "Pipe_6_t", "Pipe_1_P", "Wi_1_dt", "ActiveBd", "Pipe_1_V", "Pipe_1_M", "Wi_1_Qwi", "Wi_1_VNR", "ModbusTotalCounter" };
            string output = Run(5, Reads(names.Select(n => "Current_" + n).ToArray()),
                "<Element kind=\"DriverItem_Current_Pipe_2_t\"><Property name=\"Interval\" value=\"00:00:01\" /></Element>", "u16 @16 " + system);

            Assert.Equal(new[] { "2026-12-14 10:30:00", "65.5", pipe6, "0.6", "25.25", "1", "12345.5", "12000.25", "567.125", "100", "5000" },
                names.SelectMany(n => HostTests.Reads(output, "DriverItem_Current_" + n)));
            Assert.Contains("value DriverItem_Current_Pipe_2_t = 40.25 (q=0xC0", output);
        }

        [Fact]
        public void ServiceWritesSendTheirCodesAndProtectedOnesThePasswordFirst()
        {
            string output = Run(7,
                "<Write item=\"DriverItem_Service_Password\" value=\"1234\" at=\"3\" /><Read item=\"DriverItem_Service_Password\" at=\"3.5\" />" +
                "<Write item=\"DriverItem_Service_TimeCorrection\" value=\"1.5\" at=\"3.5\" />" +
                "<Write item=\"DriverItem_Tunes_BD_1_Wi_2_txThreaty\" value=\"7.5\" at=\"4\" />" +
                "<Write item=\"DriverItem_Current_ActiveBd\" value=\"2\" at=\"4.5\" />");

            Assert.Equal(new[] { "1234" }, HostTests.Reads(output, "DriverItem_Service_Password"));
            // 0x48 writes (no read part) to the password block (register 510, 16 registers) and the
            // command block (register 526, 3 registers): the data after the transaction id
            string[] writes = Regex.Matches(output, "01 48 00 00 00 00 (01 FE 00 10 00 20|02 0E 00 03 00 06) .. .. ((?:.. ){5}..)")
                .Cast<Match>().Select(m => m.Groups[2].Value).ToArray();
            Assert.Equal(new[] { "00 00 00 00 3F C0", "32 31 34 33 00 00", "00 03 00 00 40 F0", "32 31 34 33 00 00", "00 08 00 00 00 00" }, writes);
            Assert.Equal(4, Regex.Matches(output, "write result 0x00000000").Count);
        }

        [Fact]
        public void AWriteTheDeviceRefusesAnswersAnErrorAndTheConnectionStays()
        {
            // the command block (registers 526-528) refuses writes
            string output = Run(6, "<Write item=\"DriverItem_Service_TimeCorrection\" value=\"1.5\" at=\"3\" /><Read item=\"Connection\" at=\"5\" />",
                "", "readonly 526 3");

            Assert.Contains("DriverItem_Service_TimeCorrection write result 0x80004005", output);
            Assert.Equal(new[] { "True" }, HostTests.Reads(output, "Connection"));
        }

        [Theory]
        [InlineData(0x0150, 140, 154, 299, 141, 234)]
        [InlineData(0x0201, 142, 154, 301, 141, 450)]
        [InlineData(0x0300, 142, 154, 311, 153, 450)]
        [InlineData(0x0408, 142, 315, 315, 161, 450)]
        [InlineData(0x0500, 140, 315, 315, 161, 450)]
        [InlineData(0x0501, 140, 317, 317, 163, 450)]
        public void RegisterBlockSizesFollowTheFirmware(int version, int current, int totals, int record, int recordTotals, int tunes)
        {
            TV7Class tv7 = new TV7Class();
            CModbusVarProperties par = new CModbusVarProperties();
            tv7.GetModbusVarProperties(TV7Class.TVarProperties.Version, par);
            byte[] block = new byte[par.m_size * 2];
            block[18] = (byte)version;
            block[19] = (byte)(version >> 8);
            tv7.CopyData(par, block, TV7Class.Direction.In);

            int[] sizes = new[] { TV7Class.TVarProperties.Current, TV7Class.TVarProperties.CurrentItogi, TV7Class.TVarProperties.ArchiveRecord,
                TV7Class.TVarProperties.ArchiveRecordItogi, TV7Class.TVarProperties.Tunes }
                .Select(t => { tv7.GetModbusVarProperties(t, par); return (int)par.m_size; }).ToArray();
            Assert.Equal(new[] { current, totals, record, recordTotals, tunes }, sizes);
        }

        static string Reads(params string[] names)
        {
            return string.Concat(names.Select(n => "<Read item=\"DriverItem_" + n + "\" at=\"3\" />"));
        }

        /// <summary>Runs the host on a TV7 over Modbus TCP; the items are those the actions name plus extra ones.</summary>
        static string Run(double seconds, string actions, string items = "", string data = "")
        {
            using (HostTests.Device device = new HostTests.Device("mbap", false, File.ReadAllLines("tv7.dat").Concat(new[] { data })))
            {
                items += string.Concat(Regex.Matches(actions, "item=\"(DriverItem_[^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).Distinct()
                    .Where(k => !items.Contains("\"" + k + "\"")).Select(k => "<Element kind=\"" + k + "\" />"));
                return HostTests.Run(device.Connection("авто"), "Modbus TCP", seconds, actions, items, "Group_TV7HEATMETER", 1);
            }
        }
    }
}
