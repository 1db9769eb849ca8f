using System;
using System.Text;
using InSAT.MasterOpc.Common;

namespace LanvoTia.TV7
{
    class DeviceDescriptionGenerator_TV7
    {
       
        const int _maxwicnt = 3; //kol-vo wi
        const int _maxpipescnt = 7; //kol-vo pipe
        
        const string _xmlconnection =@"###TAB###<Element category=""DriverItem"" kind=""DriverItem_DevConnection"" displayName=""Соединение"" isArchive=""false"">
###TAB### <Property name=""Interval"" displayName=""_ Период подписки"" defaultValue=""00:00:00"">
###TAB###  <Type valueType=""System.TimeSpan"" />
###TAB### </Property>
###TAB### <Property standartKind=""IsWriteable"" displayName=""_ Запись разреш."" defaultValue=""false"" isReadOnly=""true"" isRuntime=""false"">
###TAB###  <Type valueType=""System.Boolean"" />
###TAB### </Property>
###TAB### <Property standartKind=""ValueType"" displayName=""_ Тип данных"" defaultValue=""System.Boolean"" isReadOnly=""true"" isRuntime=""false"">
###TAB###  <Type valueType=""System.String"" />
###TAB### </Property>
###TAB### <Property name=""NetAddress"" displayName=""а) Сетевой адрес прибора"" defaultValue=""0"">
###TAB###  <Type valueType=""System.Int32"">
###TAB###   <Interval min=""0"" max=""255"" />
###TAB###  </Type>
###TAB### </Property>
###TAB### <Property name=""RepeatTout"" displayName=""б) Тайм-аут на повтор запроса (мс)"" defaultValue=""3000"">
###TAB###  <Type valueType=""System.Int32"" />
###TAB### </Property>
###TAB### <Property name=""RepeatCnt"" displayName=""в) Количество повторов запросов"" defaultValue=""5"">
###TAB###  <Type valueType=""System.Int32"" />
###TAB### </Property>
###TAB### <Property name=""DeviceProtocolType"" displayName=""г) Протокол обмена"" defaultValue=""Modbus RTU"">
###TAB###  <Type valueType=""System.String"" kind=""Enumeration"">
###TAB###   <!--<EnumMember value=""FREE"" />-->
###TAB###   <EnumMember value=""Modbus RTU"" />
###TAB###   <EnumMember value=""Modbus ASCII"" />
###TAB###   <EnumMember value=""Modbus PPP"" />
###TAB###   <EnumMember value=""Modbus TCP"" />
###TAB###   </Type>
###TAB###  </Property>
###TAB###</Element>";
        
        private enum artype : int
        {
            current = 0,hour,daily,month,itog,size
        };
      
        public DeviceDescriptionGenerator_TV7()
        {
           
        }//dctor

        public static string GetDescription(IServices Services)
        {
            string tab = " ";
            StringBuilder sb = new StringBuilder();

            //open group prn
            sb.Append(tab + string.Format("<Element category=\"{0}\" kind=\"{1}_TV7HEATMETER\" displayName=\"ТВ7\">\r\n", "Group", "Group"));

            //connections parameters
            sb.Append(_xmlconnection.Replace("###TAB###",tab + " ")+"\r\n");
                                                       
            //common
            sb.Append(GetDescription_Common(tab + " ", Services) + "\r\n");

            //ArchRange
            sb.Append(GetDescription_ArchRange(tab + " ", Services) + "\r\n");
            
            //tune
            sb.Append(GetDescription_Tunes(tab + " ", Services) + "\r\n");
            
            //values
            sb.Append(GetDescription_Values(tab + " ", artype.current, Services) + "\r\n");
            sb.Append(GetDescription_Values(tab + " ", artype.hour, Services) + "\r\n");
            sb.Append(GetDescription_Values(tab + " ", artype.daily, Services) + "\r\n");
            sb.Append(GetDescription_Values(tab + " ", artype.month, Services) + "\r\n");
            sb.Append(GetDescription_Values(tab + " ", artype.itog, Services) + "\r\n");
            
            //async 
            sb.Append(GetDescription_Async(tab + " ", Services) + "\r\n");

            //service
            sb.Append(GetDescription_Service(tab + " ", Services) + "\r\n");

            //close group xml
            sb.Append(tab + "</Element>\r\n");// group device

            return (sb.ToString());
        }//end of GetDescription
        
        public static string GetDescription_Common(string tab, IServices Services)
        {
            string res = "";
            string prop = "";            

            string kind0 = "Common";
            string displayName0 = "Общие";
    
            res = res + tab + string.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", kind0, displayName0);
         
            prop=DescriptionGenerator.GetVariable(tab + " ", kind0 + "_Model", "Модель", "false", "System.String");
            res += prop + "\r\n";
            prop=DescriptionGenerator.GetVariable(tab + " ", kind0 + "_SoftwareVersion", "ПВ", "false", "System.String");
            res += prop + "\r\n";
            prop=DescriptionGenerator.GetVariable(tab + " ", kind0 + "_HardwareVersion", "АВ", "false", "System.String");
            res += prop + "\r\n";
            prop=DescriptionGenerator.GetVariable(tab + " ", kind0 + "_Serial", "Серийный номер", "false", "System.Int32");
            res += prop + "\r\n";
          
            res = res + tab + "</Element>";// group

            return res.ToString();
        }//end of GetDescription_Common

        public static string GetDescription_ArchRange(string tab, IServices Services)
        {
           
            string res = "";
            string prop = "";

            string kind0 = "ArchRange";
            string displayName0 = "Интервал архивов";

            string[] Names = {"StartHour","EndHour","StartDaily","EndDaily","StartMonth","EndMonth","StartItogi","EndItogi","Reset"};
            string[] Display = {"Часовой архив(начало)","Часовой архив(конец)","Суточный архив(начало)","Суточный архив(конец)",
               "Месячный архив(начало)","Месячный архив(конец)", "Итоговый архив(начало)","Итоговый архив(конец)","Дата сброса"};
           
            res = res + tab + string.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", kind0, displayName0); 

            for(int i=0;i<Names.Length;i++)
			{
                prop=DescriptionGenerator.GetVariable(tab + " ", kind0 + "_"+Names[i], Display[i], "false", "System.DateTime");
                res += prop + "\r\n";
            }    
          
            res = res + tab + "</Element>";// group

            return res.ToString();
        }//end of GetDescription_ArchRange

        static string GetDescription_Values(string tab, artype type, IServices Services)
        {

            int wcnt = 0;
            int pipecnt = 0;

            string res = "";
            string prop = "";
            
            string kind0 = "";
            string strkind = "";
            string kind = "";
            string displayName0="";
            string displayName="";

            bool nowrite= (type == artype.itog ? true:false);
            bool active = ((type != artype.current) ? true:false);
                      
                     
            switch (type)
            {
                case artype.current:  kind0 = "Current";   displayName0 = "Текущие";     break;    
                case artype.hour:     kind0 = "ArchHour";  displayName0 = "Архив часовой"; break;       
                case artype.daily:    kind0 = "ArchDaily"; displayName0 = "Архив суточный"; break;       
                case artype.month:    kind0 = "ArchMonth"; displayName0 = "Архив месячный"; break;       
                case artype.itog:     kind0 = "ArchItog" ;displayName0 = "Архив итоговый" ; break; 
                default: return "";
            }
           
            res = res + tab + string.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", kind0, displayName0);

            if (type == artype.current)//chrono
            {
               strkind = string.Format("{0}_Chrono", kind0);
               displayName = "Дата/Время";
               prop=DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active==true)?"true":"false", "System.DateTime");
               res += prop + "\r\n";
            }//

            //pipe
            for (pipecnt = 0; pipecnt < _maxpipescnt; pipecnt++)
            {
                strkind = string.Format("{0}_Pipe_{1}",kind0,pipecnt+1);
                displayName = string.Format("Труба{0}", pipecnt + 1);
                res = res + tab + " " + string.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", strkind, displayName);

                //t
                if (!nowrite)
                {
                    kind = string.Format("{0}_t", strkind);  displayName = string.Format("t");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.Single");
                    res += prop + "\r\n";
                }

                //P
                if (!nowrite)
                {
                    kind = string.Format("{0}_P", strkind); displayName = string.Format("P");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.Single");
                    res += prop + "\r\n";
                }

                //Gv
                if (type == artype.current)
                {
                    kind = string.Format("{0}_Gv", strkind); displayName = string.Format("Gо");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, "false", "System.Single");
                    res += prop + "\r\n";
                }

                //Gm
                if (type == artype.current)
                {
                    kind = string.Format("{0}_Gm", strkind); displayName = string.Format("Gм");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, "false", "System.Single");
                    res += prop + "\r\n";
                }

                //WPIPE
                if (type == artype.current)
                {
                    kind = string.Format("{0}_WPIPE", strkind); displayName = string.Format("Ф");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, "false", "System.Single");
                    res += prop + "\r\n";
                }

                //V
                kind = string.Format("{0}_V", strkind); displayName = string.Format("V");
                prop = DescriptionGenerator.GetVariable(tab + "  ", kind, displayName, (active  == true) ? "true" : "false", (nowrite==true || !active) ? "System.Double" : "System.Single");
                res += prop + "\r\n";                
                
                //M
                kind = string.Format("{0}_M", strkind); displayName = string.Format("M");
                prop = DescriptionGenerator.GetVariable(tab + "  ", kind, displayName, (active == true) ? "true" : "false", (nowrite == true || !active) ? "System.Double" : "System.Single");
                res += prop + "\r\n";

                //NSPIPE
                if (!nowrite)
                {
                    kind = string.Format("{0}_NSPIPE", strkind); displayName = string.Format("НС");
                    prop = DescriptionGenerator.GetVariable(tab + "  ", kind, displayName, (active == true) ? "true" : "false", "System.Byte");
                    res += prop + "\r\n";
                }

                res = res + tab + " </Element>\r\n";// group Pipe
                        
            }//end for pipe

            //wi
            for (wcnt = 0; wcnt < _maxwicnt; wcnt++)
            {
                strkind = string.Format("{0}_Wi_{1}", kind0, wcnt + 1);
                displayName = string.Format("ТВ{0}", wcnt + 1);
                res = res + tab + " " + string.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", strkind, displayName);

                //WWI
                if (!active)
                {
                    kind = strkind+"_WWI"; displayName = string.Format("Фобщ");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, "false", "System.Single");
                    res += prop + "\r\n";
                }

                //dM
                kind = strkind + "_dM"; displayName = string.Format("dM");
                prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", (nowrite == true || !active) ? "System.Double" : "System.Single");
                res += prop + "\r\n";

                //Qwi
                kind = strkind + "_Qwi"; displayName = string.Format("Qтв");
                prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", (nowrite == true || !active) ? "System.Double" : "System.Single");
                res += prop + "\r\n";

                //Q12
                kind = strkind + "_Q12"; displayName = string.Format("Q12");
                prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", (nowrite == true || !active) ? "System.Double" : "System.Single");
                res += prop + "\r\n";

                //Qg
                kind = strkind + "_Qg"; displayName = string.Format("Qг");
                prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", (nowrite == true || !active) ? "System.Double" : "System.Single");
                res += prop + "\r\n";

                //VNR
                kind = strkind + "_VNR"; displayName = string.Format("ВНР");
                prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.UInt16");
                res += prop + "\r\n";

                //VOS
                kind = strkind + "_VOS"; displayName = string.Format("ВОС");
                prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.UInt16");
                res += prop + "\r\n";

                if (type == artype.current || type == artype.itog)//TVMIN
                {
                    kind = strkind + "_TVMIN"; displayName = string.Format("TV<"); displayName = displayName.Replace("<", "&lt;");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.UInt16");
                    res += prop + "\r\n";

                    kind = strkind + "_TVMAX"; displayName = string.Format("TV>"); displayName = displayName.Replace(">", "&gt;");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.UInt16");
                    res += prop + "\r\n";

                    kind = strkind + "_TDT"; displayName = string.Format("Tdt");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.UInt16");
                    res += prop + "\r\n";

                    kind = strkind + "_TNOPWR"; displayName = string.Format("Tэпн");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.UInt16");
                    res += prop + "\r\n";

                    kind = strkind + "_TERR"; displayName = string.Format("Ttн");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.UInt16");
                    res += prop + "\r\n";
                }
                
                //dt
                if (!nowrite)
                {
                    kind = strkind + "_dt"; displayName = string.Format("dt");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.Single");
                    res += prop + "\r\n";
                }

                //tx
                if (!nowrite)
                {
                    kind = strkind + "_tx"; displayName = string.Format("tx");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.Single");
                    res += prop + "\r\n";
                }

                //Px
                if (!nowrite)
                {
                    kind = strkind + "_Px"; displayName = string.Format("Pх");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.Single");
                    res += prop + "\r\n";
                }

                //Ta
                if (!nowrite)
                {
                    kind = strkind + "_ta"; displayName = string.Format("tнв");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.Single");
                    res += prop + "\r\n";
                }

                //NSWI
                if (!nowrite)
                {
                    kind = strkind + "_NSWI"; displayName = string.Format("НСобщ");
                    prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.UInt16");
                    res += prop + "\r\n";
                }
                
                //SI
                kind =strkind + "_SI"; displayName = string.Format("СИ");
                prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.Byte");
                res += prop + "\r\n";

                //T3
                kind = strkind + "_T3"; displayName = string.Format("КТ3");
                prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.Byte");
                res += prop + "\r\n";

                //FT
                kind = strkind + "_FT"; displayName = string.Format("ФРТ");
                prop = DescriptionGenerator.GetVariable(tab+"  ", kind, displayName, (active == true) ? "true" : "false", "System.Byte");
                res += prop + "\r\n";
                
                res = res + tab + " </Element>\r\n";// group Wi
            }

            //extpar
            if (!active)
            {
                strkind = kind0 + "_ExtParCurr"; displayName = string.Format("ДПтек");
                prop = DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active == true) ? "true" : "false", "System.Single");
                res += prop + "\r\n";

                strkind = kind0 + "_ExtPar"; displayName = string.Format("ДПитог");
                prop = DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active == true) ? "true" : "false", "System.Double");
                res += prop + "\r\n";
            }
            else
            {
                strkind = kind0 + "_ExtPar"; displayName = string.Format("ДП");
                prop = DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active == true) ? "true" : "false", (nowrite==true) ? "System.Double" : "System.Single");
                res += prop + "\r\n";
            }

            if (!nowrite)//NSExtPar
            {
                strkind = kind0 + "_NSExtPar"; displayName = string.Format("ДПнс");
                prop = DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active == true) ? "true" : "false", "System.Byte");
                res += prop + "\r\n";
            }
          
            strkind = kind0 + "_Events"; displayName = string.Format("События");
            prop = DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active == true) ? "true" : "false", "System.UInt16");
            res += prop + "\r\n";

            strkind = kind0 + "_ActiveBd"; displayName = string.Format("Активная БД");
            prop = DescriptionGenerator.GetVariable2(tab+" ", strkind, displayName, (active == true) ? "true" : "false", "System.Byte",(type==artype.current?"true":"false"));
            res += prop + "\r\n";   
         
            if (!nowrite)//HardErrors
            {
                strkind = kind0 + "_HardErrors"; displayName = string.Format("Апп.неиспр.");
                prop = DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active == true) ? "true" : "false", "System.UInt16");
                res += prop + "\r\n";
            }
            if (!active)//DiscrInputs
            {
                strkind = kind0 + "_DiscrInputs"; displayName = string.Format("Дискр.входы");
                prop = DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active == true) ? "true" : "false", "System.UInt16");
                res += prop + "\r\n";
            }

            if (!nowrite)//events
            {
                strkind = kind0 + "_EPipeEvent"; displayName = string.Format("Пустая труба");
                prop = DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active == true) ? "true" : "false", "System.UInt16");
                res += prop + "\r\n";

                strkind = kind0 + "_RPipeEvent"; displayName = string.Format("Реверс");
                prop = DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active == true) ? "true" : "false", "System.UInt16");
                res += prop + "\r\n";

                strkind = kind0 + "_NsReverse"; displayName = string.Format("НС реверс");
                prop = DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active == true) ? "true" : "false", "System.UInt16");
                res += prop + "\r\n";
            }

            strkind = kind0 + "_ModbusTotalCounter"; displayName = string.Format("Tраб.по интерф.");
            prop = DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active == true) ? "true" : "false", ((nowrite == true) || !active)?"System.Int32":"System.UInt16");
            res += prop + "\r\n";

            strkind = kind0 + "_DisplayTotalCounter"; displayName = string.Format("Tраб.дисплея");
            prop = DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active == true) ? "true" : "false", ((nowrite == true) || !active) ? "System.Int32" : "System.UInt16");
            res += prop + "\r\n";

            strkind = kind0 + "_NoPwrCnt"; displayName = string.Format("Tраб.без.пит.");
            prop = DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active == true) ? "true" : "false", ((nowrite == true) || !active) ? "System.Int32" : "System.UInt16");
            res += prop + "\r\n";

            strkind = kind0 + "_Qsum"; displayName = string.Format("Qсум");
            prop = DescriptionGenerator.GetVariable(tab+" ", strkind, displayName, (active == true) ? "true" : "false", ((nowrite == true) || !active) ? "System.Double" : "System.Single");
            res += prop + "\r\n";
            
            res = res + tab + "</Element>";// group 

            return res.ToString();
        }//end of GetDescription_Values

        static string GetDescription_Async(string tab, IServices Services)
        {
            string res = "";                           
            string prop = "";
                        
            string strkind="";
            string displayName="";

            for(int i=0;i<3;i++)
            {                
                switch(i)
                {
                    case 0: strkind="ArchAsync_CBD";        displayName="Архив измен.БД";break;
                    case 1: strkind="ArchAsync_Admin";      displayName="Архив событий";break;
                    case 2: strkind="ArchAsync_Diagnostic"; displayName="Диагностич.архив";break;
                    default: return "";
                }
              
                
                res = res + tab + string.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", strkind, displayName);
                
                prop=DescriptionGenerator.GetVariable(tab + " ", strkind, "Запись", "true", "System.String");
                res=res + prop + "\r\n";

                res = res + tab + "</Element>";// group                
            }
            return res.ToString();
        }//end of GetDescription_Async

        public static string GetDescription_Tunes(string tab, IServices Services)
        {
            string res = "";
            string prop = "";
            string name = "";
            string display = "";
            string group = "";
            string group1 = "";
            string groupdisplay = "";

            string kind0 = "Tunes";
            
            //tunes
            {
                kind0 = "Tunes"; 
                string displayName0 = "Настройки";
                res = res + tab + string.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", kind0, displayName0); 
                //system
                {
                    group = "System"; groupdisplay = "Системные";
                    res = res + tab + " " + string.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", kind0 + "_" + group, groupdisplay);
                    //
                    name = "ReportHour"; display = "Час отчета";
                    prop = DescriptionGenerator.GetVariable(tab + "  " , kind0 + "_" + group + "_" + name, display, "false", "System.Byte");
                    res += prop + "\r\n";
                    //
                    name = "ReportDay"; display = "Дата отчета";
                    prop = DescriptionGenerator.GetVariable(tab + "  " , kind0 + "_" + group + "_" + name, display, "false", "System.Byte");
                    res += prop + "\r\n";
                    //
                    name = "UnitType"; display = "Система единиц";
                    prop = DescriptionGenerator.GetVariable(tab + "  " , kind0 + "_" + group + "_" + name, display, "false", "System.String");
                    res += prop + "\r\n";
                    //
                    name = "TermoSensor"; display = "Термопреобр.";
                    prop = DescriptionGenerator.GetVariable(tab + "  " , kind0 + "_" + group + "_" + name, display, "false", "System.String");
                    res += prop + "\r\n";
                    //
                    name = "ClockTransfer"; display = "Перевод часов";
                    prop = DescriptionGenerator.GetVariable(tab + "  " , kind0 + "_" + group + "_" + name, display, "false", "System.Boolean");
                    res += prop + "\r\n";
                    //change bd
                    {
                        name = "ChangeBd"; display = "Управление БД";
                        res = res + tab + "  " + string.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", kind0 + "_" + group + "_" + name, display);
                        //
                        group1 = "UseBd2"; groupdisplay = "Исп.БД2";
                        prop = DescriptionGenerator.GetVariable(tab + "   " , kind0 + "_" + group + "_" + name + "_" + group1, groupdisplay, "false", "System.Boolean");
                        res = res + prop + "\r\n";
                        //
                        group1 = "ChangeType"; groupdisplay = "БД1-БД2";
                        prop = DescriptionGenerator.GetVariable(tab + "   " , kind0 + "_" + group + "_" + name + "_" + group1, groupdisplay, "false", "System.String");
                        res = res + prop + "\r\n";
                        //
                        group1 = "AccessKeyboard"; groupdisplay = "С клав.";
                        prop = DescriptionGenerator.GetVariable(tab + "   " , kind0 + "_" + group + "_" + name + "_" + group1, groupdisplay, "false", "System.String");
                        res = res + prop + "\r\n";
                        //
                        group1 = "AccessModbus"; groupdisplay = "С ПК";
                        prop = DescriptionGenerator.GetVariable(tab + "   " , kind0 + "_" + group + "_" + name + "_" + group1, groupdisplay, "false", "System.String");
                        res = res + prop + "\r\n";
                        //
                        group1 = "Bd1Date"; groupdisplay = "БД1 c:";
                        prop = DescriptionGenerator.GetVariable(tab + "   " , kind0 + "_" + group + "_" + name + "_" + group1, groupdisplay, "false", "System.String");
                        res = res + prop + "\r\n";
                        //
                        group1 = "Bd2Date"; groupdisplay = "БД2 c:";
                        prop = DescriptionGenerator.GetVariable(tab + "   " , kind0 + "_" + group + "_" + name + "_" + group1, groupdisplay, "false", "System.String");
                        res = res + prop + "\r\n";

                        //element
                        res = res + tab + "  </Element>\r\n";// 
                    }//change bd

                    res = res + tab + " </Element>\r\n";// system

                }//system
             
                res = res + GetDescription_Tunes_Warm(tab + " ", kind0, Services) + "\r\n";

                res = res + GetDescription_Tunes_ExtPar(tab + " ", kind0, Services) + "\r\n";
               
                res = res + tab + "</Element>";// tunes                
            }//
            return res.ToString();
        }//end of GetDescription_Tunes
        //----------------------------------------------------
        // TUNES EXTPAR
        //----------------------------------------------------
        public static string GetDescription_Tunes_ExtPar(string tab,string kind0, IServices Services)
        {
            string res = "";
            string prop = "";
            string name = "";
            string display = "";
            string groupname = "";
            string groupdisplay = "";
           
            //tunes
            {
                groupname = "DP"; groupdisplay = "ДОП.ИМП.ВХОД";
                res = res + tab + string.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", kind0+"_" + groupname, groupdisplay);

                name = "UseType"; display = "Использ.";
                prop = DescriptionGenerator.GetVariable(tab + " " , kind0 + "_" + groupname + "_" + name, display , "false", "System.String");
                res += prop + "\r\n";
                //
                name = "KontType"; display = "Уровень";
                prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display , "false", "System.String");
                res += prop + "\r\n";
                //
                name = "UnitType"; display = "Ед.изм.";
                prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display , "false", "System.String");
                res += prop + "\r\n";
                //
                name = "K"; display = "Вес.имп./Tподтв.";
                prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display , "false", "System.Single");
                res += prop + "\r\n";
                //
                name = "DPmin"; display = "ДПmin";
                prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display , "false", "System.Single");
                res += prop + "\r\n";
                //
                name = "DPmax"; display = "ДПmax";
                prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display , "false", "System.Single");
                res += prop + "\r\n";

                res = res + tab + "</Element>";// 
            }//		
            return res.ToString();
        }//end of GetDescription_Tunes_ExtPar

        //----------------------------------------------------
        // TUNES WARM
        //----------------------------------------------------
        public static string GetDescription_Tunes_Warm(string tab, string kind0, IServices Services)
        {
            int pipe=0;int wi=0; int bd=0;
            string res = "";
            string groupname = "";
            string groupdisplay = "";
           
            //tunes

            for(bd=0;bd<2;bd++)
            {
                groupname = string.Format("BD_{0}", bd+1);
                groupdisplay = string.Format("БД{0}", bd+1);

                res = res + tab + string.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", kind0 + "_" + groupname, groupdisplay);

                for(pipe=0;pipe<_maxpipescnt;pipe++)
                {
                    res = res + GetDescription_Tunes_Warm_Bd_Pipe(bd,pipe,tab + " ", kind0 + "_" + groupname, Services) + "\r\n";
                }
                
                for (wi = 0; wi < _maxwicnt; wi++)
                {
                    res = res + GetDescription_Tunes_Warm_Bd_Wi(bd, wi, tab + " ", kind0 + "_" + groupname, Services) + "\r\n";
                }

                res = res + tab + "</Element>" + (bd == 0 ? "\r\n" : "");
            }

            

            return res.ToString();
        }//end of GetDescription_Tunes_Warm
        //-------------------------------------
        // PIPE
        //-------------------------------------
        public static string GetDescription_Tunes_Warm_Bd_Pipe(int bd,int pipe,string tab, string kind0, IServices Services)
        {
            string res = "";
            string name = "";
            string display = "";
            string groupname = "";
            string groupdisplay = "";
            
            groupname = string.Format("Pipe_{0}", pipe+1);
            groupdisplay = string.Format("Труба{0}", pipe+1);


            res = res + tab + string.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n","Group","Group",kind0 + "_" + groupname,groupdisplay);

            //
            name = "ImpulseType"; display = "Тип ВС";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.String");
                res += prop + "\r\n";
            }
            
            name = "K";display = "Вес.имп.";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false","System.Single");
                res += prop + "\r\n";
            }

            name = "CtrlPwrFlowmeter"; display = "Контр. ВС";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.String");
                res += prop + "\r\n";
            }

            name = "VNsCtr"; display = "Контр.V";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.String");
                res += prop + "\r\n";
            }

            name = "Vmax"; display = "Vmax";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Single");
                res += prop + "\r\n";
            }

            name = "Vmin"; display = "Vmin";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Single");
                res += prop + "\r\n";
            }

            name = "Vdog"; display = "Vдог";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Single");
                res += prop + "\r\n";
            }

            name = "tdog"; display = "tдог";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Single");
                res += prop + "\r\n";
            }

            name = "Pdog"; display = "Pдог";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Single");
                res += prop + "\r\n";
            }

            name = "PSens"; display = "Датчик P";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Boolean");
                res += prop + "\r\n";
            }

            name = "Pmax"; display = "Pв";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Single");
                res += prop + "\r\n";
            }

            name = "Pp"; display = "Pп";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Single");
                res += prop + "\r\n";
            }

            name = "TelemetryFlowMode"; display = "Учет потока";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.String");
                res += prop + "\r\n";
            }

            name = "EmptyPipeEn"; display = "Контр.ПТ";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Boolean");
                res += prop + "\r\n";
            }

            name = "EmptyPipeDD"; display = "Вход ПТ";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Byte");
                res += prop + "\r\n";
            }

            name = "ReverseDD"; display = "Контр.R";
            {
                string prop = DescriptionGenerator.GetVariable(tab + "   ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Boolean");
                res += prop + "\r\n";
            }

            res = res + tab + "</Element>";// 
            
            return res.ToString();
        }//end of GetDescription_Tunes_Warm_Bd_Pipe
        //----------------------------
        // WI
        //--------------------------
        public static string GetDescription_Tunes_Warm_Bd_Wi(int bd, int wi, string tab, string kind0, IServices Services)
        {
            string res = "";
            string name = "";
            string display = "";
            string groupname = "";
            string groupdisplay = "";

            groupname = string.Format("Wi_{0}", wi+1);
            groupdisplay = string.Format("ТВ{0}", wi+1);


            res = res + tab + string.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", kind0 + "_" + groupname, groupdisplay);

            name = "Scheme";display = "СИ";
            {
                string prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Byte");
                res += prop + "\r\n";
            }

            name = "T3"; display = "КТ3";
            {
                string prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Byte");
                res += prop + "\r\n";
            }

            name = "FT"; display = "ФРТ";
            {
                string prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Byte");
                res += prop + "\r\n";
            }

            name = "TNsCtr"; display = "Контр.t";
            {
                string prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display, "false", "System.String");
                res += prop + "\r\n";
            }

            name = "dtNsCtr"; display = "Контр.dt";
            {
                string prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display, "false", "System.String");
                res += prop + "\r\n";
            }

            name = "txType"; display = "Исп.tx";
            {
                string prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display, "false", "System.String");
                res += prop + "\r\n";
            }

            name = "txThreaty"; display = "txд";
            {
                string prop = DescriptionGenerator.GetVariable2(tab + " ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Single","true");
                res += prop + "\r\n";
            }

            name = "PxThreaty"; display = "Pxд";
            {
                string prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Single");
                res += prop + "\r\n";
            }

            name = "QNsCtr"; display = "Контр.Q";
            {
                string prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display, "false", "System.String");
                res += prop + "\r\n";
            }

            name = "DisbProc"; display = "dMmax";
            {
                string prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display, "false", "System.Single");
                res += prop + "\r\n";
            }

            name = "dMNsCtr"; display = "Контр.dM";
            {
                string prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display, "false", "System.String");
                res += prop + "\r\n";
            }

            name = "taType"; display = "Исп.tнв";
            {
                string prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display, "false", "System.String");
                res += prop + "\r\n";
            }

            name = "QvalueUse"; display = "Исп.Qтв";
            {
                string prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display, "false", "System.String");
                res += prop + "\r\n";
            }

            name = "Reverse"; display = "Контр.R";
            {
                string prop = DescriptionGenerator.GetVariable(tab + " ", kind0 + "_" + groupname + "_" + name, display, "false", "System.String");
                res += prop + "\r\n";
            }

            //
            res = res + tab + "</Element>";// 
            
            return res.ToString();
        }//end of GetDescription_Tunes_Warm_Bd_Wi
        //----------------------------------
        // Servise commands
        //----------------------------------
        static string GetDescription_Service(string tab, IServices Services)
        {
            string res = "";
            string prop = "";

            string kind0 = "Service";
            string displayName0 = "Сервис";

            res = res + tab + string.Format("<Element category=\"{0}\" kind=\"{1}_{2}\" displayName=\"{3}\">\r\n", "Group", "Group", kind0, displayName0);

                prop = DescriptionGenerator.GetVariable2(tab + " ", kind0 + "_TimeCorrection", "Коррекция времени (сек)", "false", "System.Single","true");
                res += prop + "\r\n";
                prop = DescriptionGenerator.GetVariable2(tab + " ", kind0 + "_Password", "Пароль", "false", "System.String","true");
                res += prop + "\r\n";

            res = res + tab + "</Element>";

            return res.ToString();
        }//end of GetDescription_Service
    }//end of class
}//enjd of namespace
