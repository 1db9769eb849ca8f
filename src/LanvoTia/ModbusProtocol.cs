using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Windows.Forms;
using CommonNamespace;

namespace LanvoTia
{
    /// <summary>
    /// класс реализует функции обмена с устройствами по протоколу ModBus
    /// </summary>
    internal class ModbusProtocol
    {
        public const byte FUNCTION_03 = 0x03;
        public const byte FUNCTION_04 = 0x04;
        public const byte FUNCTION_10 = 0x10;
        public const byte FUNCTION_14 = 0x14;
        public const byte FUNCTION_48 = 72; //0x48

        /// <summary>
        /// размер приёмо-передающих буферов по умолчанию
        /// </summary>
        public const ushort DEFAULT_MODBUS_SIZE = 256;
        /// <summary>
        /// расширенный размер приёмо-передающих буферов
        /// </summary>
        public const ushort EXTENDED_MODBUS_SIZE = 300;

        /// <summary>
        /// макимальное количество регистров, которое можно считать с устройства за одну транзакцию
        /// (для размера приёмо-передающих буферов 256 байт)
        /// </summary>
        public const ushort MAX_ENABLE_READ_0X03_REGISTERS = 125;
        /// <summary>
        /// макимальное количество регистров, которое можно записать в устройство за одну транзакцию
        /// (для размера приёмо-передающих буферов 256 байт)
        /// </summary>
        public const ushort MAX_ENABLE_WRITE_0X10_REGISTERS = 123;
        /// <summary>
        /// невидимые регистры чтения, которые скрыто передаются в ведомое устройство при использовании
        /// расширенного протокола
        /// </summary>
        public const ushort EXTRA_READ_0X48_REGISTERS = 8;
        /// <summary>
        /// невидимые регистры записи, которые скрыто передаются в ведомое устройство при использовании
        /// расширенного протокола
        /// </summary>
        public const ushort EXTRA_WRITE_0X48_REGISTERS = 16;

        /// <summary>
        /// ответ получен удачно
        /// </summary>
        public const byte no_error = 0;
        /// <summary>
        /// недопустимая функция ModBus
        /// </summary>
        public const byte illegal_function = 1;
        /// <summary>
        /// недопустимый адрес в запросе
        /// </summary>
        public const byte illegal_data_address = 2;
        /// <summary>
        /// недопустимые значения в поле данных запроса
        /// </summary>
        public const byte illegal_data_value = 3;
        /// <summary>
        /// устройство не может выполнить операцию
        /// </summary>
        public const byte slave_device_failure = 4;
        /// <summary>
        /// устройство уведомило о том, что запрос обработан но выполнение займет длительное время
        /// </summary>
        public const byte acknowledge = 5;
        /// <summary>
        /// запрос не может быть обработан сейчас, 
        /// повторите запрос позднее
        /// </summary>
        public const byte slave_device_busy = 6;
        /// <summary>
        /// устройство доложило о конфигурационной ошибке
        /// </summary>
        public const byte negative_acknowledge = 7;
        /// <summary>
        /// обнаружена ошибка четности памяти 
        /// </summary>
        public const byte memory_parity_error = 8;
        // расширенные коды возвращаемых в ответе ошибок
        /// <summary>
        /// в устройстве отсутствуют настроенные каналы 
        /// </summary>
        public const byte device_not_ready = 9;
        /// <summary>
        /// количество регистров для чтения превышает допустимое
        /// </summary>
        public const byte max_read_size = 10;
        /// <summary>
        /// количество регистров для записи превышает допустимое
        /// </summary>
        public const byte max_write_size = 11;
        /// <summary>
        /// начальный адрес для чтения/записи выходит за пределы допустимого диапазона
        /// </summary>
        public const byte illegal_start_address = 12;
        /// <summary>
        /// конечный адрес для чтения/записи выходит за пределы допустимого диапазона
        /// </summary>
        public const byte illegal_end_address = 13;
        /// <summary>
        /// невозможно записать, т.к. все запрошенные адреса только для чтения
        /// </summary>
        public const byte read_only = 14;
        /// <summary>
        /// доступ в данный момент невозможен, т.к. доступ предоставлен другому интерфейсу
        /// </summary>
        public const byte access_denied = 15;
        /// <summary>
        /// ошибка в протоколе Modbus
        /// </summary>
        public const byte error_modbus = 16;
        /// <summary>
        /// не заданы внешние устройства 
        /// </summary>
        public const byte ext_devices_not_configured = 128;
        /// <summary>
        /// внешнее устройство не ответило в заданное время
        /// </summary>
        public const byte operation_timeout = 129;
        /// <summary>
        /// ошибка при выполнении подчиненной функции
        /// </summary>
        public const byte execution_error = 130;
        /// <summary>
        /// каналы сбора данных не сконфигурированы
        /// </summary>
        public const byte phys_chanels_not_configured = 131;
        /// <summary>
        /// дата архива не входит в диапазон архива 
        /// </summary>
        public const byte archiv_date_not_in_range = 132;
        /// <summary>
        /// архив не сформирован
        /// </summary>
        public const byte no_archiv_date = 133;
        /// <summary>
        /// ошибка при чтении данных из flash-памяти
        /// </summary>
        public const byte flash_read_error = 134;
        /// <summary>
        /// ошибка при записи данных во flash-память
        /// </summary>
        public const byte flash_write_error = 135;
        /// <summary>
        /// получен буфер, но прибор готовит новый буфер к отправке (только формат modbus48)
        /// </summary>
        public const byte get_next_buf = 136;
        /// <summary>
        /// выполнить повторную транзакцию (только формат modbus48)
        /// </summary>
        public const byte repeat_buf = 137;
        /// <summary>
        /// прекратить транзакцию (только формат modbus48)
        /// </summary>
        public const byte stop_buf = 138;

        /// <summary>
        /// функция запроса указанного количества регистров (функции 0х03, 0х04)
        /// <param name="repeatCnt"> количество попыток выполнить транзакцию ModBus при отсутствии ответа 
        /// или получении some error</param>
        /// <param name="repeatTimeout"> задержка перед повторным запросом</param>
        /// <param name= "bufPar"> структура с буферами для формирования запросов и обработки ответов от внеш. устр-ва </param>
        /// <param name= "protoType"> код протокола ModBus </param>
        /// <param name= "netAddr"> системный (сетевой) адрес устройства </param>
        /// <param name= "func"> код функции </param>
        /// <param name= "Addr"> Адрес начала диапазона регистров для чтения </param>
        /// <param name= "Regs"> Количество внутренних регистров (2 байта каждый), подлежащих чтению </param>
        /// <param name= "dest"> указатель на буфер для записи данных полученном от внеш. устр-ва </param>
        /// <param name= "errorcode"> указатель на переменную кода ошибки </param>
        /// <param name= "ilogger"> логгер </param>
        /// <param name= "extErrors"> коллекция расширенных кодов ошибок и соответствующих им сообщений </param>
        /// </summary>
        internal static TypeError ReadModbus_03_04(TransmitProtocol tp, ConnectionParams.ProtoType protoType,
            int repeatTimeout, int repeatCnt, Buffers bufPar, byte netAddr, byte func, ushort Addr, ushort Regs,
            byte[] dest, ref byte errorcode, ILogger ilogger, ModbusExtendErrors extErrors)
        {
            // Splits the read into transactions of at most 125 registers. For Regs = 300 that is
            // 125, 125 and 50 registers at dest offsets 0, 250 and 500. Regs = 0 sends nothing and
            // returns no_error.
            ushort i;
            ushort j;
            ushort size;
            TypeError res;
            ModbusProtocolParams par = new ModbusProtocolParams();
            i = Addr;
            size = Regs;
            j = Regs;
            res = TypeError.no_error;
            // Stops at the first failed chunk. Chunks already read stay in dest, and errorcode
            // holds the code of the failed one.
            while (size > 0)
            {
                // 125 registers is 250 data bytes, which is the most the 256-byte frame allows for
                // functions 0x03/0x04.
                if (size > MAX_ENABLE_READ_0X03_REGISTERS)
                    j = MAX_ENABLE_READ_0X03_REGISTERS;
                else
                    j = size;
                par.netAddr = netAddr;
                par.func = func;
                par.AddrR = i;
                par.RegsR = j;
                par.AddrW = 0;
                par.RegsW = 0;
                par.src = null;
                par.srcoffset = 0;
                par.dest = dest;
                // The byte offset follows the registers already handled, so each chunk lands after
                // the previous one in dest.
                par.destoffset = (Regs - size) * 2;
                par.bufPar = bufPar;
                par.ilogger = ilogger;
                par.tp = tp;
                par.protoType = protoType;
                par.repeatTimeout = repeatTimeout;
                par.repeatCnt = repeatCnt;
                if ((res = Transaction(par, ref errorcode, extErrors)) != TypeError.no_error)
                    return res;
                // The address is ushort, so a range that runs past 0xFFFF wraps to 0.
                i += j;
                size -= j;
            }
            return res;
        }
        /// <summary>
        /// функция записи указанного количества регистров хранения (функция 0х10)
        /// <param name="repeatCnt"> количество попыток выполнить транзакцию ModBus при отсутствии ответа 
        /// или получении some error</param>
        /// <param name="repeatTimeout"> задержка перед повторным запросом</param>
        /// <param name= "bufPar"> структура с буферами для формирования запросов и обработки ответов от внеш. устр-ва </param>
        /// <param name= "protoType"> код протокола ModBus </param>
        /// <param name= "netAddr"> системный (сетевой) адрес устройства </param>
        /// <param name= "func"> код функции </param>
        /// <param name= "Addr"> Адрес начала диапазона регистров для записи </param>
        /// <param name= "Regs"> Количество внутренних регистров (2 байта каждый), подлежащих записи </param>
        /// <param name = "src"> указатель на массив байт для записи данных в устройство </param>
        /// <param name= "errorcode"> указатель на переменную кода ошибки </param>
        /// <param name= "ilogger"> логгер </param>
        /// <param name= "extErrors"> коллекция расширенных кодов ошибок и соответствующих им сообщений </param>
        /// </summary>
        internal static TypeError WriteModbus_10(TransmitProtocol tp, ConnectionParams.ProtoType protoType,
            int repeatTimeout, int repeatCnt, Buffers bufPar, byte netAddr, byte func, ushort Addr, ushort Regs,
            byte[] src, ref byte errorcode, ILogger ilogger, ModbusExtendErrors extErrors)
        {
            // Splits the write into transactions of at most 123 registers. For Regs = 200 that is
            // 123 and then 77 registers, taken from src offsets 0 and 246. Regs = 0 sends nothing.
            ushort i;
            ushort j;
            ushort size;
            TypeError res;
            ModbusProtocolParams par = new ModbusProtocolParams();
            i = Addr;
            size = Regs;
            j = Regs;
            res = TypeError.no_error;
            while (size > 0)
            {
                // 123 registers is 246 data bytes plus a 7-byte header and a 2-byte CRC, which is
                // 255 bytes and fits the 256-byte frame.
                if (size > MAX_ENABLE_WRITE_0X10_REGISTERS)
                    j = MAX_ENABLE_WRITE_0X10_REGISTERS;
                else
                    j = size;
                par.netAddr = netAddr;
                par.func = func;
                par.AddrR = 0;
                par.RegsR = 0;
                par.AddrW = i;
                par.RegsW = j;
                par.src = src;
                // Takes the source bytes for this chunk after those already sent.
                par.srcoffset = (Regs - size) * 2;
                par.dest = null;
                par.destoffset = 0;
                par.bufPar = bufPar;
                par.ilogger = ilogger;
                par.tp = tp;
                par.protoType = protoType;
                par.repeatTimeout = repeatTimeout;
                par.repeatCnt = repeatCnt;
                if ((res = Transaction(par, ref errorcode, extErrors)) != TypeError.no_error)
                    return res;
                i += j;
                size -= j;
            }
            return res;
        }
        /// <summary>
        /// функция одновременной записи указанного блока регистров хранения и чтения указанного блока регистров
        /// (расширенный протокол, функция 0x48)
        /// <param name="repeatCnt"> количество попыток выполнить транзакцию ModBus при отсутствии ответа 
        /// или получении some error</param>
        /// <param name="repeatTimeout"> задержка перед повторным запросом</param>
        /// <param name= "tp"> транспортный протокол, который используется для обмена </param>
        /// <param name= "bufPar"> структура с буферами для формирования запросов и обработки ответов от внеш. устр-ва </param>
        /// <param name= "protoType"> код протокола ModBus </param>
        /// <param name= "netAddr"> системный (сетевой) адрес устройства </param>
        /// <param name="transactionId"> идентификатор транзакции </param>
        /// <param name= "AddrR"> Адрес начала диапазона регистров для чтения </param>
        /// <param name= "RegsR"> Количество внутренних регистров (2 байта каждый), подлежащих чтению </param>
        /// <param name= "dest"> указатель на буфер для записи данных полученном от внеш. устр-ва </param>
        /// <param name= "AddrW"> Адрес начала диапазона регистров для записи </param>
        /// <param name= "RegsW"> Количество внутренних регистров (2 байта каждый), подлежащих записи </param>
        /// <param name = "src"> указатель на массив байт для записи данных в устройство </param>
        /// <param name= "errorcode"> указатель на переменную кода ошибки </param>
        /// <param name= "ilogger"> логгер </param>
        /// <param name= "extErrors"> коллекция расширенных кодов ошибок и соответствующих им сообщений </param>
        /// <param name= "extendedBufferSize"> размер приёмо-перадающих буферов в ведомом (для расширенного протокола modbus48) </param>
        /// </summary>
        internal static TypeError ReadWriteModbus_48(TransmitProtocol tp, ConnectionParams.ProtoType protoType,
            int repeatTimeout, int repeatCnt, Buffers bufPar, byte netAddr, ref ushort transactionId,
            ushort AddrR, ushort RegsR, byte[] dest, ushort AddrW, ushort RegsW,
            byte[] src, ref byte errorcode, ILogger ilogger, ModbusExtendErrors extErrors,
            int extendedBufferSize)
        {
            // Read and write ranges are split independently, and each transaction carries one
            // chunk of each. When one range runs out first, later transactions carry 0 registers
            // for that side.
            ushort i;
            ushort j;
            ushort sizeR;
            ushort k;
            ushort l;
            ushort sizeW;
            ushort max_0x48read_regs;
            ushort max_0x48write_regs;
            TypeError res;
            ModbusProtocolParams par = new ModbusProtocolParams();

            // The per-transaction limits depend on the slave's buffer size. With
            // extendedBufferSize = 300 that is (300 - 8) / 2 = 146 registers to read and (300 -
            // 16) / 2 = 142 registers to write.
            max_0x48read_regs = (ushort)((extendedBufferSize - EXTRA_READ_0X48_REGISTERS) / 2);
            max_0x48write_regs = (ushort)((extendedBufferSize - EXTRA_WRITE_0X48_REGISTERS) / 2);
            i = AddrR;
            j = RegsR;
            sizeR = RegsR;
            k = AddrW;
            l = RegsW;
            sizeW = RegsW;
            res = TypeError.no_error;
            // Runs until both sides are done. RegsR = 0 together with RegsW = 0 sends nothing.
            while (sizeR > 0 || sizeW > 0)
            {
                if (sizeR > max_0x48read_regs)
                    j = max_0x48read_regs;
                else
                    j = sizeR;
                if (sizeW > max_0x48write_regs)
                    l = max_0x48write_regs;
                else
                    l = sizeW;
                par.netAddr = netAddr;
                par.func = FUNCTION_48;
                par.AddrR = i;
                par.RegsR = j;
                par.AddrW = k;
                par.RegsW = l;
                par.src = src;
                // Each offset advances only by the registers already moved on its own side.
                par.srcoffset = (RegsW - sizeW) * 2;
                par.dest = dest;
                par.destoffset = (RegsR - sizeR) * 2;
                par.bufPar = bufPar;
                par.ilogger = ilogger;
                par.tp = tp;
                par.protoType = protoType;
                par.repeatTimeout = repeatTimeout;
                par.repeatCnt = repeatCnt;
                if ((res = Transaction(par, ref errorcode, extErrors)) != TypeError.no_error)
                    return res;
                i += j;
                sizeR -= j;
                k += l;
                sizeW -= l;
            }
            return res;
        }
        /// <summary>
        /// функция запроса с применением расширенного протокола ModBus идентификатора файла и номера записи.
        /// Приём данных по адресу  из записи в ответе.
        /// <param name="repeatCnt"> количество попыток выполнить транзакцию ModBus при отсутствии ответа 
        /// или получении some error</param>
        /// <param name="repeatTimeout"> задержка перед повторным запросом</param>
        /// <param name= "bufPar"> структура с буферами для формирования запросов и обработки ответов от внеш. устр-ва </param>
        /// <param name= "protoType"> код протокола ModBus </param>
        /// <param name= "netAddr"> системный (сетевой) адрес устройства </param>
        /// <param name="FileNo"> Идентификатор файла - ссылочный тип 6 </param>
        /// <param name="RecNo"> Номер записи в файле </param>
        /// <param name="RecLen"> Длина записи в регистрах-словах </param>
        /// <param name= "dest"> указатель на буфер для записи данных полученном от внеш. устр-ва </param>
        /// <param name= "errorcode"> указатель на переменную кода ошибки </param>
        /// <param name= "ilogger"> логгер </param>
        /// <param name= "extErrors"> коллекция расширенных кодов ошибок и соответствующих им сообщений </param>
        /// </summary>
        internal static TypeError ReadModbus_14(TransmitProtocol tp, ConnectionParams.ProtoType protoType,
            int repeatTimeout, int repeatCnt, Buffers bufPar, byte netAddr,
            ushort FileNo, ushort RecNo, ushort RecLen,
            byte[] dest, ref byte errorcode, ILogger ilogger, ModbusExtendErrors extErrors)
        {
            // Sends one transaction with no chunking, so RecLen has to fit into a single reply.
            TypeError res;
            ModbusProtocolParams par = new ModbusProtocolParams();
            res = TypeError.no_error;
            par.netAddr = netAddr;
            par.func = FUNCTION_14;
            par.Fileno = FileNo;
            par.Recno = RecNo;
            // The record length travels in RegsR, so Transaction copies RecLen registers into dest
            // from offset 0.
            par.RegsR = RecLen;
            par.src = null;
            par.srcoffset = 0;
            par.dest = dest;
            par.destoffset = 0;
            par.bufPar = bufPar;
            par.ilogger = ilogger;
            par.tp = tp;
            par.protoType = protoType;
            par.repeatTimeout = repeatTimeout;
            par.repeatCnt = repeatCnt;
            if ((res = Transaction(par, ref errorcode, extErrors)) != TypeError.no_error)
                return res;
            return res;
        }
        /// <summary>
        /// функция формирует строку запроса чтения регистров в массив байт - формат ModBus RTU
        /// с учетом разных кодов функций
        /// </summary>
        private static TypeError CreateModbus_03_04(byte netAddr, byte func, ushort Addr, ushort Regs, Buffers bufPar, ILogger ilogger)
        {
            // Builds an 8-byte RTU frame: address, function, start address (high byte first),
            // register count (high byte first), CRC.
            ushort crc;
            TypeError res;

            res = TypeError.no_error;
            try
            {
                bufPar._wLength = 0;

                bufPar._wBuffer[0] = (byte)netAddr;
                bufPar._wBuffer[1] = (byte)func;
                bufPar._wBuffer[2] = (byte)(Addr >> 8);
                bufPar._wBuffer[3] = (byte)Addr;
                bufPar._wBuffer[4] = (byte)(Regs >> 8);
                bufPar._wBuffer[5] = (byte)Regs;
                bufPar._wLength = 6;

                // The CRC covers the first 6 bytes and is stored low byte first, unlike the data
                // fields.
                crc = CheckSumm.Crc16(bufPar._wBuffer, bufPar._wLength);
                bufPar._wBuffer[6] = (byte)(crc);
                bufPar._wBuffer[7] = (byte)(crc >> 8);
                bufPar._wLength += 2;
            }
            catch (Exception exc)
            {
                ExceptionEx.Informer(exc.Message);
                ilogger.AddMessage(ClassError.exception_error, 0, exc.Message);
                res = TypeError.logicerror_error;
            }
            return res;
        }
        /// <summary>
        /// функция формирует строку запроса записи регистров в массив байт - формат ModBus RTU
        /// ( функция 0х10)
        /// </summary>
        private static TypeError CreateModbus_10(byte netAddr, ushort AddrW, ushort RegsW,
            byte[] src, int srcoffset, Buffers bufPar, ILogger ilogger)
        {
            // Builds the frame as address, 0x10, start address, register count, a one-byte byte
            // count, the data, and then the CRC.
            int j;
            ushort crc;
            TypeError res;

            res = TypeError.no_error;
            try
            {
                bufPar._wLength = 0;

                bufPar._wBuffer[0] = (byte)netAddr;
                bufPar._wBuffer[1] = FUNCTION_10;
                bufPar._wBuffer[2] = (byte)(AddrW >> 8);
                bufPar._wBuffer[3] = (byte)AddrW;
                bufPar._wBuffer[4] = (byte)(RegsW >> 8);
                bufPar._wBuffer[5] = (byte)RegsW;
                // The byte count field is a single byte, so RegsW * 2 must not exceed 255. The
                // 123-register chunking in WriteModbus_10 keeps it within that.
                bufPar._wBuffer[6] = (byte)(RegsW * 2);
                bufPar._wLength = 7;

                // Swaps each pair of bytes. src holds every register low byte first, and the frame
                // sends it high byte first.
                for (j = 0; j < RegsW; j++)
                {
                    bufPar._wBuffer[bufPar._wLength] = src[srcoffset + (j * 2) + 1];
                    bufPar._wBuffer[bufPar._wLength + 1] = src[srcoffset + (j * 2)];
                    bufPar._wLength += 2;
                }
                // An index past the end of src or _wBuffer is caught below and reported as
                // logicerror_error.
                crc = CheckSumm.Crc16(bufPar._wBuffer, bufPar._wLength);
                bufPar._wBuffer[bufPar._wLength] = (byte)(crc);
                bufPar._wBuffer[bufPar._wLength + 1] = (byte)(crc >> 8);
                bufPar._wLength += 2;
            }
            catch (Exception exc)
            {
                ExceptionEx.Informer(exc.Message);
                ilogger.AddMessage(ClassError.exception_error, 0, exc.Message);
                res = TypeError.logicerror_error;
            }
            return res;
        }
        /// <summary>
        /// функция формирует строку запроса одновременной записи и чтения регистров  
        /// в массив байт - формат ModBus RTU (при использовании расширенного протокола ModBus)
        /// </summary>
        private static TypeError CreateModbus_48(byte netAddr, ushort AddrR, ushort RegsR,
            ushort AddrW, ushort RegsW, byte[] src, int srcoffset, Buffers bufPar, ref ushort transactionId, ILogger ilogger)
        {
            // Builds a 0x48 frame with a 14-byte header: address, function, read address, read
            // count, write address, write count, a two-byte write byte count, and the transaction
            // id. The header is followed by the write data and the CRC.
            int j;
            ushort crc;
            TypeError res;

            res = TypeError.no_error;
            // The id is incremented before the frame is built. Transaction rebuilds the frame on
            // every retry, so each attempt, retries included, carries a new id. The ushort value
            // wraps from 0xFFFF to 0.
            transactionId += 1;
            try
            {
                bufPar._wLength = 0;

                bufPar._wBuffer[0] = (byte)netAddr;
                bufPar._wBuffer[1] = (byte)FUNCTION_48;
                bufPar._wBuffer[2] = (byte)(AddrR >> 8);
                bufPar._wBuffer[3] = (byte)AddrR;
                bufPar._wBuffer[4] = (byte)(RegsR >> 8);
                bufPar._wBuffer[5] = (byte)RegsR;
                bufPar._wBuffer[6] = (byte)(AddrW >> 8);
                bufPar._wBuffer[7] = (byte)AddrW;
                bufPar._wBuffer[8] = (byte)(RegsW >> 8);
                bufPar._wBuffer[9] = (byte)RegsW;
                // Unlike 0x10, the byte count here is two bytes, high byte first.
                bufPar._wBuffer[10] = (byte)(((RegsW * 2) >> 8));
                bufPar._wBuffer[11] = (byte)(RegsW * 2);
                bufPar._wBuffer[12] = (byte)(transactionId >> 8);
                bufPar._wBuffer[13] = (byte)transactionId;
                bufPar._wLength = 14;

                // Uses the same byte swap as 0x10, because src registers are stored low byte
                // first.
                for (j = 0; j < RegsW; j++)
                {
                    bufPar._wBuffer[bufPar._wLength] = src[srcoffset + (j * 2) + 1];
                    bufPar._wBuffer[bufPar._wLength + 1] = src[srcoffset + (j * 2)];
                    bufPar._wLength += 2;
                }
                crc = CheckSumm.Crc16(bufPar._wBuffer, bufPar._wLength);
                bufPar._wBuffer[bufPar._wLength] = (byte)(crc);
                bufPar._wBuffer[bufPar._wLength + 1] = (byte)(crc >> 8);
                bufPar._wLength += 2;
            }
            catch (Exception exc)
            {
                ExceptionEx.Informer(exc.Message);
                ilogger.AddMessage(ClassError.exception_error, 0, exc.Message);
                res = TypeError.logicerror_error;
            }
            return res;
        }
        /// <summary>
        /// функция формирует строку запроса идентификатора файла и номера записи
        /// в массив байт - формат ModBus RTU (при использовании расширенного протокола ModBus).
        /// </summary>
        private static TypeError CreateModbus_14(byte netAddr, ushort fileno, ushort recno, ushort reclen, Buffers bufPar, ILogger ilogger)
        {
            // Builds a 12-byte frame from fixed values: address, 0x14, byte count 7, reference
            // type 6, file, record, length, CRC.
            ushort crc;
            TypeError res;

            res = TypeError.no_error;
            try
            {
                bufPar._wLength = 0;

                bufPar._wBuffer[0] = (byte)netAddr;
                bufPar._wBuffer[1] = (byte)FUNCTION_14;
                // 7 is the number of request bytes that follow, from the reference type through
                // the record length.
                bufPar._wBuffer[2] = 7;
                bufPar._wBuffer[3] = 6;
                bufPar._wBuffer[4] = (byte)(fileno >> 8);
                bufPar._wBuffer[5] = (byte)fileno;
                bufPar._wBuffer[6] = (byte)(recno >> 8);
                bufPar._wBuffer[7] = (byte)recno;
                bufPar._wBuffer[8] = (byte)(reclen >> 8);
                bufPar._wBuffer[9] = (byte)reclen;
                bufPar._wLength = 10;
                crc = CheckSumm.Crc16(bufPar._wBuffer, bufPar._wLength);
                bufPar._wBuffer[10] = (byte)(crc);
                bufPar._wBuffer[11] = (byte)(crc >> 8);
                bufPar._wLength += 2;
            }
            catch (Exception exc)
            {
                ExceptionEx.Informer(exc.Message);
                ilogger.AddMessage(ClassError.exception_error, 0, exc.Message);
                res = TypeError.logicerror_error;
            }
            return res;
        }
        /// <summary>
        /// функция выполняет транзакцию ModBus, анализируя коды функций 0х03, 0х04, 0х10, 0х14
        /// и расширенного протокола 0x48
        /// </summary>
        private static TypeError Transaction(ModbusProtocolParams par, ref byte errorcode, ModbusExtendErrors extErrors)
        {
            // Runs one Modbus transaction with retries, checks the reply, and copies any read data
            // into par.dest.
            int h;
            TypeError res;
            string serr = "";
            bool noError = false;

            res = TypeError.no_error;
            try
            {
                // The request is rebuilt inside the loop, so a retried 0x48 frame gets a fresh
                // transaction id. repeatCnt <= 0 sends nothing and returns no_error with dest
                // untouched.
                for (h = 0; h < par.repeatCnt; h++)
                {
                    switch (par.func)
                    {
                        case FUNCTION_03:
                        case FUNCTION_04:
                            if ((res = CreateModbus_03_04(par.netAddr, par.func,
                                par.AddrR, par.RegsR, par.bufPar, par.ilogger)) != TypeError.no_error)
                                return res;
                            break;
                        case FUNCTION_10:
                            if ((res = CreateModbus_10(par.netAddr, par.AddrW, par.RegsW,
                                par.src, par.srcoffset, par.bufPar, par.ilogger)) != TypeError.no_error)
                                return res;
                            break;
                        case FUNCTION_48:
                            if ((res = CreateModbus_48(par.netAddr, par.AddrR, par.RegsR,
                                par.AddrW, par.RegsW, par.src, par.srcoffset, par.bufPar, ref par.tp._transactionId,
                                par.ilogger)) != TypeError.no_error)
                                return res;
                            break;
                        case FUNCTION_14:
                            if ((res = CreateModbus_14(par.netAddr, par.Fileno, par.Recno, par.RegsR, par.bufPar, par.ilogger)) != TypeError.no_error)
                                return res;
                            break;
                        // An unknown function code fails before anything is sent and sets
                        // errorcode to error_modbus.
                        default:
                            par.ilogger.AddMessage(ClassError.protocol_error, 2, "Недопустимый код функции!");
                            res = TypeError.logicerror_error;
                            errorcode = error_modbus;
                            return res;
                    }

                    res = par.tp.Transaction(par.bufPar, par.repeatTimeout, par.protoType, ref serr);
                    switch (res)
                    {
                        // Only a timeout is retried. If every attempt times out, res stays
                        // timeout_error and the reply is not analysed.
                        case TypeError.timeout_error:
                            continue;
                        case TypeError.no_error:
                            // Setting h to repeatCnt ends the loop after this pass.
                            h = par.repeatCnt;
                            break;
                        case TypeError.logicerror_error:
                            return res;
                        default:
                            return res;
                    }
                } // repeat cnt
                // Reaching this point with no_error means the last transport call succeeded.
                if (res == TypeError.no_error)
                {
                    if ((res = ModbusProtocol.CommonAnalyse(par.protoType, par.bufPar, ref errorcode, par.ilogger, extErrors)) == TypeError.no_error)
                    {
                        switch (par.func)
                        {
                            case FUNCTION_03:
                            case FUNCTION_04:
                                if (par.RegsR <= 0)
                                    break;
                                // The 0x03/0x04 data starts after the address, function and byte
                                // count bytes, at offset 3.
                                Array.Copy(par.bufPar._rBuffer, 3, par.dest, par.destoffset, par.RegsR * 2);
                                noError = true;
                                break;
                            case FUNCTION_48:
                                if (par.RegsR <= 0)
                                    break;
                                // The 0x48 read data starts at offset 6, after the 6-byte reply
                                // header.
                                Array.Copy(par.bufPar._rBuffer, 6, par.dest, par.destoffset, par.RegsR * 2);
                                noError = true;
                                break;
                            case FUNCTION_14:
                                if (par.RegsR <= 0)
                                    break;
                                // The 0x14 record data starts at offset 5.
                                Array.Copy(par.bufPar._rBuffer, 5, par.dest, par.destoffset, par.RegsR * 2);
                                noError = true;
                                break;
                            // A write reply carries no data, so nothing is copied and no bytes are
                            // swapped.
                            case FUNCTION_10:
                                break;
                            default:
                                par.ilogger.AddMessage(ClassError.protocol_error, 2, "Недопустимый код функции!");
                                res = TypeError.logicerror_error;
                                errorcode = error_modbus;
                                break;
                        }
                        // Swaps every copied register to low byte first, the same layout that the
                        // write functions expect in src.
                        if (noError == true)
                        {
                            for (h = 0; h < par.RegsR; h++)
                            {
                                byte b = par.dest[par.destoffset + h * 2];
                                par.dest[par.destoffset + h * 2] = par.dest[par.destoffset + h * 2 + 1];
                                par.dest[par.destoffset + h * 2 + 1] = b;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionEx.Informer(ex.Message);
                serr = ex.Message;
                res = TypeError.logicerror_error;
            }
            return res;
        }
        /// <summary>
        /// функция обработки ответа от внешнего устройства 
        /// </summary>
        private static TypeError CommonAnalyse(ConnectionParams.ProtoType protoType,
            Buffers bufPar, ref byte errorcode, ILogger ilogger, ModbusExtendErrors extErrors)
        {
            // Checks a reply that already arrived. It returns no_error only when the reply is not
            // an exception, the function matches the request, and the length is the expected one.
            // Otherwise it sets errorcode where it can.
            string serr = "";
            ushort size = 0;

            // errorcode is reset so that a reply that passes leaves 0 behind.
            errorcode = 0;
            // The high bit of the function byte marks an exception reply. Every exception reply
            // returns logicerror_error, even when the code is 0 and nothing is logged.
            if ((bufPar._rBuffer[1] & 0x80) != 0)
            {
                if ((bufPar._rBuffer[1] & 0x7F) != FUNCTION_48)
                {
                    errorcode = bufPar._rBuffer[2];
                }
                else
                {
                    // In a 0x48 exception reply a nonzero byte 2 is the error. When byte 2 is 0,
                    // byte 3 carries the code instead.
                    if (bufPar._rBuffer[2] != no_error)
                    {
                        errorcode = bufPar._rBuffer[2];
                    }
                    else
                    {
                        errorcode = bufPar._rBuffer[3];
                    }
                }
                switch (errorcode)
                {
                    case illegal_function:
                        serr = "Недопустимая функция ModBus!";
                        break;
                    case illegal_data_address:
                        serr = "Недопустимый адрес в запросе!";
                        break;
                    case illegal_data_value:
                        serr = "Недопустимые значения в поле данных запроса!";
                        break;
                    case slave_device_failure:
                        serr = "Устройство не может выполнить операцию!";
                        break;
                    case acknowledge:
                        serr = "Устройство уведомило о том, что запрос обработан, но выполнение займет длительное время!";
                        break;
                    case slave_device_busy:
                        serr = "Запрос не может быть обработан сейчас, повторите запрос позднее!";
                        break;
                    case memory_parity_error:
                        serr = "Обнаружена ошибка четности при чтении памяти!";
                        break;
                    case no_error:
                        break;
                    // Codes outside the standard set are looked up in extErrors. The first
                    // matching entry wins, and an unknown code gets a generic message that
                    // includes its number.
                    default:
                        {
                            int h1;
                            for (h1 = 0; h1 < extErrors.Count; h1++)
                            {
                                if (extErrors.GetCode(h1) == errorcode)
                                {
                                    serr = extErrors.GetStr(h1);
                                    break;
                                }
                            }
                            // для кодов возвращаемой ошибки не перечислимых не найдено
                            // такого кода - сами посоздавали
                            if (serr == "")
                                serr = string.Format("Устройство вернуло необрабатываемый код ошибки (код {0})!", errorcode);
                        }
                        break;
                }
                if (serr != "")
                    ilogger.AddMessage(ClassError.protocol_error, 2, serr);
                return TypeError.logicerror_error;
            }
            // The expected length is computed from the request in _wBuffer, not from the reply.
            switch (bufPar._rBuffer[1])
            {
                case FUNCTION_03:
                case FUNCTION_04:
                    // Expected length is the requested register count * 2 + 5, for address,
                    // function, byte count and the two-byte CRC. For 125 registers that is 255
                    // bytes.
                    size = (ushort)((bufPar._wBuffer[4] << 8) | (bufPar._wBuffer[5]));
                    size *= 2;
                    size += 5;
                    break;
                case FUNCTION_10:
                    // A 0x10 reply is always 8 bytes, and its echoed start address and register
                    // count must match the request.
                    size = 8;
                    if (bufPar._rBuffer[2] != bufPar._wBuffer[2] || bufPar._rBuffer[3] != bufPar._wBuffer[3]
                            || bufPar._rBuffer[4] != bufPar._wBuffer[4] || bufPar._rBuffer[5] != bufPar._wBuffer[5])
                    {
                        ilogger.AddMessage(ClassError.protocol_error, 2, "Неправильный формат ответа для функции 0x10!");

                        errorcode = error_modbus;
                        return TypeError.logicerror_error;
                    }
                    break;
                case FUNCTION_48:
                    // Expected length is the read register count * 2 + 6 header bytes + 2 CRC
                    // bytes. For 146 registers that is 300 bytes.
                    size = (ushort)((bufPar._wBuffer[4] << 8) | (bufPar._wBuffer[5]));
                    size *= 2;
                    size += 6; //zbyte+fcode+mbsz.H+mbsz.L+tidZL+tidZH
                    size += 2;
                    break;
                // 0x14 gets no expected length and is exempt from the length check below.
                case FUNCTION_14:
                    break;
                default:
                    ilogger.AddMessage(ClassError.protocol_error, 2, "Необрабатываемый код функции при анализе ответа!");

                    errorcode = error_modbus;
                    return TypeError.logicerror_error;
            }
            // This runs after the length switch, so a reply whose function is not listed above
            // fails there first, with a different message.
            if (bufPar._rBuffer[1] != bufPar._wBuffer[1])
            {
                ilogger.AddMessage(ClassError.protocol_error, 2, "Неправильный код функции в ответе!");

                errorcode = error_modbus;
                return TypeError.logicerror_error;
            }
            // The expected length is reduced by 1 for ASCII and by 2 for TCP, so that it matches
            // the _rLength the transport reports for those framings.
            if (protoType == ConnectionParams.ProtoType._modbusascii)
            {
                size -= 1;
            }
            else if (protoType == ConnectionParams.ProtoType._modbustcp)
            {
                size -= 2;
            }
            if (size != bufPar._rLength && bufPar._rBuffer[1] != FUNCTION_14)
            {
                serr = string.Format("Принято неверное количество байт данных (принято {0}, ожидалось {1})!", bufPar._rLength, size);
                ilogger.AddMessage(ClassError.protocol_error, 2, serr);

                errorcode = error_modbus;
                return TypeError.logicerror_error;
            }
            return TypeError.no_error;
        }

        /// <summary>
        /// Turns an errorcode left by a failed transaction into text. 0 means no device code was
        /// received and gives a generic Modbus error.
        /// </summary>
        public static string MakeStrProtocolError(byte errorcode, ModbusExtendErrors extErrors)
        {
            var serr = "";
            switch (errorcode)
            {
                case 0:
                    serr = "Ошибка ModBus!";
                    break;
                case illegal_function:
                    serr = "Недопустимая функция ModBus!";
                    break;
                case illegal_data_address:
                    serr = "Недопустимый адрес в запросе!";
                    break;
                case illegal_data_value:
                    serr = "Недопустимые значения в поле данных запроса!";
                    break;
                case slave_device_failure:
                    serr = "Устройство не может выполнить операцию!";
                    break;
                case acknowledge:
                    serr = "Устройство уведомило о том, что запрос обработан, но выполнение займет длительное время!";
                    break;
                case slave_device_busy:
                    serr = "Запрос не может быть обработан сейчас, повторите запрос позднее!";
                    break;
                case memory_parity_error:
                    serr = "Обнаружена ошибка четности при чтении памяти!";
                    break;
                // Uses the same extErrors lookup and fallback text as CommonAnalyse.
                default:
                    {
                        int h1;
                        for (h1 = 0; h1 < extErrors.Count; h1++)
                        {
                            if (extErrors.GetCode(h1) == errorcode)
                            {
                                serr = extErrors.GetStr(h1);
                                break;
                            }
                        }
                        // для кодов возвращаемой ошибки не перечислимых не найдено
                        // такого кода - сами посоздавали
                        if (serr == "")
                            serr = $"Устройство вернуло необрабатываемый код ошибки (код {errorcode})!";
                    }
                    break;
            }
            return serr;
        }
    }
}
