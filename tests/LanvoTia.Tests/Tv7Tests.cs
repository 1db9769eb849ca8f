/*
 * Drives the TV7 heat meter driver through the shared host harness, against the simulated device
 * from tv7.dat, and also calls TV7Class directly for record decoding and block sizes. Most tests
 * go through Run, which serves the device with mbap framing and appends one data line. That line
 * changes the simulated data: a 16-bit word at a byte offset ("u16 @18"), or a register range made
 * read-only or zeroed. The tests then check the host's logged reads, history blocks or raw frames.
 * The theories pin behaviour that depends on the firmware version word or on an event's change
 * code.
 */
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
        /// <summary>
        /// The version is the word at byte 18. 0x040A gives model 4 and software 4.10, and 0x0501
        /// gives model 4M and 5.01: the high byte is the major number and the low byte the
        /// two-digit minor.
        /// </summary>
        [Theory]
        [InlineData("0x040A", "4", "4.10")]
        [InlineData("0x0501", "4M", "5.01")]
        public void ConnectReadsTheCommonItems(string version, string model, string software)
        {
            string output = Run(5, Reads("Common_Model", "Common_SoftwareVersion", "Common_HardwareVersion", "Common_Serial"), "", "u16 @18 " + version);

            Assert.Equal(new[] { model }, HostTests.Reads(output, "DriverItem_Common_Model"));
            Assert.Equal(new[] { software }, HostTests.Reads(output, "DriverItem_Common_SoftwareVersion"));
            // Hardware version and serial come from the file and are not changed by the version
            // override.
            Assert.Equal(new[] { "1.02" }, HostTests.Reads(output, "DriverItem_Common_HardwareVersion"));
            Assert.Equal(new[] { "7001234" }, HostTests.Reads(output, "DriverItem_Common_Serial"));
        }

        [Fact]
        public void CurrentValuesReadOnASerialLineInPppFraming()
        {
            // PPP is offered by the TV7's description only
            using (HostTests.Device device = new HostTests.Device("ppp", false, File.ReadAllLines("tv7.dat")))
            {
                // The device is built here because Run always uses mbap framing. "Modbus PPP" is
                // the protocol name the host gets for the ppp framing.
                string output = HostTests.Run(device.SerialConnection(false), "Modbus PPP", 6, Reads("Current_Pipe_1_t"), "", "Group_TV7HEATMETER", 1);

                Assert.Equal(new[] { "65.5" }, HostTests.Reads(output, "DriverItem_Current_Pipe_1_t"));
            }
        }

        [Fact]
        public void ArchiveRangeItemsReadTheDatesTheDeviceHolds()
        {
            string[] names = { "StartHour", "EndHour", "StartDaily", "EndDaily", "StartMonth", "EndMonth", "StartItogi", "EndItogi", "Reset" };
            // Each archive kind has a start and end pair, plus a Reset item, and all are read in
            // one connect at second 3.
            string output = Run(5, Reads(names.Select(n => "ArchRange_" + n).ToArray()));

            Assert.Equal(new[] { "2026-12-01 00:00:00", "2026-12-14 10:00:00", "2026-11-01 09:00:00", "2026-12-14 09:00:00",
                "2026-01-01 09:00:00", "2026-12-01 09:00:00", "2026-12-13 09:00:00", "2026-12-14 09:00:00", "2026-01-01 00:00:00" },
                names.SelectMany(n => HostTests.Reads(output, "DriverItem_ArchRange_" + n)));
        }

        [Fact]
        public void TunesReadTheSettingsOfEachDatabase()
        {
            // Tunes items are named by database: BD_1 and BD_2 hold separate settings, so the same
            // Wi_1_txThreaty reads 5 in one and 6 in the other.
            string[] names = { "System_ReportHour", "System_ChangeBd_UseBd2", "BD_1_Pipe_1_K", "BD_1_Pipe_1_Pmax", "BD_1_Wi_1_txThreaty", "BD_2_Wi_1_txThreaty" };
            string output = Run(5, Reads(names.Select(n => "Tunes_" + n).ToArray()));

            // The UseBd2 flag prints as True.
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
            // Pipe_2_t is not in the reads, so this line comes only from the one second push set
            // by the Element.
            Assert.Contains("value DriverItem_Current_Pipe_2_t = 40.25 (q=0xC0", output);
        }

        [Fact]
        public void Below408TheTotalsItemsGiveNoValueWhileTheCurrentOnesRead()
        {
            // Version 0x0407 is just below 0x0408, the first version in the block-size theory with
            // the larger totals block. The totals item Pipe_1_V then answers empty while the
            // current item Pipe_1_t still reads.
            string output = Run(5, Reads("Current_Pipe_1_t", "Current_Pipe_1_V"), "", "u16 @18 0x0407");

            Assert.Equal(new[] { "65.5" }, HostTests.Reads(output, "DriverItem_Current_Pipe_1_t"));
            Assert.Equal(new[] { "" }, HostTests.Reads(output, "DriverItem_Current_Pipe_1_V"));
        }

        [Fact]
        public void ServiceWritesSendTheirCodesAndProtectedOnesThePasswordFirst()
        {
            // The writes are half a second apart. The password write at 3 is only read back, and
            // the three device writes follow it.
            string output = Run(7,
                "<Write item=\"DriverItem_Service_Password\" value=\"1234\" at=\"3\" /><Read item=\"DriverItem_Service_Password\" at=\"3.5\" />" +
                "<Write item=\"DriverItem_Service_TimeCorrection\" value=\"1.5\" at=\"3.5\" />" +
                "<Write item=\"DriverItem_Tunes_BD_1_Wi_2_txThreaty\" value=\"7.5\" at=\"4\" />" +
                "<Write item=\"DriverItem_Current_ActiveBd\" value=\"2\" at=\"4.5\" />");

            Assert.Equal(new[] { "1234" }, HostTests.Reads(output, "DriverItem_Service_Password"));
            // 0x48 writes (no read part) to the password block (register 513, 16 registers) and the
            // command block (register 529, 3 registers): the data after the transaction id
            string[] writes = Regex.Matches(output, "01 48 00 00 00 00 (02 01 00 10 00 20|02 11 00 03 00 06) .. .. ((?:.. ){5}..)")
                .Cast<Match>().Select(m => m.Groups[2].Value).ToArray();
            // Five frames for three device writes. TimeCorrection goes straight out with no frame
            // before it, while the Tunes and ActiveBd writes each follow the same repeated
            // password-block frame, so those two are the protected ones.
            Assert.Equal(new[] { "00 00 00 00 3F C0", "32 31 34 33 00 00", "00 03 00 00 40 F0", "32 31 34 33 00 00", "00 08 00 00 00 00" }, writes);
            // Four successes: the password write and the three device writes each report their own
            // result.
            Assert.Equal(4, Regex.Matches(output, "write result 0x00000000").Count);
        }

        [Fact]
        public void AWriteTheDeviceRefusesAnswersAnErrorAndTheConnectionStays()
        {
            // the command block (registers 529-531) refuses writes
            string output = Run(6, "<Write item=\"DriverItem_Service_TimeCorrection\" value=\"1.5\" at=\"3\" /><Read item=\"Connection\" at=\"5\" />",
                "", "readonly 529 3");

            // The refused write fails alone, with the generic failure code.
            Assert.Contains("DriverItem_Service_TimeCorrection write result 0x80004005", output);
            Assert.Equal(new[] { "True" }, HostTests.Reads(output, "Connection"));
            // The log line is matched exactly once, and Connection reads True, so the failure did
            // not lead to the device being read afresh.
            Assert.Single(Regex.Matches(output, "Чтение информации о приборе\n"));
        }

        [Fact]
        public void ArchivesGiveOneValuePerRecordTheDeviceHoldsAndStepPastDatesWithout()
        {
            // Hour, day, month and totals archives are read over short ranges. An Advise follows
            // hourly data with no end. A plain Read of an archive item and a HistoryRead of a
            // current item are both tried.
            string output = Run(10,
                "<HistoryRead item=\"DriverItem_ArchHour_Pipe_1_V\" start=\"2026-12-14 08:00:00\" end=\"2026-12-14 10:00:00\" at=\"3\" />" +
                "<HistoryRead item=\"DriverItem_ArchDaily_Pipe_1_V\" start=\"2026-12-13 00:00:00\" end=\"2026-12-15 00:00:00\" at=\"3\" />" +
                "<HistoryRead item=\"DriverItem_ArchMonth_Pipe_1_V\" start=\"2026-12-01 00:00:00\" end=\"2026-12-31 00:00:00\" at=\"3\" />" +
                "<HistoryRead item=\"DriverItem_ArchItog_Pipe_1_V\" start=\"2026-12-13 00:00:00\" end=\"2026-12-15 00:00:00\" at=\"3\" />" +
                "<Advise item=\"DriverItem_ArchHour_Pipe_1_t\" start=\"2026-12-14 08:00:00\" at=\"3\" /><Read item=\"Connection\" at=\"9\" />" +
                "<Read item=\"DriverItem_ArchHour_Pipe_1_V\" at=\"3\" />" +
                "<HistoryRead item=\"DriverItem_Current_Pipe_1_t\" start=\"2026-12-14 08:00:00\" end=\"2026-12-14 10:00:00\" at=\"3\" />");

            // Hourly records come one per hour. Daily, month and totals records are stamped at
            // hour 9.
            Assert.Equal(new[] { "1.25 (q=0xC0, 2026-12-14 08:00:00)", "1.5 (q=0xC0, 2026-12-14 09:00:00)" }, History(output, "DriverItem_ArchHour_Pipe_1_V"));
            Assert.Equal(new[] { "30.5 (q=0xC0, 2026-12-13 09:00:00)", "31.5 (q=0xC0, 2026-12-14 09:00:00)" }, History(output, "DriverItem_ArchDaily_Pipe_1_V"));
            // The month range gives one value, so dates the device holds no record for produce
            // nothing rather than an empty value.
            Assert.Equal(new[] { "900 (q=0xC0, 2026-12-01 09:00:00)" }, History(output, "DriverItem_ArchMonth_Pipe_1_V"));
            Assert.Equal(new[] { "12300.25 (q=0xC0, 2026-12-13 09:00:00)", "12345.5 (q=0xC0, 2026-12-14 09:00:00)" }, History(output, "DriverItem_ArchItog_Pipe_1_V"));
            Assert.Equal(new[] { "64 (q=0xC0, 2026-12-14 08:00:00)", "65 (q=0xC0, 2026-12-14 09:00:00)" }, History(output, "DriverItem_ArchHour_Pipe_1_t"));
            // A plain Read of an archive item answers this fixed text instead of data.
            Assert.Equal(new[] { "Use HDA client for archive variables!" }, HostTests.Reads(output, "DriverItem_ArchHour_Pipe_1_V"));
            // A HistoryRead on a current item fails with the generic error, and the connection
            // outlives it.
            Assert.Contains("DriverItem_Current_Pipe_1_t history error 0x80004005", output);
            Assert.Equal(new[] { "True" }, HostTests.Reads(output, "Connection"));
            Assert.Single(Regex.Matches(output, "Чтение информации о приборе\n"));
        }

        [Fact]
        public void EventArchivesGiveOneTextPerRecordInTimeOrder()
        {
            string output = Run(6,
                "<HistoryRead item=\"DriverItem_ArchAsync_CBD\" start=\"2026-12-01 00:00:00\" end=\"2026-12-31 00:00:00\" at=\"3\" />" +
                "<HistoryRead item=\"DriverItem_ArchAsync_Admin\" start=\"2026-12-01 00:00:00\" end=\"2026-12-31 00:00:00\" at=\"3\" />" +
                "<Advise item=\"DriverItem_ArchAsync_Diagnostic\" start=\"2026-12-01 00:00:00\" at=\"3\" />");

            // CBD records give the change group with its code, then the old and new value. Admin
            // and Diagnostic records give a code and one value.
            Assert.Equal(new[] { "Труба (40): с 10 на 12.5 (q=0xC0, 2026-12-14 08:05:00)", "Системные (20): с 0 на 1 (q=0xC0, 2026-12-14 09:10:00)" },
                History(output, "DriverItem_ArchAsync_CBD"));
            Assert.Equal(new[] { "Событие (3): 1 (q=0xC0, 2026-12-14 07:00:00)" }, History(output, "DriverItem_ArchAsync_Admin"));
            Assert.Equal(new[] { "Диагностика (2): 5 (q=0xC0, 2026-12-14 07:30:00)" }, History(output, "DriverItem_ArchAsync_Diagnostic"));
        }

        [Fact]
        public void AHistoryReadOfAnEmptyEventArchiveAnswersAnError()
        {
            // the events archive's count and write index (bytes 1010-1013) are 0
            string output = Run(5, "<HistoryRead item=\"DriverItem_ArchAsync_Admin\" start=\"2026-12-01 00:00:00\" end=\"2026-12-31 00:00:00\" at=\"3\" />", "", "zero 505 2");

            // With count and write index zeroed, the read fails outright rather than returning
            // zero values.
            Assert.Contains("DriverItem_ArchAsync_Admin history error 0x80004005", output);
        }

        [Theory]
        [InlineData(15, "Управление БД (15): с 1 на 2")]
        [InlineData(36, "Системные (36): с 1 на 2")]
        [InlineData(37, "Труба (37): с 1.5 на 2.5")]
        [InlineData(81, "ТВ (81): с 1.5 на 2.5")]
        [InlineData(98, "Доп.имп.вход (98): с 1.5 на 2.5")]
        [InlineData(99, "Неизв.тип измен. знач.(99): с --- на ---")]
        [InlineData(0x200 | 40, "Труба (40): с 1.5 на 2.5")]
        public void ChangeCodeRangesChooseTheDecoding(int code, string text)
        {
            // date, change code, old and new value (floats for pipe, Wi and extra-input codes)
            bool floats = (code & 0x1FF) > 36 && (code & 0x1FF) < 99;
            // The record is date bytes, then the code as two little-endian bytes, then old and new
            // value. These are floats for codes 37 to 98 and 32-bit integers otherwise.
            byte[] record = new byte[] { 14, 12, 26, 8, 0, 0, (byte)code, (byte)(code >> 8) }
                .Concat(floats ? System.BitConverter.GetBytes(1.5f).Concat(System.BitConverter.GetBytes(2.5f)) : new byte[] { 1, 0, 0, 0, 2, 0, 0, 0 }).ToArray();
            CAsyncArchRec rec = new CAsyncArchRec();

            // Offset 0 points into the record array. The result says the record was accepted, and
            // rec gets the description and two value texts.
            Assert.True(new TV7Class().GetAsyncArchiveRecord(CItemProperties.Async.CBD, record, 0, rec));
            Assert.Equal(text, string.Format("{0}: с {1} на {2}", rec.strDescr, rec.strValue[0], rec.strValue[1]));
        }

        [Fact]
        public void AnEventRecordWithoutAValidDateIsSkipped()
        {
            // The first date bytes here form no valid date, so the record is rejected and
            // GetAsyncArchiveRecord returns false.
            Assert.False(new TV7Class().GetAsyncArchiveRecord(CItemProperties.Async.Admin, new byte[] { 31, 2, 26, 8, 0, 0, 3, 0, 1, 0, 0, 0, 0, 0, 0, 0 }, 0, new CAsyncArchRec()));
        }

        [Theory]
        [InlineData(0x0150, 140, 154, 302, 144, 234)]
        [InlineData(0x0201, 142, 154, 304, 144, 450)]
        [InlineData(0x0300, 142, 154, 314, 156, 450)]
        [InlineData(0x0408, 142, 318, 318, 164, 450)]
        [InlineData(0x0500, 140, 318, 318, 164, 450)]
        [InlineData(0x0501, 140, 320, 320, 166, 450)]
        public void RegisterBlockSizesFollowTheFirmware(int version, int current, int totals, int record, int recordTotals, int tunes)
        {
            TV7Class tv7 = new TV7Class();
            CModbusVarProperties par = new CModbusVarProperties();
            // The version block is sized first so the buffer covers it. The version goes
            // little-endian at byte 18, and CopyData In stores it for the later size lookups.
            tv7.GetModbusVarProperties(TV7Class.TVarProperties.Version, par);
            byte[] block = new byte[par.m_size * 2];
            block[18] = (byte)version;
            block[19] = (byte)(version >> 8);
            tv7.CopyData(par, block, TV7Class.Direction.In);

            // par is reused, so each lambda reads m_size straight after its own
            // GetModbusVarProperties call, before the next call overwrites it.
            int[] sizes = new[] { TV7Class.TVarProperties.Current, TV7Class.TVarProperties.CurrentItogi, TV7Class.TVarProperties.ArchiveRecord,
                TV7Class.TVarProperties.ArchiveRecordItogi, TV7Class.TVarProperties.Tunes }
                .Select(t => { tv7.GetModbusVarProperties(t, par); return (int)par.m_size; }).ToArray();
            Assert.Equal(new[] { current, totals, record, recordTotals, tunes }, sizes);
        }

        /// <summary>The values of an item's history and advise answers, in order.</summary>
        static string[] History(string output, string item)
        {
            // Matches each header of the item at a line start and collects the following lines
            // that start with two spaces. Values from several blocks are joined in output order.
            // CR is removed so \n matches.
            return Regex.Matches(output.Replace("\r", ""), "^" + item + " (?:history|advise): .*\n((?:  .*\n)*)", RegexOptions.Multiline).Cast<Match>()
                .SelectMany(m => m.Groups[1].Value.Split('\n')).Where(l => l != "").Select(l => l.Trim()).ToArray();
        }

        static string Reads(params string[] names)
        {
            // All reads fire at second 3, which every Run here gives time for.
            return string.Concat(names.Select(n => "<Read item=\"DriverItem_" + n + "\" at=\"3\" />"));
        }

        /// <summary>Runs the host on a TV7 over Modbus TCP.</summary>
        static string Run(double seconds, string actions, string items = "", string data = "")
        {
            // There is no line choice here: every run uses mbap framing over the TCP connection
            // with the "авто" setting.
            using (HostTests.Device device = new HostTests.Device("mbap", false, File.ReadAllLines("tv7.dat").Concat(new[] { data })))
            {
                return HostTests.Run(device.Connection("авто"), "Modbus TCP", seconds, actions, items, "Group_TV7HEATMETER", 1);
            }
        }
    }
}
