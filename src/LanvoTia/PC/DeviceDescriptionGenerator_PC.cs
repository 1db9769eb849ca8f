/*
 * Builds the XML text that describes one flowmeter device as a tree of elements and variables.
 * GetDescription is the entry point: it opens a root group element, inserts the fixed connection
 * element from the _xmlconnection template, then calls each group builder in a fixed order,
 * indenting each one a space deeper than the root. Each group builder writes an opening Element
 * tag, one line per variable from DescriptionGenerator.GetVariable or GetVariable2, and a closing
 * tag. All members are static, no state is shared between calls, and the Services argument is
 * passed down but never read by the code here.
 */
using System;
using System.Text;
using InSAT.MasterOpc.Common;

namespace LanvoTia.PC
{
    class DeviceDescriptionGenerator_PC
    {
        /// <summary>
        /// Template for the connection element, in which every line starts with the placeholder
        /// ###TAB### so GetDescription can set its indentation. It declares the subscription
        /// interval, a read-only write flag and value type, a retry timeout defaulting to 3000 ms,
        /// a retry count defaulting to 5, a network address limited to 0–255, and a protocol
        /// enumeration defaulting to Modbus RTU. The last line has no trailing CRLF, so the caller
        /// appends one.
        /// </summary>
        private const String _xmlconnection = 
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
			"###TAB### <Property name=\"RepeatTout\" displayName=\"а) Тайм-аут на повтор запроса (мс)\" defaultValue=\"3000\">\r\n" + 
			"###TAB###  <Type valueType=\"System.Int32\" />\r\n" + 
			"###TAB### </Property>\r\n" + 
			"###TAB### <Property name=\"RepeatCnt\" displayName=\"б) Количество повторов запросов\" defaultValue=\"5\">\r\n" + 
			"###TAB###  <Type valueType=\"System.Int32\" />\r\n" + 
			"###TAB### </Property>\r\n" + 
			"###TAB### <Property name=\"NetAddress\" displayName=\"в) Сетевой адрес прибора\" defaultValue=\"0\">\r\n" + 
			"###TAB###  <Type valueType=\"System.Int32\">\r\n" + 
			"###TAB###   <Interval min=\"0\" max=\"255\" />\r\n" + 
			"###TAB###  </Type>\r\n" + 
			"###TAB### </Property>\r\n" + 
			"###TAB### <Property name=\"DeviceProtocolType\" displayName=\"г) Протокол обмена\" defaultValue=\"Modbus RTU\">\r\n" + 
			"###TAB###  <Type valueType=\"System.String\" kind=\"Enumeration\">\r\n" + 
			"###TAB###   <!--<EnumMember value=\"FREE\" />-->\r\n" + 
			"###TAB###   <EnumMember value=\"Modbus RTU\" />\r\n" + 
			"###TAB###   <EnumMember value=\"Modbus ASCII\" />\r\n" + 
			"###TAB###   <!-- <EnumMember value=\"Modbus PPP\" /> -->\r\n" + 
			"###TAB###   <EnumMember value=\"Modbus TCP\" />\r\n" +
			"###TAB###   <EnumMember value=\"Modbus RS\" />\r\n" +
			"###TAB###   </Type>\r\n" +  
			"###TAB###  </Property> \r\n" +
			"###TAB###</Element>";

		/// <summary>
		/// The root element's kind is "Group_PCFLOWMETER". With tab as one space, the root tags sit
		/// at one space, every child group starts at two, and their variables start at three.
		/// Sections are emitted in this order: connection, Common, Current, RwPass, RwKey, Access,
		/// the three periodic archives, then events. Note that RwPass comes before RwKey.
		/// </summary>
		public static String GetDescription(IServices Services)
		{
			String tab = " ";
			StringBuilder description = new StringBuilder();
			description.Append(tab+String.Format("<Element category=\"{0}\" kind=\"{1}_PCFLOWMETER\" displayName=\"Питерфлоу\">\r\n", "Group", "Group"));
			// The placeholder becomes tab+" " (two spaces), which puts the connection element at
			// the same depth as the generated groups.
			description.Append(_xmlconnection.Replace("###TAB###",tab+" ")+"\r\n");
			// No group builder ends its text with a newline, so each call here appends CRLF to
			// keep the next element on its own line.
			description.Append(GetDescription_Common(tab + " ", Services) + "\r\n");
			description.Append(GetDescription_Current(tab + " ", Services) + "\r\n");
			description.Append(GetDescription_RwPass(tab + " ", Services) + "\r\n");
			description.Append(GetDescription_RwKey(tab + " ", Services) + "\r\n");
			description.Append(GetDescription_Access(tab + " ", Services) + "\r\n");
			description.Append(GetDescription_ArchSync(tab + " ", Services) + "\r\n");
			description.Append(GetDescription_ArchSyncEvents(tab + " ", Services) + "\r\n");
			// Written with the root indent so the closing tag lines up with the opening tag built
			// above.
			description.Append(tab + "</Element>\r\n");
			return description.ToString();			
		}
		/// <summary>
		/// Variable identifiers are the group kind plus a suffix, e.g. "Common_Serial". The element
		/// kind becomes "Group_Common". The fourth GetVariable argument is "false" in all
		/// non-archive groups built here and "true" in the archive groups.
		/// </summary>
		public static String GetDescription_Common(String tab, InSAT.MasterOpc.Common.IServices Services)
		{
			String descr = "";
			String description = "";
			String groupkind = "Common";
			String groupdisplayName = "Общие";
			descr += tab + String.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", groupkind, groupdisplayName);		
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind+"_Name", "Наименование", "false", "System.String");descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind+"_Serial", "Серийный номер", "false", "System.Int32");descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind+"_A", "A", "false", "System.Single");descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind+"_B", "B", "false", "System.Single");descr+=description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_SoftwareVersion", "ПВ", "false", "System.String"); descr += description + "\r\n";
			descr+=tab + "</Element>";
			return descr.ToString();
		}
		/// <summary>
		/// Same layout as the Common group, with the "Current" prefix: "Group_Current" for the
		/// element and, for example, "Current_Vplus" for a variable. The volume variables use
		/// System.Double, while flow and the ADC code use System.Single.
		/// </summary>
		public static String GetDescription_Current(String tab, InSAT.MasterOpc.Common.IServices Services)
		{
			String descr = "";
			String description = "";
			String groupkind = "Current";
			String groupdisplayName = "Текущие";
			descr += tab + String.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group",groupkind,groupdisplayName);
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_Discarge", "Расход", "false", "System.Single"); descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_ErrorCode", "Ошибки", "false", "System.String"); descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_Vplus", "V+", "false", "System.Double"); descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_Vminus", "V-", "false", "System.Double"); descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_Narabotka", "Наработка", "false", "System.Int32"); descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_NarabotkaError", "Наработка при ошибке", "false", "System.Int32"); descr += description + "\r\n";                                                                                 
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_ADC", "Код АЦП", "false", "System.Single"); descr += description + "\r\n";
			descr+=tab + "</Element>";
			return descr.ToString();
		}
		/// <summary>
		/// Unlike Common, Current and RwKey, this group and Access call GetVariable2, passing an
		/// extra "true" argument after the value type. It holds an Int16 clock correction and two
		/// Single comparator thresholds.
		/// </summary>
		public static String GetDescription_RwPass(String tab, InSAT.MasterOpc.Common.IServices Services)
		{
			String descr = "";
			String description = "";
			String groupkind = "RwPass";
			String groupdisplayName = "Параметры(1)";
			descr += tab + String.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", groupkind, groupdisplayName); 
			description = DescriptionGenerator.GetVariable2(tab + " ", groupkind + "_ClockCorrectValue", "Коррекция часов", "false", "System.Int16", "true"); descr += description + "\r\n";		
			description = DescriptionGenerator.GetVariable2(tab + " ", groupkind + "_SetComparatorF1", "Порог компаратора 1", "false", "System.Single", "true"); descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable2(tab + " ", groupkind + "_SetComparatorF2", "Порог компаратора 2", "false", "System.Single", "true"); descr += description + "\r\n";	
			descr+=tab + "</Element>";
			return descr.ToString();
		}
		/// <summary>
		/// Builds the "Group_Access" element with two string variables, both created through
		/// GetVariable2 with the extra "true" argument, like RwPass.
		/// </summary>
		public static String GetDescription_Access(String tab, InSAT.MasterOpc.Common.IServices Services)
		{
			String descr = "";
			String description = "";
			String groupkind = "Access";
			String groupdisplayName = "Доступ";
			descr += tab + String.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", groupkind, groupdisplayName);
			description = DescriptionGenerator.GetVariable2(tab + " ", groupkind + "_Level", "Уровень доступа", "false", "System.String", "true"); descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable2(tab + " ", groupkind + "_Password", "Пароль", "false", "System.String", "true"); descr += description + "\r\n";
			descr+=tab + "</Element>";
			return descr.ToString();
		}
		/// <summary>
		/// Uses plain GetVariable and mixes String, Single, UInt16 and DateTime value types. The
		/// DateTime variable is "RwKey_Clock".
		/// </summary>
		public static String GetDescription_RwKey(String tab, InSAT.MasterOpc.Common.IServices Services)
		{
			String descr = "";
			String description = "";
			String groupkind = "RwKey";
			String groupdisplayName = "Параметры(2)";
			descr += tab + String.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", groupkind, groupdisplayName);
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_OutputTypeF1", "Тип выхода F1", "false", "System.String"); descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_OutputTypeF2", "Тип выхода F2", "false", "System.String"); descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_WeightImpulseF1", "Вес имп.", "false", "System.Single"); descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_Du", "ДУ", "false", "System.UInt16"); descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_PrecisionClass", "Класс точности", "false", "System.String"); descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_MaxFlow", "Макс.расход", "false", "System.UInt16"); descr += description + "\r\n";
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_OtsechkaLevel", "Уровень отсечки", "false", "System.Single"); descr += description + "\r\n";
            description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_Clock", "Дата/Время", "false", "System.DateTime"); descr += description + "\r\n";
			descr+=tab + "</Element>";
			return descr.ToString();
		}
		/// <summary>
		/// Emits three complete archive elements in one string, one for each loop pass. The passes
		/// are minute (i=0), hour (i=1) and daily (i=2). Each element has the same eight variables
		/// and differs only by prefix, e.g. pass 1 yields kind "Group_ArchSync_Hour" and variable
		/// "ArchSync_Hour_Flow". The elements are concatenated directly, so one element's closing
		/// tag and the next element's opening tag share a line. Only the whole result gets a
		/// trailing CRLF, added by GetDescription.
		/// </summary>
		private static String GetDescription_ArchSync(String tab, InSAT.MasterOpc.Common.IServices Services)
        {
            String descr = "";
            String description = "";
			String groupkind = "";
			String groupdisplayName = "";

			for (int i = 0; i < 3; ++i)
			{
				switch (i)
				{
					case 0: 
						groupkind = "ArchSync_Min"; 
						groupdisplayName = "Архив минутный"; 
						break;
					case 1:
						groupkind = "ArchSync_Hour"; 
						groupdisplayName = "Архив часовой"; 
						break;
					case 2:
						groupkind = "ArchSync_Daily"; 
						groupdisplayName = "Архив суточный"; 
						break;
					default: 
						return ""; 
				} 
				// groupkind was set by the switch for this pass, so the header and all eight
				// variable identifiers below share that prefix.
				descr += tab + String.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", groupkind, groupdisplayName);
				// The fourth argument is "true" for every archive variable, in contrast to "false"
				// in the Common, Current and RwKey groups.
				description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_Narabotka", "Время наработки", "true", "System.Int32"); descr += description + "\r\n";		
				description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_NarabotkaError", "Время наработки при ош.", "true", "System.Int32"); descr += description + "\r\n";	
				description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_Vplus", "V+", "true", "System.Double"); descr += description + "\r\n";
				description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_Vminus", "V-", "true", "System.Double"); descr += description + "\r\n";
				description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_Flow", "G", "true", "System.Single"); descr += description + "\r\n";
				description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_FlowMin", "Gmin", "true", "System.Single"); descr += description + "\r\n";
				description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_FlowMax", "Gmax", "true", "System.Single"); descr += description + "\r\n";                       
                description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_Errors", "Ошибки", "true", "System.String"); descr += description + "\r\n";
                descr += tab + "</Element>";
			}
            return descr.ToString();
        }
		/// <summary>
		/// Builds a single element whose kind is "Group_ArchAsync_Events". Its one string variable
		/// is "ArchAsync_Events_Record", so the identifiers say ArchAsync even though the method
		/// name says ArchSync.
		/// </summary>
		private static String GetDescription_ArchSyncEvents(String tab, InSAT.MasterOpc.Common.IServices Services)
        {
            String descr = "";
            String description = "";
            String groupkind = "";
            String groupdisplayName = "";
			groupkind = "ArchAsync_Events";
			groupdisplayName = "Архив событий";
			descr += tab + String.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", groupkind, groupdisplayName);
			description = DescriptionGenerator.GetVariable(tab + " ", groupkind + "_Record", "Запись", "true", "System.String"); descr += description + "\r\n";
			descr+=tab + "</Element>";
			return descr.ToString();
		}
    }
}
