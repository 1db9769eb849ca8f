/*
 * Builds a fixed table that maps each terminal parameter to a register address and a display name.
 * It answers two lookups: address to parameter, and parameter to name. The name lookup indexes the
 * list by the enum value, so entries must be added in the same order as TParamDescriptADI.Type.
 */
using System;
using System.Collections.Generic;

namespace PeltaTo
{
    class TParamDescriptADIArray
    {
        List<TParamDescriptADI> _list;

        private void Add(TParamDescriptADI.Type Name,int Addr,string StrName)
        {
            TParamDescriptADI item = new TParamDescriptADI();
            item._Name=Name;
            item._Addr=Addr;
            item._StrName=StrName;
            _list.Add(item);
        }
        public TParamDescriptADIArray()
        {
            _list=new List<TParamDescriptADI>();  
            
            Add(TParamDescriptADI.Type._NetAddrAdi,64,"Сетевой адрес");
            Add(TParamDescriptADI.Type._ReportHourAdi,65,"Отчетный час");
            Add(TParamDescriptADI.Type._ReportDayAdi,66,"Отчетные сутки");
            Add(TParamDescriptADI.Type._PiterflowAdi,67,"Наличие Питерфлоу РС");
            Add(TParamDescriptADI.Type._BaudRateAdi,68,"Скорость обмена RS-232");

            Add(TParamDescriptADI.Type._DI1Type,69,"V1 тип");
            Add(TParamDescriptADI.Type._DI1LevelAdi,70,"V1 Уровень");
            // Address 72 has no entry, and neither do 77, 80, 82, 84 and 86, so
            // FindParamByAddr(72) returns _SizeParAdi.
            Add(TParamDescriptADI.Type._DI1KAdi,71,"V1 Вес импульса");

            Add(TParamDescriptADI.Type._DI1AntidrebAdi,73,"V1 Время антидребезга");

            Add(TParamDescriptADI.Type._DI2Type,74,"V2 тип");
            Add(TParamDescriptADI.Type._DI2LevelAdi,75,"V2 Уровень");
            Add(TParamDescriptADI.Type._DI2KAdi,76,"V2 Вес импульса");

            Add(TParamDescriptADI.Type._DI2AntidrebAdi,78,"V2 Время антидребезга");

            Add(TParamDescriptADI.Type._II1PmaxAdi,79,"P1 Pmax");
            Add(TParamDescriptADI.Type._II2PmaxAdi,81,"P2 Pmax");

            Add(TParamDescriptADI.Type._IO1GminAdi,83,"OUT Gmin");
            Add(TParamDescriptADI.Type._IO1GmaxAdi,85,"OUT Gmax");

            Add(TParamDescriptADI.Type._DOModeAdi,87,"OUT(д) режим");
            Add(TParamDescriptADI.Type._DOUstavkaAdi,88,"OUT(д) уставка");
            Add(TParamDescriptADI.Type._SerialAdi,448,"Серийный номер");

            Add(TParamDescriptADI.Type._DOPresenceAdi,514,"Наличие OUT");
            Add(TParamDescriptADI.Type._ClockCompensationAdi,450,"Компенс.времени");
            // This entry shares address 514 with _DOPresenceAdi, so FindParamByAddr(514) returns
            // _DOPresenceAdi, the earlier entry.
            Add(TParamDescriptADI.Type._PresenceIOut,514,"Наличие OUT");
            Add(TParamDescriptADI.Type._PresenceArchive,515,"Наличие архива");
        }
        /// <summary>
        /// найти имя параметра в списке по адресу переменной
        /// </summary>
        public TParamDescriptADI.Type FindParamByAddr(int addr)
        {
            // Scans the list in insertion order and returns the first match. An address not in the
            // table yields _SizeParAdi as a not-found marker.
            for(int i=0;i<_list.Count;i++)
            if(_list[i]._Addr==addr)
                return _list[i]._Name;
            return TParamDescriptADI.Type._SizeParAdi;
        }


        public string GetStrNameByName(TParamDescriptADI.Type name)
        {
            try
            {
                // For example, _BaudRateAdi is 4, and list[4] is the RS-232 speed entry.
                // _SizeParAdi is 24, which is past the end of the list, so the catch returns an
                // empty string.
                return _list[(int)name]._StrName;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
