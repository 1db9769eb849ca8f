/*
 * Connects an OPC server to one instrument over Modbus, reads its data blocks and archives, and
 * serves item values, direct reads and history requests. GetConnect reads the version, settings
 * and current blocks, checks the device type and, when the serial number changes, scans the
 * archive files. After that, WorkLoop runs one pass of device work at a time: queued writes, then
 * direct reads, then archive reads, then polling of subscribed data types. OPC callbacks such as
 * Read, Advise, HistoryRead, Cancel and OnChange only queue ClientCommand objects or set flags in
 * _itemEvents under _sync; the work loop marks commands ready, and OnTimer answers them through
 * ControlClientCommands. Items are parsed from their kind strings into a type, subtype and index,
 * which choose a field of the cached blocks or of archive records; event records are rendered as
 * text by MakeStrEvent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using InSAT.MasterOpc.Common;
using InSAT.OPC;
using System.Windows.Forms;

using LanvoTia;
using CommonNamespace;

namespace PeltaTo
{
	/// <summary>
	/// Прибор АДИ
	/// </summary>
	internal class Device_ADI : BasicDevice, IArchiveDevice
	{
        #region Параметры
        /// <summary>
        /// All-ones start value differs from any serial read so far; together with _connectionCnt
        /// it decides whether descriptors must be re-read.
        /// </summary>
        private uint _lastserial = 0xFFFFFFFF;
        /// <summary>
        /// Device-specific Modbus exception codes, also registered with their texts in the
        /// constructor.
        /// </summary>
        public enum ModbusExtError : int
        {
            readonly_modbus = 0x80,
            access_denied_modbus = 0x81,
            toomanyregs_denied_modbus = 0x82,
        }

        /// <summary>
        /// Standard COM failure code returned to OPC clients for failed commands.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);

        /// <summary>
        /// Defaults for the link settings. They stay in force unless a Connection item's options
        /// override them in GetConnectionProperties, and every ModbusProtocol call below passes
        /// them unchanged.
        /// </summary>
        public ConnectionParams.ProtoType _protoType = ConnectionParams.ProtoType._modbusascii;
        public byte _netAddr = 240;
        public int _repeatCnt = 5;
        public int _repeatTout = 3000;

        /// <summary>
        /// Shared receive buffer for file descriptor and archive record reads. ReadFileDescriptor
        /// decodes it immediately, and BufferArch hands it to the archive readers, so its contents
        /// hold only until the next ReadModbus_14 call.
        /// </summary>
        private byte[] _bufferr = new byte[1024];
        private byte[] _bufferw = new byte[1024];

        /// <summary>
        /// Register start addresses of the device's data blocks. The read methods pass
        /// ADDR_VERSION, ADDR_TUNES, ADDR_KALIBR, ADDR_CURRENT and ADDR_NALADKA to function 0x03,
        /// and each block's register count comes from the Size of the object being filled.
        /// </summary>
        private const ushort ADDR_DUMMY = 0;
        private const ushort ADDR_VERSION = 0;
        private const ushort ADDR_SERVICE_CMD = 32;
        private const ushort ADDR_TUNES = 64;
        private const ushort ADDR_KALIBR = 256;
        private const ushort ADDR_CURRENT = 320;
        private const ushort ADDR_SERVCENTER = 448;
        private const ushort ADDR_MANUFACTURE = 512;
        private const ushort ADDR_AUTH = 576;
        private const ushort ADDR_NALADKA = 619;
        private const ushort ADDR_CLOCK_COMPENSATION = 450;

        /// <summary>
        /// Text that GetStrBaudRate, GetStrDIType, GetStrDILevel and GetStrDOMode return for codes
        /// outside their tables. It then appears in the old or new value column of an event line.
        /// </summary>
        public const string STR_UNKNOWN_VALUE = "unknown value";
        
        /// <summary>
        /// One synchronous cache for each periodic archive and one asynchronous cache for events.
        /// ReadFileDescriptors attaches every file reader of a kind to the same cache object, so
        /// all files of one archive type fill a single cache.
        /// </summary>
        private ArchiveCash _hourArchiveCash = new ArchiveCash();
        private ArchiveCash _dailyArchiveCash = new ArchiveCash();
        private ArchiveCash _monthArchiveCash = new ArchiveCash();
        private ArchiveAsyncCash _eventsArchiveCash = new ArchiveAsyncCash();

        /// <summary>
        /// Descriptors found by the last ReadFileDescriptors scan. The list is cleared at the start
        /// of each scan and rebuilt from the device.
        /// </summary>
        private List<FileDescriptor> _fileDescriptors = new List<FileDescriptor>();

        /// <summary>
        /// Guards the item lists, the per-type command arrays, command flags and _itemEvents, which
        /// are touched both by the OPC callbacks and by the work loop. The device transfers in this
        /// class run with the lock released.
        /// </summary>
        private object _sync = new object();

        /// <summary>
        /// Label at the start of the Common Name value built in GetOpcValue_Common.
        /// </summary>
        public const string _TargetDevice = "АДИ";

        /// <summary>
        /// Count of successful GetConnect calls. While it is zero, the next connect always scans
        /// the archive files.
        /// </summary>
        private int _connectionCnt = 0;
        /// <summary>
        /// One ArchiveReader per archive type, created in the constructor. The objects live as long
        /// as the device, and only their Readers lists are rebuilt by ReadFileDescriptors.
        /// </summary>
        private ArchiveReader _hourReader;
        private ArchiveReader _dailyReader;
        private ArchiveReader _monthReader;
        private ArchiveReader _eventsReader;

        /// <summary>
        /// Holds the four reader groups in the order hour, daily, month, events.
        /// ExecuteHDAReadCommands walks this list in that order, so the order decides which busy
        /// reader gets the single record read of a loop.
        /// </summary>
        private List<ArchiveReader> _readers = new List<ArchiveReader>();
        private TimeSpan _readerUpdatePeriod = new TimeSpan(0, 0, 5);

        /// <summary>
        /// _currentItems is scanned by GetSubscribeProperties to build the polling rates. Archive
        /// items go to _archiveItems instead and never affect polling.
        /// </summary>
        private ArrayList _currentItems = new ArrayList();
        private ArrayList _archiveItems = new ArrayList();

        private TimeSpan _minSubscribeInterval = new TimeSpan(0, 0, 5);

        /// <summary>
        /// Flags shared by callbacks and the work loop. The change, add and remove flags trigger a
        /// subscription recount, and the two archive command flags tell the reader groups that a
        /// history request or cancel has arrived.
        /// </summary>
        private ItemEvents _itemEvents = new ItemEvents();

        /// <summary>
        /// Pending commands indexed by the item's data type cast to int, so each array has one slot
        /// per Type value below Size, filled in the constructor. A command also sits in its item's
        /// own _clientCmd list, which ControlClientCommands uses to answer it.
        /// </summary>
        private ClientCommandArray[] _cmdArray_Read = new ClientCommandArray[(int)Device_ADI_ItemData.Type.Size];
        private ClientCommandArray[] _cmdArray_Write = new ClientCommandArray[(int)Device_ADI_ItemData.Type.Size];
        private ClientCommandArray[] _cmdArray_HistoryRead = new ClientCommandArray[(int)Device_ADI_ItemData.Type.Size];
        private ClientCommandArray[] _cmdArray_HistoryReadAsync = new ClientCommandArray[(int)Device_ADI_ItemData.Type.Size];

        /// <summary>
        /// Polling state for each data type: the shortest interval, the number of subscribers and
        /// the time of the last read. One entry per Type value is created in the constructor.
        /// </summary>
        private SubscribeProperties[] _subscribeProperties;

        /// <summary>
        /// Set true only at the end of a successful GetConnect. The Connection item reports this
        /// flag combined with the channel state.
        /// </summary>
        private bool _connection = false;

        /// <summary>
        /// Extra exception texts passed to every Modbus call, so MakeStrProtocolError can name the
        /// device-specific codes.
        /// </summary>
        private ModbusExtendErrors _extErrors = new ModbusExtendErrors();

        /// <summary>
        /// Parameter table that MakeStrEvent uses to turn a written register address into a
        /// parameter name and to choose a value formatter.
        /// </summary>
        private TParamDescriptADIArray _addreses;

        /// <summary>
        /// Last decoded data blocks. The GetOpcValue_* methods read their fields, so every item
        /// shows values from the most recent read of its block.
        /// </summary>
        private DeviceVersion _version;
        private Tunes _tunes;
        private Kalibr _kalibr;
        private Current _current;
        private Naladka _naladka;
		#endregion

		#region методы интерфейса IDevice
        /// <summary>
        /// Reads the version, settings and current blocks in that order and stops at the first
        /// failure, returning that error without setting _connection. The version read comes first
        /// because it also rejects a device of another type before anything else is read.
        /// </summary>
        public override TypeError GetConnect()
		{
            TypeError result = TypeError.no_error;

            int ir, j;

            _driver.Services.Logger.AddMessage("Чтение информации о приборе");

            if ((result = ReadVersion(_version)) != TypeError.no_error)
                return result;
            if ((result = ReadTunes(_tunes)) != TypeError.no_error)
                return result;
            if ((result = ReadCurrent(_current)) != TypeError.no_error)
                return result;
            // File descriptors are re-read on the first connect and whenever the serial number
            // differs from the last connected device, so archives from another instrument at the
            // same address are not mixed in. On reconnect to the same device only the read
            // timestamps are reset, which forces the readers to refresh descriptors lazily.
            if ((_connectionCnt == 0) || ((_connectionCnt > 0) && (_lastserial != _version._SerialNumVar)))
            {
                // If the descriptor scan fails, the method returns before _lastserial and
                // _connectionCnt change, so the next connect repeats the full scan.
                if ((result = ReadFileDescriptors()) != TypeError.no_error)
                    return result;
            }
            else
            {
                for (ir = 0; ir < _readers.Count; ir++)
                    for (j = 0; j < _readers[ir].Readers.Count; j++)
                        _readers[ir].Readers[j].LastReadDescrTime = new System.DateTime(0);
                result = TypeError.no_error;
            }
            // The serial is stored only after a successful read chain, so a failed connect leaves
            // the previous serial for the next comparison.
            _lastserial = _version._SerialNumVar;
            _connectionCnt++;
            _connection = true;
            return result;
        }

        /// <summary>
        /// Runs one pass of device work: client commands first, then subscription polling. Polling
        /// is skipped when command handling fails.
        /// </summary>
        public override TypeError WorkLoop()
        {
            TypeError res = TypeError.logicerror_error;
            try
            {
                // Обработать текущие клиентские команды
                if ((res = ExecuteClientCommands()) != TypeError.no_error)
                {
                    // Any error from command handling or subscription marks the device
                    // disconnected, which makes GetOpcValue report values with bad quality until
                    // the next GetConnect.
                    _connection = false;
                    return res;
                }
                //обработать подписку
                if ((res = GetSubscribeValues()) != TypeError.no_error)
                {
                    _connection = false;
                    return res;
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and sent to the channel, but _connection is not cleared.
                // The method returns the status of the last step that finished, which is
                // logicerror_error if command handling itself threw.
                ExceptionEx.Informer(ex.Message);
                _transmitChanel.AddMessage(CommonNamespace.ClassError.exception_error, 0, ex.Message);
            }
            return res;
        }
		#endregion

		#region Работа с данными

        /// <summary>
        /// Recomputes the polling interval and subscriber count for each data type from the current
        /// items.
        /// </summary>
        private void GetSubscribeProperties()
        {
            try
            {
                int i, j;
                ItemProperties_ADI iAttr;

                lock (_sync)
                {
                    // Subscription rates are recalculated only after an item change, add or
                    // remove, instead of on every loop.
                    if (_itemEvents._onChangeEvent || _itemEvents._onAddChildEvent || _itemEvents._onRemoveChildEvent)
                    {
                        _itemEvents._onChangeEvent = false;
                        _itemEvents._onAddChildEvent = false;
                        _itemEvents._onRemoveChildEvent = false;
                        // Every type is reset before the recount, so a type whose last subscriber
                        // was removed ends with a count of zero and is no longer polled.
                        for (i = 0; i < _subscribeProperties.Length; i++)
                        {
                            _subscribeProperties[i]._interval = TimeSpan.Zero;
                            _subscribeProperties[i]._subscribercnt = 0;
                        }
                        for (j = 0; j < _currentItems.Count; j++)
                        {
                            iAttr = (ItemProperties_ADI)((DriverItem)_currentItems[j])._iAttr;
                            // A Connection item is subscribable by default and counts here.
                            // Polling its type does no transfer, because ReadCurrentValues returns
                            // no_error for it at once.
                            i = (int)iAttr._data._type;
                            // Archive items are never in _currentItems, and items with update
                            // period zero or marked non-subscribable do not count as subscribers.
                            if ((i < _subscribeProperties.Length) &&
                                (iAttr._item._updatePeriod != TimeSpan.Zero) &&
                                (iAttr._issubscribeable))
                            {
                                // For each data type the shortest update period among its
                                // subscribed items wins; the first subscriber sets the period
                                // unconditionally.
                                if ((_subscribeProperties[i]._subscribercnt == 0) ||
                                    (iAttr._item._updatePeriod < _subscribeProperties[i]._interval))
                                {
                                    // Example: Current items with periods 10 s, 5 s and 0 give a
                                    // count of 2 and an interval of 5 s; the item with period 0
                                    // fails the condition above.
                                    _subscribeProperties[i]._interval = iAttr._item._updatePeriod;
                                }
                                _subscribeProperties[i]._subscribercnt += 1;
                            }
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                // The exception is not returned. GetSubscribeValues goes on with the counts as
                // they stand.
                ExceptionEx.Informer(ex.Message);
                _transmitChanel.AddMessage(CommonNamespace.ClassError.exception_error, 0, ex.Message);
            }
        }

        /// <summary>
        /// Polls each data type whose subscribers exist and whose interval has passed since its
        /// last read.
        /// </summary>
        private TypeError GetSubscribeValues()
        {
            int i;
            TypeError res = TypeError.no_error;

            // The recount runs first, so items added since the last loop are polled in this same
            // pass.
            GetSubscribeProperties();

            for (i = 0; i < _subscribeProperties.Length; i++)
            {
                // _lastupdate starts at its default, so a newly subscribed type is read on the
                // first pass.
                if ((_subscribeProperties[i]._subscribercnt != 0) &&
                    ((System.DateTime.Now - _subscribeProperties[i]._lastupdate) >= _subscribeProperties[i]._interval))
                {
                    // Example: with a 5 s interval and a last read at 12:00:00, the check at
                    // 12:00:04 skips the type and the check at 12:00:05 reads it.
                    res = ReadCurrentValues((Device_ADI_ItemData.Type)i);
                    // On a read error the loop stops and _lastupdate is left unchanged, so that
                    // type is retried on the next loop.
                    if (res != TypeError.no_error)
                        break;
                    // The time is taken after the read returns, so the interval is measured from
                    // the end of one read to the next check.
                    _subscribeProperties[i]._lastupdate = System.DateTime.Now;
                }
            }
            return res;
        }

        /// <summary>
        /// Reads one data block from the device; the connection and archive types need no transfer.
        /// </summary>
        private TypeError ReadCurrentValues(Device_ADI_ItemData.Type type)
        {
            // The start value is overwritten in every handled case. Unknown types throw instead of
            // returning it.
            TypeError result = TypeError.logicerror_error;

            switch (type)
            {
                //Условное подключение
                case Device_ADI_ItemData.Type.Connection:
                // Archive types are served by the reader groups in ExecuteHDAReadCommands, so
                // polling or a direct read of them succeeds without touching the device.
                case Device_ADI_ItemData.Type.ArchSyncHour:
                case Device_ADI_ItemData.Type.ArchSyncDaily:
                case Device_ADI_ItemData.Type.ArchSyncMonth:
                case Device_ADI_ItemData.Type.ArchAsyncEvents:
                    result = TypeError.no_error;
                    break;

                // Common items cause the whole version block to be read again. This repeats the
                // device type check in ReadVersion, so a different device at this address fails
                // here.
                case Device_ADI_ItemData.Type.Common:
                    if ((result = ReadVersion(_version)) != TypeError.no_error)
                        break;
                    break;

                // A single block read refreshes every field that Current items map to.
                case Device_ADI_ItemData.Type.Current:
                    if ((result = ReadCurrent(_current)) != TypeError.no_error)
                        break;
                    break;

                // Common and Tunes items are marked non-subscribable by their parsers, so these
                // two blocks are read again only by GetConnect and by direct client reads.
                case Device_ADI_ItemData.Type.Tunes:
                    if ((result = ReadTunes(_tunes)) != TypeError.no_error)
                        break;
                    break;

                default:
                    // Reached for the Size marker or any type without a case here. The exception
                    // travels up to the catch in WorkLoop.
                    throw new ExceptionEx(string.Format("Device_ADI::ReadCurrentValues Необрабатываемый тип данных для чтения {0}", type.ToString()), _driver.Services);
            }
            return result;
        }

        /// <summary>
        /// The steps run as write, direct read, history, and the first error ends the pass with
        /// that error. ExecuteDAWriteCommands returns no_error on every path, so only the read and
        /// history steps can stop the pass.
        /// </summary>
        private TypeError ExecuteClientCommands()
        {
            TypeError res = TypeError.no_error;

            // Выполнить команды записи
            if ((res = ExecuteDAWriteCommands()) != TypeError.no_error)
                return res;

            // Выполнить команды чтения
            if ((res = ExecuteDAReadCommands()) != TypeError.no_error)
                return res;

            // Выполнить команды чтения истории
            if ((res = ExecuteHDAReadCommands()) != TypeError.no_error)
                return res;

            return res;
        }

        /// <summary>
        /// Serves pending direct read commands with one device read per data type.
        /// </summary>
        private TypeError ExecuteDAReadCommands()
        {
            int i, j;
            int res, cnt = 0;
            TypeError result = TypeError.no_error;
            ClientCommand command = null;

            for (i = 0; i < (int)Device_ADI_ItemData.Type.Size; i++)
            {
                lock (_sync)
                {
                    cnt = _cmdArray_Read[i].GetCount();
                    if (cnt > 0)
                    {
                        // cnt starts at the total count and drops for cancelled or answered
                        // commands, so a device read happens only when at least one command still
                        // waits.
                        for (j = 0; j < _cmdArray_Read[i].GetCount(); j++)
                        {
                            command = _cmdArray_Read[i].GetAt(j);
                            if (command._iscancelled)
                                cnt--;
                            else if (command._isready)
                                cnt--;
                        }
                    }
                }
                // The lock is released before the transfer, so callbacks can keep queueing
                // commands. Commands added meanwhile are also answered below, because the second
                // scan marks every command that is neither cancelled nor ready.
                if (cnt > 0)
                {
                    result = ReadCurrentValues((Device_ADI_ItemData.Type)i);
                    // The client sees only success (0) or E_FAIL; the driver's TypeError detail is
                    // not passed on.
                    res = (result == TypeError.no_error)? 0: E_FAIL;
                    // A direct read refreshes the data for all subscribers, so the subscription
                    // timer for this type is restarted to avoid an immediate second read.
                    _subscribeProperties[i]._lastupdate = System.DateTime.Now;
                    lock (_sync)
                    {
                        // Every pending command of this type gets the same result from the single
                        // device read.
                        for (j = 0; j < _cmdArray_Read[i].GetCount(); j++)
                        {
                            command = _cmdArray_Read[i].GetAt(j);
                            if (!command._iscancelled && !command._isready)
                            {
                                command._resultcode = res;
                                command._isready = true;
                            }
                        }
                    }
                    // A failed read still marks its commands ready with E_FAIL before the error is
                    // returned, so those clients are answered even though WorkLoop then drops the
                    // connection.
                    if (result != TypeError.no_error)
                        return result;
                }
            }
            return result;
        }

        /// <summary>
        /// Runs at most one write command per call. The search covers the types in ascending order
        /// and stops at the first type that holds a pending command.
        /// </summary>
        private TypeError ExecuteDAWriteCommands()
        {
            int i, j;
            int res = E_FAIL;
            int type = -1;
            TypeError result = TypeError.no_error;
            ClientCommand command = null;

            for (i = 0; i < (int)Device_ADI_ItemData.Type.Size; i++)
            {
                lock (_sync)
                {
                    // Only the first pending, non-cancelled write command across all types is
                    // executed per call, so writes go out one per loop.
                    if (_cmdArray_Write[i].GetCount() > 0)
                    {
                        for (j = 0; j < _cmdArray_Write[i].GetCount(); j++)
                        {
                            command = _cmdArray_Write[i].GetAt(j);
                            if (command._iscancelled)
                                command = null;
                            else if (command._isready)
                                command = null;
                            else
                            {
                                type = i;
                                break;
                            }
                        }
                    }
                }
                // Here command is null unless the inner loop broke on a pending entry. Every
                // cancelled or ready entry resets it to null, and an empty array keeps the null
                // left by the previous type.
                if (command != null) break;
            }
            if (command != null)
            {
                // The write runs with the lock released, and its outcome is stored under the lock.
                // ControlClientCommands later answers the client from _resultcode.
                if (WriteCmd(command, type) == TypeError.no_error)
                    res = 0;
                else
                    res = E_FAIL;
                lock (_sync)
                {
                    command._resultcode = res;
                    command._isready = true;
                }
            }
            // result is never changed from no_error, so a failed write does not stop the work
            // loop. It reaches the client only as E_FAIL.
            return result;
        }

        private TypeError WriteCmd(ClientCommand cmd, int type)
        {
            return TypeError.logicerror_error;
        }

        /// <summary>
        /// Чтение версии из прибора
        /// </summary>
        /// <returns>false - ошибка</returns>
        public TypeError ReadVersion(DeviceVersion version)
        {
            byte errorcode = 0;
            TypeError result = TypeError.logicerror_error;
            // A new buffer per call holds exactly Size bytes, which FromBuffer parses from offset
            // 0.
            byte[] buffer = new byte[version.Size]; 

            // The ReadModbus_03_04 arguments are: the channel's protocol object, the framing type,
            // _repeatTout and _repeatCnt, the channel work buffer, the slave address, function
            // 0x03 (read holding registers), the start register, the register count, the
            // destination buffer, the exception code out-parameter, the channel and the extra
            // error table.
            _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, "Чтение информации о приборе...");

            // Register count is half the structure size in bytes, since each holding register is
            // 16 bits; Size is therefore expected to be even.
            if ((result = ModbusProtocol.ReadModbus_03_04(
                _transmitChanel._worker._transmitProtocol,
                _protoType,
                _repeatTout,
                _repeatCnt,
                _transmitChanel._worker._buf,
                _netAddr,
                0x03,
                ADDR_VERSION,
                (ushort)(version.Size / 2),
                buffer,
                ref errorcode,
                _transmitChanel, _extErrors)) == TypeError.no_error)
            {
                // FromBuffer must consume exactly Size bytes; a shorter parse is only logged and
                // the method still returns no_error.
                if (version.FromBuffer(buffer, 0, _transmitChanel) == version.Size)
                {
                    _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, "Успешно...");
                    // The identity read also verifies the device type code; another device at this
                    // address is rejected with a logic error after its version data was already
                    // stored.
                    if (version._DeviceType != 0x1705)
                    {
                        _transmitChanel.AddMessage(ClassError.infomessage_error, 0, "Подключенное устройство не является устройством заданного типа!");
                        return TypeError.logicerror_error;
                    }
                }
                else
                    _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, string.Format("Ошибка при чтении версии ({0} - ted length)", version.GetType()));
            }
            else if (result == TypeError.logicerror_error)
                _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, ModbusProtocol.MakeStrProtocolError(errorcode, _extErrors));
            
            // Only a logicerror_error result turns errorcode into text through
            // MakeStrProtocolError. Other failures, such as timeouts, are returned with no message
            // here. The return value is the transfer status, except for the device type mismatch
            // above.
            return result;
        }

        /// <summary>
        /// Чтение настроек
        /// </summary>
        /// <returns>false - ошибка</returns>
        public TypeError ReadTunes(Tunes tunes)
        {
            // Follows the same request, parse and logging steps as ReadVersion on the settings
            // block at ADDR_TUNES, without a device type check.
            byte errorcode = 0;
            TypeError result = TypeError.logicerror_error;
            byte[] buffer = new byte[tunes.Size];

            _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, "Чтение настроек...");

            if ((result = ModbusProtocol.ReadModbus_03_04(
                _transmitChanel._worker._transmitProtocol,
                _protoType,
                _repeatTout,
                _repeatCnt,
                _transmitChanel._worker._buf,
                _netAddr,
                0x03,
                ADDR_TUNES,
                (ushort)(tunes.Size / 2),
                buffer,
                ref errorcode,
                _transmitChanel, _extErrors)) == TypeError.no_error) 
            {
                // A length mismatch is logged, but the method still returns no_error, and the
                // tunes object keeps whatever FromBuffer stored.
                if (tunes.FromBuffer(buffer, 0, _transmitChanel) == tunes.Size)
                    _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, "Успешно...");
                else
                    _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, string.Format("Ошибка при чтении настроек ({0} - unexpected length)", tunes.GetType()));
            }
            else if (result == TypeError.logicerror_error)
                _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, ModbusProtocol.MakeStrProtocolError(errorcode, _extErrors));
            
            return result;
        }

        /// <summary>
        /// Чтение калибровочных коэффициентов
        /// </summary>
        /// <returns>false - ошибка</returns>
        public TypeError ReadKalibr(Kalibr kalibr)
        {
            // Reads the block at ADDR_KALIBR into the given object, with the same request, length
            // check and logging as ReadTunes.
            byte errorcode = 0;
            TypeError result = TypeError.logicerror_error;
            byte[] buffer = new byte[kalibr.Size];

            _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, "Чтение калибровок...");

            if ((result = ModbusProtocol.ReadModbus_03_04(
                _transmitChanel._worker._transmitProtocol,
                _protoType,
                _repeatTout,
                _repeatCnt,
                _transmitChanel._worker._buf,
                _netAddr,
                0x03,
                ADDR_KALIBR,
                (ushort)(kalibr.Size / 2),
                buffer,
                ref errorcode,
                _transmitChanel, _extErrors)) == TypeError.no_error)
            {
                if (kalibr.FromBuffer(buffer, 0, _transmitChanel) == kalibr.Size)
                    _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, "Успешно...");
                else
                    _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, string.Format("Ошибка при чтении калибровок ({0} - ted length)", kalibr.GetType()));
            }
            else if (result == TypeError.logicerror_error)
                _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, ModbusProtocol.MakeStrProtocolError(errorcode, _extErrors));

            return result;
        }

        /// <summary>
        /// Чтение Текущих
        /// </summary>
        /// <returns>false - ошибка</returns>
        public TypeError ReadCurrent(Current current)
        {
            // Reads the block at ADDR_CURRENT. GetConnect and ReadCurrentValues pass _current, so
            // this refreshes the fields that GetOpcValue_Current returns.
            byte errorcode = 0;
            TypeError result = TypeError.logicerror_error;
            byte[] buffer = new byte[current.Size];

            _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, "Чтение текущих...");

            if ((result = ModbusProtocol.ReadModbus_03_04(
                _transmitChanel._worker._transmitProtocol,
                _protoType,
                _repeatTout,
                _repeatCnt,
                _transmitChanel._worker._buf,
                _netAddr,
                0x03,
                ADDR_CURRENT,
                (ushort)(current.Size / 2),
                buffer,
                ref errorcode,
                _transmitChanel, _extErrors)) == TypeError.no_error)
            {
                if (current.FromBuffer(buffer, 0, _transmitChanel) == current.Size)
                    _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, "Успешно...");
                else
                    _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, string.Format("Ошибка при чтении текущих ({0} - ted length)", current.GetType()));
            }
            else if (result == TypeError.logicerror_error)
                _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, ModbusProtocol.MakeStrProtocolError(errorcode, _extErrors));

            return result;
        }

        /// <summary>
        /// Чтение наладочной информации
        /// </summary>
        /// <returns>false - ошибка</returns>
        public TypeError ReadAdcCodes(Naladka naladka)
        {
            // Reads the block at ADDR_NALADKA into the given object, with the same request, length
            // check and logging as the other block reads.
            byte errorcode = 0;
            TypeError result = TypeError.logicerror_error;
            byte[] buffer = new byte[naladka.Size];

            _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, "Чтение наладочной информации...");

            if ((result = ModbusProtocol.ReadModbus_03_04(
                _transmitChanel._worker._transmitProtocol,
                _protoType,
                _repeatTout,
                _repeatCnt,
                _transmitChanel._worker._buf,
                _netAddr,
                0x03,
                ADDR_NALADKA,
                (ushort)(naladka.Size / 2),
                buffer,
                ref errorcode,
                _transmitChanel, _extErrors)) == TypeError.no_error)
            {
                if (naladka.FromBuffer(buffer, 0, _transmitChanel) == naladka.Size)
                    _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, "Успешно...");
                else
                    _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, string.Format("Ошибка при чтении наладочной информации ({0} - unexpected length)", naladka.GetType()));
            }
            else if (result == TypeError.logicerror_error)
                _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, ModbusProtocol.MakeStrProtocolError(errorcode, _extErrors));

            return result;
        }

        /// <summary>
        /// These IArchiveDevice members give the archive readers the shared receive buffer, the
        /// channel, and a way to create empty cache records. Records fetched by ReadArchive are
        /// found in BufferArch.
        /// </summary>
        public byte[] BufferArch { get { return _bufferr; } }
        TransmitChanel IArchiveDevice._transmitChanel { get { return _transmitChanel; } }
        public ArchiveCashRecord NewRecord() { return new ArchiveCashRecord(); }
		#endregion
		
        #region Создание объекта

        /// <summary>
        /// Applies the Connection item's options to the link fields. Each property is optional, and
        /// a missing one keeps the current value.
        /// </summary>
        private void GetConnectionProperties(IElementOptions options)
        {
            IProperty property;

            // The net address is stored as an int property and narrowed to a byte; values above
            // 255 wrap around.
            property = (IProperty)options.Properties.Find("NetAddress");
            if (property != null)
                _netAddr = (byte)(int)property.Value;

            // Each value is unboxed with a direct cast, so a property stored as another type
            // throws, and creating the item fails.
            property = (IProperty)options.Properties.Find("RepeatCnt");
            if (property != null)
                _repeatCnt = (int)property.Value;

            property = (IProperty)options.Properties.Find("RepeatTout");
            if (property != null)
                _repeatTout = (int)property.Value;

            property = (IProperty)options.Properties.Find("DeviceProtocolType");
            if (property != null)
            {
                // An unknown protocol string leaves the previous protocol type, by default Modbus
                // ASCII.
                switch ((string)property.Value)
                {
                    case "FREE":
                        _protoType = ConnectionParams.ProtoType._free;
                        break;
                    case "Modbus RTU":
                        _protoType = ConnectionParams.ProtoType._modbusrtu;
                        break;
                    case "Modbus ASCII":
                        _protoType = ConnectionParams.ProtoType._modbusascii;
                        break;
                    case "Modbus TCP":
                        _protoType = ConnectionParams.ProtoType._modbustcp;
                        break;
                    case "Modbus PPP":
                        _protoType = ConnectionParams.ProtoType._ppp;
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the attributes of one OPC item from its kind string. It strips the prefixes,
        /// routes the item's delegates to this device, lets a Parse_* method set the type, subtype
        /// and index, and then files the item in the current or archive list.
        /// </summary>
        private ItemProperties GetItemProperties(DriverItem item)
        {
            ItemProperties_ADI iAttr = null;
            string kind = item._options.Kind;

            // Every item kind must start with "DriverItem_"; the prefix and then the group prefix
            // are removed before the name is parsed.
            if (kind.StartsWith("DriverItem_"))
                kind = kind.Replace("DriverItem_", "");
            else
                throw new ExceptionEx(string.Format("Недопустимый kind для {0}", kind), _driver.Services);

            // These defaults (not archive, not writable, subscribable) hold unless a group parser
            // changes them.
            iAttr = new ItemProperties_ADI();
            iAttr._isarchive = false;
            iAttr._iswritable = false;
            iAttr._issubscribeable = true;
            iAttr._item = item;
            // Every OPC callback of the item is routed to this device, so reads, history requests
            // and timer ticks all arrive here with the item's attributes.
            iAttr._item._onchange = new DriverItem.DelegateOnChange(OnChange);
            iAttr._item._ontimer = new DriverItem.DelegateOnTimer(OnTimer);
            iAttr._item._getValue = new DriverItem.DelegateGetValue(GetOpcValue);
            iAttr._item._read = new DriverItem.DelegateRead(Read);
            iAttr._item._write = new DriverItem.DelegateWrite(Write);
            iAttr._item._advise = new DriverItem.DelegateAdvise(Advise);
            iAttr._item._historyread = new DriverItem.DelegateHistoryRead(HistoryRead);
            // Type Size marks an item not yet parsed; every parser below either sets a real type
            // or throws, so Size never reaches the command arrays.
            iAttr._data._type = Device_ADI_ItemData.Type.Size;
            iAttr._data._subtype = -1;

            if (kind == _PROPERTIES_DEV_CONNECTION)
            {
                // The protocol settings live in the Connection item's own options. They are
                // applied when that item is created and are used by every transfer after that.
                GetConnectionProperties(iAttr._item._options);
                iAttr._data._type = Device_ADI_ItemData.Type.Connection;
            }
            else if (kind.StartsWith("Common_"))
            {
                kind = kind.Replace("Common_", "");
                Parse_Common(kind, iAttr);
            }
            else if (kind.StartsWith("Current_"))
            {
                kind = kind.Replace("Current_", "");
                // Example: kind "DriverItem_Current_V2" becomes "Current_V2", then "V2", which
                // Parse_Current maps to subtype V with _number 1.
                Parse_Current(kind, iAttr);
            }
            else if (kind.StartsWith("Tunes_"))
            {
                kind = kind.Replace("Tunes_", "");
                Parse_Tunes(kind, iAttr);
            }
            else if (kind.StartsWith("ArchSync_Hour_"))
            {
                kind = kind.Replace("ArchSync_Hour_", "");
                // The three periodic archives share Parse_ArchSync and differ only in the type
                // passed. That type later chooses their command array and reader group.
                Parse_ArchSync(kind, iAttr, Device_ADI_ItemData.Type.ArchSyncHour);
            }
            else if (kind.StartsWith("ArchSync_Daily_"))
            {
                kind = kind.Replace("ArchSync_Daily_", "");
                Parse_ArchSync(kind, iAttr, Device_ADI_ItemData.Type.ArchSyncDaily);
            }
            else if (kind.StartsWith("ArchSync_Month_"))
            {
                kind = kind.Replace("ArchSync_Month_", "");
                Parse_ArchSync(kind, iAttr, Device_ADI_ItemData.Type.ArchSyncMonth);
            }
            else if (kind.StartsWith("ArchAsync_Events_"))
            {
                kind = kind.Replace("ArchAsync_Events_", "");
                // Events have their own parser because their commands go to the asynchronous
                // command arrays.
                Parse_ArchSyncEvents(kind, iAttr, Device_ADI_ItemData.Type.ArchAsyncEvents);
            }
            else
                throw new ExceptionEx(string.Format("Device_PC::GetItemProperties Необрабатываемое kind для {0}", _options.Kind), _driver.Services);

            // An item is registered in the current or archive list according to the flag set by
            // its parser, and the add flag makes subscription periods recomputed.
            lock (_sync)
            {
                if (!iAttr._isarchive)
                    _currentItems.Add(iAttr._item);
                else
                    _archiveItems.Add(iAttr._item);
                _itemEvents._onAddChildEvent = true;
            }
            return iAttr;
        }

        /// <summary>
        /// Every accepted name returns from inside the switch. An unknown name throws, which stops
        /// creation of the item.
        /// </summary>
        private void Parse_Common(string kind, ItemProperties_ADI iAttr)
        {
            iAttr._data._type = Device_ADI_ItemData.Type.Common;
            iAttr._issubscribeable = false;
            switch (kind)
            {
                case "Name": iAttr._data._subtype = (int)Device_ADI_ItemData.Common.Name; return;
                case "Serial": iAttr._data._subtype = (int)Device_ADI_ItemData.Common.Serial; return;
                case "HardwareVersion": iAttr._data._subtype = (int)Device_ADI_ItemData.Common.HardwareVersion; return;
                case "SoftwareVersion": iAttr._data._subtype = (int)Device_ADI_ItemData.Common.SoftwareVersion; return;
                case "CrcPoMean": iAttr._data._subtype = (int)Device_ADI_ItemData.Common.CrcPoMean; return;
                case "CrcTunes": iAttr._data._subtype = (int)Device_ADI_ItemData.Common.CrcTunes; return;
                case "CrcKalibr": iAttr._data._subtype = (int)Device_ADI_ItemData.Common.CrcKalibr; return;
                default:
                    throw new ExceptionEx(string.Format("Device_PC::Parse_Common Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
            }
        }

        /// <summary>
        /// Current items stay subscribable, so these are the values the polling loop refreshes.
        /// Fixed names map directly, while V or P followed by a number address the value arrays.
        /// </summary>
        private void Parse_Current(string kind, ItemProperties_ADI iAttr)
        {
            iAttr._data._type = Device_ADI_ItemData.Type.Current;
            switch (kind)
            {
                case "Date": iAttr._data._subtype = (int)Device_ADI_ItemData.Current.Date; return;
                case "Discharge_LIN": iAttr._data._subtype = (int)Device_ADI_ItemData.Current.Discharge_LIN; return;
                case "VPlus_LIN": iAttr._data._subtype = (int)Device_ADI_ItemData.Current.VPlus_LIN; return;
                case "VMinus_LIN": iAttr._data._subtype = (int)Device_ADI_ItemData.Current.VMinus_LIN; return;
                case "IOut": iAttr._data._subtype = (int)Device_ADI_ItemData.Current.IOut; return;
                case "Errors": iAttr._data._subtype = (int)Device_ADI_ItemData.Current.Errors; return;
                case "RTCCorrection": iAttr._data._subtype = (int)Device_ADI_ItemData.Current.RTCCorrection; return;
                case "Narabotka": iAttr._data._subtype = (int)Device_ADI_ItemData.Current.Narabotka; return;
                case "NoPower": iAttr._data._subtype = (int)Device_ADI_ItemData.Current.NoPower; return;
                case "PCSerial": iAttr._data._subtype = (int)Device_ADI_ItemData.Current.PCSerial; return;
                default:
                    // Named cases are matched first, so "VPlus_LIN" and "VMinus_LIN" never fall
                    // into the indexed "V" branch.
                    if (kind.StartsWith("V"))
                    {
                        kind = kind.Remove(0, 1);
                        iAttr._data._subtype = (int)Device_ADI_ItemData.Current.V;
                        // Indexed names are 1-based in the configuration and 0-based in the
                        // arrays: "V1" maps to index 0. A missing or non-numeric suffix makes
                        // int.Parse throw.
                        iAttr._data._number = int.Parse(kind) - 1;
                        return;
                    }
                    // Example: "P2" sets subtype P with _number 1, which selects
                    // _current._pressure[1]. The index is not range-checked here; an index outside
                    // the array makes GetOpcValue_Current return null.
                    if (kind.StartsWith("P"))
                    {
                        kind = kind.Remove(0, 1);
                        iAttr._data._subtype = (int)Device_ADI_ItemData.Current.P;
                        iAttr._data._number = int.Parse(kind) - 1;
                        return;
                    }
                    break;
            }
            // Reached only when the default branch finds neither the V nor the P prefix.
            throw new ExceptionEx(string.Format("Device_PC::Parse_Current Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
        }

        /// <summary>
        /// Settings items are non-subscribable. The named cases map directly, and Weight or Pmax
        /// followed by a number select an entry of the input tables.
        /// </summary>
        private void Parse_Tunes(string kind, ItemProperties_ADI iAttr)
        {
            iAttr._data._type = Device_ADI_ItemData.Type.Tunes;
            iAttr._issubscribeable = false;
            switch (kind)
            {
                case "NetNum": iAttr._data._subtype = (int)Device_ADI_ItemData.Tunes.NetNum; return;
                case "ReportHour": iAttr._data._subtype = (int)Device_ADI_ItemData.Tunes.ReportHour; return;
                case "ReportDay": iAttr._data._subtype = (int)Device_ADI_ItemData.Tunes.ReportDay; return;
                case "Piterflow": iAttr._data._subtype = (int)Device_ADI_ItemData.Tunes.Piterflow; return;
                case "BaudRate": iAttr._data._subtype = (int)Device_ADI_ItemData.Tunes.BaudRate; return;
                // A bare "Weight" or "Pmax" keeps the default index of _number; the numbered forms
                // such as "Weight2" reach the default branch.
                case "Weight": iAttr._data._subtype = (int)Device_ADI_ItemData.Tunes.Weight; return;
                case "Pmax": iAttr._data._subtype = (int)Device_ADI_ItemData.Tunes.Pmax; return;
                case "IOutGmin": iAttr._data._subtype = (int)Device_ADI_ItemData.Tunes.IOutGmin; return;
                case "IOutGmax": iAttr._data._subtype = (int)Device_ADI_ItemData.Tunes.IOutGmax; return;
                default:
                    // Example: "Weight3" loses its six-letter prefix, leaving "3", so _number is
                    // 2.
                    if (kind.StartsWith("Weight"))
                    {
                        kind = kind.Remove(0, 6);
                        iAttr._data._subtype = (int)Device_ADI_ItemData.Tunes.Weight;
                        iAttr._data._number = int.Parse(kind) - 1;
                        return;
                    }
                    if (kind.StartsWith("Pmax"))
                    {
                        kind = kind.Remove(0, 4);
                        iAttr._data._subtype = (int)Device_ADI_ItemData.Tunes.Pmax;
                        iAttr._data._number = int.Parse(kind) - 1;
                        return;
                    }
                    break;
            }
            throw new ExceptionEx(string.Format("Device_PC::Parse_Current Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
        }

        /// <summary>
        /// Uses ordered StartsWith tests instead of a switch, because several names carry a numeric
        /// suffix that must be cut off and parsed.
        /// </summary>
        private void Parse_ArchSync(string kind, ItemProperties_ADI iAttr, Device_ADI_ItemData.Type type)
        {
            iAttr._data._type = type;
            iAttr._isarchive = true;

            // Prefix matching is order-sensitive: longer names must be tested before their
            // prefixes, e.g. "dVPlus" before "dV" and "VPlus" before "V", "dNarabotka" before
            // "Narabotka".
            if (kind.StartsWith("Date"))
            {
                // Any text after an unindexed name such as Date is ignored, here and in the other
                // unindexed tests below.
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.Date;
                return;
            }
            if (kind.StartsWith("Pmid"))
            {
                // Example: "Pmid1" loses four characters, leaving "1", so _number is 0 and
                // rec._P[0] is delivered for this item.
                kind = kind.Remove(0, 4);
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.Pmid;
                iAttr._data._number = int.Parse(kind) - 1;
                return;
            }
            if (kind.StartsWith("Pmin"))
            {
                kind = kind.Remove(0, 4);
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.Pmin;
                iAttr._data._number = int.Parse(kind) - 1;
                return;
            }
            if (kind.StartsWith("Pmax"))
            {
                kind = kind.Remove(0, 4);
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.Pmax;
                iAttr._data._number = int.Parse(kind) - 1;
                return;
            }
            if (kind.StartsWith("Gmin_LIN"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.Gmin_LIN;
                return;
            }
            if (kind.StartsWith("Gmax_LIN"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.Gmax_LIN;
                return;
            }
            if (kind.StartsWith("dVPlus"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.dVPlus;
                return;
            }
            if (kind.StartsWith("dVMinus"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.dVMinus;
                return;
            }
            if (kind.StartsWith("VPlus"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.VPlus;
                return;
            }
            if (kind.StartsWith("VMinus"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.VMinus;
                return;
            }
            if (kind.StartsWith("Weight"))
            {
                kind = kind.Remove(0, 6);
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.Weight;
                iAttr._data._number = int.Parse(kind) - 1;
                return;
            }
            // "dV" is tested after "dVPlus"/"dVMinus", and "V" after "VPlus"/"VMinus", so only
            // numbered forms such as "dV2" or "V1" reach these branches.
            if (kind.StartsWith("dV"))
            {
                kind = kind.Remove(0, 2);
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.dV;
                iAttr._data._number = int.Parse(kind) - 1;
                return;
            }
            if (kind.StartsWith("V"))
            {
                kind = kind.Remove(0, 1);
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.V;
                iAttr._data._number = int.Parse(kind) - 1;
                return;
            }
            // Errors items are delivered as PrintSysError letter codes, and the two CRC items as
            // four-digit hex strings.
            if (kind.StartsWith("Errors"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.Errors;
                return;
            }
            if (kind.StartsWith("CRCKalibr"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.CRCKalibr;
                return;
            }
            if (kind.StartsWith("CRCTunes"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.CRCTunes;
                return;
            }
            if (kind.StartsWith("dNarabotka"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.dNarabotka;
                return;
            }
            if (kind.StartsWith("Narabotka"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.Narabotka;
                return;
            }
            if (kind.StartsWith("dNoPower"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.dNoPower;
                return;
            }
            if (kind.StartsWith("NoPower"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.NoPower;
                return;
            }
            if (kind.StartsWith("PCSerial"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchSync.PCSerial;
                return;
            }
            throw new ExceptionEx(string.Format("Device_TV7::Parse_ArchSync (0) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
        }

        /// <summary>
        /// Event items are flagged both as archive and as asynchronous archive items, so Advise and
        /// HistoryRead put their commands into the async arrays. Record is the only name accepted.
        /// </summary>
        private void Parse_ArchSyncEvents(string kind, ItemProperties_ADI iAttr, Device_ADI_ItemData.Type type)
        {
            iAttr._data._type = type;
            iAttr._isarchive = true;
            iAttr._isasyncarchive = true;

            if (kind.StartsWith("Record"))
            {
                iAttr._data._subtype = (int)Device_ADI_ItemData.ArchAsyncEvents.Record;
                return;
            }
            throw new ExceptionEx(string.Format("Device_TV7::Parse_ArchSyncEvents (0) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
        }

        #endregion

        #region Обработка архива

        /// <summary>
        /// Copies cached periodic archive records into every open history command of one archive
        /// type. For each command it walks the whole cache and picks the field named by the item's
        /// subtype and index. It adds a value stamped with the record's device time and remembers
        /// the counter of the last record delivered, then marks the command ready for
        /// ControlClientCommands to answer.
        /// </summary>
        public void UpdateHDAVariablesSync(ClientCommandArray cmdarray, ArchiveCash cash)
        {
            int i, j;
            int count = 0;
            ClientCommand cmd = null;
            ArchiveCashRecord rec = null;
            ItemProperties_ADI iAttr;
            DateTime date;
            object value;

            lock (_sync)
            {
                // The not-ready counter is reset on every pass and never incremented in this
                // method.
                _itemEvents._archiveNotReadyCnt = 0;
                for (i = 0; i < cmdarray.GetCount(); i++)
                {
                    count = 0;
                    cmd = cmdarray.GetAt(i);
                    // Ready commands are skipped until ControlClientCommands has answered them and
                    // cleared the flag, so a batch that has not been answered gets no further
                    // values.
                    if (!cmd._iscancelled && !cmd._isready)
                    {
                        iAttr = (ItemProperties_ADI)cmd._iAttr;
                        for (j = 0; j < cash.GetCount(); j++)
                        {
                            rec = cash.GetAt(j);
                            // Only records newer than the last one delivered to this command are
                            // considered, so repeated passes over the same cache give each record
                            // once.
                            if ((rec != null) && (cmd._recCounter < rec._RecordCounter))
                            {
                                try
                                {
                                    // Device years are stored as an offset from 2000: a stored 24
                                    // becomes 2024. An invalid stored date throws here and the
                                    // record is skipped by the empty catch.
                                    date = new DateTime(rec._chrono.Year + 2000,
                                        (int)rec._chrono.Month, (int)rec._chrono.Day,
                                        (int)rec._chrono.Hour, (int)rec._chrono.Min, (int)rec._chrono.Sec);

                                    // Before the first delivery only records inside the requested
                                    // time range pass; after _hdareadcompleted is set every newer
                                    // record passes, which lets Advise subscriptions keep
                                    // receiving fresh records past their end time.
                                    if ((((date >= cmd._startTime) && (date <= cmd._endTime)) && (!cmd._hdareadcompleted)) || (cmd._hdareadcompleted))
                                    {
                                        value = null;
                                        switch ((Device_ADI_ItemData.ArchSync)iAttr._data._subtype)
                                        {
                                            case Device_ADI_ItemData.ArchSync.Date:
                                                value = rec._chrono.ToDateTime();
                                                break;
                                            case Device_ADI_ItemData.ArchSync.Pmid:
                                                // Indexed fields use the _number set by the parser.
                                                // An index outside the record array throws, and the
                                                // catch below skips that record.
                                                value = rec._P[iAttr._data._number];
                                                break;
                                            case Device_ADI_ItemData.ArchSync.Pmin:
                                                value = rec._Pmin[iAttr._data._number];
                                                break;
                                            case Device_ADI_ItemData.ArchSync.Pmax:
                                                value = rec._Pmax[iAttr._data._number];
                                                break;
                                            case Device_ADI_ItemData.ArchSync.Gmin_LIN:
                                                value = rec._GLINmin;
                                                break;
                                            case Device_ADI_ItemData.ArchSync.Gmax_LIN:
                                                value = rec._GLINmax;
                                                break;
                                            case Device_ADI_ItemData.ArchSync.dVPlus:
                                                value = rec._dVPlusLIN;
                                                break;
                                            case Device_ADI_ItemData.ArchSync.dVMinus:
                                                value = rec._dVMinusLIN;
                                                break;
                                            case Device_ADI_ItemData.ArchSync.VPlus:
                                                value = rec._VPlusLIN;
                                                break;
                                            case Device_ADI_ItemData.ArchSync.VMinus:
                                                value = rec._VMinusLIN;
                                                break;
                                            case Device_ADI_ItemData.ArchSync.Weight:
                                                value = rec._K[iAttr._data._number];
                                                break;
                                            case Device_ADI_ItemData.ArchSync.dV:
                                                value = rec._dV[iAttr._data._number];
                                                break;
                                            case Device_ADI_ItemData.ArchSync.V:
                                                value = rec._V[iAttr._data._number];
                                                break;
                                            case Device_ADI_ItemData.ArchSync.Errors:
                                                value = PrintSysError(rec._errors);
                                                break;
                                            case Device_ADI_ItemData.ArchSync.CRCKalibr:
                                                value = rec._crccalibr.ToString("X4");
                                                break;
                                            case Device_ADI_ItemData.ArchSync.CRCTunes:
                                                value = rec._crctunes.ToString("X4");
                                                break;
                                            case Device_ADI_ItemData.ArchSync.dNarabotka:
                                                value = rec._dNarabotka;
                                                break;
                                            case Device_ADI_ItemData.ArchSync.Narabotka:
                                                value = rec._Narabotka;
                                                break;
                                            case Device_ADI_ItemData.ArchSync.dNoPower:
                                                value = rec._dNoPower;
                                                break;
                                            case Device_ADI_ItemData.ArchSync.NoPower:
                                                value = rec._NoPower;
                                                break;
                                            case Device_ADI_ItemData.ArchSync.PCSerial:
                                                value = rec._pcSerial;
                                                break;
                                            // A subtype without a case delivers the record time as
                                            // the value.
                                            default:
                                                value = date;
                                                break;
                                        }
                                        // Quality is always Good, and the time stamp is the device
                                        // time built above, not the time of delivery.
                                        cmd._OPC_HDA_Values.Add(DriverItem.CheckOpcValue(
                                            DriverItem.CheckOpcValue(
                                            new InSAT.OPC.OpcValue(value, OpcQuality.Good, date), _driver.Services), _driver.Services));
                                        cmd._recCounter = rec._RecordCounter;
                                        count++;
                                    }
                                }
                                catch (Exception)
                                { }
                            }
                        }
                        // A command with no new records stays pending if it is an Advise, but a
                        // HistoryRead is finished with E_FAIL, so an empty history range ends as
                        // an error rather than as an empty result.
                        if (count > 0)
                        {
                            cmd._hdareadcompleted = true;
                            cmd._resultcode = 0;
                            cmd._isready = true;
                        }
                        else if (cmd._type == ClientCommand.Type.HistoryRead)
                        {
                            cmd._hdareadcompleted = true;
                            cmd._resultcode = E_FAIL;
                            cmd._isready = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delivers event records the same way UpdateHDAVariablesSync delivers periodic records.
        /// Here each record becomes one text value from MakeStrEvent, and records are compared by
        /// their global counter.
        /// </summary>
        public void UpdateHDAVariablesAsync(ClientCommandArray cmdarray, ArchiveAsyncCash cash)
        {
            int i, j;
            int count = 0;
            ClientCommand cmd = null;
            ArchiveAsyncCashRecord rec = null;

            ItemProperties_ADI iAttr;

            DateTime date;
            object value;

            lock (_sync)
            {
                _itemEvents._archiveAsyncNotReadyCnt = 0;
                for (i = 0; i < cmdarray.GetCount(); i++)
                {
                    count = 0;
                    cmd = cmdarray.GetAt(i);
                    if (!cmd._iscancelled && !cmd._isready)
                    {
                        iAttr = (ItemProperties_ADI)cmd._iAttr;
                        // The loop runs up to GetTotalCount, and entries returned as null are
                        // skipped by the check below.
                        for (j = 0; j < cash.GetTotalCount(); j++)
                        {
                            rec = cash.GetAt(j);

                            // Event records are tracked by their global counter rather than their
                            // cache position, so the counter must grow monotonically across cache
                            // refills.
                            if ((rec != null) && (cmd._recCounter < rec._RecordCounterGlob))
                            {
                                try
                                {
                                    // Event times use the device clock stored in the record, with
                                    // the same year offset as the periodic archives. An invalid
                                    // date drops the event through the empty catch.
                                    date = new DateTime(rec._FEVS_Sys_RTC.Year + 2000,
                                        (int)rec._FEVS_Sys_RTC.Month, (int)rec._FEVS_Sys_RTC.Day,
                                        (int)rec._FEVS_Sys_RTC.Hour, (int)rec._FEVS_Sys_RTC.Min, (int)rec._FEVS_Sys_RTC.Sec);

                                    if ((((date >= cmd._startTime) && (date <= cmd._endTime)) && (!cmd._hdareadcompleted)) || (cmd._hdareadcompleted))
                                    {
                                        value = null;
                                        switch ((Device_ADI_ItemData.ArchAsyncEvents)iAttr._data._subtype)
                                        {
                                            case Device_ADI_ItemData.ArchAsyncEvents.Record:
                                                try
                                                {
                                                    value = MakeStrEvent(rec);
                                                }
                                                catch (Exception)
                                                { }
                                                break;
                                            default:
                                                value = date;
                                                break;
                                        }
                                        // An event that MakeStrEvent cannot format is skipped and
                                        // does not move _recCounter, so it is retried on the next
                                        // pass.
                                        if (value != null)
                                        {
                                            cmd._OPC_HDA_Values.Add(DriverItem.CheckOpcValue(
                                                DriverItem.CheckOpcValue(
                                                new InSAT.OPC.OpcValue(value, OpcQuality.Good, date), _driver.Services), _driver.Services));
                                            cmd._recCounter = rec._RecordCounterGlob;
                                            count++;
                                        }
                                    }
                                }
                                catch (Exception)
                                { }
                            }
                        }
                        if (count > 0)
                        {
                            cmd._hdareadcompleted = true;
                            cmd._resultcode = 0;
                            cmd._isready = true;
                        }
                        else if (cmd._type == ClientCommand.Type.HistoryRead)
                        {
                            cmd._hdareadcompleted = true;
                            cmd._resultcode = E_FAIL;
                            cmd._isready = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Formats one event record as eight ';'-terminated text columns.
        /// </summary>
        public string MakeStrEvent(ArchiveAsyncCashRecord rec)
        {
            int i;
            bool status = true;

            string tmpStr = "";
            string type = "";
            int oldval = 0, newval = 0;
            float dFloat, dFloat1;
            double dDouble, dDouble1;
            byte[] pByte = null;
            bool isHex = false;
            bool new_ = true, param = true, key = true, syserr = true;
            // _SizeParAdi is the not-found marker: it is both the start value and the value
            // FindParamByAddr returns when the address is not in the table.
            TParamDescriptADI.Type addr = TParamDescriptADI.Type._SizeParAdi;

            // Column layout: 1 device clock, 2 internal stamp, 3 external stamp, 4 event text, 5
            // old value, 6 new value, 7 key, 8 error codes.
            string[] valuesstring = new string[9];
            string[] infostring = new string[9];
            bool[] displayenable = new bool[9];

            infostring[0] = "No";
            infostring[1] = "RTC";
            infostring[2] = "Время";
            infostring[3] = "Время внешн.";
            infostring[4] = "Событие";
            infostring[5] = "Старое знач.";
            infostring[6] = "Новое знач.";
            infostring[7] = "Key";
            infostring[8] = "Ошибки";

            for (i = 0; i < valuesstring.Length; i++)
                valuesstring[i] = "";
            for (i = 0; i < displayenable.Length; i++)
                displayenable[i] = true;

            // An event code of 0 marks an empty slot and produces an empty string; status is
            // always true, so only the event code decides this.
            if (!status || (rec._FEVS_event == 0))
            {
                for (i = 0; i < 9; i++)
                    valuesstring[i] = "XXX";
                return "";
            }

            // The record number is put in column 0, but column 0 is skipped when the output is
            // joined below, so it never appears in the result.
            valuesstring[0] = string.Format("{0}", rec._RecordCounterGlob.ToString());

            // Event 2 is a parameter write: _FEVS_iID is looked up as a register address so the
            // write can be shown by parameter name and its values translated below; an unknown
            // address is shown as a four-digit number.
            if (rec._FEVS_event == 2)
            {
                // Example: a write to address 45 that is not in the table is shown as "Write
                // addr=0045".
                addr = _addreses.FindParamByAddr(rec._FEVS_iID);
                if (addr != TParamDescriptADI.Type._SizeParAdi)
                    tmpStr = _addreses.GetStrNameByName(addr);
                else
                    tmpStr = string.Format("Write addr={0}", rec._FEVS_iID.ToString("D4"));
            }
            else
            {
                // Codes without a case, such as 1 or 0x17, are shown as "Тип" followed by the
                // decimal code.
                switch (rec._FEVS_event)
                {
                    case 0: tmpStr = "None"; break;
                    case 3: tmpStr = "Перезапуск"; break;
                    case 4: tmpStr = "Вкл.пит."; break;
                    case 0x10: tmpStr = "Ош.стека"; break;
                    case 0x11: tmpStr = "Ош.измерения"; break;
                    case 0x12: tmpStr = "Ош.часов"; break;
                    case 0x13: tmpStr = "Первый запуск"; break;
                    case 0x14: tmpStr = "Перепрошивка"; break;
                    case 0x15: tmpStr = "Сброс архива"; break;
                    case 0x16: tmpStr = "Стирание архива"; break;
                    case 0x20: tmpStr = "Калибр P"; break;
                    case 0x21: tmpStr = "Калибр OUT"; break;
                    case 0x22: tmpStr = "Поверка старт"; break;
                    case 0x23: tmpStr = "Поверка стоп"; break;
                    case 0x24: tmpStr = "Установка времени"; break;
                    case 0x25: tmpStr = "Коррекция времени"; break;
                    case 0x26: tmpStr = "Запрет калибровок"; break;
                    default: tmpStr = string.Format("Тип {0}", rec._FEVS_event.ToString()); break;
                }
            }
            valuesstring[4] = tmpStr;

            // Example: day 5, month 3, year 24 at 9:07:00 gives "05.03.24 09:07:00". The year is
            // printed as stored, without the offset added for record times.
            if (displayenable[1])
            {
                // The device clock time is shown only for devices whose version reports archive
                // support.
                if (DeviceVersion.DoesItHave_Archive(_version) != 0)
                    valuesstring[1] = string.Format("{0}.{1}.{2} {3}:{4}:{5}",
                        rec._FEVS_Sys_RTC.Day.ToString("D2"), rec._FEVS_Sys_RTC.Month.ToString("D2"),
                        rec._FEVS_Sys_RTC.Year.ToString("D2"), rec._FEVS_Sys_RTC.Hour.ToString("D2"),
                        rec._FEVS_Sys_RTC.Min.ToString("D2"), rec._FEVS_Sys_RTC.Sec.ToString("D2"));
                else
                    valuesstring[1] = "---";
            }
            // The internal stamp is split into hours and minutes by the labels: 125 gives
            // "2ч:5мин".
            if (displayenable[2])
                valuesstring[2] = string.Format("{0}ч:{1}мин", rec._FEVS_iTime_Stamp / 60, rec._FEVS_iTime_Stamp % 60);
            if (displayenable[3])
            {
                // A zero stamp prints "---" instead of a date.
                if (rec._FEVS_eTime_Stamp > 0)
                {
                    // The external stamp is Unix seconds. The result of AddSeconds has Kind
                    // Unspecified, which ToLocalTime treats as local time, so no time zone shift
                    // is applied.
                    DateTime dts = new DateTime(1970, 1, 1);
                    DateTime dt = dts.AddSeconds(rec._FEVS_eTime_Stamp);
                    DateTime dt1 = dt.ToLocalTime();
                    valuesstring[3] = string.Format("{0}.{1}.{2} {3}:{4}:{5}",
                                    dt1.Day.ToString("D2"), dt1.Month.ToString("D2"), dt1.Year.ToString("D2"),
                                    dt1.Hour.ToString("D2"), dt1.Minute.ToString("D2"), dt1.Second.ToString("D2"));
                }
                else
                    valuesstring[3] = "---";
            }

            // Each event code switches hex output on and hides columns: new_ blanks the old-value
            // column 5, param the new-value column 6, key the key column 7. The flag names do not
            // match the columns they clear.
            if ((rec._FEVS_event == 3) || (rec._FEVS_event == 4))
            {
                isHex = true;
                key = false;
            }
            else if (rec._FEVS_event == 0x10)
            {
                isHex = true;
                new_ = false;
                param = false;
                key = false;
            }
            else if (rec._FEVS_event == 0x11)
            {
                isHex = true;
                key = false;
            }
            else if (rec._FEVS_event == 0x12)
            {
                new_ = false;
                key = false;
            }
            else if (rec._FEVS_event == 0x13)
            {
                isHex = true;
                new_ = false;
                param = false;
                key = false;
            }
            else if (rec._FEVS_event == 0x14)
            {
                isHex = true;
                key = false;
            }
            else if (rec._FEVS_event == 0x15)
            {
                isHex = true;
                key = false;
            }
            else if (rec._FEVS_event == 0x16)
            {
                // Only event 0x16 sets key true explicitly. Event 2 and unlisted codes keep every
                // column with isHex false, so their values print in decimal.
                isHex = true;
                key = true;
            }
            else if (rec._FEVS_event == 0x20)
            {
                isHex = true;
                key = false;
            }
            else if (rec._FEVS_event == 0x21)
            {
                isHex = true;
                key = false;
            }
            else if (rec._FEVS_event == 0x22)
            {
                isHex = true;
                key = false;
            }
            else if (rec._FEVS_event == 0x23)
            {
                isHex = true;
                key = false;
            }
            else if (rec._FEVS_event == 0x24)
            {
                isHex = true;
                key = false;
            }
            else if (rec._FEVS_event == 0x25)
            {
                isHex = true;
                key = false;
            }
            else if (rec._FEVS_event == 0x26)
            {
                isHex = true;
                key = false;
            }

            // _FEVS_ptype selects how the raw old/new byte arrays are read: 1/2 byte, 3/4 16-bit,
            // 5/6 32-bit, 7 float, 8/9 64-bit, 10 double, 17 BCD date/time; signedness alternates
            // within each width.
            switch (rec._FEVS_ptype)
            {
                // Type 0 has no value bytes, so both value columns stay empty.
                case 0:
                    valuesstring[5] = "";
                    valuesstring[6] = "";
                    break;
                // Unsigned byte: the value 200 prints as "200", or as "0xC8" in hex mode.
                case 1:
                    oldval = rec._FEVS_OldVal[0];
                    newval = rec._FEVS_NewVal[0];
                    if (!isHex)
                    {
                        valuesstring[5] = string.Format("{0}", rec._FEVS_OldVal[0].ToString());
                        valuesstring[6] = string.Format("{0}", rec._FEVS_NewVal[0].ToString());
                    }
                    else
                    {
                        valuesstring[5] = string.Format("0x{0}", rec._FEVS_OldVal[0].ToString("X2"));
                        valuesstring[6] = string.Format("0x{0}", rec._FEVS_NewVal[0].ToString("X2"));
                    }
                    break;
                case 2:
                    // Casting to sbyte before ToString("X2") keeps the result two digits; for
                    // negative sbytes the hex form of the value is written.
                    oldval = (sbyte)rec._FEVS_OldVal[0];
                    newval = (sbyte)rec._FEVS_NewVal[0];
                    if (!isHex)
                    {
                        valuesstring[5] = string.Format("{0}", ((sbyte)rec._FEVS_OldVal[0]).ToString());
                        valuesstring[6] = string.Format("{0}", ((sbyte)rec._FEVS_NewVal[0]).ToString());
                    }
                    else
                    {
                        valuesstring[5] = string.Format("0x{0}", ((sbyte)rec._FEVS_OldVal[0]).ToString("X2"));
                        valuesstring[6] = string.Format("0x{0}", ((sbyte)rec._FEVS_NewVal[0]).ToString("X2"));
                    }
                    break;
                // BitConverter uses the host byte order; on a little-endian host, bytes 0x34, 0x12
                // give 4660, or "0x1234" in hex mode.
                case 3:
                    oldval = BitConverter.ToUInt16(rec._FEVS_OldVal, 0);
                    newval = BitConverter.ToUInt16(rec._FEVS_NewVal, 0);
                    if (!isHex)
                    {
                        valuesstring[5] = string.Format("{0}", BitConverter.ToUInt16(rec._FEVS_OldVal, 0).ToString());
                        valuesstring[6] = string.Format("{0}", BitConverter.ToUInt16(rec._FEVS_NewVal, 0).ToString());
                    }
                    else
                    {
                        valuesstring[5] = string.Format("0x{0}", BitConverter.ToUInt16(rec._FEVS_OldVal, 0).ToString("X4"));
                        valuesstring[6] = string.Format("0x{0}", BitConverter.ToUInt16(rec._FEVS_NewVal, 0).ToString("X4"));
                    }
                    break;
                // In hex mode a signed 16-bit value prints its two's complement form: -2 becomes
                // "0xFFFE".
                case 4:
                    oldval = BitConverter.ToInt16(rec._FEVS_OldVal, 0);
                    newval = BitConverter.ToInt16(rec._FEVS_NewVal, 0);
                    if (!isHex)
                    {
                        valuesstring[5] = string.Format("{0}", BitConverter.ToInt16(rec._FEVS_OldVal, 0).ToString());
                        valuesstring[6] = string.Format("{0}", BitConverter.ToInt16(rec._FEVS_NewVal, 0).ToString());
                    }
                    else
                    {
                        valuesstring[5] = string.Format("0x{0}", BitConverter.ToInt16(rec._FEVS_OldVal, 0).ToString("X4"));
                        valuesstring[6] = string.Format("0x{0}", BitConverter.ToInt16(rec._FEVS_NewVal, 0).ToString("X4"));
                    }
                    break;
                case 5:
                    // oldval/newval hold an int copy used only by the parameter-specific
                    // formatters below; 32- and 64-bit values are truncated to int there, while
                    // the displayed text uses the full width.
                    oldval = (int)BitConverter.ToUInt32(rec._FEVS_OldVal, 0);
                    newval = (int)BitConverter.ToUInt32(rec._FEVS_NewVal, 0);
                    if (!isHex)
                    {
                        valuesstring[5] = string.Format("{0}", BitConverter.ToUInt32(rec._FEVS_OldVal, 0).ToString());
                        valuesstring[6] = string.Format("{0}", BitConverter.ToUInt32(rec._FEVS_NewVal, 0).ToString());
                    }
                    else
                    {
                        valuesstring[5] = string.Format("0x{0}", BitConverter.ToUInt32(rec._FEVS_OldVal, 0).ToString("X8"));
                        valuesstring[6] = string.Format("0x{0}", BitConverter.ToUInt32(rec._FEVS_NewVal, 0).ToString("X8"));
                    }
                    break;
                case 6:
                    oldval = (int)BitConverter.ToInt32(rec._FEVS_OldVal, 0);
                    newval = (int)BitConverter.ToInt32(rec._FEVS_NewVal, 0);
                    if (!isHex)
                    {
                        valuesstring[5] = string.Format("{0}", BitConverter.ToInt32(rec._FEVS_OldVal, 0).ToString());
                        valuesstring[6] = string.Format("{0}", BitConverter.ToInt32(rec._FEVS_NewVal, 0).ToString());
                    }
                    else
                    {
                        valuesstring[5] = string.Format("0x{0}", BitConverter.ToInt32(rec._FEVS_OldVal, 0).ToString("X8"));
                        valuesstring[6] = string.Format("0x{0}", BitConverter.ToInt32(rec._FEVS_NewVal, 0).ToString("X8"));
                    }
                    break;
                case 7:
                    // Float and double types leave oldval and newval at zero and print the same
                    // way whether isHex is set or not.
                    dFloat = BitConverter.ToSingle(rec._FEVS_OldVal, 0);
                    dFloat1 = BitConverter.ToSingle(rec._FEVS_NewVal, 0);
                    // Floats up to 1e9 in absolute value are shown in fixed point; larger ones in
                    // exponent form so the column stays readable.
                    if (Math.Abs(dFloat) <= 1E9)
                        valuesstring[5] = dFloat.ToString("F");
                    else
                        valuesstring[5] = string.Format("{0}", dFloat.ToString("E"));
                    if (Math.Abs(dFloat1) <= 1E9)
                        valuesstring[6] = dFloat1.ToString("F");
                    else
                        valuesstring[6] = string.Format("{0}", dFloat1.ToString("E"));
                    break;
                case 8:
                    oldval = (int)BitConverter.ToUInt64(rec._FEVS_OldVal, 0);
                    newval = (int)BitConverter.ToUInt64(rec._FEVS_NewVal, 0);
                    if (!isHex)
                    {
                        valuesstring[5] = string.Format("{0}", BitConverter.ToUInt64(rec._FEVS_OldVal, 0).ToString());
                        valuesstring[6] = string.Format("{0}", BitConverter.ToUInt64(rec._FEVS_NewVal, 0).ToString());
                    }
                    else
                    {
                        valuesstring[5] = string.Format("0x{0}", BitConverter.ToUInt64(rec._FEVS_OldVal, 0).ToString("X16"));
                        valuesstring[6] = string.Format("0x{0}", BitConverter.ToUInt64(rec._FEVS_NewVal, 0).ToString("X16"));
                    }
                    break;
                case 9:
                    oldval = (int)BitConverter.ToInt64(rec._FEVS_OldVal, 0);
                    newval = (int)BitConverter.ToInt64(rec._FEVS_NewVal, 0);
                    if (!isHex)
                    {
                        valuesstring[5] = string.Format("{0}", BitConverter.ToInt64(rec._FEVS_OldVal, 0).ToString());
                        valuesstring[6] = string.Format("{0}", BitConverter.ToInt64(rec._FEVS_NewVal, 0).ToString());
                    }
                    else
                    {
                        valuesstring[5] = string.Format("0x{0}", BitConverter.ToInt64(rec._FEVS_OldVal, 0).ToString("X16"));
                        valuesstring[6] = string.Format("0x{0}", BitConverter.ToInt64(rec._FEVS_NewVal, 0).ToString("X16"));
                    }
                    break;
                case 10:
                    dDouble = BitConverter.ToDouble(rec._FEVS_OldVal, 0);
                    dDouble1 = BitConverter.ToDouble(rec._FEVS_NewVal, 0);
                    if (Math.Abs(dDouble) <= 1E9)
                        valuesstring[5] = dDouble.ToString("F");
                    else
                        valuesstring[5] = string.Format("{0}", dDouble.ToString("E"));
                    if (Math.Abs(dDouble1) <= 1E9)
                        valuesstring[6] = dDouble1.ToString("F");
                    else
                        valuesstring[6] = string.Format("{0}", dDouble1.ToString("E"));
                    break;
                case 17:
                    // Example: BCD bytes 0x30, 0x15, 0x09, 0x05, 0x03, 0x24 give "05.03.24
                    // 09:15:30".
                    for (i = 0; i < 2; i++)
                    {
                        if (i == 0)
                            pByte = rec._FEVS_OldVal;
                        else
                            pByte = rec._FEVS_NewVal;
                        // BCD bytes are stored as seconds, minutes, hours, day, month, year (bytes
                        // 0..5) and printed in the order day.month.year hour:min:sec.
                        tmpStr = string.Format("{0}.{1}.{2} {3}:{4}:{5}",
                                    CodeConverter.BcdByteToBinByte(pByte[3]).ToString("D2"), CodeConverter.BcdByteToBinByte(pByte[4]).ToString("D2"), CodeConverter.BcdByteToBinByte(pByte[5]).ToString("D2"),
                                    CodeConverter.BcdByteToBinByte(pByte[2]).ToString("D2"), CodeConverter.BcdByteToBinByte(pByte[1]).ToString("D2"), CodeConverter.BcdByteToBinByte(pByte[0]).ToString("D2"));
                        if (i == 0)
                            valuesstring[5] = tmpStr;
                        else
                            valuesstring[6] = tmpStr;
                    }
                    break;
                default:
                    // An unknown value type is marked with its number in both value columns, and
                    // the rest of the line is built as usual.
                    valuesstring[5] = string.Format("err type {0}", rec._FEVS_ptype);
                    valuesstring[6] = string.Format("err type {0}", rec._FEVS_ptype);
                    break;
            }

            // For a measurement error event the values are error bit masks and are replaced by
            // their letter codes, overriding the numeric text above.
            if (rec._FEVS_event == 0x11)
            {
                valuesstring[5] = PrintSysError(BitConverter.ToUInt32(rec._FEVS_OldVal, 0));
                valuesstring[6] = PrintSysError(BitConverter.ToUInt32(rec._FEVS_NewVal, 0));
            }

            // addr is set only for write events with a known address; then the raw values are
            // translated into the text of that parameter's setting.
            if (addr != TParamDescriptADI.Type._SizeParAdi)
            {
                // The translators take the int copy made in the value switch. For float, double or
                // type 0 values they receive zero.
                switch (addr)
                {
                    // These two parameters, and any parameter without a case, keep the numeric
                    // text set above.
                    case TParamDescriptADI.Type._DI1KAdi:
                    case TParamDescriptADI.Type._DI1AntidrebAdi:
                        break;
                    case TParamDescriptADI.Type._BaudRateAdi:
                        // Example: a baud change from code 0 to code 1 shows "9600" as the old
                        // value and "19200" as the new one.
                        valuesstring[5] = GetStrBaudRate(oldval);
                        valuesstring[6] = GetStrBaudRate(newval);
                        break;
                    case TParamDescriptADI.Type._DI1Type:
                    case TParamDescriptADI.Type._DI2Type:
                        valuesstring[5] = GetStrDIType(oldval);
                        valuesstring[6] = GetStrDIType(newval);
                        break;
                    case TParamDescriptADI.Type._DI1LevelAdi:
                    case TParamDescriptADI.Type._DI2LevelAdi:
                        valuesstring[5] = GetStrDILevel(oldval);
                        valuesstring[6] = GetStrDILevel(newval);
                        break;
                    case TParamDescriptADI.Type._DOModeAdi:
                        valuesstring[5] = GetStrDOMode(oldval);
                        valuesstring[6] = GetStrDOMode(newval);
                        break;
                    case TParamDescriptADI.Type._DOPresenceAdi:
                        valuesstring[5] = ((oldval == 0) ? "нет" : "да");
                        valuesstring[6] = ((newval == 0) ? "нет" : "да");
                        break;
                }
            }

            // The key UID is printed as four bytes in array order, most significant first.
            valuesstring[7] = string.Format("0x{0}{1}{2}{3}", rec._FEVS_Key_UID[0].ToString("X2"), rec._FEVS_Key_UID[1].ToString("X2"), rec._FEVS_Key_UID[2].ToString("X2"), rec._FEVS_Key_UID[3].ToString("X2"));

            // Column 8 lists the record's system error bits as PrintSysError letter codes.
            valuesstring[8] = PrintSysError(rec._Sys_Errors);

            // Blanking runs last, so it overrides both the numeric text and the parameter
            // translations above.
            if (!new_)
                valuesstring[5] = "";
            if (!param)
                valuesstring[6] = "";
            if (!key)
                valuesstring[7] = "";
            if (!syserr)
                valuesstring[8] = "";

            // Columns 1..8 are joined with a trailing ';' after each, giving eight fields; this
            // layout is what OPC clients receive as the event text.
            tmpStr = "";
            for (i = 0; i < valuesstring.Length; i++)
            {
                if (i == 0)
                    continue;
                tmpStr += (valuesstring[i] + ";");
            }

            // A result has the form "clock;stamp;external;event;old;new;key;errors;", where a
            // blanked column leaves an empty field between its separators.
            return tmpStr;
        }

        /// <summary>
        /// Runs archive reading and delivers cached archive records to waiting history commands.
        /// </summary>
        private TypeError ExecuteHDAReadCommands()
        {
            int i;
            FileReader reader = null;
            TypeError result = TypeError.no_error;
            bool archcmd = false;
            bool archasynccmd = false;
            bool isArchAsync = false;
            bool isSync = true; //Для синхронных HOUR DAILY MONTH и для асинхронных EVENT
            ClientCommandArray cmdarray = null;

            lock (_sync)
            {
                // Flags are taken and reset under the lock so a request arriving while readers run
                // is not lost; it sets the flag again for the next pass.
                archasynccmd = this._itemEvents._archiveAsyncCmd;
                this._itemEvents._archiveAsyncCmd = false;
                archcmd = this._itemEvents._archiveCmd;
                this._itemEvents._archiveCmd = false;
            }

            // Handle receives the request flag that matches the group's kind: archasynccmd for
            // events and archcmd for the periodic archives, so all three periodic groups see the
            // same archcmd value.
            for (i = 0; i < _readers.Count; i++)
            {
                // A reader group counts as asynchronous (events) only if its first file reader is
                // not sync; an empty group is treated as sync.
                if ((_readers[i].Readers.Count > 0) && (_readers[i].Readers[0].IsSync == false))
                {
                    // ArchType, cast to int, indexes the command arrays, so it must be one of the
                    // Type values below Size.
                    cmdarray = _cmdArray_HistoryReadAsync[(int)_readers[i].ArchType];
                    isArchAsync = archasynccmd;
                    isSync = false;
                }
                else
                {
                    cmdarray = _cmdArray_HistoryRead[(int)_readers[i].ArchType];
                    isArchAsync = archcmd;
                    isSync = true;
                }

                // A group is handled only while its command array has entries, so an archive with
                // no open history commands is not read.
                if (cmdarray.GetCount()> 0)
                {
                    // A timeout from a reader is tolerated so one slow archive does not stop the
                    // work loop; any other error ends this pass and is returned to WorkLoop, which
                    // drops the connection.
                    switch (result = _readers[i].Handle(isArchAsync))
                    {
                        case TypeError.no_error:
                        case TypeError.timeout_error:
                            break;
                        default:
                            return result;
                    }
                    // Cached archive records are pushed to clients only when the reader is idle,
                    // has completed a pass, and at least _readerUpdatePeriod (5 s) has passed
                    // since the last push, which limits how often the command arrays are scanned.
                    if (!_readers[i].IsBusy && _readers[i].Completed && (System.DateTime.Now - _readers[i].LastUpdateTime >= _readerUpdatePeriod))
                    {
                        _readers[i].LastUpdateTime = System.DateTime.Now;

                        // Only the first file reader's cache is scanned. ReadFileDescriptors gives
                        // every reader of one archive type the same cache, so that cache holds
                        // records from all files of the type.
                        if (isSync)
                        {
                            if (_readers[i].Readers.Count > 0)
                                UpdateHDAVariablesSync(cmdarray, _readers[i].Readers[0].SyncCash);
                        }
                        else
                        {
                            if (_readers[i].Readers.Count > 0)
                                UpdateHDAVariablesAsync(cmdarray, _readers[i].Readers[0].AsyncCash);
                        }
                    }
                }
            }

            // At most one archive record read is performed per call: the first busy reader reads
            // and the method returns, keeping each work loop iteration short.
            for (i = 0; i < _readers.Count; i++)
            {
                if (_readers[i].IsBusy)
                {
                    reader = _readers[i].GetBusy();
                    if (reader != null)
                    {
                        // The record read's status becomes the pass result, so any status other
                        // than no_error reaches WorkLoop and drops the connection.
                        return result = reader.ReadArchive();
                    }
                }
            }
            return TypeError.no_error;
        }

        /// <summary>
        /// Enumerates the device's archive files and assigns a file reader for each to its archive
        /// group.
        /// </summary>
        public TypeError ReadFileDescriptors()
        {
            int i;
            byte errorcode = 0;
            TypeError result = TypeError.no_error;
            FileDescriptor fd = null;

            // Clearing the reader lists before the scan is required because the same reader
            // objects are kept across reconnects; otherwise readers for old files would stay
            // registered.
            _fileDescriptors.Clear();
            _hourReader.Readers.Clear();
            _dailyReader.Readers.Clear();
            _monthReader.Readers.Clear();
            _eventsReader.Readers.Clear();
            // Descriptors are numbered from file 1 upward until the device answers with Modbus
            // exception 2 (illegal data address), which marks the end of the file list; any other
            // failure aborts the whole scan.
            for (i = 0; true; i++)
            {
                if ((result = ReadFileDescriptor(i, fd = new FileDescriptor(), ref errorcode)) == TypeError.no_error)
                {
                    _fileDescriptors.Add(fd);
                    // Each file gets its own FileReader bound to this device through
                    // IArchiveDevice. A descriptor whose file type has no case below stays in
                    // _fileDescriptors but joins no reader group.
                    FileReader reader = new FileReader(this);
                    // AsyncCash is set before the type switch, so sync readers also hold a
                    // reference to the event cache.
                    reader.AsyncCash = _eventsArchiveCash;
                    reader.FileDescr = fd;
                    // Hour discrete is set for every reader, including daily, monthly and event
                    // readers.
                    reader.TimeDiscrete = new TimeSpan(1, 0, 0);

                    switch ((FileDescriptor.Type)fd._filetype)
                    {
                        case FileDescriptor.Type.Events_Arch:
                            reader.IsSync = false;
                            reader.AsyncCash = _eventsArchiveCash;
                            _eventsReader.Readers.Add(reader);
                            break;
                        case FileDescriptor.Type.Hour_Arch:
                            reader.IsSync = true;
                            reader.SyncCash = _hourArchiveCash;
                            _hourReader.Readers.Add(reader);
                            break;
                        case FileDescriptor.Type.Daily_Arch:
                            reader.IsSync = true;
                            reader.SyncCash = _dailyArchiveCash;
                            _dailyReader.Readers.Add(reader);
                            break;
                        case FileDescriptor.Type.Month_Arch:
                            reader.IsSync = true;
                            reader.SyncCash = _monthArchiveCash;
                            _monthReader.Readers.Add(reader);
                            break;
                    }
                }
                else if (errorcode == 2)
                {
                    // Exception code 2 ends the scan with no_error even when the device has no
                    // archive files at all, which leaves every reader group empty.
                    _transmitChanel.AddMessage(CommonNamespace.ClassError.infomessage_error, 0, "Файлов больше нет...");
                    break;
                }
                else
                    return result;
            }
            return TypeError.no_error;
        }

        /// <summary>
        /// Reads one descriptor with Modbus function 0x14 (read file record) from record 0 of the
        /// file. The 0x04 * 2 registers requested give 16 bytes at the start of _bufferr, and the
        /// exception code is handed back by reference so ReadFileDescriptors can detect code 2. fd
        /// is filled only on success.
        /// </summary>
        public TypeError ReadFileDescriptor(int file, FileDescriptor fd, ref byte errorcode)
        {
            TypeError result = TypeError.no_error;

            if ((result = ModbusProtocol.ReadModbus_14(
                _transmitChanel._worker._transmitProtocol,
                _protoType,
                _repeatTout,
                _repeatCnt,
                _transmitChanel._worker._buf,
                _netAddr,
                (ushort)(file + 1),
                0x00,
                0x04 * 2, //Длина дескриптора в регистрах
                _bufferr,
                ref errorcode,
                _transmitChanel, _extErrors)) == TypeError.no_error)
            {
                // File numbers on the wire are 1-based while the loop index is 0-based: loop index
                // 0 reads file 1.
                fd.FromBuffer((ushort)(file + 1), _bufferr);
            }
            return result;
        }

        /// <summary>
        /// Reads one archive record of a file into _bufferr.
        /// </summary>
        public TypeError ReadArchive(FileDescriptor fd, int recNumber)
        {
            byte errorcode = 0;
            // Record length is rounded up to an even byte count so it maps to whole 16-bit
            // registers: a 13-byte record is read as 14 bytes, 7 registers.
            ushort recLength = (ushort)(fd._reclength + (fd._reclength % 2));
            TypeError result = TypeError.no_error;

            // Every record transfer writes one line to the driver log.
            _driver.Services.Logger.AddMessage(string.Format("Чтение архива (Файл {0}, запись {1})", fd._fileno, recNumber));

            // recNumber is narrowed to 16 bits for the request. The record stays in _bufferr for
            // the reader to decode through BufferArch.
            result = ModbusProtocol.ReadModbus_14(
                _transmitChanel._worker._transmitProtocol,
                _protoType,
                _repeatTout,
                _repeatCnt,
                _transmitChanel._worker._buf,
                _netAddr,
                (ushort)(fd._fileno),
                (ushort)recNumber,
                (ushort)(recLength / 2),
                _bufferr,
                ref errorcode,
                _transmitChanel, _extErrors);
            return result;
        }
        #endregion

		#region Реализация интерфейса с RepOPCServer2010
        /// <summary>
        /// Wires the group callbacks, creates the four reader groups, the empty data blocks, the
        /// per-type arrays and the subscription entries, and registers the device's extra exception
        /// texts. Because the data blocks exist before any read, GetOpcValue can run before
        /// GetConnect and returns whatever the new objects hold.
        /// </summary>
        public Device_ADI(IElementOptions options, IItemCallback callback, LanvoTia.Driver driver, TransmitChanel transmitChanel) 
            : base(options, callback, driver, transmitChanel) 
        {
            // These delegates are also handed to every nested Group created in AddChildItem, so
            // items in subgroups are created and removed through this device too.
            _addChild = new Group.DelegateAddChild(this.AddChildItem);
            _removeChild = new Group.DelegateRemoveChild(this.RemoveChildItem);

            // Each reader group is bound to one archive type by the int value of that Type.
            _hourReader = new ArchiveReader(this, (int)Device_ADI_ItemData.Type.ArchSyncHour);
            _dailyReader = new ArchiveReader(this, (int)Device_ADI_ItemData.Type.ArchSyncDaily);
            _monthReader = new ArchiveReader(this, (int)Device_ADI_ItemData.Type.ArchSyncMonth);
            _eventsReader = new ArchiveReader(this, (int)Device_ADI_ItemData.Type.ArchAsyncEvents);
            _readers.Add(_hourReader);
            _readers.Add(_dailyReader);
            _readers.Add(_monthReader);
            _readers.Add(_eventsReader);

            _version = new DeviceVersion();
            _tunes = new Tunes();
            _kalibr = new Kalibr();
            _current = new Current();
            _naladka = new Naladka();

            _subscribeProperties = new SubscribeProperties[(int)Device_ADI_ItemData.Type.Size];

            // These codes extend the standard Modbus exceptions and must match ModbusExtError.
            _extErrors.Add(0x0080, "Параметр доступен только на чтение");
            _extErrors.Add(0x0081, "Доступ запрещен");
            _extErrors.Add(0x0082, "Запрошено слишком много регистров");

            // All per-type arrays must be filled before any item is added, because Read, Advise
            // and HistoryRead index them without null checks.
            for (int i = 0; i < (int)Device_ADI_ItemData.Type.Size; i++)
            {
                _subscribeProperties[i] = new SubscribeProperties();
                _cmdArray_Read[i] = new ClientCommandArray();
                _cmdArray_Write[i] = new ClientCommandArray();
                _cmdArray_HistoryRead[i] = new ClientCommandArray();
                _cmdArray_HistoryReadAsync[i] = new ClientCommandArray();
            }
            _addreses = new TParamDescriptADIArray();
        }

        /// <summary>
        /// Creates a DriverItem or a nested Group according to the options' kind. For items,
        /// GetItemProperties is passed as the constructor delegate.
        /// </summary>
        public IDriverElement AddChildItem(IElementOptions options, IItemCallback callback)
        {
            IDriverElement msi = null;

            switch(CommonNamespace.Common.GetKindOfItem(options))
            {
                case CommonNamespace.Common.KindOfItem.ITEM:
                    msi = new DriverItem(options, callback, _driver, new DriverItem.DelegateConstructor(GetItemProperties));
                    break;
                case CommonNamespace.Common.KindOfItem.GROUP:
                    msi = new Group(options, callback, _driver, _addChild, _removeChild);
                    break;
                default:
                    throw new ExceptionEx(string.Format("Метод ADIDevice::AddChildItem: неизвестный kind при создании {0}!", options.Kind), _driver.Services); 
            }

            // Only items change the driver's counters; groups are not counted.
            if ((msi != null) && (msi.GetType() == typeof(DriverItem)))
            {
                DriverItem diItem = (DriverItem)msi;
                _driver._totalvariables++;
                // The item counters are updated from the archive flag that GetItemProperties set
                // while the item was constructed.
                if (diItem._iAttr._isarchive)
                {
                    _driver._totalvariablesarch++;
                }
                else
                {
                    _driver._totalvariablescurr++;
                }
            }
            
            return msi;
        }

        /// <summary>
        /// Undoes AddChildItem for an item: it lowers the counters, drops the item from the device
        /// lists with a recount flag, and withdraws the item's open commands. Any other element is
        /// left unchanged.
        /// </summary>
        public void RemoveChildItem(IDriverElement element)
        {
            try
            {
                if (element is DriverItem)
                {
                    int i;
                    DriverItem rItem;
                    ClientCommand cmd;
                    ItemProperties_ADI iAttr;

                    if ((element != null) && (element.GetType() == typeof(DriverItem)))
                    {
                        DriverItem item = (DriverItem)element;
                        _driver._totalvariables--;
                        if (item._iAttr._isarchive == true)
                        {
                            _driver._totalvariablesarch--;
                        }
                        else
                        {
                            _driver._totalvariablescurr--;
                        }
                    }

                    lock (_sync)
                    {
                        rItem = (DriverItem)element;
                        iAttr = (ItemProperties_ADI)rItem._iAttr;
                        // Removing from both lists is harmless because an item is only in one of
                        // them.
                        _currentItems.Remove(element);
                        _archiveItems.Remove(element);
                        _itemEvents._onRemoveChildEvent = true;
                        // All open commands of the removed item are taken out of the per-type
                        // arrays so the work loop never answers a command for an item that is
                        // gone.
                        for (i = 0; i < iAttr._clientCmd.GetCount(); i++)
                        {
                            cmd = iAttr._clientCmd.GetAt(i);
                            RemoveClientCmdFromArrays(cmd);
                        }
                        // The withdrawn commands are dropped without any reply to their clients.
                        iAttr._clientCmd.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is only logged and sent to the channel; removal of the element
                // itself is not reversed.
                ExceptionEx.Informer(ex.Message);
                _transmitChanel.AddMessage(CommonNamespace.ClassError.exception_error, 0, ex.Message);
            }
        }

        /// <summary>
        /// Raises the flag that makes GetSubscribeProperties recount on the next loop. Example: a
        /// requested period of 1 s becomes 5 s, while 10 s stays as it is.
        /// </summary>
        public void OnChange(ItemProperties iAttr)
        {
            lock (_sync)
            {
                _itemEvents._onChangeEvent = true;
                // Non-zero update periods below 5 s are raised to 5 s, limiting the polling load
                // on the serial line; zero means not subscribed and is left as is.
                if ((iAttr._item._updatePeriod != TimeSpan.Zero) &&
                    (iAttr._item._updatePeriod < _minSubscribeInterval))
                {
                    iAttr._item._updatePeriod = _minSubscribeInterval;
                }
            }            
        }

        /// <summary>
        /// Each timer tick of an item answers that item's finished commands, so results produced by
        /// the work loop wait until the next tick.
        /// </summary>
        public void OnTimer(ItemProperties iAttr)
        {
            ControlClientCommands(iAttr);
        }

        /// <summary>
        /// Queues a direct read, which ControlClientCommands answers after the work loop has read
        /// the item's block. Connection and archive items are queued too, and their types need no
        /// device transfer.
        /// </summary>
        public void Read(ItemProperties iAttr, IReadAnswer reading)
        {
            ItemProperties_ADI _iAttr = (ItemProperties_ADI)iAttr;
            ClientCommand cmd = new ClientCommand(iAttr);
            lock (_sync)
            {
                cmd._type = ClientCommand.Type.DirectRead;
                cmd._readinganswer = reading;
                _iAttr._clientCmd.Add(cmd);
                // The command is now in both the item's list and the type array. Removing it needs
                // both RemoveClientCmdFromArrays and removal from _clientCmd, as
                // ControlClientCommands does.
                _cmdArray_Read[(int)_iAttr._data._type].Add(cmd);
            }
        }

        public void Write(ItemProperties iAttr, object value, IWriteAnswer writing)
        {
            // Writing is not supported: every client write is answered with E_FAIL at once and no
            // command is queued.
            writing.OnWrite(E_FAIL);
            return;
        }

        /// <summary>
        /// Opens a history subscription. It returns an Advising handle whose change callback is
        /// Cancel, and queues a command that first delivers records from startTime to now and later
        /// every newer record.
        /// </summary>
        public IHistoricAdvising Advise(ItemProperties iAttr, DateTime startTime, IHistoricAdviseAnswer answer)
        {
            if (answer == null) throw new ArgumentNullException("answer");

            // Devices without archive support reject history requests at once.
            if (DeviceVersion.DoesItHave_Archive(_version) == 0)
            {
                answer.OnRead(E_FAIL);
                return null;
            }

            ItemProperties_ADI _iAttr = (ItemProperties_ADI)iAttr;
            ClientCommand cmd = new ClientCommand(iAttr);
            // The handle is created before the checks below but is returned only when the command
            // is queued.
            Advising advising = new Advising(cmd, new Advising.DelegateOnChange(this.Cancel));
            lock (_sync)
            {
                cmd._type = ClientCommand.Type.Advise;
                cmd._adviseanswer = answer;
                // Client times are converted to local time because archive record times are built
                // from the device clock as local values.
                cmd._startTime = startTime.ToLocalTime();
                // An Advise starts at the requested time and ends now; after the first delivery
                // the completed flag lets newer records through regardless of this end time.
                cmd._endTime = System.DateTime.Now;

                // An item with no archive, or an empty or reversed range, is refused before the
                // command is queued.
                if (!_iAttr._isarchive || cmd._startTime >= cmd._endTime)
                {
                    answer.OnRead(E_FAIL);
                    return null;
                }

                _iAttr._clientCmd.Add(cmd);

                if (_iAttr._isasyncarchive == false)
                {
                    _cmdArray_HistoryRead[(int)_iAttr._data._type].Add(cmd);
                    // The request flag is taken by ExecuteHDAReadCommands on the next loop and
                    // passed to the periodic reader groups.
                    _itemEvents._archiveCmd = true;
                }
                else
                {
                    _cmdArray_HistoryReadAsync[(int)_iAttr._data._type].Add(cmd);
                    _itemEvents._archiveAsyncCmd = true;
                }
            }
            return advising;
        }

        /// <summary>
        /// Queues a one-shot history read for records from startTime to endTime inclusive, compared
        /// in local time. The first archive pass that finds matching records answers it and removes
        /// the command; a pass that finds none answers E_FAIL.
        /// </summary>
        public void HistoryRead(ItemProperties iAttr, DateTime startTime, DateTime endTime, IHistorianReadAnswer answer)
        {
            if (answer == null) throw new ArgumentNullException("answer");

            if (DeviceVersion.DoesItHave_Archive(_version) == 0)
            {
                answer.OnRead(E_FAIL);
                return;
            }

            ItemProperties_ADI _iAttr = (ItemProperties_ADI)iAttr;
            ClientCommand cmd = new ClientCommand(iAttr);            
            lock (_sync)
            {
                cmd._type = ClientCommand.Type.HistoryRead;
                cmd._historyreadanswer = answer;
                cmd._startTime = startTime.ToLocalTime();
                cmd._endTime = endTime.ToLocalTime();

                if (!_iAttr._isarchive || cmd._startTime >= cmd._endTime)
                {
                    answer.OnRead(E_FAIL);
                    return;
                }

                _iAttr._clientCmd.Add(cmd);
                if (_iAttr._isasyncarchive == false)
                {
                    _cmdArray_HistoryRead[(int)_iAttr._data._type].Add(cmd);
                    _itemEvents._archiveCmd = true;
                }
                else
                {
                    _cmdArray_HistoryReadAsync[(int)_iAttr._data._type].Add(cmd);
                    _itemEvents._archiveAsyncCmd = true;
                }
            }
        }

        public void Cancel(ClientCommand cmd)
        {
            lock (_sync)
            {
                // Cancelling sets the archive flag so the reader loop runs again and the cancelled
                // command is cleaned up on the next timer.
                if (((ItemProperties_ADI)cmd._iAttr)._isasyncarchive == false)
                    _itemEvents._archiveCmd = true;
                else
                    _itemEvents._archiveAsyncCmd = true;
                // The command stays in its arrays until ControlClientCommands sees this flag. The
                // read and archive loops skip it in the meantime.
                cmd._iscancelled = true;
            }
        }

        /// <summary>
        /// Builds the DA value of an item. The Connection item yields a bool for the connection
        /// state, archive items a fixed error text, and other items a field of the cached blocks.
        /// </summary>
        public InSAT.OPC.OpcValue GetOpcValue(ItemProperties iAttr)
        {
            InSAT.OPC.OpcValue val = null;
            ItemProperties_ADI _iAttr = (ItemProperties_ADI)iAttr;

            try
            {
                // Значение служебного свойства setConnection
                if (_iAttr._data._type == Device_ADI_ItemData.Type.Connection)
                {
                    // Свойство условное подключение реализуем как "свойство на чтение"
                    val = new OpcValue(!(_connection == false || _transmitChanel._state != TransmitChanel.State.connect), InSAT.OPC.OpcQuality.Good, System.DateTime.Now);
                }
                else
                {

                if (_iAttr._isarchive)
                {
                    // Archive items have no current value; DA reads return a bad-configuration
                    // value pointing to HDA.
                    val = new OpcValue("Use HDA client for archive variables!", OpcQuality.BadConfigurationError, System.DateTime.Now);
                }
                else
                {
                    // Вернуть текущее значение итема
                    val = GetOpcValue(_iAttr._data);

                    // Для итемов типа commom setConnection сбрасывает качество на 0x18  = “Bad; substitute value”
                    if (val != null)
                    {
                        // When the device is offline the last cached value is still returned, but
                        // with BadSubstituteValue quality.
                        if (_connection == false || _transmitChanel._state != TransmitChanel.State.connect)
                        {
                            val = new OpcValue(val.Value, OpcQuality.BadSubstituteValue, val.Time);
                        }
                    }
                }

                }
            }
            catch (Exception ex)
            {
                ExceptionEx.Informer(ex.Message);
                _transmitChanel.AddMessage(CommonNamespace.ClassError.exception_error, 0, ex.Message);
            }

            // Every path ends in CheckOpcValue, including the null value left by an exception.
            return DriverItem.CheckOpcValue(val, _driver.Services);
        }

        /// <summary>
        /// Answers ready client commands of an item and removes finished or cancelled ones.
        /// </summary>
        private void ControlClientCommands(ItemProperties iAttr)
        {
            int i, j;
            ItemProperties_ADI _iAttr = (ItemProperties_ADI)iAttr;
            ClientCommandArray relarray = new ClientCommandArray();
            OpcValue[] ovalues = null;
            ClientCommand cmd = null;
            OpcValue value = null;

            lock (_sync)
            {
                for (i = 0; i < _iAttr._clientCmd.GetCount(); i++)
                {
                    cmd = _iAttr._clientCmd.GetAt(i);
                    if (cmd._iscancelled)
                    {
                        // Cancelled commands are withdrawn without any answer to the client.
                        RemoveClientCmdFromArrays(cmd);
                        relarray.Add(cmd);
                    }
                    else if (cmd._isready)
                    {
                        // The ready flag is cleared before answering so an Advise command can be
                        // filled again by the next archive pass; read, write and finished history
                        // commands are removed instead.
                        cmd._isready = false;
                        switch (cmd._type)
                        {
                            case ClientCommand.Type.DirectRead:
                                if (cmd._resultcode == 0)
                                {
                                    // The answer carries the cached value at this tick, so a poll
                                    // between the device read and this tick may already have
                                    // refreshed it.
                                    value = GetOpcValue(iAttr);
                                    // Times go to the client in UTC, while the driver keeps them
                                    // in local time internally.
                                    cmd._readinganswer.OnRead(new OpcValue(value.Value, value.Quality, value.Time.ToUniversalTime()));
                                }
                                else
                                    cmd._readinganswer.OnRead(cmd._resultcode);
                                RemoveClientCmdFromArrays(cmd);
                                relarray.Add(cmd);
                                break;
                            case ClientCommand.Type.DirectWrite:
                                // Write results store the item's current value as its last value
                                // before the stored code is sent.
                                iAttr._item._lastVal = GetOpcValue(iAttr);
                                cmd._writinganswer.OnWrite(cmd._resultcode);
                                RemoveClientCmdFromArrays(cmd);
                                relarray.Add(cmd);
                                break;
                            case ClientCommand.Type.Advise:
                            case ClientCommand.Type.HistoryRead:
                                if (cmd._resultcode == 0)
                                {
                                    // The collected history values are handed over and then
                                    // cleared, so each value reaches the client once.
                                    ovalues = new OpcValue[cmd._OPC_HDA_Values.Count];
                                    for (j = 0; j < cmd._OPC_HDA_Values.Count; j++)
                                    {
                                        value = (OpcValue)cmd._OPC_HDA_Values[j];
                                        ovalues[j] = new OpcValue(value.Value, value.Quality, value.Time.ToUniversalTime());
                                    }
                                    cmd._OPC_HDA_Values.Clear();
                                    if (cmd._type == ClientCommand.Type.HistoryRead)
                                    {
                                        // A history read that has not yet reached its completion
                                        // pass answers with partial data and the "more data" flag
                                        // set; the completed pass sends the last chunk and removes
                                        // the command.
                                        if (cmd._hdareadcompleted == false)
                                            cmd._historyreadanswer.OnRead(ovalues, true);
                                        else
                                        {
                                            cmd._historyreadanswer.OnRead(ovalues, false);
                                            RemoveClientCmdFromArrays(cmd);
                                            relarray.Add(cmd);
                                        }
                                    }
                                    else if (ovalues.Length > 0)
                                    {
                                        // An Advise with no new values sends nothing and keeps
                                        // waiting. Outside a cancel, it is never removed here.
                                        cmd._adviseanswer.OnRead(ovalues);
                                    }
                                }
                                else if (cmd._type == ClientCommand.Type.HistoryRead)
                                {
                                    cmd._historyreadanswer.OnRead(cmd._resultcode);
                                    RemoveClientCmdFromArrays(cmd);
                                    relarray.Add(cmd);
                                }
                                else
                                    cmd._adviseanswer.OnRead(cmd._resultcode);
                                break;
                            default:
                                // Any other command type throws out of the timer callback. The
                                // lock on _sync is released as the exception unwinds.
                                throw new ExceptionEx(string.Format("Метод ADIDevice::ControlClientCommands: недопустимый тип команды {0}!", cmd._type.ToString()), _driver.Services);
                        }
                    }
                }
                // Commands are removed from the item after the loop so removal does not shift
                // indices during iteration.
                for (i = 0; i < relarray.GetCount(); i++)
                {
                    _iAttr._clientCmd.Remove(relarray.GetAt(i));
                }
            }
        }

        private void RemoveClientCmdFromArrays(ClientCommand cmd)
        {
            try
            {
                int i;
                ItemProperties_ADI _iAttr;
                _iAttr = (ItemProperties_ADI)cmd._iAttr;
                i = (int)_iAttr._data._type;
                // A command lives in only one array, but it is removed from all four of its type
                // so the caller does not need to know which.
                _cmdArray_Read[i].Remove(cmd);
                _cmdArray_Write[i].Remove(cmd);
                _cmdArray_HistoryRead[i].Remove(cmd);
                _cmdArray_HistoryReadAsync[i].Remove(cmd);
            }
            catch (Exception ex)
            {
                // Errors are only logged, so callers that loop over several commands keep going.
                _driver.Services.Logger.AddMessage("Device_ADI::RemoveClientCmdFromArrays - " + ex.Message);
            }
        }

        /// <summary>
        /// Each set bit becomes a short code joined by commas: bits 0 and 4 give "К,P1&lt;"; bits 2
        /// and 3 and bits above 12 are ignored, and 0 gives an empty string.
        /// </summary>
        public string PrintSysError(uint val)
        {
            // Bits are tested in ascending order, which fixes the order of the codes in the
            // result.
            string ret = "";
            if (Bits.GET_BIT(val, 0) == true)
            {
                if (ret != "") ret += ",";
                ret += "К";
            }
            if (Bits.GET_BIT(val, 1) == true)
            {
                if (ret != "") ret += ",";
                ret += "Д";
            }
            if (Bits.GET_BIT(val, 4) == true)
            {
                if (ret != "") ret += ",";
                ret += "P1<";
            }
            if (Bits.GET_BIT(val, 5) == true)
            {
                if (ret != "") ret += ",";
                ret += "P1>";
            }
            if (Bits.GET_BIT(val, 6) == true)
            {
                if (ret != "") ret += ",";
                ret += "P2<";
            }
            if (Bits.GET_BIT(val, 7) == true)
            {
                if (ret != "") ret += ",";
                ret += "P2>";
            }
            if (Bits.GET_BIT(val, 8) == true)
            {
                if (ret != "") ret += ",";
                ret += "LIN";
            }
            if (Bits.GET_BIT(val, 9) == true)
            {
                if (ret != "") ret += ",";
                ret += "Н";
            }
            if (Bits.GET_BIT(val, 10) == true)
            {
                if (ret != "") ret += ",";
                ret += "NOPWR";
            }
            if (Bits.GET_BIT(val, 11) == true)
            {
                if (ret != "") ret += ",";
                ret += "KEY";
            }
            if (Bits.GET_BIT(val, 12) == true)
            {
                if (ret != "") ret += ",";
                ret += "KLB";
            }
            return ret;
        }

        /// <summary>
        /// Turns a stored baud code into text for event lines. Unknown codes become
        /// STR_UNKNOWN_VALUE here, while GetOpcValue_Tunes reports any code other than 1 as 9600.
        /// </summary>
        public string GetStrBaudRate(int val)
        {
            string ret;
            switch (val)
            {
                case 0: ret = "9600"; break;
                case 1: ret = "19200"; break;
                default:
                    ret = STR_UNKNOWN_VALUE;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Serves both input-type parameters in event lines. Example: code 1 gives "счет имп.", and
        /// codes above 2 give STR_UNKNOWN_VALUE.
        /// </summary>
        public string GetStrDIType(int val)
        {
            string ret;
            switch (val)
            {
                case 0: ret = "не исп."; break;
                case 1: ret = "счет имп."; break;
                case 2: ret = "дискр.вход"; break;
                default:
                    ret = STR_UNKNOWN_VALUE;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Two codes are known: 0 gives "НЗ" and 1 gives "НР". Any other code gives
        /// STR_UNKNOWN_VALUE.
        /// </summary>
        public string GetStrDILevel(int val)
        {
            string ret;
            switch (val)
            {
                case 0: ret = "НЗ"; break;
                case 1: ret = "НР"; break;
                default:
                    ret = STR_UNKNOWN_VALUE;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Output mode codes 0 to 9 have texts. Example: code 3 gives "вкл.при P1&gt;устаки", and
        /// code 10 gives STR_UNKNOWN_VALUE.
        /// </summary>
        public string GetStrDOMode(int val)
        {
            string ret;
            switch (val)
            {
                case 0: ret = "выключен"; break;
                case 1: ret = "вкл.по сраб.V1"; break;
                case 2: ret = "вкл.по сраб.V2"; break;
                case 3: ret = "вкл.при P1>устаки"; break;
                case 4: ret = "вкл.при P1<устаки"; break;
                case 5: ret = "вкл.при P2>устаки"; break;
                case 6: ret = "вкл.при P2<устаки"; break;
                case 7: ret = "вкл.при G>устаки"; break;
                case 8: ret = "вкл.при G<устаки"; break;
                case 9: ret = "вкл.по ком.RS-232"; break;
                default:
                    ret = STR_UNKNOWN_VALUE;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Chooses a formatter by block type. Connection and archive types are handled before this
        /// is called from GetOpcValue(ItemProperties); any other type throws, which that caller
        /// catches, leaving a null value.
        /// </summary>
        public OpcValue GetOpcValue(Device_ADI_ItemData date)
        {
            switch (date._type)
            {
                case Device_ADI_ItemData.Type.Common:
                    return GetOpcValue_Common(date);
                case Device_ADI_ItemData.Type.Current:
                    return GetOpcValue_Current(date);
                case Device_ADI_ItemData.Type.Tunes:
                    return GetOpcValue_Tunes(date);
                default:
                    throw new ExceptionEx(string.Format("Метод ADIDevice::GetOpcValue: недопустимый тип данных {0}!", date._type.ToString()), _driver.Services);
            }
        }

        /// <summary>
        /// Reads only from _version, so values reflect the last version read. The time stamp is the
        /// current time, not the time of that read.
        /// </summary>
        public OpcValue GetOpcValue_Common(Device_ADI_ItemData date)
        {
            try
            {
                object val = null;
                switch ((Device_ADI_ItemData.Common)date._subtype)
                {
                    case Device_ADI_ItemData.Common.Name:
                        // The name is built from the device label plus the IOut and archive
                        // capability values taken from the version block.
                        val = string.Format("{0}-{1}-{2}", _TargetDevice, DeviceVersion.DoesItHave_IOut(_version), DeviceVersion.DoesItHave_Archive(_version));
                        break;
                    case Device_ADI_ItemData.Common.Serial:
                        val = _version._SerialNumVar;
                        break;
                    case Device_ADI_ItemData.Common.HardwareVersion:
                        // The high byte is printed before the low one: 0x0102 gives "АВ 01.02".
                        val = string.Format("АВ {0}.{1}",
                                            ((_version._HardwareVersion >> 8) & 0xFF).ToString("D2"),
                                            (_version._HardwareVersion & 0xFF).ToString("D2"));
                        break;
                    case Device_ADI_ItemData.Common.SoftwareVersion:
                        val = string.Format("ПВ {0}.{1}",
                                            ((_version._SoftwareVersion >> 8) & 0xFF).ToString("D2"),
                                            (_version._SoftwareVersion & 0xFF).ToString("D2"));
                        break;
                    // CRC values are shown as four upper-case hex digits: 0x1A2B gives "1A2B".
                    case Device_ADI_ItemData.Common.CrcPoMean:
                        val = string.Format("{0}", _version._CrcPoMean.ToString("X4"));
                        break;
                    case Device_ADI_ItemData.Common.CrcTunes:
                        val = string.Format("{0}", _version._CrcTunes.ToString("X4"));
                        break;
                    case Device_ADI_ItemData.Common.CrcKalibr:
                        val = string.Format("{0}", _version._CrcKalibr.ToString("X4"));
                        break;
                    default:
                        throw new ExceptionEx(string.Format("Метод ADIDevice::GetOpcValue_Common: недопустимый тип данных {0}!", ((Device_ADI_ItemData.Common)date._subtype).ToString()), _driver.Services);
                }

                if (val != null)
                    return DriverItem.CheckOpcValue(new InSAT.OPC.OpcValue(val, OpcQuality.Good, System.DateTime.Now), _driver.Services);
            }
            catch (Exception)
            {
                // Any failure while building a value, such as an index outside the arrays, yields
                // null instead of an exception.
                return null;
            }
            return null;
        }

        /// <summary>
        /// Works like GetOpcValue_Common but reads _current. Indexed V and P use the item's
        /// _number, and an index outside the array ends in the catch with null.
        /// </summary>
        public OpcValue GetOpcValue_Current(Device_ADI_ItemData date)
        {
            try
            {
                object val = null;
                switch ((Device_ADI_ItemData.Current)date._subtype)
                {
                    case Device_ADI_ItemData.Current.Date:
                        val = _current._chrono.ToDateTime();
                        break;
                    case Device_ADI_ItemData.Current.Discharge_LIN:
                        val = _current._dischargelin;
                        break;
                    case Device_ADI_ItemData.Current.VPlus_LIN:
                        val = _current._vintegralpluslin;
                        break;
                    case Device_ADI_ItemData.Current.VMinus_LIN:
                        val = _current._vintegralminuslin;
                        break;
                    case Device_ADI_ItemData.Current.V:
                        val = _current._vintegral[date._number];
                        break;
                    case Device_ADI_ItemData.Current.P:
                        val = _current._pressure[date._number];
                        break;
                    case Device_ADI_ItemData.Current.IOut:
                        val = _current._iout;
                        break;
                    case Device_ADI_ItemData.Current.Errors:
                        val = _current._errors; 
                        break;
                    case Device_ADI_ItemData.Current.RTCCorrection:
                        val = _current._timecorr;
                        break;
                    case Device_ADI_ItemData.Current.Narabotka:
                        val = _current._narabotka;
                        break;
                    case Device_ADI_ItemData.Current.NoPower:
                        val = _current._nopower;
                        break;
                    case Device_ADI_ItemData.Current.PCSerial:
                        val = _current._pcserial;
                        break;
                    default:
                        throw new ExceptionEx(string.Format("Метод ADIDevice::GetOpcValue_Current: недопустимый тип данных {0}!", ((Device_ADI_ItemData.Current)date._subtype).ToString()), _driver.Services);
                }
                if (val != null)
                    return DriverItem.CheckOpcValue(new InSAT.OPC.OpcValue(val, OpcQuality.Good, System.DateTime.Now), _driver.Services);
            }
            catch (Exception)
            {
                return null;
            }
            return null;
        }  

        /// <summary>
        /// Reads from _tunes. Piterflow is turned into a bool from its stored code and BaudRate
        /// into a number.
        /// </summary>
        public OpcValue GetOpcValue_Tunes(Device_ADI_ItemData date)
        {
            try
            {
                object val = null;
                switch ((Device_ADI_ItemData.Tunes)date._subtype)
                {
                    case Device_ADI_ItemData.Tunes.NetNum:
                        val = _tunes._common._netAddr;
                        break;
                    case Device_ADI_ItemData.Tunes.ReportHour:
                        val = _tunes._common._reportHour;
                        break;
                    case Device_ADI_ItemData.Tunes.ReportDay:
                        val = _tunes._common._reportDay;
                        break;
                    case Device_ADI_ItemData.Tunes.Piterflow:
                        val = (_tunes._common._piterflow != 0);
                        break;
                    case Device_ADI_ItemData.Tunes.BaudRate:
                        // Baud code 1 means 19200; every other code, including unknown ones, is
                        // reported as 9600.
                        val = ((_tunes._common._baudrate == 1) ? 19200 : 9600);
                        break;
                    case Device_ADI_ItemData.Tunes.Weight:
                        // Weight reads _diinputs and Pmax reads _iinputs at the item's zero-based
                        // _number. The bare names "Weight" and "Pmax" use the default _number.
                        val = _tunes._diinputs[date._number]._weight;
                        break;
                    case Device_ADI_ItemData.Tunes.Pmax:
                        val = _tunes._iinputs[date._number]._pmax;
                        break;
                    case Device_ADI_ItemData.Tunes.IOutGmin:
                        val = _tunes._ioutputs[date._number]._gmin;
                        break;
                    case Device_ADI_ItemData.Tunes.IOutGmax:
                        val = _tunes._ioutputs[date._number]._gmax;
                        break;
                    default:
                        throw new ExceptionEx(string.Format("Метод ADIDevice::GetOpcValue_Tunes: недопустимый тип данных {0}!", ((Device_ADI_ItemData.Tunes)date._subtype).ToString()), _driver.Services);
                }
                if (val != null)
                    return DriverItem.CheckOpcValue(new InSAT.OPC.OpcValue(val, OpcQuality.Good, System.DateTime.Now), _driver.Services);
            }
            catch (Exception)
            {
                return null;
            }
            return null;
        }
		#endregion
    }
}
