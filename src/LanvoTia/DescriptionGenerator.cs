/*
 * Builds the XML text of the element tree the server's configurator offers. GetDescription wraps
 * two things in one channel group inside a Description root: the fixed Connection item, and the
 * groups returned by the TV7, PC and ADI device generators. Each device generator gets the same
 * services object, and its output is indented one level deeper. GetVariable and GetVariable2 are
 * static helpers that write one item element with the standard subscription period, writability
 * and data-type properties. The kind they write starts with DriverItem_, the prefix that
 * Device_PC.GetItemProperties requires and strips.
 */
using System;
using System.Text;
using InSAT.MasterOpc.Common;

namespace LanvoTia
{
    /// <summary>
    /// Генератор описания: the tree of elements that the server's configurator offers, a channel
    /// with its "Connection" item and the device groups.
    /// </summary>
    internal class DescriptionGenerator : IDescriptionGenerator
    {
        /// <summary>
        /// Set once by the constructor and passed unchanged to every device generator in
        /// GetDescription.
        /// </summary>
        private IServices _Services;

        /// <summary>
        /// The channel item; its properties carry the values that TransmitChanel parses.
        /// </summary>
        private const string _xmlconnection = "" +
            "  <Element category=\"DriverItem\" kind=\"Connection\" displayName=\"Канал связи\" isArchive=\"false\">\r\n" +
            "   <Property name=\"Interval\" displayName=\"_ Период подписки\" defaultValue=\"00:00:00\">\r\n" +
            "    <Type valueType=\"System.TimeSpan\" />\r\n" +
            "   </Property>\r\n" +
            "   <Property standartKind=\"IsWriteable\" displayName=\"_ Запись разреш.\" defaultValue=\"true\" isReadOnly=\"true\" isRuntime=\"false\">\r\n" +
            "    <Type valueType=\"System.Boolean\" />\r\n" +
            "   </Property>\r\n" +
            "   <Property standartKind=\"ValueType\" displayName=\"_ Тип данных\" defaultValue=\"System.Boolean\" isReadOnly=\"true\" isRuntime=\"false\">\r\n" +
            "    <Type valueType=\"System.String\" />\r\n" +
            "   </Property>\r\n" +
            "   <Property name=\"ConnectType\" displayName=\"а) Тип соединения\" defaultValue=\"Непосредственное\">\r\n" +
            "    <Type valueType=\"System.String\" kind=\"Enumeration\">\r\n" +
            "     <EnumMember value=\"Непосредственное\" />\r\n" +
            "     <EnumMember value=\"Модемное\" />\r\n" +
            "     <EnumMember value=\"IP network (TCP)\" />\r\n" +
            "    </Type>\r\n" +
            "   </Property>\r\n" +
            "   <Property name=\"CommPort\" displayName=\"б) Порт\" defaultValue=\"COM5\">\r\n" +
            "    <Type valueType=\"System.String\" />\r\n" +
            "   </Property>\r\n" +
            "   <Property name=\"BaudRate\" displayName=\"в) Скорость\" defaultValue=\"9600\">\r\n" +
            "    <Type valueType=\"System.Int32\" />\r\n" +
            "   </Property>\r\n" +
            "   <Property name=\"ByteSize\" displayName=\"г) Биты данных\" defaultValue=\"8\">\r\n" +
            "    <Type valueType=\"System.String\" kind=\"Enumeration\">\r\n" +
            "     <EnumMember value=\"7\" />\r\n" +
            "     <EnumMember value=\"8\" />\r\n" +
            "    </Type>\r\n" +
            "   </Property>\r\n" +
            "   <Property name=\"Parity\" displayName=\"д) Четность\" defaultValue=\"нет\">\r\n" +
            "    <Type valueType=\"System.String\" kind=\"Enumeration\">\r\n" +
            "     <EnumMember value=\"нет\" />\r\n" +
            "     <EnumMember value=\"неч.\" />\r\n" +
            "     <EnumMember value=\"чет.\" />\r\n" +
            "     <EnumMember value=\"маркер\" />\r\n" +
            "     <EnumMember value=\"пробел\" />\r\n" +
            "    </Type>\r\n" +
            "   </Property>\r\n" +
            "   <Property name=\"StopBits\" displayName=\"е) Стоповые биты\" defaultValue=\"1\">\r\n" +
            "    <Type valueType=\"System.String\" kind=\"Enumeration\">\r\n" +
            "     <EnumMember value=\"1\" />\r\n" +
            "     <EnumMember value=\"1.5\" />\r\n" +
            "     <EnumMember value=\"2\" />\r\n" +
            "    </Type>\r\n" +
            "   </Property>\r\n" +
            "   <Property name=\"PhoneNumber\" displayName=\"ж) Номер телефона\" defaultValue=\"0123456789\">\r\n" +
            "    <Type valueType=\"System.String\" />\r\n" +
            "   </Property>\r\n" +
            "   <Property name=\"IPAddress\" displayName=\"з) IP адрес\" defaultValue=\"0.0.0.0\">\r\n" +
            "    <Type valueType=\"System.String\" />\r\n" +
            "   </Property>\r\n" +
            "   <Property name=\"IPPort\" displayName=\"и) IP порт\" defaultValue=\"5001\">\r\n" +
            "    <Type valueType=\"System.Int32\" />\r\n" +
            "   </Property>\r\n" +
            "   <Property name=\"Mode\" displayName=\"к) Режим подключения\" defaultValue=\"ручной\">\r\n" +
            "    <Type valueType=\"System.String\" kind=\"Enumeration\">\r\n" +
            "     <EnumMember value=\"авто\" />\r\n" +
            "     <EnumMember value=\"ручной\" />\r\n" +
            "    </Type>\r\n" +
            "   </Property>\r\n" +
            "   <Property name=\"USBLIN\" displayName=\"л) USB-LIN\" defaultValue=\"false\">\r\n" +
            "    <Type valueType=\"System.Boolean\" />\r\n" +
            "   </Property>\r\n" +
            "  </Element>\r\n";

        public DescriptionGenerator(IServices Services)
        {
            _Services = Services;
        }

        public string GetDescription()
        {
            // The order of appends fixes the tree. The Group_Chanel element opens first; the
            // Connection item and then the TV7, PC and ADI groups become its children; the closing
            // tags follow in reverse. A further device group must be appended before the channel's
            // closing tag.
            StringBuilder sb = new StringBuilder();
            sb.Append("<Description>\r\n");
            sb.Append(" <Element category=\"Group\" kind=\"Group_Chanel\" displayName=\"Канал связи\">\r\n");
            sb.Append(_xmlconnection);
            // The device descriptions indent themselves from one space, inside the channel.
            sb.Append(TV7.DeviceDescriptionGenerator_TV7.GetDescription(_Services).Replace("\r\n ", "\r\n  ").Insert(0, " "));
            // Same indenting as for the TV7 group. Replace turns "\r\n <Element" into "\r\n
            // <Element", so every line that begins with a space moves one space deeper. Insert(0,
            // " ") gives the first line, which has no line break before it, the same extra space.
            sb.Append(PC.DeviceDescriptionGenerator_PC.GetDescription(_Services).Replace("\r\n ", "\r\n  ").Insert(0, " "));
            sb.Append(PeltaTo.DeviceDescriptionGenerator_ADI.GetDescription(_Services).Replace("\r\n ", "\r\n  ").Insert(0, " "));
            // Closes the channel group and then the root, each on its own line.
            sb.Append(" </Element>\r\n");
            sb.Append("</Description>\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// One read-only item: kind gets the prefix "DriverItem_".
        /// </summary>
        public static string GetVariable(string tab, string kind, string displayName, string isArchive, string valueType)
        {
            // Fixes isWriteable to "false", so the IsWriteable property's default marks the item
            // as not writable.
            return GetVariable2(tab, kind, displayName, isArchive, valueType, "false");
        }

        /// <summary>
        /// One item whose writability is given.
        /// </summary>
        public static string GetVariable2(string tab, string kind, string displayName, string isArchive, string valueType, string isWriteable)
        {
            // tab prefixes every line, and the inner lines add one or two spaces of their own.
            // With a tab of two spaces, the Element line starts after two spaces, its Property
            // lines after three and their Type lines after four. The last line ends without a line
            // break, so the caller adds the separator before whatever follows.
            return
                tab + string.Format("<Element category=\"DriverItem\" kind=\"DriverItem_{0}\" displayName=\"{1}\" isArchive=\"{2}\">\r\n", kind, displayName, isArchive) +
                tab + " <Property name=\"Interval\" displayName=\"_ Период подписки\" defaultValue=\"00:00:00\">\r\n" +
                tab + "  <Type valueType=\"System.TimeSpan\" />\r\n" +
                tab + " </Property>\r\n" +
                tab + string.Format(" <Property standartKind=\"IsWriteable\" displayName=\"_ Запись разреш.\" defaultValue=\"{0}\" isReadOnly=\"true\" isRuntime=\"false\">\r\n", isWriteable) +
                tab + "  <Type valueType=\"System.Boolean\" />\r\n" +
                tab + " </Property>\r\n" +
                tab + string.Format(" <Property standartKind=\"ValueType\" displayName=\"_ Тип данных\" defaultValue=\"{0}\" isReadOnly=\"true\" isRuntime=\"false\">\r\n", valueType) +
                tab + "  <Type valueType=\"System.String\" />\r\n" +
                tab + " </Property>\r\n" +
                tab + "</Element>";
        }
    }
}
