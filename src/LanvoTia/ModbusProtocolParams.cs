using System;
using CommonNamespace;

namespace LanvoTia
{
    /// <summary>
    /// Parameters of one Modbus request: addressing, data buffers, transport and retry settings,
    /// and archive position.
    /// </summary>
    class ModbusProtocolParams
    {
        public byte netAddr;            // сетевой адрес
        public byte func;               // код функции
        public ushort AddrR;            // начальный адрес чтения
        public ushort RegsR;            // число регистров для чтения
        public ushort AddrW;            // начальный адрес записи
        public ushort RegsW;            // число регистров для записи

        public byte[] src;                  // буфер входных данных
        public int srcoffset;               // отступ входных данных

        public byte[] dest;                 // буфер выходных данных(адрес должен соответствовать sizeInByte)
        public int destoffset;              // отступ выходных данных

        public Buffers bufPar; // буферы сервера

        public ILogger ilogger;             //  регистратор сообщений

        public TransmitProtocol tp;             // транспортный протокол

        public ConnectionParams.ProtoType protoType;      // тип протокола
        public int repeatTimeout;                   // таймаут повторной попытки на установку соединения в мс  
        public int repeatCnt;                        // число попыток установки соединения

        public UInt16 Fileno;               // номер архива
        public UInt16 Recno;                // номер записи


        /// <summary>
        /// The constructor delegates to Clear so the defaults are set in one place.
        /// </summary>
        internal ModbusProtocolParams()
        {
            Clear();
        }

        /// <summary>
        /// Nulls the buffers, logger and transport, so the caller must set them again before reuse.
        /// protoType resets to _modbusrtu rather than to a zero value.
        /// </summary>
        internal void Clear()
        {
            netAddr = 0;            // сетевой адрес
            func = 0;               // код функции
            AddrR = 0;            // начальный адрес чтения
            RegsR = 0;            // число регистров для чтения
            AddrW = 0;            // начальный адрес записи
            RegsW = 0;            // число регистров для записи
            src = null;                  // буфер входных данных(адрес должен соответствовать sizeInByte)
            srcoffset = 0;               // отступ входных данных
            dest = null;                 // буфер выходных данных(адрес должен соответствовать sizeInByte)
            destoffset = 0;              // отступ выходных данных
            bufPar = null; // буферы сервера
            ilogger = null;             //  регистратор сообщений
          
            tp = null;             // транспортный протокол

            protoType = ConnectionParams.ProtoType._modbusrtu;      // тип протокола
            repeatTimeout = 0;                   // таймаут повторной попытки на установку соединения в мс  
            repeatCnt = 0;             // число попыток установки соединения

            Fileno=0;
            Recno=0;
        }
    }
}
