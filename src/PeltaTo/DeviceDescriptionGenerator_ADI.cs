/*
 * Builds the text of an XML device description for the driver: one outer group element holding a
 * connection element and the groups of variables the device exposes. GetDescription is the entry
 * point and the only method that assembles the whole tree. It writes the opening tag, inserts the
 * connection template, appends the output of each group builder in a fixed order, then closes the
 * tag. Each builder returns a complete element with its own opening and closing tags and no
 * trailing newline. Nesting depth is carried only by the tab string, which gains one space per
 * level; the sole shared data is the constant connection template.
 */
namespace PeltaTo
{
    using System;
    using System.Text;
    using InSAT.MasterOpc.Common;
    using LanvoTia;


    /// <summary>
    /// Stateless: every member is static, and the output depends only on constants and the tab
    /// strings passed down.
    /// </summary>
    internal class DeviceDescriptionGenerator_ADI
    {


        /// <summary>
        /// Connection element template; every line starts with the ###TAB### placeholder, which
        /// GetDescription replaces with the current indentation. It declares the subscription
        /// interval, a read-only write flag and value type, the network address limited to 0..255
        /// with default 240, a repeat timeout of 3000 ms, a repeat count of 5, and a protocol
        /// enumeration whose active members are Modbus RTU, ASCII and TCP. The last line has no
        /// line break; the caller appends it.
        /// </summary>
        private const string _xmlconnection = "" +
            "###TAB###<Element category=\"DriverItem\" kind=\"DriverItem_DevConnection\" displayName=\"Соединение\" isArchive=\"false\">\r\n" +
            "###TAB### <Property name=\"Interval\" displayName=\"_ Период подписки\" defaultValue=\"00:00:00\">\r\n" +
            "###TAB###  <Type valueType=\"System.TimeSpan\" />\r\n" +
            "###TAB### </Property>\r\n" +
            "###TAB### <Property standartKind=\"IsWriteable\" displayName=\"_ Запись разреш.\" defaultValue=\"false\" isReadOnly=\"true\" isRuntime=\"false\">\r\n" +
            "###TAB###  <Type valueType=\"System.Boolean\" />\r\n" +
            "###TAB### </Property>\r\n" +
            "###TAB### <Property standartKind=\"ValueType\" displayName=\"_ Тип данных\" defaultValue=\"System.Boolean\" isReadOnly=\"true\" isRuntime=\"false\">\r\n" +
            "###TAB###  <Type valueType=\"System.String\" />\r\n" +
            "###TAB### </Property>\r\n" +
            "###TAB### <Property name=\"NetAddress\" displayName=\"а) Сетевой адрес прибора\" defaultValue=\"240\">\r\n" +
            "###TAB###  <Type valueType=\"System.Int32\">\r\n" +
            "###TAB###   <Interval min=\"0\" max=\"255\" />\r\n" +
            "###TAB###  </Type>\r\n" +
            "###TAB### </Property>\r\n" +
            "###TAB### <Property name=\"RepeatTout\" displayName=\"б) Тайм-аут на повтор запроса (мс)\" defaultValue=\"3000\">\r\n" +
            "###TAB###  <Type valueType=\"System.Int32\" />\r\n" +
            "###TAB### </Property>\r\n" +

            "###TAB### <Property name=\"RepeatCnt\" displayName=\"в) Количество повторов запросов\" defaultValue=\"5\">\r\n" +
            "###TAB###  <Type valueType=\"System.Int32\" />\r\n" +
            "###TAB### </Property>\r\n" +

            "###TAB### <Property name=\"DeviceProtocolType\" displayName=\"г) Протокол обмена\" defaultValue=\"Modbus RTU\">\r\n" +
            "###TAB###  <Type valueType=\"System.String\" kind=\"Enumeration\">\r\n" +
            "###TAB###   <!-- <EnumMember value=\"FREE\" />-->\r\n" +
            "###TAB###   <EnumMember value=\"Modbus RTU\" />\r\n" +
            "###TAB###   <EnumMember value=\"Modbus ASCII\" />\r\n" +
            "###TAB###   <!-- <EnumMember value=\"Modbus PPP\" />-->\r\n" +
            "###TAB###   <EnumMember value=\"Modbus TCP\" />\r\n" +
            "###TAB###   </Type>\r\n" +
            "###TAB###  </Property> \r\n" +
            "###TAB###</Element>";

        /// <summary>
        /// The order of the Append calls below is the order of the groups in the output:
        /// connection, Common, Current, Tunes, the three synchronous archives, then events.
        /// </summary>
        public static string GetDescription(IServices Services)
        {
            // Outer indentation is one space, and each child level adds one more. For example, the
            // ADI element gets one space, the group elements two, and their variables three.
            string tab = " ";
            StringBuilder sb = new StringBuilder();
            // The category and the prefix of kind both come from DriverElementTypes.Group, so kind
            // reads as that value followed by "_ADI".
            sb.Append(tab + String.Format("<Element category=\"{0}\" kind=\"{1}_ADI\" displayName=\"АДИ\">\r\n",
                         DriverElementTypes.Group,
                         DriverElementTypes.Group));

            // Replacing the placeholder with tab + " " gives two spaces before the connection
            // Element line. The property lines get three, because the template already has one
            // literal space after the placeholder.
            sb.Append(_xmlconnection.Replace("###TAB###", tab + " ") + "\r\n");
            // The group builders end without a line break, so each call here adds "\r\n" itself.
            sb.Append(GetDescription_Common(tab + " ", Services) + "\r\n");

            sb.Append(GetDescription_Current(tab + " ", Services) + "\r\n");

            sb.Append(GetDescription_Tunes(tab + " ", Services) + "\r\n");

            // Returns three sibling archive groups in one string, so this single call contributes
            // three elements.
            sb.Append(GetDescription_ArchSync(tab + " ", Services) + "\r\n");
            sb.Append(GetDescription_ArchSyncEvents(tab + " ", Services) + "\r\n");

            // Closing tag for the ADI element opened at the top; it ends with a line break, unlike
            // the inner groups.
            sb.Append(tab + "</Element>\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Common group: device name, serial number, hardware and software versions, and three
        /// checksums, the checksums declared as strings.
        /// </summary>
        public static string GetDescription_Common(string tab, IServices Services)
        {

            string res = "";
            string ss = "";

            string str_g_name = "Common";
            string str_g_caption = "Общие";

            // Each group uses the kind pattern Group_<name>; the name part here is "Common",
            // matching the prefix of its variable names.
            res += tab + String.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n",
                         DriverElementTypes.Group,
                         DriverElementTypes.Group,
                         str_g_name,
                         str_g_caption);

            // Variable names are the group name, an underscore and a suffix, e.g. "Common_Name".
            // They sit one level deeper than the group tag.
            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_Name", "Наименование", "false", "System.String");
            res += ss + "\r\n";

            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_Serial", "Серийный номер", "false", "System.UInt32");
            res += ss + "\r\n";

            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_HardwareVersion", "АВ", "false", "System.String");
            res += ss + "\r\n";
            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_SoftwareVersion", "ПВ", "false", "System.String");
            res += ss + "\r\n";

            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_CrcPoMean", "КСПО", "false", "System.String");
            res += ss + "\r\n";
            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_CrcTunes", "КСН", "false", "System.String");
            res += ss + "\r\n";
            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_CrcKalibr", "КСК", "false", "System.String");
            res += ss + "\r\n";

            // The closing tag has no line break; GetDescription appends one after the returned
            // text.
            res += tab + "</Element>";
            return res.ToString();
        }

        /// <summary>
        /// Current group: date/time, flow, positive and negative volume totals, two channel
        /// volumes, two pressures, output current, and several counters.
        /// </summary>
        public static string GetDescription_Current(string tab, IServices Services)
        {

            string res = "";
            string ss = "";

            int i;
            string vname;

            string str_g_name = "Current";
            string str_g_caption = "Текущие";

            res += tab + String.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n",
                        DriverElementTypes.Group,
                        DriverElementTypes.Group,
                        str_g_name,
                        str_g_caption);

            // Only the date uses System.DateTime. The volume totals below are Double, while flow
            // and pressure are Single.
            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_Date", "Дата/время", "false", "System.DateTime");
            res += ss + "\r\n";
            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_Discharge_LIN", "G LIN", "false", "System.Single");
            res += ss + "\r\n";
            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_VPlus_LIN", "V+", "false", "System.Double");
            res += ss + "\r\n";
            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_VMinus_LIN", "V-", "false", "System.Double");
            res += ss + "\r\n";

            // Produces Current_V1 and Current_V2; the caption equals the name suffix.
            for (i = 0; i < 2; i++)
            {
                vname = String.Format("V{0}", (i + 1).ToString());
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vname, "false", "System.Double");
                res += ss + "\r\n";
            }

            // Same pattern for pressures: Current_P1 and Current_P2 as Single.
            for (i = 0; i < 2; i++)
            {
                vname = String.Format("P{0}", (i + 1).ToString());
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vname, "false", "System.Single");
                res += ss + "\r\n";
            }

            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_IOut", "Iвых.", "false", "System.Single");
            res += ss + "\r\n";

            // Errors, time correction, operating time and operating time without power are all
            // declared as System.UInt32.
            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_Errors", "Ошибки", "false", "System.UInt32");
            res += ss + "\r\n";
            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_RTCCorrection", "Коррекция времени", "false", "System.UInt32");
            res += ss + "\r\n";

            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_Narabotka", "Наработка", "false", "System.UInt32");
            res += ss + "\r\n";
            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_NoPower", "Наработка без пит.", "false", "System.UInt32");
            res += ss + "\r\n";

            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_PCSerial", "Сер.№ Питерфлоу", "false", "System.UInt32");
            res += ss + "\r\n";


            res += tab + "</Element>";
            return res.ToString();
        }

        /// <summary>
        /// Tunes group: device settings. Unlike the other groups, it is built with GetVariable2,
        /// which takes the extra conf argument.
        /// </summary>
        public static string GetDescription_Tunes(string tab, IServices Services)
        {

            string res = "";
            string ss = "";

            int i;
            string vname;
            string vcaption;

            string str_g_name = "Tunes";
            string str_g_caption = "Настройки";

            // Passed as the last argument of every GetVariable2 call in this group, so all
            // settings share the same value for it.
            string conf = "false";

            res += tab + String.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n",
                        DriverElementTypes.Group,
                        DriverElementTypes.Group,
                        str_g_name,
                        str_g_caption);

            // Network address, report hour and report day are Int16. The Piterflow presence flag
            // is Boolean.
            ss = DescriptionGenerator.GetVariable2(tab + " ", str_g_name + "_NetNum", "Сетевой адрес", "false", "System.Int16", conf);
            res += ss + "\r\n";
            ss = DescriptionGenerator.GetVariable2(tab + " ", str_g_name + "_ReportHour", "Отчетный час", "false", "System.Int16", conf);
            res += ss + "\r\n";
            ss = DescriptionGenerator.GetVariable2(tab + " ", str_g_name + "_ReportDay", "Отчетные сутки", "false", "System.Int16", conf);
            res += ss + "\r\n";
            ss = DescriptionGenerator.GetVariable2(tab + " ", str_g_name + "_Piterflow", "Наличие Питерфлоу", "false", "System.Boolean", conf);
            res += ss + "\r\n";

            ss = DescriptionGenerator.GetVariable2(tab + " ", str_g_name + "_BaudRate", "Скорость обмена", "false", "System.Int16", conf);
            res += ss + "\r\n";

            // Here vname is only the digit, so the loop yields Tunes_Weight1 and Tunes_Weight2,
            // with the digit also appended to the caption.
            for (i = 0; i < 2; i++)
            {
                vname = String.Format("{0}", (i + 1).ToString());
                ss = DescriptionGenerator.GetVariable2(tab + " ", str_g_name + "_Weight" + vname, "Вес импульса " + vname, "false", "System.Single", conf);
                res += ss + "\r\n";
            }

            for (i = 0; i < 2; i++)
            {
                // Here vname already starts with an underscore, so it is joined to the group name
                // without a separator: i = 0 gives "Tunes_Pmax1" with caption "P1 макс.".
                vname = String.Format("_Pmax{0}", (i + 1).ToString());
                vcaption = String.Format("P{0} макс.", (i + 1).ToString());
                ss = DescriptionGenerator.GetVariable2(tab + " ", str_g_name + vname, vcaption, "false", "System.Single", conf);
                res += ss + "\r\n";
            }

            // Lower and upper flow limits for the current output, both Single.
            ss = DescriptionGenerator.GetVariable2(tab + " ", str_g_name + "_IOutGmin", "OUT Gмин.", "false", "System.Single", conf);
            res += ss + "\r\n";
            ss = DescriptionGenerator.GetVariable2(tab + " ", str_g_name + "_IOutGmax", "OUT Gмакс.", "false", "System.Single", conf);
            res += ss + "\r\n";

            res += tab + "</Element>";
            return res.ToString();
        }


        /// <summary>
        /// Builds the hourly, daily and monthly archive groups in one pass. They have identical
        /// variable lists and differ only in name and caption, so changing the list here changes
        /// all three.
        /// </summary>
        private static string GetDescription_ArchSync(string tab, IServices Services)
        {
            string res = "";
            string ss = "";

            int i, j;
            string vname, vcaption;

            string str_g_name = "";
            string str_g_caption = "";

            // The loop bound and the switch cases must match. An index without a case reaches
            // default, which returns an empty string and discards the groups built so far.
            for (i = 0; i < 3; i++)
            {

                switch (i)
                {
                    case 0:
                        str_g_name = "ArchSync_Hour";
                        str_g_caption = "Архив часовой";
                        break;

                    case 1:
                        str_g_name = "ArchSync_Daily";
                        str_g_caption = "Архив суточный";
                        break;

                    case 2:
                        str_g_name = "ArchSync_Month";
                        str_g_caption = "Архив месячный";
                        break;

                    default:
                        return "";
                };

                // Each iteration appends a whole group, opening tag through closing tag, to the
                // same res string.
                res += tab + String.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n",
                            DriverElementTypes.Group,
                            DriverElementTypes.Group,
                            str_g_name,
                            str_g_caption);

                // The archive timestamp is the only variable in this group whose fourth argument
                // is "true"; the rest pass "false".
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_Date", "Дата/время", "true", "System.DateTime");
                res += ss + "\r\n";

                // Per channel, the three pressure values are emitted together, so the order is
                // Pmid1, Pmin1, Pmax1, then Pmid2, Pmin2, Pmax2.
                for (j = 0; j < 2; j++)
                {
                    vname = String.Format("Pmid{0}", (j + 1).ToString());
                    vcaption = String.Format("P{0}", (j + 1).ToString());
                    ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.Single");
                    res += ss + "\r\n";

                    vname = String.Format("Pmin{0}", (j + 1).ToString());
                    vcaption = String.Format("P{0} мин.", (j + 1).ToString());
                    ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.Single");
                    res += ss + "\r\n";

                    vname = String.Format("Pmax{0}", (j + 1).ToString());
                    vcaption = String.Format("P{0} макс.", (j + 1).ToString());
                    ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.Single");
                    res += ss + "\r\n";
                }

                // Minimum and maximum flow for the archive interval, as Single.
                vname = "Gmin_LIN";
                vcaption = "Gмин. LIN";
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.Single");
                res += ss + "\r\n";
                vname = "Gmax_LIN";
                vcaption = "Gмакс. LIN";
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.Single");
                res += ss + "\r\n";

                // Increments dV+ and dV- are Single, while the totals V+ and V- that follow are
                // Double.
                vname = "dVPlus";
                vcaption = "dV+";
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.Single");
                res += ss + "\r\n";

                vname = "dVMinus";
                vcaption = "dV-";
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.Single");
                res += ss + "\r\n";

                vname = "VPlus";
                vcaption = "V+";
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.Double");
                res += ss + "\r\n";

                vname = "VMinus";
                vcaption = "V-";
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.Double");
                res += ss + "\r\n";

                // Per channel: pulse weight, volume increment, and volume total, i.e. Weight1,
                // dV1, V1, then Weight2, dV2, V2.
                for (j = 0; j < 2; j++)
                {
                    vname = String.Format("Weight{0}", (j + 1).ToString());
                    vcaption = String.Format("Вес имп. V{0}", (j + 1).ToString());
                    ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.Single");
                    res += ss + "\r\n";

                    vname = String.Format("dV{0}", (j + 1).ToString());
                    vcaption = String.Format("dV{0}", (j + 1).ToString());
                    ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.Single");
                    res += ss + "\r\n";

                    vname = String.Format("V{0}", (j + 1).ToString());
                    vcaption = String.Format("V{0}", (j + 1).ToString());
                    ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.Double");
                    res += ss + "\r\n";
                }

                // Errors and both checksums are declared as strings, not numbers.
                vname = "Errors";
                vcaption = "Ошибки и состояния";
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.String");
                res += ss + "\r\n";

                vname = "CRCKalibr";
                vcaption = "КСК";
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.String");
                res += ss + "\r\n";

                vname = "CRCTunes";
                vcaption = "КСН";
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.String");
                res += ss + "\r\n";

                // Operating-time counters come in increment and total pairs, all UInt32.
                vname = "dNarabotka";
                vcaption = "dНаработка";
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.UInt32");
                res += ss + "\r\n";

                vname = "Narabotka";
                vcaption = "Наработка";
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.UInt32");
                res += ss + "\r\n";

                vname = "dNoPower";
                vcaption = "dНараб.без пит.";
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.UInt32");
                res += ss + "\r\n";

                vname = "NoPower";
                vcaption = "Нараб.без пит.";
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.UInt32");
                res += ss + "\r\n";

                // Piterflow serial number, also present in the Current group.
                vname = "PCSerial";
                vcaption = "Сер.№ Питерфлоу";
                ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_" + vname, vcaption, "false", "System.UInt32");
                res += ss + "\r\n";

                res += tab + "</Element>";
            }
            return res.ToString();
        }

        /// <summary>
        /// Event archive: one group with a single string Record variable. Its name prefix is
        /// "ArchAsync", not "ArchSync".
        /// </summary>
        private static string GetDescription_ArchSyncEvents(string tab, IServices Services)
        {

            string res = "";
            string ss = "";

            string str_g_name = "";
            string str_g_caption = "";

            str_g_name = "ArchAsync_Events";
            str_g_caption = "Архив событий";


            res += tab + String.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n",
                        DriverElementTypes.Group,
                        DriverElementTypes.Group,
                        str_g_name,
                        str_g_caption);

            // Like the archive timestamps, the record passes "true" as its fourth argument.
            ss = DescriptionGenerator.GetVariable(tab + " ", str_g_name + "_Record", "Запись", "true", "System.String");
            res += ss + "\r\n";

            res += tab + "</Element>";
            return res.ToString();
        }
    }
}
