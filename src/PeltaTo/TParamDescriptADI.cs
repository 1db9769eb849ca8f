using System;


namespace PeltaTo
{
    /// <summary>
    /// определения параметров терминала
    /// </summary>
    class TParamDescriptADI
    {
        /// <summary>
        /// GetStrNameByName finds a name by list position, (int)value, not by _Name. The enum order
        /// and the order of Add calls in TParamDescriptADIArray therefore decide which name is
        /// returned.
        /// </summary>
        public enum Type
        {
            _NetAddrAdi = 0,                //  сетевой адрес
            _ReportHourAdi,                 //  отчётный час
            _ReportDayAdi,                  //  отчётные сутки
            _PiterflowAdi,                  //  наличие Питерфлоу РС
            _BaudRateAdi,                   //  скорость обмена устройства через интерфейс RS232 кбод
            _DI1Type,                       // тип входа V1
            _DI1LevelAdi,                   // уровень входа V1
            _DI1KAdi,                       // вес импульса входа V1
            _DI1AntidrebAdi,                // время антидребезга входа V1
            _DI2Type,                       // тип входа V2
            _DI2LevelAdi,                   // уровень входа V2
            _DI2KAdi,                       // вес импульса входа V2
            _DI2AntidrebAdi,                // время антидребезга входа V2
            _II1PmaxAdi,		                //	Максимально-допустимое давление на входе Р1
            _II2PmaxAdi,		                //	Максимально-допустимое давление на входе Р2
            _IO1GminAdi,		                //	Минимальный расход потока на выходе OUT
            _IO1GmaxAdi, 		                //	Максимальный расход потока на выходе OUT
            _DOModeAdi,     	                //	Режим выкодного дискретного сигнала
            _DOUstavkaAdi,	                //	уставка срабатывания аварийного сигнала
            _SerialAdi,		                //	Серийный номер устройства
            _DOPresenceAdi,	                //	Наличие выхода OUT (дискретный выход)
            _ClockCompensationAdi,	        //	Наличие выхода(коррекция хода часов реального времени)
            _PresenceIOut,	                //	Наличие выхода OUT( интегральный выход )
            _PresenceArchive,	            //      Наличие архива
            /// <summary>
            /// Count of parameters. Also used as "no parameter": the constructor default and the
            /// FindParamByAddr result for an unknown address.
            /// </summary>
            _SizeParAdi                     // размер
        };

        public Type _Name;

        public int _Addr;                   // адрес параметра
        public string _StrName;             // имя параметра


        public TParamDescriptADI()
        {
            // _SizeParAdi marks a descriptor not yet bound to a parameter.
            _Name=Type._SizeParAdi;
            _Addr=0;
            _StrName="";
        }
    }
}
