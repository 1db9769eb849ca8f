/*
 * Drives the PC flowmeter driver through the shared host harness, against the simulated device
 * loaded from pc.dat, and checks what the host prints. Each Run starts a HostTests.Device with the
 * file's lines plus one extra data line. It connects over TCP or a serial line and plays back
 * timed XML actions for the given number of seconds. Reads are compared by the text the host logs
 * for each item. Decode and Load skip the harness: they put bytes straight into a PCClass image
 * and read one item back.
 */
using System;
using System.IO;
using System.Linq;
using Device_PC_Internal;
using Xunit;

namespace LanvoTia.Tests
{
    /// <summary>The PC flowmeter through the driver as the host stand-in runs it, against examples/pc.dat.</summary>
    [Collection("host")]
    public class PcTests
    {
        /// <summary>
        /// Each row pairs the framing the simulated device speaks with the protocol name the host
        /// is told to use, so both line kinds run the same checks.
        /// </summary>
        [Theory]
        [InlineData("tcp", "mbap", "Modbus TCP")]
        [InlineData("serial", "rs", "Modbus RS")]
        public void ConnectReadsEveryBlockAndPushesCurrentValues(string line, string framing, string protocol)
        {
            // The names span the Common, Current, RwPass and RwKey blocks and Access_Level, so
            // every block must be read during one connect for all of them to answer.
            string[] names = { "Common_Name", "Common_Serial", "Common_A", "Common_B", "Common_SoftwareVersion",
                "Current_ErrorCode", "Current_Vplus", "Current_Vminus", "Current_Narabotka", "Current_NarabotkaError", "Current_ADC",
                "RwPass_ClockCorrectValue", "RwPass_SetComparatorF1", "RwPass_SetComparatorF2",
                "RwKey_OutputTypeF1", "RwKey_WeightImpulseF1", "RwKey_Du", "RwKey_PrecisionClass", "RwKey_MaxFlow", "RwKey_OtsechkaLevel", "RwKey_Clock", "Access_Level" };
            // Every read fires at second 3 of a 5 second run. The one Element gives
            // Current_Discarge a one second interval, which is what makes the host push its value
            // without a read.
            string output = Run(line, framing, protocol, 5, string.Concat(names.Select(n => "<Read item=\"DriverItem_" + n + "\" at=\"3\" />")),
                "<Element kind=\"DriverItem_Current_Discarge\"><Property name=\"Interval\" value=\"00:00:01\" /></Element>");

            // Expected values are in the order of names, one read each. SelectMany flattens the
            // lists, so a missing or doubled read shifts or lengthens the sequence and the test
            // fails.
            Assert.Equal(new[] { "Elletec-50-120-A", "654321", "1.5", "-0.25", "1.05", "0x00000011", "1000.5", "2.25", "3600", "60", "0.75",
                "-5", "2.5", "3.5", "1", "0.01", "50", "65", "120", "0.5", "2026-12-14 10:30:00", "пароль" },
                names.SelectMany(n => HostTests.Reads(output, "DriverItem_" + n)));
            // Only the start of the pushed value line is matched, so the rest of the line after
            // the quality is left out of the check.
            Assert.Contains("value DriverItem_Current_Discarge = 12.5 (q=0xC0", output);
        }

        [Fact]
        public void WritesGoAfterThePasswordAndReadBackAndARefusedOneFails()
        {
            // The password is written at 3 and each later write starts when the previous read
            // does, so every write comes after the password. The data line makes the two registers
            // from 440 refuse writes, which the F2 write at 7.5 is expected to hit.
            string output = Run("tcp", "mbap", "Modbus TCP", 10,
                "<Write item=\"DriverItem_Access_Password\" value=\"1234\" at=\"3\" /><Read item=\"DriverItem_Access_Password\" at=\"3\" />" +
                "<Write item=\"DriverItem_RwPass_SetComparatorF1\" value=\"4.75\" at=\"3.5\" /><Read item=\"DriverItem_RwPass_SetComparatorF1\" at=\"5.5\" />" +
                "<Write item=\"DriverItem_Access_Level\" value=\"пароль, кнопка\" at=\"5.5\" /><Read item=\"DriverItem_Access_Level\" at=\"7.5\" />" +
                "<Write item=\"DriverItem_RwPass_SetComparatorF2\" value=\"9\" at=\"7.5\" /><Read item=\"Connection\" at=\"9.5\" />",
                "", "readonly 440 2");

            // Each written value reads back as written. The frame count below is three, one per
            // value write, so the Access_Password write itself sends no such frame.
            Assert.Equal(new[] { "1234" }, HostTests.Reads(output, "DriverItem_Access_Password"));
            Assert.Equal(new[] { "4.75" }, HostTests.Reads(output, "DriverItem_RwPass_SetComparatorF1"));
            Assert.Equal(new[] { "пароль, кнопка" }, HostTests.Reads(output, "DriverItem_Access_Level"));
            // each device write is the password into Auth (register 201) and then the value
            Assert.Equal(3, output.Split('\n').Count(l => l.Contains(" 01 10 00 C9 00 0A 14 32 31 34 33 00")));
            // Only the refused write fails, and it reports the generic failure code.
            Assert.Contains("DriverItem_RwPass_SetComparatorF2 write result 0x80004005", output);
            // The connection still reads True at 9.5, after the refused write.
            Assert.Equal(new[] { "True" }, HostTests.Reads(output, "Connection"));
        }

        [Fact]
        public void ArchivesGiveOneValuePerRecordOfTheRangeAndSkipABadCrc()
        {
            // The three ranges cover half an hour, a day and two weeks, and the Advise has a start
            // but no end. CR is stripped so the expected \n line ends match.
            string output = Run("tcp", "mbap", "Modbus TCP", 10,
                "<HistoryRead item=\"DriverItem_ArchSync_Min_Vplus\" start=\"2026-12-14 10:30:00\" end=\"2026-12-14 11:00:00\" at=\"3\" />" +
                "<HistoryRead item=\"DriverItem_ArchSync_Hour_Errors\" start=\"2026-12-14 00:00:00\" end=\"2026-12-15 00:00:00\" at=\"3\" />" +
                "<HistoryRead item=\"DriverItem_ArchSync_Daily_Narabotka\" start=\"2026-12-01 00:00:00\" end=\"2026-12-15 00:00:00\" at=\"3\" />" +
                "<Advise item=\"DriverItem_ArchSync_Hour_Flow\" start=\"2026-12-14 09:00:00\" at=\"3\" />").Replace("\r", "");

            // A history block is a header with a count, then one indented line per value with its
            // quality and record time. Counts are exact, so a record dropped for a bad CRC, as the
            // test name has it, must not show up as a value.
            Assert.Contains("DriverItem_ArchSync_Min_Vplus history: 1 values\n  1000.5 (q=0xC0, 2026-12-14 10:30:00)\n", output);
            Assert.Contains("DriverItem_ArchSync_Hour_Errors history: 2 values\n  0x00000000 (q=0xC0, 2026-12-14 08:00:00)\n  0x00000011 (q=0xC0, 2026-12-14 10:00:00)\n", output);
            Assert.Contains("DriverItem_ArchSync_Daily_Narabotka history: 1 values\n  0 (q=0xC0, 2026-12-14 00:00:00)\n", output);
            // An Advise prints in the same layout as a history block, labelled advise.
            Assert.Contains("DriverItem_ArchSync_Hour_Flow advise: 1 values\n  12 (q=0xC0, 2026-12-14 10:00:00)\n", output);
        }

        [Fact]
        public void EventArchiveGivesOneTextPerRecordInTimeOrder()
        {
            string output = Run("tcp", "mbap", "Modbus TCP", 8,
                "<HistoryRead item=\"DriverItem_ArchAsync_Events_Record\" start=\"2026-12-01 00:00:00\" end=\"2026-12-31 00:00:00\" at=\"3\" />").Replace("\r", "");

            // Records come oldest first, each as its event text stamped with the record time.
            Assert.Contains("DriverItem_ArchAsync_Events_Record history: 2 values\n" +
                "  Событие 4: с 0 на 0 (q=0xC0, 2026-12-14 07:00:00)\n  Событие 2: с 2 на 3 (q=0xC0, 2026-12-14 08:00:00)\n", output);
        }

        /// <summary>
        /// The level is a bit set: 0 gives the no-bits text, and 5 sets bits 0 and 2, giving two
        /// names joined by a comma.
        /// </summary>
        [Theory]
        [InlineData(0, "нет")]
        [InlineData(5, "пароль, кнопка")]
        public void AccessLevelNamesTheSetBits(int bits, string text)
        {
            // The Access item with subtype 0 reads its two bytes from image offset 400.
            Assert.Equal(text, Decode(CItemProperties.Type.Access, 0, 400, BitConverter.GetBytes((ushort)bits)));
        }

        [Fact]
        public void TheClockComesFromBcdBytesOnlyWhenTheDeviceHasOne()
        {
            byte[] bcd = { 0x59, 0x30, 0x23, 0x31, 0x12, 0x26 };
            PCClass pc = new PCClass();
            // A fresh image gives null even with clock bytes present. Loading 1 at offset 12 makes
            // the same bytes decode, which the test name takes as the device having a clock.
            Assert.Null(Decode(CItemProperties.Type.RwKey, 7, 1180, bcd, pc));
            Load(pc, 12, new byte[] { 1, 0 });
            // Each byte is two BCD digits, running from seconds up to the year: 0x59 gives 59
            // seconds and 0x31 gives day 31.
            Assert.Equal(new DateTime(2026, 12, 31, 23, 30, 59), Decode(CItemProperties.Type.RwKey, 7, 1180, bcd, pc));
        }

        /// <summary>The value of an item after bytes are put into the image at an offset.</summary>
        static object Decode(CItemProperties.Type type, int subtype, int offset, byte[] bytes, PCClass pc = null)
        {
            // A passed-in pc keeps earlier loads, as the clock test needs for offset 12.
            pc = pc ?? new PCClass();
            Load(pc, offset, bytes);
            // Only type and subtype go into the item, so the driver picks the image offset itself.
            // The offset given to Load must match where that item lives. The ?. makes a missing
            // value come back as null.
            return pc.GetOpcValue(new CItemProperties { _type = type, _subtype = subtype })?.Value;
        }

        static void Load(PCClass pc, int offset, byte[] bytes)
        {
            // Offsets are in bytes and m_addr counts 16-bit registers, so offset and length are
            // halved: offset 1180 with 6 bytes becomes register 590, size 3.
            pc.CopyData(new CModbusVarProperties { m_addr = (ushort)(offset / 2), m_size = (ushort)(bytes.Length / 2) }, bytes, PCClass.Direction.In);
        }

        static string Run(string line, string framing, string protocol, double seconds, string actions, string items = "", string data = "")
        {
            // The extra data line goes after every line of pc.dat. The device is disposed once the
            // run returns.
            using (HostTests.Device device = new HostTests.Device(framing, false, File.ReadAllLines("pc.dat").Concat(new[] { data })))
            {
                // "tcp" uses the TCP connection with the "авто" setting; any other value uses the
                // serial connection.
                string connection = line == "tcp" ? device.Connection("авто") : device.SerialConnection(false);
                return HostTests.Run(connection, protocol, seconds, actions, items, "Group_PCFLOWMETER", 1);
            }
        }
    }
}
