/*
 * Drives a TV7 meter over Modbus on behalf of an OPC server. It turns item kind strings into typed
 * item properties and queues client requests (direct read, write, advise, history read) as
 * commands, both on the item and in per-type arrays guarded by `_sync`. The worker's `WorkLoop`
 * runs after `GetConnect` has filled the device image, archive ranges and tunes. On each pass it
 * executes one pending write, then pending reads, then one step of each archive walk, then
 * subscription polls, and marks commands ready. Each item's timer (`ControlClientCommands`) then
 * passes ready results to the client callbacks and drops finished commands. Device I/O mostly runs
 * outside `_sync`, so callbacks can queue work while an exchange is in progress.
 */
using System;
using System.Collections;
using System.Text;
using System.Net.Sockets;
using System.IO.Ports;

using InSAT.MasterOpc.Common;
using InSAT.OPC;

using CommonNamespace;

using Device_TV7_Internal;

namespace LanvoTia.TV7
{
    /// <summary>
    /// Device element for one TV7 meter. Client-facing callbacks queue commands and read the cached
    /// device image, while the worker methods below perform the Modbus exchanges and fill that
    /// image and the archive caches.
    /// </summary>
    internal class Device_TV7 : BasicDevice
    {
        /// <summary>
        /// Extended Modbus error codes numbered consecutively from 0x80, so operation_timeout is
        /// 0x81 and stop_buf is 0x8B. archiv_date_not_in_range (0x84) and no_archiv_date (0x85) are
        /// the two codes that `ReadSyncArchive` and `ReadAsyncArchive` treat as non-fatal.
        /// </summary>
        public enum ModbusExtError : int
        {
            ext_devices_not_configured = 0x80,
            operation_timeout,
            execution_error,
            phys_chanels_not_configured,
            archiv_date_not_in_range,
            no_archiv_date,
            flash_read_error,
            flash_write_error,
            discr_chanels_not_configured,
            get_next_buf,
            repeat_buf,
            stop_buf
        }
        /// <summary>
        /// `GetExtendedModbusSize` picks 300 when `_tv7.IsLess0500()` is true and 350 otherwise.
        /// The chosen value is passed as the last argument of every `ReadWriteModbus_48` call in
        /// this class.
        /// </summary>
        private const ushort EXTENDED_MODBUS_SIZE_LESS0500 = 300;
        private const ushort EXTENDED_MODBUS_SIZE_MORE0500 = 350;

        /// <summary>
        /// One entry per `CItemProperties.Type`. `GetSubscribeProperties` rebuilds the subscriber
        /// count and shortest update interval of each entry. `GetSubscribeValues` and
        /// `ExecuteDAReadCommands` stamp `_lastupdate` after reading that type.
        /// </summary>
        private SubscribeProperties[] _subscribeProperties;			
        /// <summary>
        /// Set true only at the end of a fully successful `GetConnect`, and cleared whenever a
        /// `WorkLoop` step returns an error. `GetOpcValue` combines it with the channel state to
        /// decide connection status and quality.
        /// </summary>
        private bool _connection;
        /// <summary>
        /// `GetItemProperties` adds each new item to exactly one of these lists, chosen by
        /// `_isarchive`. Only `_currentItems` is scanned when subscription intervals are computed.
        /// </summary>
        private ArrayList _currentItems = new ArrayList();			
        private ArrayList _archiveItems = new ArrayList();			
        /// <summary>
        /// Floor for nonzero item update periods, enforced in `OnChange`.
        /// </summary>
        private TimeSpan _minSubscribeInterval = new TimeSpan(0, 0, 5);			
        /// <summary>
        /// Flags raised by the client-facing callbacks and consumed by the worker: item set
        /// changed, new sync or async archive command, and counts of archive commands still
        /// unfinished after the last pass.
        /// </summary>
        private ItemEvents _itemEvents = new ItemEvents();			

        /// <summary>
        /// Command queues indexed by the item's data type. A queued command is also held in its
        /// item's `_clientCmd` list; `RemoveClientCmdFromArrays` takes it out of all four arrays,
        /// and `ControlClientCommands` removes it from the item.
        /// </summary>
        private ClientCommandArray[] _cmdArray_Read = new ClientCommandArray[(int)CItemProperties.Type.Size];
        private ClientCommandArray[] _cmdArray_Write = new ClientCommandArray[(int)CItemProperties.Type.Size];
        private ClientCommandArray[] _cmdArray_HistoryRead = new ClientCommandArray[(int)CItemProperties.Type.Size];
        private ClientCommandArray[] _cmdArray_HistoryReadAsync = new ClientCommandArray[(int)CItemProperties.Type.Size];

        /// <summary>
        /// Text for each extended error code, filled in the constructor and handed to the protocol
        /// layer on every exchange.
        /// </summary>
        private ModbusExtendErrors _extErrors = new ModbusExtendErrors();

        /// <summary>
        /// Per-archive caches of raw records keyed by date. `ReadSyncArchive` fills them (including
        /// records the device reported as missing), and `SearchArchRecordInCash` looks them up
        /// during the archive walk.
        /// </summary>
        private ArchiveCash _hourArchiveCash = new ArchiveCash();
        private ArchiveCash _dailyArchiveCash = new ArchiveCash();
        private ArchiveCash _monthArchiveCash = new ArchiveCash();
        private ArchiveCash _itogoArchiveCash = new ArchiveCash();

        /// <summary>
        /// Single lock for the command arrays, item lists, event flags and per-command state shared
        /// between client callbacks and the worker.
        /// </summary>
        private object _sync = new object();
        
        private DateTime _lastAnalizeArchive = DateTime.MinValue;
        /// <summary>
        /// Time of the last archive-range reread for sync and async archives. When no new command
        /// arrives, a reread happens once `_analizeArchiveRangePeriod` has elapsed and some archive
        /// command is still pending.
        /// </summary>
        private DateTime _lastAnalizeArchiveRange = DateTime.MinValue;
        private DateTime _lastAnalizeArchiveAsyncRange = DateTime.MinValue;
        /// <summary>
        /// 20 minutes. Used as the range reread period for both archive walks, and as the minimum
        /// poll interval for subscribed ArchRange items.
        /// </summary>
        private TimeSpan _analizeArchiveRangePeriod = new TimeSpan(0, 20, 0);

        /// <summary>
        /// Indexed by `CItemProperties.Async`: the record cache and the incremental read state
        /// (next index, remaining count, completion count) of each async archive.
        /// </summary>
        private ArchiveAsyncCash[] _asyncArchiveCash = new ArchiveAsyncCash[(int)CItemProperties.Async.Size];
        private AsyncArchRead[] _asyncArchRead = new AsyncArchRead[(int)CItemProperties.Async.Size];

        /// <summary>
        /// Defaults for protocol, retry count and retry timeout in ms. `GetConnectionProperties`
        /// overwrites them from the Connection item's properties.
        /// </summary>
        public ConnectionParams.ProtoType _protoType = ConnectionParams.ProtoType._modbusrtu;		        
        public int _repeatCnt = 5;																								        
        public int _repeatTout = 3000;																							        
        /// <summary>
        /// Scratch buffers of 1024 bytes. `_bufferr` receives read data; `_bufferw` holds the
        /// payload written (password, service command, archive request parameters).
        /// </summary>
        private byte[] _bufferr = new byte[1024];
        private byte[] _bufferw = new byte[1024];

        /// <summary>
        /// Modbus slave address, set from the NetAddress property in `GetConnectionProperties`.
        /// </summary>
        public byte _netAddr;																                            

        /// <summary>
        /// Device memory image and codec. It supplies register address and size for each block via
        /// `GetModbusVarProperties`, stores received bytes via `CopyData`, decodes values for OPC
        /// and holds the password used by `WriteCmd`.
        /// </summary>
        private TV7Class _tv7 = new TV7Class();
        /// <summary>
        /// Reusable register descriptors for the read side (`_varPropr`) and the write side
        /// (`_varPropw`). `ReadAsyncArchive` temporarily enlarges `_varPropr.m_size` and restores
        /// it after a successful read.
        /// </summary>
        private CModbusVarProperties _varPropr = new CModbusVarProperties();
        private CModbusVarProperties _varPropw = new CModbusVarProperties();

        /// <summary>
        /// Device settings extracted by `GetTunes`. The archive walk uses the report hour and
        /// report day to step daily, monthly and total archive dates.
        /// </summary>
        private Tunes _tunes = new Tunes();

        /// <summary>
        /// Builds every per-type and per-async-kind structure up front, so later code can index the
        /// arrays by type without null checks.
        /// </summary>
        public Device_TV7(IElementOptions options, IItemCallback callback, Driver driver, TransmitChanel transmitChanel)
            : base(options, callback, driver, transmitChanel)
        {
            // Nested groups get these delegates, so items created anywhere under the device are
            // parsed and registered by this instance.
            _addChild = new Group.DelegateAddChild(AddChildItem);
            _removeChild = new Group.DelegateRemoveChild(RemoveChildItem);

            // Registers a text for each extended code 0x80..0x8B so the protocol layer can report
            // device-side errors.
            _extErrors.Add((int)ModbusExtError.ext_devices_not_configured, "Список внешних устройств не сконфигурирован");
            _extErrors.Add((int)ModbusExtError.operation_timeout, "Операция не выполнена из-за истечения тайм-аута");
            _extErrors.Add((int)ModbusExtError.execution_error, "Ошибка выполнения");
            _extErrors.Add((int)ModbusExtError.phys_chanels_not_configured, "Настройки физических каналов ИМ не являются актуальными");
            _extErrors.Add((int)ModbusExtError.archiv_date_not_in_range, "Указанная дата вне диапазона архива прибора");
            _extErrors.Add((int)ModbusExtError.no_archiv_date, "Нет данных за указанную дату");
            _extErrors.Add((int)ModbusExtError.flash_read_error, "Ошибка чтения из флэши");
            _extErrors.Add((int)ModbusExtError.flash_write_error, "Ошибка записи во флэш");
            _extErrors.Add((int)ModbusExtError.discr_chanels_not_configured, "Настройки дискретных каналов ввода/вывода не являются актуальными");
            _extErrors.Add((int)ModbusExtError.get_next_buf, "Дать следующий фрагмент данных");
            _extErrors.Add((int)ModbusExtError.repeat_buf, "Повторить переданный фрагмент данных");
            _extErrors.Add((int)ModbusExtError.stop_buf, "Остановить процесс передачи");

            // Sized by `CItemProperties.Type.Size`; an item whose type is still `Size` (unset) is
            // excluded by index checks in `GetSubscribeProperties`.
            _subscribeProperties = new SubscribeProperties[(int)CItemProperties.Type.Size];

            for (int i = 0; i < (int)CItemProperties.Type.Size; i++)
            {
                _subscribeProperties[i] = new SubscribeProperties();
                _cmdArray_Read[i] = new ClientCommandArray();
                _cmdArray_Write[i] = new ClientCommandArray();
                _cmdArray_HistoryRead[i] = new ClientCommandArray();
                _cmdArray_HistoryReadAsync[i] = new ClientCommandArray();
            }

            // One async cache and read-state object per async kind, indexed by
            // `CItemProperties.Async`.
            for (int i = 0; i < (int)CItemProperties.Async.Size; i++)
            {
                _asyncArchiveCash[i] = new ArchiveAsyncCash();
                _asyncArchRead[i] = new AsyncArchRead();
            }
        }

        #region IDevice Members
        /// <summary>
        /// Creates the child element named by the options. Items get `GetItemProperties` as their
        /// constructor delegate; groups share this device's add/remove delegates. Any other kind
        /// throws. Created items are counted in the driver's totals.
        /// </summary>
        public IDriverElement AddChildItem(IElementOptions options, IItemCallback callback)
        {
            IDriverElement element = null;

            switch (Common.GetKindOfItem(options))				
            {
                case Common.KindOfItem.ITEM:
                    element = new DriverItem(options, callback, _driver, new DriverItem.DelegateConstructor(GetItemProperties));
                    break;
                case Common.KindOfItem.GROUP:
                    element = new Group(options, callback, _driver, _addChild, _removeChild);
                    break;
                default:
                    throw new ExceptionEx(string.Format("Метод TV7Device::AddChildItem: неизвестный kind при создании {0}!", options.Kind), _driver.Services);
            }

            // Only plain `DriverItem` instances are counted. The count goes to the archive or
            // current total according to `_iAttr._isarchive`, which `RemoveChildItem` later
            // reverses the same way.
            if (element != null && element.GetType() == typeof(DriverItem))
            {
                DriverItem item = (DriverItem)element;
                _driver._totalvariables++;

                if (item._iAttr._isarchive)
                {
                    _driver._totalvariablesarch++;
                }
                else
                {
                    _driver._totalvariablescurr++;
                }
            }

            return element;
        }

        /// <summary>
        /// Undoes `AddChildItem` for an item: decrements the driver counters, removes the item from
        /// the item lists, flags the subscription set as changed and drops its queued commands from
        /// the type arrays. Groups pass through unchanged. Exceptions are reported instead of
        /// thrown.
        /// </summary>
        public void RemoveChildItem(IDriverElement element)
        {
            try
            {
                if (element is DriverItem)
                {
                    if (element != null && element.GetType() == typeof(DriverItem))
                    {
                        DriverItem item = (DriverItem)element;
                        _driver._totalvariables--;

                        if (item._iAttr._isarchive)
                        {
                            _driver._totalvariablesarch--;
                        }
                        else
                        {
                            _driver._totalvariablescurr--;
                        }
                    }

                    // Taken so the worker is not iterating the lists or command arrays while the
                    // item and its commands are removed.
                    lock (_sync)
                    {
                        DriverItem item = (DriverItem)element;
                        ItemProperties_TV7 iAttr = (ItemProperties_TV7)item._iAttr;

                        // The item sits in only one of the two lists. The `ArrayList.Remove` call
                        // on the other list finds nothing and changes nothing.
                        _currentItems.Remove(element);								
                        _archiveItems.Remove(element);								
                        // Makes the next `GetSubscribeProperties` recompute intervals without this
                        // item.
                        _itemEvents._onRemoveChildEvent = true;						

                        for (int i = 0; i < iAttr._clientCmd.GetCount(); i++)		
                        {
                            ClientCommand cmd = iAttr._clientCmd.GetAt(i);			
                            RemoveClientCmdFromArrays(cmd);						
                        }

                        // Clearing after the loop keeps the index loop above stable while commands
                        // are taken out of the type arrays.
                        iAttr._clientCmd.Clear();
                    }
                }
            }
            catch (Exception ex)									
            {
                ExceptionEx.Informer(ex.Message);
                _transmitChanel.AddMessage(ClassError.exception_error, 0, ex.Message);
            }
        }

        /// <summary>
        /// Called when an item's subscription changes. It flags a subscription rebuild and raises a
        /// too-short update period to `_minSubscribeInterval`. For example, 1 s becomes 5 s, while
        /// zero (not subscribed) stays zero.
        /// </summary>
        public void OnChange(ItemProperties iAttr)					
        {
            lock (_sync)
            {
                _itemEvents._onChangeEvent = true;
                if (iAttr._item._updatePeriod != TimeSpan.Zero && iAttr._item._updatePeriod < _minSubscribeInterval)
                {
                    iAttr._item._updatePeriod = _minSubscribeInterval;
                }
            }
        }

        /// <summary>
        /// The item's timer tick is where finished device work reaches the client, through
        /// `ControlClientCommands`.
        /// </summary>
        public void OnTimer(ItemProperties iAttr)					
        {
            ControlClientCommands(iAttr);							
        }

        /// <summary>
        /// Queues a DirectRead instead of reading the device. `ExecuteDAReadCommands` later reads
        /// the item's whole type block once for all pending reads of that type, and
        /// `ControlClientCommands` answers with the refreshed image value.
        /// </summary>
        public void Read(ItemProperties iAttr, IReadAnswer reading)			
        {
            ItemProperties_TV7 attr = (ItemProperties_TV7)iAttr;

            ClientCommand clientCmd = new ClientCommand(iAttr);
            lock (_sync)
            {
                clientCmd._type = ClientCommand.Type.DirectRead;
                clientCmd._readinganswer = reading;

                attr._clientCmd.Add(clientCmd);								
                // Indexed by data type so one block read serves every pending read of the same
                // type.
                _cmdArray_Read[(int)attr._data._type].Add(clientCmd);		
            }
        }

        /// <summary>
        /// Accepts only four targets: Service Password (applied at once), Service TimeCorrection,
        /// Tunes Wi_txThreaty and Current ActiveBd. The last three are queued for
        /// `ExecuteDAWriteCommands`; everything else is answered with E_FAIL immediately.
        /// </summary>
        public void Write(ItemProperties iAttr, object value, IWriteAnswer writing)	
        {
            int subType;
            bool ok = false;
            ItemProperties_TV7 attr = (ItemProperties_TV7)iAttr;
            ClientCommand clientCmd = new ClientCommand(iAttr);

            subType = attr._data._subtype;

            if (attr._data._type == CItemProperties.Type.Service)			
            {
                switch (subType)
                {
                    // The password is stored in the device object and sent by `WriteCmd` before
                    // the protected writes (txThreaty, ActiveBd). If value is not a string, the
                    // cast throws, the catch breaks out of the switch with ok still false, and the
                    // client gets E_FAIL.
                    case (int)CItemProperties.Service.Password:	
                        try
                        {
                            _tv7._password = (string)value;
                            writing.OnWrite((int)SharedHelpers.ResultCodes.S_OK);
                        }
                        catch (Exception)
                        {
                            break;
                        }
                        // A Password write is complete here and is never queued.
                        return;
                    case (int)CItemProperties.Service.TimeCorrection:	
                        ok = true;
                        break;
                }
            }
            else if (attr._data._type == CItemProperties.Type.Tunes)		
            {
                if (subType == (int)CItemProperties.Tunes.Wi_txThreaty)	
                {
                    ok = true;
                }
            }
            else if (attr._data._type == CItemProperties.Type.Current)		
            {
                if (subType == (int)CItemProperties.Values.ActiveBd)		
                {
                    ok = true;
                }
            }

            // Queued writes are executed one per worker pass by `ExecuteDAWriteCommands` and
            // answered by `ControlClientCommands` with the result of `WriteCmd`.
            if (ok)
            {
                lock (_sync)
                {
                    clientCmd._type = ClientCommand.Type.DirectWrite;

                    clientCmd._writinganswer = writing;
                    clientCmd._writingvalue = value;

                    attr._clientCmd.Add(clientCmd);								
                    _cmdArray_Write[(int)attr._data._type].Add(clientCmd);		
                }
            }
            else
            {
                writing.OnWrite((int)SharedHelpers.ResultCodes.E_FAIL);
                return;
            }
        }

        /// <summary>
        /// Opens an archive subscription from startTime up to now and returns a handle whose cancel
        /// callback is `Cancel`. Sync archive items go to the HistoryRead arrays; async ones go to
        /// the async array. Both keep delivering new records after the initial span until
        /// cancelled.
        /// </summary>
        public IHistoricAdvising Advise(ItemProperties iAttr, DateTime startTime, IHistoricAdviseAnswer answer)	
        {
            if (answer == null)
            {
                throw new ArgumentNullException("answer");
            }

            ItemProperties_TV7 attr = (ItemProperties_TV7)iAttr;

            ClientCommand cmd = new ClientCommand(iAttr);
            Advising advising = new Advising(cmd, new Advising.DelegateOnChange(Cancel));

            lock (_sync)
            {
                cmd._type = ClientCommand.Type.Advise;						
                cmd._adviseanswer = answer;									
                // Start and end are kept in local time because the archive walk compares them with
                // device dates. Values are converted back to UTC only when delivered in
                // `ControlClientCommands`.
                cmd._startTime = startTime.ToLocalTime();						
                cmd._endTime = System.DateTime.Now;								
                // An item with no archive, or an empty or reversed interval, is refused at once,
                // without queueing.
                if (!attr._isarchive || cmd._startTime >= cmd._endTime)								
                {
                    answer.OnRead((int)SharedHelpers.ResultCodes.E_FAIL);
                    return null;
                }
                // Holding the command on the item lets that item's timer deliver its results and
                // remove it.
                attr._clientCmd.Add(cmd);									
                // The flag makes the matching archive pass reread the device's archive ranges
                // before walking, so the new command sees current ranges.
                if (!attr._isasyncarchive)									
                {
                    _cmdArray_HistoryRead[(int)attr._data._type].Add(cmd);	
                    _itemEvents._archiveCmd = true;							
                }
                else														
                {
                    _cmdArray_HistoryReadAsync[(int)attr._data._type].Add(cmd);	
                    _itemEvents._archiveAsyncCmd = true;							
                }
            }

            return advising;
        }

        /// <summary>
        /// One-shot archive read over [startTime, endTime]. It uses the same queues and validation
        /// as `Advise`, but answers in batches and is removed once its walk completes or fails.
        /// </summary>
        public void HistoryRead(ItemProperties iAttr, DateTime startTime, DateTime endTime, IHistorianReadAnswer answer)	
        {
            if (answer == null)												
            {
                throw new ArgumentNullException("answer");
            }

            ItemProperties_TV7 attr = (ItemProperties_TV7)iAttr;

            ClientCommand cmd = new ClientCommand(iAttr);

            lock (_sync)
            {
                cmd._type = ClientCommand.Type.HistoryRead;						
                cmd._historyreadanswer = answer;								
                cmd._startTime = startTime.ToLocalTime();						
                cmd._endTime = endTime.ToLocalTime();							
                if (!attr._isarchive || cmd._startTime >= cmd._endTime)								
                {
                    answer.OnRead((int)SharedHelpers.ResultCodes.E_FAIL);
                    return;
                }
                // Registered on the item so its timer delivers the batches.
                attr._clientCmd.Add(cmd);										
                if (!attr._isasyncarchive)										
                {
                    _cmdArray_HistoryRead[(int)attr._data._type].Add(cmd);		
                    _itemEvents._archiveCmd = true;								
                }
                else															
                {
                    _cmdArray_HistoryReadAsync[(int)attr._data._type].Add(cmd);	
                    _itemEvents._archiveAsyncCmd = true;						
                }
            }
        }

        /// <summary>
        /// Only marks the command cancelled; `ControlClientCommands` removes it on the item's next
        /// timer tick. The archive flag makes the next worker pass reread ranges and rewalk.
        /// </summary>
        public void Cancel(ClientCommand cmd)										
        {
            lock (_sync)
            {
                if (!((ItemProperties_TV7)cmd._iAttr)._isasyncarchive)	
                {
                    _itemEvents._archiveCmd = true;		
                }
                else									
                {
                    _itemEvents._archiveAsyncCmd = true;
                }
                cmd._iscancelled = true;					
            }
        }

        /// <summary>
        /// Builds the current OPC value for an item. Connection items report true only when the
        /// handshake succeeded and the channel is connected. Archive items return a
        /// configuration-error string. All others are decoded from the device image and downgraded
        /// to CommFailure, keeping value and time, while disconnected.
        /// </summary>
        public OpcValue GetOpcValue(ItemProperties iAttr)
        {
            OpcValue value = null;
            ItemProperties_TV7 attr = (ItemProperties_TV7)iAttr;

            try
            {
                if (attr._data._type == CItemProperties.Type.Connection)	
                {
                    int isConnect = (_connection && _transmitChanel._state == TransmitChanel.State.connect) ? 1 : 0;
                    value = new OpcValue((bool)(isConnect == 1), OpcQuality.Good, DateTime.Now);
                }
                else if (attr._isarchive)									
                {
                    value = new OpcValue("Use HDA client for archive variables!", OpcQuality.ConfigError, DateTime.Now);
                }
                else														
                {
                    // Reads the cached image, not the device; its freshness depends on the last
                    // subscription poll or direct read of that type.
                    value = _tv7.GetOpcValue(attr._data);

                    if (value != null)
                    {
                        if (!_connection || _transmitChanel._state != TransmitChanel.State.connect)
                        {
                            value = new OpcValue(value.Value, OpcQuality.CommFailure, value.Time);
                        }
                    }
                }
            }
            catch (Exception ex)												
            {
                // On an exception value stays null, and the null is what `CheckOpcValue` receives.
                ExceptionEx.Informer(ex.Message);
                _transmitChanel.AddMessage(ClassError.exception_error, 0, ex.Message);
            }

            return DriverItem.CheckOpcValue(value, _driver.Services);
        }
        #endregion

        /// <summary>
        /// Runs on an item's timer under `_sync`. Cancelled commands are removed; each ready
        /// command is answered according to its type and then either finished or left queued for
        /// the next batch. Finished commands are collected and removed from the item after the scan
        /// so indices stay valid during the loop.
        /// </summary>
        private void ControlClientCommands(ItemProperties iAttr)			
        {
            int i, j;
            ItemProperties_TV7 attr = (ItemProperties_TV7)iAttr;
            ClientCommandArray finishedCmds = new ClientCommandArray();
            OpcValue[] val_r = null;
            ClientCommand cmd = null;
            OpcValue value = null;

            lock (_sync)
            {
                for (i = 0; i < attr._clientCmd.GetCount(); i++)			
                {
                    cmd = attr._clientCmd.GetAt(i);

                    if (cmd._iscancelled)
                    {
                        RemoveClientCmdFromArrays(cmd);
                        finishedCmds.Add(cmd);
                    }
                    else if (cmd._isready)
                    {
                        // Cleared so the worker can produce the next batch for commands that stay
                        // alive (Advise, unfinished HistoryRead). The archive walkers skip
                        // commands still marked ready.
                        cmd._isready = false;

                        switch (cmd._type)
                        {
                            case ClientCommand.Type.DirectRead:
                                if (cmd._resultcode == (int)SharedHelpers.ResultCodes.S_OK)
                                {
                                    // The image was refreshed by the block read that made this
                                    // command ready, so the value reflects that read; its time is
                                    // converted to UTC for the client.
                                    value = GetOpcValue(iAttr);
                                    cmd._readinganswer.OnRead(new OpcValue(value.Value, value.Quality, value.Time.ToUniversalTime()));
                                }
                                else
                                {
                                    cmd._readinganswer.OnRead(cmd._resultcode);
                                }
                                RemoveClientCmdFromArrays(cmd);
                                finishedCmds.Add(cmd);
                                break;
                            case ClientCommand.Type.DirectWrite:
                                // Refreshes the item's last value from the image and reports
                                // `WriteCmd`'s result code.
                                iAttr._item._lastVal = GetOpcValue(iAttr);
                                cmd._writinganswer.OnWrite(cmd._resultcode);
                                RemoveClientCmdFromArrays(cmd);
                                finishedCmds.Add(cmd);
                                break;
                            case ClientCommand.Type.Advise:
                            case ClientCommand.Type.HistoryRead:
                                if (cmd._resultcode == (int)SharedHelpers.ResultCodes.S_OK)
                                {
                                    // Takes the values gathered since the last delivery, converts
                                    // their times to UTC and empties the buffer so each value is
                                    // delivered once.
                                    val_r = new OpcValue[cmd._OPC_HDA_Values.Count];
                                    for (j = 0; j < cmd._OPC_HDA_Values.Count; j++)
                                    {
                                        value = (OpcValue)cmd._OPC_HDA_Values[j];
                                        val_r[j] = new OpcValue(value.Value, value.Quality, value.Time.ToUniversalTime());
                                    }
                                    cmd._OPC_HDA_Values.Clear();
                                    if (cmd._type == ClientCommand.Type.HistoryRead)
                                    {
                                        // While the walk is not complete the batch is sent with
                                        // true and the command stays queued. The final batch is
                                        // sent with false, and the command is finished.
                                        if (!cmd._hdareadcompleted)
                                        {
                                            cmd._historyreadanswer.OnRead(val_r, true);
                                        }
                                        else
                                        {
                                            cmd._historyreadanswer.OnRead(val_r, false);
                                            RemoveClientCmdFromArrays(cmd);
                                            finishedCmds.Add(cmd);
                                        }
                                    }
                                    else
                                    {
                                        // Advise commands never finish here; empty batches are not
                                        // sent, and the subscription stays until `Cancel`.
                                        if (val_r.Length > 0)
                                        {
                                            cmd._adviseanswer.OnRead(val_r);
                                        }
                                    }
                                }
                                else
                                {
                                    // A failed HistoryRead is answered with its code and finished.
                                    // A failed Advise is told the code but stays queued.
                                    if (cmd._type == ClientCommand.Type.HistoryRead)
                                    {
                                        cmd._historyreadanswer.OnRead(cmd._resultcode);
                                        RemoveClientCmdFromArrays(cmd);
                                        finishedCmds.Add(cmd);
                                    }
                                    else
                                    {
                                        cmd._adviseanswer.OnRead(cmd._resultcode);
                                    }
                                }
                                break;
                            default:
                                // Thrown inside the lock; the exception propagates to the timer
                                // caller, and the item's remaining commands wait for the next
                                // tick.
                                throw new ExceptionEx(string.Format("Метод TV7Device::ControlClientCommands: недопустимый тип команды {0}!",
                                    cmd._type.ToString()), _driver.Services);
                        }
                    }
                }

                // Removed only after the scan because removing inside the index loop would skip
                // the next command.
                for (i = 0; i < finishedCmds.GetCount(); i++)
                {
                    attr._clientCmd.Remove(finishedCmds.GetAt(i));
                }
            }
        }

        /// <summary>
        /// Removes the command from all four arrays of its item's type, so callers need not know
        /// which array holds it. Exceptions are only logged.
        /// </summary>
        private void RemoveClientCmdFromArrays(ClientCommand cmd)
        {
            try
            {
                int t;
                ItemProperties_TV7 attr = (ItemProperties_TV7)cmd._iAttr;

                t = (int)attr._data._type;

                _cmdArray_Read[t].Remove(cmd);
                _cmdArray_Write[t].Remove(cmd);
                _cmdArray_HistoryRead[t].Remove(cmd);
                _cmdArray_HistoryReadAsync[t].Remove(cmd);
            }
            catch (Exception ex)
            {
                _driver.Services.Logger.AddMessage("Device_TV7::RemoveClientCmdFromArrays - " + ex.Message);

            }
        }

        /// <summary>
        /// Looks the date up in the cache of the given sync archive type. Null means the record was
        /// never read; any other type throws.
        /// </summary>
        private ArchiveCashRecord SearchArchRecordInCash(Chrono date, CItemProperties.Type type)
        {
            CItemProperties.Type t;
            ArchiveCashRecord record = null;

            t = type;

            switch (t)
            {
                case CItemProperties.Type.HourArchive:
                    record = _hourArchiveCash.Search(date);
                    break;
                case CItemProperties.Type.DailyArchive:
                    record = _dailyArchiveCash.Search(date);
                    break;
                case CItemProperties.Type.MonthArchive:
                    record = _monthArchiveCash.Search(date);
                    break;
                case CItemProperties.Type.ItogoArchive:
                    record = _itogoArchiveCash.Search(date);
                    break;
                default:
                    throw new ExceptionEx(string.Format("Device_TV7::SearchArchRecordInCash " +
                        "Необрабатываемый тип команды для обработки {0}", type.ToString()), _driver.Services);
            }

            return record;
        }

        /// <summary>
        /// One step of the sync archive walk. It decides whether to reread archive ranges (new
        /// command, or period elapsed with commands pending), then walks every sync command over
        /// the cache. It remembers the first uncached date and reads exactly that record from the
        /// device. Walking repeats on later passes while commands are unfinished, so each pass adds
        /// at most one record to a cache.
        /// </summary>
        private TypeError ExecuteHDAReadArchiveCommands()							
        {
            int j, k;
            int timeoutCnt = 0;
            ClientCommand cmd = null;
            CItemProperties.Type type;
            TypeError err = TypeError.no_error;
            Chrono timeoutDateChrono = new Chrono();
            // `Type.Size` means no cache miss has been recorded yet.
            CItemProperties.Type timeoutType = CItemProperties.Type.Size;
            DateTime now = DateTime.Now;
            bool needMakeRangeCmd = false;

            lock (_sync)																			
            {
                if (_itemEvents._archiveCmd)															
                {
                    _itemEvents._archiveCmd = false;													
                    needMakeRangeCmd = true;															
                }
                else if (DateTime.Now - _lastAnalizeArchiveRange >= _analizeArchiveRangePeriod)		
                {
                    for (k = 0; k < (int)CItemProperties.Type.Size; k++)
                    {
                        if (_cmdArray_HistoryRead[k].GetCount() > 0)									
                        {
                            needMakeRangeCmd = true;													
                            break;
                        }
                    }
                }
            }

            if (needMakeRangeCmd)
            {
                // The exchange runs outside `_sync` so client callbacks are not blocked during
                // Modbus I/O; a failure ends the pass and reaches `WorkLoop`.
                if ((err = GetArchiveRange()) != TypeError.no_error)		
                {
                    return err;
                }
            }

            lock (_sync)
            {
                // A walk happens after a range reread or when the previous walk left unfinished
                // commands. The counter is reset and rebuilt below from the commands still
                // incomplete.
                if (needMakeRangeCmd || _itemEvents._archiveNotReadyCnt > 0)
                {
                    _itemEvents._archiveNotReadyCnt = 0;
                    _lastAnalizeArchive = now;
                    for (k = 0; k < (int)CItemProperties.Type.Size; k++)
                    {
                        type = (CItemProperties.Type)k;

                        for (j = 0; j < _cmdArray_HistoryRead[k].GetCount(); j++)
                        {
                            cmd = _cmdArray_HistoryRead[k].GetAt(j);						
                            err = ExecuteHDAReadArchiveCommands_OneCmd(cmd, type);

                            // `timeout_error` from the per-command walk means a cache miss, not a
                            // device timeout. Only the first miss in the pass is kept, so one
                            // record is fetched per pass.
                            if (err == TypeError.timeout_error && timeoutCnt == 0)
                            {
                                timeoutType = type;
                                timeoutDateChrono.Copy(cmd._hdaLastDate);
                                timeoutCnt++;
                            }

                            // Each command still incomplete keeps `_archiveNotReadyCnt` above
                            // zero, so the next pass walks again even without a range reread.
                            if (!cmd._hdareadcompleted)
                            {
                                _itemEvents._archiveNotReadyCnt++;
                            }
                        }
                    }
                }
            }

            // Fetches the one missing record outside the lock. The next pass finds it in the cache
            // and continues from that date.
            if (timeoutCnt > 0)
            {
                if ((err = ReadSyncArchive(timeoutType, timeoutDateChrono)) != TypeError.no_error)
                {
                    return err;
                }
            }

            // Returns `no_error` either from the last per-command walk (which returned no miss) or
            // from a successful `ReadSyncArchive`.
            return err;
        }

        /// <summary>
        /// Advances one command's date cursor through the cache, adding a value for each cached
        /// date until it reaches an uncached date (returns `timeout_error`), the requested end or
        /// the device's last record. The requested interval is rounded to whole hours and clamped
        /// to the device's archive range. Throughout, a positive `DATE_ChronoDifInt(a, b)` is
        /// treated as a later than b.
        /// </summary>
        private TypeError ExecuteHDAReadArchiveCommands_OneCmd(ClientCommand cmd, CItemProperties.Type type)
        {
            int i;
            CIntervalDates intervalDates = _tv7._intervalDates;

            CArchProp first, last;
            Chrono firstChrono = new Chrono();
            Chrono lastChrono = new Chrono();
            Chrono startDate = new Chrono();
            Chrono endDate = new Chrono();
            ArchiveCashRecord record = null;
            OpcValue value = null;
            ItemProperties_TV7 attr;

            bool retError = false;


            // A command marked ready still holds undelivered values; it is left alone until
            // `ControlClientCommands` has sent them.
            if (cmd._iscancelled || cmd._isready)
            {
                return TypeError.no_error;
            }

            CItemProperties.Type t = type;

            // First and last record dates of the matching archive, as last read by
            // `GetArchiveRange` or an ArchRange poll.
            switch (t)
            {
                case CItemProperties.Type.HourArchive:
                    first = intervalDates.Hour[0];
                    last = intervalDates.Hour[1];
                    break;
                case CItemProperties.Type.DailyArchive:
                    first = intervalDates.Daily[0];
                    last = intervalDates.Daily[1];
                    break;
                case CItemProperties.Type.MonthArchive:
                    first = intervalDates.Month[0];
                    last = intervalDates.Month[1];
                    break;
                case CItemProperties.Type.ItogoArchive:
                    first = intervalDates.Itogi[0];
                    last = intervalDates.Itogi[1];
                    break;
                default:
                    throw new ExceptionEx(string.Format("Device_TV7::ExecuteHDAReadArchiveCommands (1) " +
                        "Необрабатываемый тип команды для обработки {0}", type.ToString()), _driver.Services);
            }

            // Without a valid range on both ends the command cannot be walked and goes to the
            // error path below.
            if (first.valid && last.valid)
            {
                Date.DATE_CArchProp_to_Chrono(firstChrono, first);
                Date.DATE_CArchProp_to_Chrono(lastChrono, last);
                Date.DATE_DateTime_to_Chrono(startDate, cmd._startTime);
                Date.DATE_DateTime_to_Chrono(endDate, cmd._endTime);

                // The start is rounded up to the next whole hour: 10:15:30 becomes 11:00:00, while
                // 10:00:00 stays. The end is truncated down, so 12:45 becomes 12:00.
                if ((startDate.ti_min != 0) || (startDate.ti_sec != 0))
                {
                    startDate.ti_min = 0;
                    startDate.ti_sec = 0;
                    Date.DATE_BrowseHour(true, startDate);
                }
                endDate.ti_min = 0;
                endDate.ti_sec = 0;

                // Before completion, an interval lying wholly outside the device range is
                // rejected: either the device's first record is later than the requested end, or
                // the requested start is later than its last record.
                if (!cmd._hdareadcompleted)
                {
                    if (Date.DATE_ChronoDifInt(firstChrono, endDate) > 0)
                    {
                        retError = true;
                    }

                    if (Date.DATE_ChronoDifInt(startDate, lastChrono) > 0)
                    {
                        retError = true;
                    }
                }
            }
            else
            {
                retError = true;
            }

            // A HistoryRead is finished with E_FAIL. An Advise gets no answer and is tried again
            // on later passes, when the range may have grown to reach it.
            if (retError)
            {
                if (cmd._type == ClientCommand.Type.HistoryRead)
                {
                    cmd._hdareadcompleted = true;
                    cmd._resultcode = (int)SharedHelpers.ResultCodes.E_FAIL;
                    cmd._isready = true;
                }
                return TypeError.no_error;
            }

            // Clamps the interval to the device range. For example, a request of 1st 00:00 to 10th
            // 00:00 against an hour archive of 3rd 05:00 to 8th 12:00 walks 3rd 05:00 through 8th
            // 12:00. A cursor with all date fields zero has not started and begins at the clamped
            // start.
            if (!cmd._hdareadcompleted)
            {
                if (Date.DATE_ChronoDifInt(firstChrono, startDate) > 0)
                {
                    startDate = firstChrono;
                }
                if (Date.DATE_ChronoDifInt(endDate, lastChrono) > 0)
                {
                    endDate = lastChrono;
                }
                if ((cmd._hdaLastDate.da_day == 0) && (cmd._hdaLastDate.da_mon == 0) && (cmd._hdaLastDate.da_year == 0) &&
                    (cmd._hdaLastDate.ti_hour == 0) && (cmd._hdaLastDate.ti_min == 0) && (cmd._hdaLastDate.ti_sec == 0))
                {
                    cmd._hdaLastDate = startDate;
                }
            }

            // Before completion, the walk ends with S_OK once the cursor passes endDate; only
            // Advise commands continue after that. After completion, the loop stops when the
            // cursor passes the device's last record, so an Advise waits for new records without
            // failing.
            while (true)
            {
                if (!cmd._hdareadcompleted)
                {
                    if (Date.DATE_ChronoDifInt(cmd._hdaLastDate, endDate) > 0)
                    {
                        cmd._hdareadcompleted = true;
                        cmd._resultcode = (int)SharedHelpers.ResultCodes.S_OK;
                        cmd._isready = true;
                        break;
                    }
                }
                else if (Date.DATE_ChronoDifInt(cmd._hdaLastDate, lastChrono) > 0)
                {
                    break;
                }

                // Each hit adds a value and steps the cursor, so in one call a command consumes
                // every consecutive cached date; the first miss returns `timeout_error` to the
                // caller.
                if ((record = SearchArchRecordInCash(cmd._hdaLastDate, type)) != null)					
                {
                    attr = (ItemProperties_TV7)cmd._iAttr;
                    // A date the device has no record for (cached with its error code) gives no
                    // value; the walk only steps past it.
                    if (record._error == 0)
                    {
                        value = _tv7.GetOpcValueArchive(attr._data, record._data);
                        cmd._OPC_HDA_Values.Add(DriverItem.CheckOpcValue(value, _driver.Services));
                    }
                    // Ready after any hit, even if no value was added, so progress (and
                    // completion) reaches the client on the next timer tick.
                    cmd._resultcode = (int)SharedHelpers.ResultCodes.S_OK;
                    cmd._isready = true;

                    CItemProperties.Type stepType = type;
                    switch (stepType)
                    {
                        case CItemProperties.Type.HourArchive:
                            // Hour archive: the cursor moves one hour.
                            Date.DATE_BrowseHour(true, cmd._hdaLastDate);
                            break;
                        case CItemProperties.Type.DailyArchive:
                            // добавили согласования по часу суток
                            cmd._hdaLastDate.ti_hour = _tunes._systemTunes._reportHour;
                            Date.DATE_BrowseDay(true, cmd._hdaLastDate);
                            break;
                        case CItemProperties.Type.MonthArchive:
                            //Месячные данные - Расчетный день месяца и Расчетный час дня согласования 
                            cmd._hdaLastDate.da_day = _tunes._systemTunes._reportDay;
                            cmd._hdaLastDate.ti_hour = _tunes._systemTunes._reportHour;

                            Date.DATE_BrowseMonth(true, cmd._hdaLastDate);
                            i = Date.DATE_DaysInMonth(cmd._hdaLastDate.da_mon, cmd._hdaLastDate.da_year);
                            if (cmd._hdaLastDate.da_day > i)
                            {
                                cmd._hdaLastDate.da_day = (byte)i;
                            }
                            break;
                        case CItemProperties.Type.ItogoArchive:
                            // Total archive: one day forward, then the hour set to the report
                            // hour.
                            Date.DATE_BrowseDay(true, cmd._hdaLastDate);
                            cmd._hdaLastDate.ti_hour = _tunes._systemTunes._reportHour;
                            break;
                        default:
                            throw new ExceptionEx(string.Format("Device_TV7::ExecuteHDAReadArchiveCommands (2) " +
                                "Необрабатываемый тип команды для обработки {0}", type.ToString()), _driver.Services);
                    }
                }
                else
                {
                    return TypeError.timeout_error;
                }
            }

            return TypeError.no_error;
        }

        /// <summary>
        /// One step of the async archive reads (CBD, Admin, diagnostics). It returns at once when
        /// no such command is queued, optionally rereads async archive info, and plans how many new
        /// records each kind has. It then reads one chunk of at most 15 records for the first kind
        /// with pending records and gives each open command the cached records it has not yet
        /// received.
        /// </summary>
        private TypeError ExecuteHDAReadArchiveAsyncCommands()						
        {
            int i, j;
            int idx;
            int n = 0;
            int count;
            ClientCommand cmd = null;
            TypeError err = TypeError.no_error;
            // All async items are typed `AsyncArchive`; their kind is in `_subtype`.
            ClientCommandArray clientCmds = _cmdArray_HistoryReadAsync[(int)CItemProperties.Type.AsyncArchive];
            CItemProperties.Async asyncType = CItemProperties.Async.Size;
            ArchiveAsyncCashRecord record = null;
            ItemProperties_TV7 attr;
            AsyncArchRead asyncRead = null;
            bool needMakeRangeCmd = false;
            bool needRead = false;
            CItemProperties.Async firstAsync = CItemProperties.Async.Size;
            bool[] asyncExists = new bool[(int)CItemProperties.Async.Size];


            for (i = 0; i < (int)CItemProperties.Async.Size; i++)
            {
                asyncExists[i] = false;
            }

            // Marks which of the three known kinds have commands; commands of any other subtype
            // are skipped here and when values are distributed below.
            lock (_sync)														
            {
                for (i = 0; i < clientCmds.GetCount(); i++)
                {
                    cmd = clientCmds.GetAt(i);
                    attr = (ItemProperties_TV7)cmd._iAttr;

                    asyncType = (CItemProperties.Async)attr._data._subtype;

                    switch (asyncType)
                    {
                        case CItemProperties.Async.CBD:
                        case CItemProperties.Async.Admin:
                        case CItemProperties.Async.Diagn:
                            break;
                        default:
                            continue;
                    }

                    asyncExists[(int)asyncType] = true;
                    n++;
                }
            }

            // Without async commands no device I/O happens and the not-ready counter is left
            // unchanged.
            if (n == 0)
            {
                return TypeError.no_error;
            }

            lock (_sync)															
            {
                if (_itemEvents._archiveAsyncCmd)									
                {
                    _itemEvents._archiveAsyncCmd = false;							
                    needMakeRangeCmd = true;										
                }
                else if (DateTime.Now - _lastAnalizeArchiveAsyncRange >= _analizeArchiveRangePeriod)	
                {
                    for (i = 0; i < (int)CItemProperties.Async.Size; i++)
                    {
                        if (asyncExists[i])											
                        {
                            needMakeRangeCmd = true;								
                            break;
                        }
                    }
                }
            }

            if (needMakeRangeCmd)
            {
                // `copy` is false so `_asyncArchInfoLast` keeps the previously seen write index,
                // which the idle branch below compares to detect new records.
                if ((err = GetArchiveAsyncRange(false)) != TypeError.no_error)	
                {
                    return err;
                }
            }

            // Without new commands, a range reread or unfinished commands, the step ends with no
            // device I/O.
            if (!needMakeRangeCmd)
            {
                if (_itemEvents._archiveAsyncNotReadyCnt == 0)					
                {
                    return TypeError.no_error;
                }
            }

            for (i = 0; i < (int)CItemProperties.Async.Size; i++)
            {
                if (asyncExists[i])												
                {
                    asyncRead = _asyncArchRead[i];									

                    // The first kind already in the read state is chosen for this pass's chunk of
                    // at most 15 records. For example, 40 pending records are read as 15, 15 and
                    // 10 over three passes. A kind switched to the read state further down in this
                    // loop is only read from the next pass.
                    if (asyncRead._readstate == AsyncArchRead.State.read && asyncRead._cnttoreadtotal > 0 &&
                        firstAsync == CItemProperties.Async.Size)					
                    {
                        firstAsync = (CItemProperties.Async)i;
                        if (asyncRead._cnttoreadtotal >= 15)
                        {
                            asyncRead._cnttoread = 15;
                        }
                        else
                        {
                            asyncRead._cnttoread = asyncRead._cnttoreadtotal;
                        }
                        needRead = true;
                    }

                    if (asyncRead._readstate == AsyncArchRead.State.idle)				
                    {
                        // First read of this kind. A non-wrapped archive reads IndexToWrite
                        // records starting at slot 0. A wrapped one reads all MaxRecCnt slots
                        // starting at IndexToWrite, its oldest. For example, MaxRecCnt 100 with
                        // IndexToWrite 30 and the loop flag set gives 100 records from slot 30.
                        if (asyncRead._completed == 0)									
                        {
                            asyncRead._asyncArchInfoLast.CopyFrom(asyncRead._asyncArchInfo);

                            if (!asyncRead._asyncArchInfo.m_IsLoop)			
                            {
                                asyncRead._cnttoreadtotal = asyncRead._asyncArchInfo.m_IndexToWrite;
                                asyncRead._lastreadIdx = 0;
                            }
                            else											
                            {
                                asyncRead._cnttoreadtotal = asyncRead._asyncArchInfo.m_MaxRecCnt;
                                asyncRead._lastreadIdx = asyncRead._asyncArchInfo.m_IndexToWrite;
                            }

                            if (asyncRead._cnttoreadtotal > 0)
                            {
                                asyncRead._readstate = AsyncArchRead.State.read;
                                needRead = true;
                            }
                            else
                            {
                                // An empty archive is read through at once, so a history read
                                // gets its answer.
                                asyncRead._completed++;
                            }
                        }
                        else if (asyncRead._asyncArchInfo.m_IndexToWrite != asyncRead._asyncArchInfoLast.m_IndexToWrite)	
                        {
                            asyncRead._cnttoreadtotal = 0;
                            idx = asyncRead._lastreadIdx;
                            asyncRead._asyncArchInfoLast.CopyFrom(asyncRead._asyncArchInfo);

                            for (j = 0; j < asyncRead._asyncArchInfo.m_MaxRecCnt; j++)
                            {
                                idx = Common.GetNextIdx(idx, 0, asyncRead._asyncArchInfo.m_MaxRecCnt - 1);
                                asyncRead._cnttoreadtotal++;

                                if (idx == asyncRead._asyncArchInfo.m_IndexToWrite)
                                {
                                    break;
                                }
                            }

                            if (asyncRead._cnttoreadtotal > 0)
                            {
                                asyncRead._readstate = AsyncArchRead.State.read;
                                needRead = true;
                            }
                        }
                    }
                }
            }

            if (firstAsync != CItemProperties.Async.Size)				
            {
                asyncRead = _asyncArchRead[(int)firstAsync];

                // After a successful chunk, `_lastreadIdx` advances one slot per record and the
                // remaining count drops. At zero the kind returns to idle and `_completed` counts
                // a full read-through. On failure the state is kept and the same chunk is retried
                // later, while err still reaches the caller at the end.
                if ((err = ReadAsyncArchive(firstAsync, asyncRead._lastreadIdx, asyncRead._cnttoread)) == TypeError.no_error)
                {
                    for (j = 0; j < asyncRead._cnttoread; j++)
                    {
                        asyncRead._lastreadIdx = Common.GetNextIdx(
                            asyncRead._lastreadIdx, 0, asyncRead._asyncArchInfo.m_MaxRecCnt - 1);
                        asyncRead._cnttoreadtotal--;
                    }

                    if (asyncRead._cnttoreadtotal <= 0)
                    {
                        asyncRead._readstate = AsyncArchRead.State.idle;
                        asyncRead._completed++;
                    }
                }
            }

            lock (_sync)															
            {
                // Starts at 1 when any kind still has records to read, so the next pass continues
                // reading; each open command below adds one more.
                _itemEvents._archiveAsyncNotReadyCnt = needRead == true ? 1 : 0;

                for (i = 0; i < clientCmds.GetCount(); i++)
                {
                    count = 0;
                    cmd = clientCmds.GetAt(i);
                    attr = (ItemProperties_TV7)cmd._iAttr;
                    asyncType = (CItemProperties.Async)attr._data._subtype;

                    if (!cmd._iscancelled && !cmd._isready)
                    {
                        switch (asyncType)
                        {
                            case CItemProperties.Async.CBD:
                            case CItemProperties.Async.Admin:
                            case CItemProperties.Async.Diagn:
                                break;
                            default:    
                                continue;
                        }

                        // `cmd._increment` is the increment of the last record delivered to this
                        // command, so only newer records are taken. Each record taken moves the
                        // command's increment forward.
                        for (j = 0; j < _asyncArchiveCash[(int)asyncType].GetCount(); j++)
                        {
                            record = _asyncArchiveCash[(int)asyncType].GetAt(j);
                            if (record != null)
                            {
                                if (cmd._increment < record._increment)
                                {
                                    // `&&` binds tighter than `||`. Before completion only records
                                    // inside [start, end] are taken; after completion every newer
                                    // record is taken, which lets an Advise or finished read
                                    // follow new events.
                                    if (record._chrono >= cmd._startTime && record._chrono <= cmd._endTime &&  !cmd._hdareadcompleted || cmd._hdareadcompleted)
                                    {
                                        string s;

                                        // CBD records show a description with their old and new
                                        // values; the other kinds show a description with one
                                        // value.
                                        if (asyncType == CItemProperties.Async.CBD)
                                        {
                                            s = string.Format("{0}: с {1} на {2}", record._strDescr, record._strValue[0], record._strValue[1]);
                                        }
                                        else
                                        {
                                            s = string.Format("{0}: {1}", record._strDescr, record._strValue[0]);
                                        }
                                        cmd._OPC_HDA_Values.Add(DriverItem.CheckOpcValue(new OpcValue(s, OpcQuality.Good, record._chrono), _driver.Services));
                                        cmd._increment = record._increment;
                                        count++;
                                    }
                                }
                            }
                        }
                        // Delivered records make the command ready. It counts as complete once
                        // this kind's archive has been read through at least once, so a
                        // HistoryRead then finishes after this batch.
                        if (count > 0)
                        {
                            cmd._resultcode = (int)SharedHelpers.ResultCodes.S_OK;
                            cmd._isready = true;
                            if (_asyncArchRead[(int)asyncType]._completed > 0)
                            {
                                cmd._hdareadcompleted = true;
                            }
                        }
                        else if (cmd._type == ClientCommand.Type.HistoryRead)
                        {
                            // A HistoryRead that found nothing after a full read-through fails
                            // with E_FAIL and finishes. An Advise just waits for later records.
                            if (_asyncArchRead[(int)asyncType]._completed > 0)
                            {
                                cmd._resultcode = (int)SharedHelpers.ResultCodes.E_FAIL;
                                cmd._isready = true;
                                cmd._hdareadcompleted = true;
                            }
                        }

                        // Each command still open keeps the counter above zero, so the next pass
                        // redistributes and reads again.
                        if (!cmd._hdareadcompleted)
                        {
                            _itemEvents._archiveAsyncNotReadyCnt++;
                        }
                    }
                }
            }

            return err;
        }
        #region Обработчики событий

        /// <summary>
        /// Constructor delegate for `DriverItem`. It strips the "DriverItem_" prefix, wires the
        /// item's callbacks to this device and dispatches on the next prefix to a parser that sets
        /// type, subtype, unit and flags. It then registers the item as current or archive and
        /// flags the subscription set for rebuild. Unknown kinds throw.
        /// </summary>
        private ItemProperties GetItemProperties(DriverItem item)
        {
            ItemProperties_TV7 attr = null;
            string kind = item._options.Kind;

            if (kind.StartsWith("DriverItem_"))
            {
                kind = kind.Replace("DriverItem_", "");
            }
            else
            {
                throw new ExceptionEx(string.Format("Недопустимый kind для {0}", kind), _driver.Services);
            }

            attr = new ItemProperties_TV7();

            // Defaults: a readable, subscribeable current value. Parsers change these where their
            // kind differs.
            attr._isarchive = false;
            attr._iswritable = false;
            attr._issubscribeable = true;

            attr._item = item;
            attr._item._onchange = new DriverItem.DelegateOnChange(OnChange);
            attr._item._ontimer = new DriverItem.DelegateOnTimer(OnTimer);
            attr._item._getValue = new DriverItem.DelegateGetValue(GetOpcValue);
            attr._item._read = new DriverItem.DelegateRead(Read);
            attr._item._write = new DriverItem.DelegateWrite(Write);
            attr._item._advise = new DriverItem.DelegateAdvise(Advise);
            attr._item._historyread = new DriverItem.DelegateHistoryRead(HistoryRead);

            // обнуляем значение
            attr._data._type = CItemProperties.Type.Size;
            attr._data._subtype = -1;

            // The connection item also loads the device's address, retries and protocol from its
            // own properties.
            if (kind == _PROPERTIES_DEV_CONNECTION)
            {
                GetConnectionProperties(attr._item._options);
                attr._data._type = CItemProperties.Type.Connection;
            }
            else if (kind.StartsWith("Common_"))
            {
                kind = kind.Replace("Common_", "");
                Parse_Common(kind, attr);
            }
            else if (kind.StartsWith("Tunes_"))
            {
                kind = kind.Replace("Tunes_", "");
                Parse_Tunes(kind, attr);
            }
            else if (kind.StartsWith("ArchRange_"))
            {
                kind = kind.Replace("ArchRange_", "");
                Parse_ArchRange(kind, attr);
            }
            else if (kind.StartsWith("Current_"))
            {
                kind = kind.Replace("Current_", "");
                Parse_Values(kind, attr, CItemProperties.Type.Current);
            }
            else if (kind.StartsWith("ArchHour_"))
            {
                kind = kind.Replace("ArchHour_", "");
                Parse_Values(kind, attr, CItemProperties.Type.HourArchive);
            }
            else if (kind.StartsWith("ArchDaily_"))
            {
                kind = kind.Replace("ArchDaily_", "");
                Parse_Values(kind, attr, CItemProperties.Type.DailyArchive);
            }
            else if (kind.StartsWith("ArchMonth_"))
            {
                kind = kind.Replace("ArchMonth_", "");
                Parse_Values(kind, attr, CItemProperties.Type.MonthArchive);
            }
            else if (kind.StartsWith("ArchItog_"))
            {
                kind = kind.Replace("ArchItog_", "");
                Parse_Values(kind, attr, CItemProperties.Type.ItogoArchive);
            }
            else if (kind.StartsWith("ArchAsync_"))
            {
                kind = kind.Replace("ArchAsync_", "");
                Parse_Async(kind, attr, CItemProperties.Type.AsyncArchive);
            }
            else if (kind.StartsWith("Service_"))
            {
                kind = kind.Replace("Service_", "");
                Parse_Service(kind, attr, CItemProperties.Type.Service);
            }
            else
            {
                throw new ExceptionEx(string.Format("Device_TV7::GetItemProperties " +
                    "Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
            }

            // The list decides whether `GetSubscribeProperties` considers the item.
            lock (_sync)
            {
                if (!attr._isarchive)
                {
                    _currentItems.Add(attr._item);					
                }
                else						
                {
                    _archiveItems.Add(attr._item);					
                }
                // Makes the next worker pass recompute subscription intervals including this item.
                _itemEvents._onAddChildEvent = true;
            }

            return attr;
        }

        /// <summary>
        /// Identity values (model, versions, serial). They are not subscribeable, so they are
        /// refreshed only by explicit reads and by `GetConnect`'s version read.
        /// </summary>
        private void Parse_Common(string kind, ItemProperties_TV7 iAttr)
        {
            iAttr._data._type = CItemProperties.Type.Common;
            iAttr._issubscribeable = false;

            switch (kind)
            {
                case "Model":
                    iAttr._data._subtype = (int)CItemProperties.Common.Model;
                    break;
                case "SoftwareVersion":
                    iAttr._data._subtype = (int)CItemProperties.Common.AV;
                    break;
                case "HardwareVersion":
                    iAttr._data._subtype = (int)CItemProperties.Common.PV;
                    break;
                case "Serial":
                    iAttr._data._subtype = (int)CItemProperties.Common.Serial;
                    break;
                default:
                    throw new ExceptionEx(string.Format("Device_TV7::Parse_Common " +
                        "Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
            }
        }

        /// <summary>
        /// Archive range items: "Reset", or "Start"/"End" followed by an archive name. Start maps
        /// to unit 0 and End to unit 1; for example "EndMonth" gives unit 1 and subtype month.
        /// </summary>
        private void Parse_ArchRange(string kind, ItemProperties_TV7 iAttr)
        {
            iAttr._data._type = CItemProperties.Type.ArchRange;
            iAttr._issubscribeable = true;

            if (kind == "Reset")															
            {
                iAttr._data._subtype = (int)CItemProperties.ArchRange.reset;
                return;
            }
            else if (kind.StartsWith("Start"))												
            {
                kind = kind.Replace("Start", "");
                iAttr._data._unit = 0;
            }
            else if (kind.StartsWith("End"))												
            {
                kind = kind.Replace("End", "");
                iAttr._data._unit = 1;
            }
            else
            {
                throw new ExceptionEx(string.Format("Device_TV7::Parse_ArchRange " +
                    "(1) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
            }

            switch (kind)
            {
                case "Hour":
                    iAttr._data._subtype = (int)CItemProperties.ArchRange.hour;
                    break;
                case "Daily":
                    iAttr._data._subtype = (int)CItemProperties.ArchRange.daily;
                    break;
                case "Month":
                    iAttr._data._subtype = (int)CItemProperties.ArchRange.month;
                    break;
                case "Itogi":
                    iAttr._data._subtype = (int)CItemProperties.ArchRange.itog;
                    break;
                default:
                    throw new ExceptionEx(string.Format("Device_TV7::Parse_ArchRange " +
                        "(2) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
            }
        }

        /// <summary>
        /// Maps a value name to a subtype for the current block or one of the four sync archives.
        /// Prefix checks run in order, so "ExtParCurr" must come before "ExtPar", which is its
        /// prefix. Pipe and Wi names carry a 1-based index: "Pipe_2_Gm" gives unit 1, subtype Gm.
        /// Aggregated current values are moved to the CurrentItogi block.
        /// </summary>
        private void Parse_Values(string kind, ItemProperties_TV7 iAttr, CItemProperties.Type type)
        {
            int p;
            string s = "";

            iAttr._data._type = type;
            bool aggregate = false;

            if (kind.StartsWith("Chrono"))													
            {
                iAttr._data._subtype = (int)CItemProperties.Values.Chrono;
            }
            else if (kind.StartsWith("ExtParCurr"))												
            {
                iAttr._data._subtype = (int)CItemProperties.Values.ExtParCurr;
            }
            else if (kind.StartsWith("ExtPar"))												
            {
                iAttr._data._subtype = (int)CItemProperties.Values.ExtPar;
                // ExtPar counts as aggregated only for the current block; in archives it keeps the
                // archive type.
                aggregate = type == CItemProperties.Type.Current;
            }
            else if (kind.StartsWith("NSExtPar"))												
            {
                iAttr._data._subtype = (int)CItemProperties.Values.NSExtPar;
            }
            else if (kind.StartsWith("Events"))										
            {
                iAttr._data._subtype = (int)CItemProperties.Values.Events;
            }
            else if (kind.StartsWith("ActiveBd"))										
            {
                iAttr._data._subtype = (int)CItemProperties.Values.ActiveBd;
                if (type == CItemProperties.Type.Current)
                {
                    iAttr._iswritable = true;
                }
            }
            else if (kind.StartsWith("HardErrors"))										
            {
                iAttr._data._subtype = (int)CItemProperties.Values.HardErrors;
            }
            else if (kind.StartsWith("DiscrInputs"))										
            {
                iAttr._data._subtype = (int)CItemProperties.Values.DiscrInputs;
            }
            else if (kind.StartsWith("EPipeEvent"))										
            {
                iAttr._data._subtype = (int)CItemProperties.Values.EPipeEvent;
            }
            else if (kind.StartsWith("RPipeEvent"))										
            {
                iAttr._data._subtype = (int)CItemProperties.Values.RPipeEvent;
            }
            else if (kind.StartsWith("NsReverse"))										
            {
                iAttr._data._subtype = (int)CItemProperties.Values.NsReverse;
            }
            else if (kind.StartsWith("ModbusTotalCounter"))										
            {
                iAttr._data._subtype = (int)CItemProperties.Values.ModbusTotalCounter;
                aggregate = true;
            }
            else if (kind.StartsWith("DisplayTotalCounter"))										
            {
                iAttr._data._subtype = (int)CItemProperties.Values.DisplayTotalCounter;
                aggregate = true;
            }
            else if (kind.StartsWith("NoPwrCnt"))										
            {
                iAttr._data._subtype = (int)CItemProperties.Values.NoPwrCnt;
                aggregate = true;
            }
            else if (kind.StartsWith("Qsum"))										
            {
                iAttr._data._subtype = (int)CItemProperties.Values.Qsum;
                aggregate = true;
            }
            else if (kind.StartsWith("Pipe_"))														
            {
                kind = kind.Replace("Pipe_", "");
                p = kind.IndexOf('_');

                if (p == -1)
                {
                    throw new ExceptionEx(string.Format("Device_TV7::Parse_Values (1) " +
                        "Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
                }

                iAttr._data._unitType = (int)CItemProperties.UnitType.Pipe;

                s = kind.Substring(0, p);
                // `Int32.Parse` throws on a non-numeric index, which aborts item creation.
                iAttr._data._unit = Int32.Parse(s) - 1;

                kind = kind.Remove(0, p + 1);
                s = kind;

                switch (s)
                {
                    case "t":
                        iAttr._data._subtype = (int)CItemProperties.Values.t;
                        break;
                    case "P":
                        iAttr._data._subtype = (int)CItemProperties.Values.P;
                        break;
                    case "Gv":
                        iAttr._data._subtype = (int)CItemProperties.Values.Gv;
                        break;
                    case "Gm":
                        iAttr._data._subtype = (int)CItemProperties.Values.Gm;
                        break;
                    case "WPIPE":
                        iAttr._data._subtype = (int)CItemProperties.Values.W;
                        break;
                    case "NSPIPE":
                        iAttr._data._subtype = (int)CItemProperties.Values.NS;
                        break;
                    case "V":
                        iAttr._data._subtype = (int)CItemProperties.Values.V;
                        aggregate = true;
                        break;
                    case "M":
                        iAttr._data._subtype = (int)CItemProperties.Values.M;
                        aggregate = true;
                        break;
                    default:
                        throw new ExceptionEx(string.Format("Device_TV7::Parse_Values " +
                            "(2) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
                }
            }
            else if (kind.StartsWith("Wi_"))														
            {
                iAttr._data._unitType = (int)CItemProperties.UnitType.Wi;

                kind = kind.Replace("Wi_", "");
                p = kind.IndexOf('_');

                if (p == -1)
                {
                    throw new ExceptionEx(string.Format("Device_TV7::Parse_Values (3) " +
                        "Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
                }

                s = kind.Substring(0, p);
                iAttr._data._unit = Int32.Parse(s) - 1;

                kind = kind.Remove(0, p + 1);
                s = kind;

                switch (s)
                {
                    case "WWI":
                        iAttr._data._subtype = (int)CItemProperties.Values.Wwi;
                        break;
                    case "NSWI":
                        iAttr._data._subtype = (int)CItemProperties.Values.NSwi;
                        break;
                    case "dt":
                        iAttr._data._subtype = (int)CItemProperties.Values.dt;
                        break;
                    case "tx":
                        iAttr._data._subtype = (int)CItemProperties.Values.tx;
                        break;
                    case "Px":
                        iAttr._data._subtype = (int)CItemProperties.Values.Px;
                        break;
                    case "ta":
                        iAttr._data._subtype = (int)CItemProperties.Values.ta;
                        break;
                    case "dM":
                        iAttr._data._subtype = (int)CItemProperties.Values.dM;
                        aggregate = true;
                        break;
                    case "Qwi":
                        iAttr._data._subtype = (int)CItemProperties.Values.Qwi;
                        aggregate = true;
                        break;
                    case "Q12":
                        iAttr._data._subtype = (int)CItemProperties.Values.Q12;
                        aggregate = true;
                        break;
                    case "Qg":
                        iAttr._data._subtype = (int)CItemProperties.Values.Qg;
                        aggregate = true;
                        break;
                    case "VNR":
                        iAttr._data._subtype = (int)CItemProperties.Values.VNR;
                        aggregate = true;
                        break;
                    case "VOS":
                        iAttr._data._subtype = (int)CItemProperties.Values.VOS;
                        aggregate = true;
                        break;
                    case "TVMIN":
                        iAttr._data._subtype = (int)CItemProperties.Values.TVmin;
                        aggregate = true;
                        break;
                    case "TVMAX":
                        iAttr._data._subtype = (int)CItemProperties.Values.TVmax;
                        aggregate = true;
                        break;
                    case "TDT":
                        iAttr._data._subtype = (int)CItemProperties.Values.Tdt;
                        aggregate = true;
                        break;
                    case "TNOPWR":
                        iAttr._data._subtype = (int)CItemProperties.Values.Tnopwr;
                        aggregate = true;
                        break;
                    case "TERR":
                        iAttr._data._subtype = (int)CItemProperties.Values.Terr;
                        aggregate = true;
                        break;
                    case "SI":
                        iAttr._data._subtype = (int)CItemProperties.Values.Si;
                        aggregate = true;
                        break;
                    case "T3":
                        iAttr._data._subtype = (int)CItemProperties.Values.T3;
                        aggregate = true;
                        break;
                    case "FT":
                        iAttr._data._subtype = (int)CItemProperties.Values.Ft;
                        aggregate = true;
                        break;
                    default:
                        throw new ExceptionEx(string.Format("Device_TV7::Parse_Values " +
                            "(4) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
                }
            }
            else
            {
                throw new ExceptionEx(string.Format("Device_TV7::Parse_Values " +
                    "(5) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
            }

            // Any of the four sync archive types marks the item as archive, which routes it to
            // `_archiveItems` and to HDA access.
            CItemProperties.Type t = type;
            switch (t)
            {
                case CItemProperties.Type.HourArchive:
                case CItemProperties.Type.DailyArchive:
                case CItemProperties.Type.MonthArchive:
                case CItemProperties.Type.ItogoArchive:
                    iAttr._isarchive = true;
                    break;
            }

            // Aggregated current items are read by the CurrentItogi block read instead of the
            // Current one.
            if (type == CItemProperties.Type.Current)
            {
                if (aggregate)
                {
                    iAttr._data._type = CItemProperties.Type.CurrentItogi;
                }
            }
        }

        /// <summary>
        /// Async archive items: CBD, Admin or Diagnostic, matched by prefix. They are always
        /// archive items routed to the async queue.
        /// </summary>
        private void Parse_Async(string kind, ItemProperties_TV7 iAttr, CItemProperties.Type type)
        {
            iAttr._data._type = type;

            iAttr._isarchive = true;
            iAttr._isasyncarchive = true;

            if (kind.StartsWith("CBD"))						
            {
                iAttr._data._subtype = (int)CItemProperties.Async.CBD;
                return;
            }
            else if (kind.StartsWith("Admin"))				
            {
                iAttr._data._subtype = (int)CItemProperties.Async.Admin;
                return;
            }
            else if (kind.StartsWith("Diagnostic"))			
            {
                iAttr._data._subtype = (int)CItemProperties.Async.Diagn;
                return;
            }
            throw new ExceptionEx(string.Format("Device_TV7::Parse_Async (1) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
        }

        /// <summary>
        /// Setting items: System_ (with a ChangeBd_ subgroup), BD_ and DP_. For example,
        /// "BD_1_Wi_3_Scheme" gives bd 0, subkind "Wi_", unit 2 and name "Scheme", which
        /// `Parse_Tunes_BD` maps to a subtype. Setting items are not subscribeable.
        /// </summary>
        private void Parse_Tunes(string kind, ItemProperties_TV7 iAttr)
        {
            iAttr._data._type = CItemProperties.Type.Tunes;
            iAttr._issubscribeable = false;

            int p;
            string s, x;

            if (kind.StartsWith("System_"))
            {
                    kind = kind.Replace("System_", "");
                    if (kind.StartsWith("ChangeBd_"))
                    {
                        kind = kind.Replace("ChangeBd_", "");
                        switch (kind)
                        {
                            case "UseBd2":
                                iAttr._data._subtype = (int)CItemProperties.Tunes.UseBd2;
                                break;
                            case "ChangeType":
                                iAttr._data._subtype = (int)CItemProperties.Tunes.ChangeType;
                                break;
                            case "AccessKeyboard":
                                iAttr._data._subtype = (int)CItemProperties.Tunes.AccessKeyboard;
                                break;
                            case "AccessModbus":
                                iAttr._data._subtype = (int)CItemProperties.Tunes.AccessModbus;
                                break;
                            case "Bd1Date":
                                iAttr._data._subtype = (int)CItemProperties.Tunes.Bd1Date;
                                break;
                            case "Bd2Date":
                                iAttr._data._subtype = (int)CItemProperties.Tunes.Bd2Date;
                                break;
                            default:
                                throw new ExceptionEx(string.Format("Device_TV7::Parse_Tunes (1) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
                        }
                    }
                    else
                    {
                        switch (kind)
                        {
                            case "ReportHour":
                                iAttr._data._subtype = (int)CItemProperties.Tunes.ReportHour;
                                break;
                            case "ReportDay":
                                iAttr._data._subtype = (int)CItemProperties.Tunes.ReportDay;
                                break;
                            case "UnitType":
                                iAttr._data._subtype = (int)CItemProperties.Tunes.UnitType;
                                break;
                            case "TermoSensor":
                                iAttr._data._subtype = (int)CItemProperties.Tunes.TermoSensor;
                                break;
                            case "ClockTransfer":
                                iAttr._data._subtype = (int)CItemProperties.Tunes.ClockTransfer;
                                break;
                            default:
                                throw new ExceptionEx(string.Format("Device_TV7::Parse_Tunes (2) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
                        }
                    }
            }
            else if (kind.StartsWith("BD_"))
            {
                    kind = kind.Replace("BD_", "");
                    p = kind.IndexOf('_');

                    if (p == -1)
                    {
                        throw new ExceptionEx(string.Format("Device_TV7::Parse_Tunes (3) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
                    }

                    s = kind.Substring(0, p);
                    int bd = Int32.Parse(s) - 1;
                    kind = kind.Remove(0, p + 1);

                    p = kind.IndexOf("_");
                    if (p == -1)
                    {
                        throw new ExceptionEx(string.Format("Device_TV7::Parse_Tunes (4) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
                    }

                    // Keeps the separator in the subkind ("Wi_", "Pipe_"), which is what
                    // `Parse_Tunes_BD` tests with `StartsWith`.
                    x = kind.Substring(0, p + 1);
                    kind = kind.Remove(0, p + 1);

                    p = kind.IndexOf('_');

                    if (p == -1)
                    {
                        throw new ExceptionEx(string.Format("Device_TV7::Parse_Tunes (5) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
                    }

                    s = kind.Substring(0, p);
                    int unit = Int32.Parse(s) - 1;
                    kind = kind.Remove(0, p + 1);

                    Parse_Tunes_BD(bd, unit, kind, x, iAttr);
                    return;
            }
            else if (kind.StartsWith("DP_"))
            {
                        kind = kind.Replace("DP_", "");
                        Parse_Tunes_DP(kind, iAttr);
                        return;
            }
            else
            {
                throw new ExceptionEx(string.Format("Device_TV7::Parse_Tunes (6) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
            }
        }

        /// <summary>
        /// DP_ setting names mapped to their subtypes; unknown names throw.
        /// </summary>
        private void Parse_Tunes_DP(string kind, ItemProperties_TV7 iAttr)
        {
            switch (kind)
            {
                case "UseType":
                    iAttr._data._subtype = (int)CItemProperties.Tunes.ExtPar_UseType;
                    break;
                case "KontType":
                    iAttr._data._subtype = (int)CItemProperties.Tunes.ExtPar_KontType;
                    break;
                case "UnitType":
                    iAttr._data._subtype = (int)CItemProperties.Tunes.ExtPar_UnitType;
                    break;
                case "K":
                    iAttr._data._subtype = (int)CItemProperties.Tunes.ExtPar_K;
                    break;
                case "DPmin":
                    iAttr._data._subtype = (int)CItemProperties.Tunes.ExtPar_DPmin;
                    break;
                case "DPmax":
                    iAttr._data._subtype = (int)CItemProperties.Tunes.ExtPar_DPmax;
                    break;
                default:
                    throw new ExceptionEx(string.Format("Device_TV7::Parse_Tunes_DP (1) " +
                        "Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
            }
        }

        /// <summary>
        /// Stores the parsed database and unit numbers and picks the subtype from the unit family
        /// (Pipe or Wi) and the name.
        /// </summary>
        private void Parse_Tunes_BD(int bd, int unit, string kind, string subkind, ItemProperties_TV7 iAttr)
        {
            iAttr._data._bd = bd;
            iAttr._data._unit = unit;

            if (subkind.StartsWith("Pipe_"))
            {
                iAttr._data._unitType = (int)CItemProperties.UnitType.Pipe;
                switch (kind)
                {
                    case "ImpulseType":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_ImpulseType;
                        break;
                    case "K":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_K;
                        break;
                    case "CtrlPwrFlowmeter":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_CtrlPwrFlowmeter;
                        break;
                    case "VNsCtr":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_VNsCtr;
                        break;
                    case "Vmax":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_Vmax;
                        break;
                    case "Vmin":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_Vmin;
                        break;
                    case "Vdog":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_Vdog;
                        break;
                    case "tdog":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_tdog;
                        break;
                    case "Pdog":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_Pdog;
                        break;
                    case "PSens":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_PSens;
                        break;
                    case "Pmax":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_Pmax;
                        break;
                    case "Pp":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_Pp;
                        break;
                    case "TelemetryFlowMode":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_TelemetryFlowMode;
                        break;
                    case "EmptyPipeEn":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_EmptyPipeEn;
                        break;
                    case "EmptyPipeDD":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_EmptyPipeDD;
                        break;
                   case "ReverseDD":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Pipe_ReverseDD;
                        break;
                    default:
                        throw new ExceptionEx(string.Format("Device_TV7::Parse_Tunes_BD (1) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
                }
            }
            else if (subkind.StartsWith("Wi_"))
            {
                iAttr._data._unitType = (int)CItemProperties.UnitType.Wi;
                switch (kind)
                {
                    case "Scheme":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Wi_Scheme;
                        break;
                    case "T3":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Wi_T3;
                        break;
                    case "FT":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Wi_FT;
                        break;
                    case "TNsCtr":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Wi_TNsCtr;
                        break;
                    case "dtNsCtr":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Wi_dtNsCtr;
                        break;
                    case "txType":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Wi_txType;
                        break;
                    case "txThreaty":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Wi_txThreaty;
                        // The only writable setting; `Write` and `WriteCmd` accept exactly this
                        // subtype among the tunes.
                        iAttr._iswritable = true;
                        break;
                    case "PxThreaty":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Wi_PxThreaty;
                        break;
                    case "QNsCtr":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Wi_QNsCtr;
                        break;
                    case "DisbProc":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Wi_DisbProc;
                        break;
                    case "dMNsCtr":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Wi_dMNsCtr;
                        break;
                    case "taType":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Wi_taType;
                        break;
                    case "QvalueUse":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Wi_QvalueUse;
                        break;
                    case "Reverse":
                        iAttr._data._subtype = (int)CItemProperties.Tunes.Wi_Reverse;
                        break;

                    default:
                        throw new ExceptionEx(string.Format("Device_TV7::Parse_Tunes_BD (3) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
                }
            }
            else
            {
                throw new ExceptionEx(string.Format("Device_TV7::Parse_Tunes_BD (4) Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
            }
        }

        /// <summary>
        /// Writable service items. Reading them needs no device I/O, since `ReadCurrentValues`
        /// returns at once for the Service type.
        /// </summary>
        private void Parse_Service(string kind, ItemProperties_TV7 iAttr, CItemProperties.Type type)
        {
            iAttr._data._type = type;
            iAttr._iswritable = true;

            if (kind == "TimeCorrection")										
            {
                iAttr._data._subtype = (int)CItemProperties.Service.TimeCorrection;
            }
            else if (kind == "Password")										
            {
                iAttr._data._subtype = (int)CItemProperties.Service.Password;
            }
            else
            {
                throw new ExceptionEx(string.Format("Device_TV7::Parse_Service (1) " +
                    "Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
            }
        }
        #endregion
        #region Опрос подписок и выполнение команд клиентов

        /// <summary>
        /// Recomputes per-type polling only when an item was added, removed or changed. For each
        /// type it counts subscribeable current items with a nonzero period and keeps the shortest
        /// period. For example, Current items at 10 s and 5 s give interval 5 s and count 2.
        /// </summary>
        private void GetSubscribeProperties()		
        {
            try
            {
                int t, i;
                ItemProperties_TV7 attr;

                lock (_sync)
                {
                    if (_itemEvents._onChangeEvent || _itemEvents._onAddChildEvent || _itemEvents._onRemoveChildEvent)
                    {
                        _itemEvents._onChangeEvent = false;
                        _itemEvents._onAddChildEvent = false;
                        _itemEvents._onRemoveChildEvent = false;

                        for (t = 0; t < _subscribeProperties.Length; t++)
                        {
                            _subscribeProperties[t]._interval = TimeSpan.Zero;
                            _subscribeProperties[t]._subscribercnt = 0;
                        }

                        for (i = 0; i < _currentItems.Count; i++)
                        {
                            attr = (ItemProperties_TV7)((DriverItem)_currentItems[i])._iAttr;
                            t = (int)attr._data._type;

                            // The bound check excludes items whose type stayed `Size`.
                            if (t < _subscribeProperties.Length && attr._item._updatePeriod != TimeSpan.Zero && attr._issubscribeable)
                            {
                                if ((_subscribeProperties[t]._subscribercnt == 0) || attr._item._updatePeriod < _subscribeProperties[t]._interval)				
                                {
                                    _subscribeProperties[t]._interval = attr._item._updatePeriod;
                                }
                                _subscribeProperties[t]._subscribercnt++;
                            }
                        }

                        for (i = 0; i < _currentItems.Count; i++)
                        {
                            attr = (ItemProperties_TV7)((DriverItem)_currentItems[i])._iAttr;
                            t = (int)attr._data._type;

                            // ArchRange polling is slowed to at least
                            // `_analizeArchiveRangePeriod`; for example, a 5 s subscription is
                            // polled every 20 minutes.
                            if (t < _subscribeProperties.Length && t == (int)CItemProperties.Type.ArchRange &&
                                _subscribeProperties[t]._subscribercnt > 0 && _subscribeProperties[t]._interval < _analizeArchiveRangePeriod)
                            {
                                _subscribeProperties[t]._interval = _analizeArchiveRangePeriod;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)				
            {
                ExceptionEx.Informer(ex.Message);
                _transmitChanel.AddMessage(ClassError.exception_error, 0, ex.Message);
            }
        }														

        /// <summary>
        /// Polls each type that has subscribers and whose interval has elapsed since its last
        /// update. The first failure stops the loop; that type's timestamp is not updated, so it is
        /// polled again next pass.
        /// </summary>
        private TypeError GetSubscribeValues()			
        {
            int i;
            TypeError err = TypeError.no_error;

            GetSubscribeProperties();					

            for (i = 0; i < _subscribeProperties.Length; i++)
            {
                if (_subscribeProperties[i]._subscribercnt != 0 &&
                    (DateTime.Now - _subscribeProperties[i]._lastupdate >= _subscribeProperties[i]._interval))	
                {
                    if ((err = ReadCurrentValues((CItemProperties.Type)i)) != TypeError.no_error)		
                    {
                        break;				
                    }
                    _subscribeProperties[i]._lastupdate = DateTime.Now;		
                }
            }

            return err;
        }									

        /// <summary>
        /// Reads the device blocks behind one item type into the image. ArchRange also refreshes
        /// the archive interval dates used by the sync walk. Tunes reads four blocks and extracts
        /// the settings. Types without current data succeed without I/O; an unknown type throws.
        /// </summary>
        private TypeError ReadCurrentValues(CItemProperties.Type type)		
        {
            TypeError err = TypeError.logicerror_error;

            switch (type)
            {
                // The connection, service and archive types have no current data. They succeed
                // without I/O.
                case CItemProperties.Type.Connection:	
                case CItemProperties.Type.HourArchive:
                case CItemProperties.Type.DailyArchive:
                case CItemProperties.Type.MonthArchive:
                case CItemProperties.Type.ItogoArchive:
                case CItemProperties.Type.AsyncArchive:
                    err = TypeError.no_error;
                    break;
                case CItemProperties.Type.Common:		
                    _driver.Services.Logger.AddMessage("Чтение текущих (общие)");

                    if ((err = ReadData(TV7Class.TVarProperties.Version)) != TypeError.no_error)		
                    {
                        break;
                    }
                    break;
                case CItemProperties.Type.ArchRange:	
                    _driver.Services.Logger.AddMessage("Чтение текущих (диапазон дат архива)");

                    if ((err = ReadData(TV7Class.TVarProperties.ArchiveValueInfo)) == TypeError.no_error)			
                    {
                        _tv7.GetIntervalDates(_tv7._intervalDates);
                    }
                    break;
                case CItemProperties.Type.Current:	
                    _driver.Services.Logger.AddMessage("Чтение текущих (значения)");

                    if ((err = ReadData(TV7Class.TVarProperties.Current)) != TypeError.no_error)		
                    {
                        break;
                    }
                    break;
                case CItemProperties.Type.CurrentItogi:
                    _driver.Services.Logger.AddMessage("Чтение текущих (итоговые значения)");

                    if ((err = ReadData(TV7Class.TVarProperties.CurrentItogi)) != TypeError.no_error)			
                    {
                        break;
                    }
                    break;
                case CItemProperties.Type.Tunes:		
                    _driver.Services.Logger.AddMessage("Чтение всех настроек");

                    if ((err = GetTunes()) != TypeError.no_error)			
                    {
                        break;
                    }
                    break;
                case CItemProperties.Type.Service:	
                    err = TypeError.no_error;
                    break;
                default:								
                    throw new ExceptionEx(string.Format("Device_TV7::ReadCurrentValues " +
                        "Необрабатываемый тип данных для чтения {0}", type.ToString()), _driver.Services);
            }

            return err;
        }

        /// <summary>
        /// Order of client work per pass: writes before reads, so a read queued alongside a write
        /// sees the device after that write. Then one step of each archive walk. The first error
        /// ends the pass.
        /// </summary>
        private TypeError ExecuteClientCommands()
        {
            TypeError err = TypeError.no_error;
            if ((err = ExecuteDAWriteCommands()) != TypeError.no_error)		
            {
                return err;
            }
            if ((err = ExecuteDAReadCommands()) != TypeError.no_error)		
            {
                return err;
            }
            if ((err = ExecuteHDAReadArchiveCommands()) != TypeError.no_error)
            {
                return err;
            }
            if ((err = ExecuteHDAReadArchiveAsyncCommands()) != TypeError.no_error)	
            {
                return err;
            }
            return err;
        }

        /// <summary>
        /// Executes the first pending write found across types (one per pass) outside the lock and
        /// stores S_OK or E_FAIL on it. Device failures reach the client as E_FAIL; this method
        /// always returns `no_error`, so a failed write does not end the pass or drop the
        /// connection.
        /// </summary>
        private TypeError ExecuteDAWriteCommands()				
        {
            int t, i;
            ClientCommand cmd = null;
            int result = (int)SharedHelpers.ResultCodes.E_FAIL;
            TypeError err = TypeError.no_error;

            for (t = 0; t < (int)CItemProperties.Type.Size; t++)
            {
                lock (_sync)
                {
                    if (_cmdArray_Write[t].GetCount() > 0)
                    {
                        for (i = 0; i < _cmdArray_Write[t].GetCount(); i++)
                        {
                            cmd = _cmdArray_Write[t].GetAt(i);

                            // Cancelled commands and ones awaiting delivery are skipped. If the
                            // last command checked is one of them, cmd is left null, so that type
                            // contributes nothing.
                            if (cmd._iscancelled || cmd._isready)			
                            {
                                cmd = null;
                            }
                            else											
                            {
                                break;
                            }
                        }
                    }
                }

                if (cmd != null)											
                {
                    break;
                }
            }

            if (cmd != null)												
            {
                if (WriteCmd(cmd) == TypeError.no_error)					
                {
                    result = (int)SharedHelpers.ResultCodes.S_OK;			
                }
                else
                {
                    result = (int)SharedHelpers.ResultCodes.E_FAIL;			
                }

                lock (_sync)
                {
                    cmd._resultcode = result;
                    cmd._isready = true;
                }
            }

            return err;
        }

       
        /// <summary>
        /// For each type with unanswered reads, reads the type's blocks once and gives the same
        /// result to every unanswered read of that type. It also stamps the type's subscription
        /// time so the poll does not repeat the read at once. On error the remaining types wait for
        /// a later pass.
        /// </summary>
        private TypeError ExecuteDAReadCommands()		
        {
            int t, i;
            int pending = 0;
            TypeError err = TypeError.no_error;
            ClientCommand cmd = null;

            for (t = 0; t < (int)CItemProperties.Type.Size; t++)
            {
                lock (_sync)
                {
                    pending = _cmdArray_Read[t].GetCount();
                    if (pending > 0)
                    {
                        for (i = 0; i < _cmdArray_Read[t].GetCount(); i++)
                        {
                            cmd = _cmdArray_Read[t].GetAt(i);

                            // pending ends up as the number of reads not yet answered for this
                            // type. One device read then answers all of them together.
                            if (cmd._iscancelled)
                            {
                                pending--;
                            }
                            else if (cmd._isready)		
                            {
                                pending--;
                            }
                        }
                    }
                }

                if (pending > 0)								
                {
                    err = ReadCurrentValues((CItemProperties.Type)t);

                    int resultCode = err == TypeError.no_error ? (int)SharedHelpers.ResultCodes.S_OK : (int)SharedHelpers.ResultCodes.E_FAIL;				
                    // Counts as the subscription update for this type, since the same block was
                    // just read.
                    _subscribeProperties[t]._lastupdate = DateTime.Now;		

                    lock (_sync)
                    {
                        for (i = 0; i < _cmdArray_Read[t].GetCount(); i++)
                        {
                            cmd = _cmdArray_Read[t].GetAt(i);
                            if (!cmd._iscancelled && !cmd._isready)		
                            {
                                cmd._resultcode = resultCode;		
                                cmd._isready = true;				
                            }
                        }
                    }

                    if (err != TypeError.no_error)
                    {
                        return err;
                    }
                }
            }

            return err;
        }

        /// <summary>
        /// Performs one queued write. The value is converted (float for time correction and
        /// txThreaty, byte for ActiveBd); protected writes first send the password, and then the
        /// service command block is written. A wrong boxed type makes the cast throw and returns
        /// `logicerror_error`, which `ExecuteDAWriteCommands` reports as E_FAIL.
        /// </summary>
        private TypeError WriteCmd(ClientCommand cmd)
        {
            byte errcode = 0;
            ushort val;
            int i;
            int passwordLength = 0;
            TypeError err = TypeError.logicerror_error;
            ItemProperties_TV7 attr = null;
            float value = 0;
            byte bdvalue = 0;
            bool passwd = false;
            bool ok = false;

            attr = (ItemProperties_TV7)cmd._iAttr;

            if (attr._data._type == CItemProperties.Type.Service)							
            {
                if (attr._data._subtype == (int)CItemProperties.Service.TimeCorrection)	
                {
                    try
                    {
                        // Unboxing needs a boxed float exactly; a boxed double or int throws
                        // `InvalidCastException` and lands in the catch.
                        value = (float)cmd._writingvalue;
                    }
                    catch (Exception)
                    {
                        return TypeError.logicerror_error;
                    }
                    ok = true;
                    passwd = false;
                }
            }
            else if (attr._data._type == CItemProperties.Type.Tunes)						
            {
                if (attr._data._subtype == (int)CItemProperties.Tunes.Wi_txThreaty)		
                {
                    try
                    {
                        value = (float)cmd._writingvalue;
                    }
                    catch (Exception)
                    {
                        return TypeError.logicerror_error;
                    }
                    ok = true;
                    passwd = true;
                }
            }
            else if (attr._data._type == CItemProperties.Type.Current)						
            {
                if (attr._data._subtype == (int)CItemProperties.Values.ActiveBd)	
                {
                    try
                    {
                        bdvalue = (byte)cmd._writingvalue;
                    }
                    catch (Exception)
                    {
                        return TypeError.logicerror_error;
                    }
                    ok = true;
                    passwd = true;
                }
            }

            if (!ok)
            {
                return TypeError.logicerror_error;
            }

            if (passwd)																	
            {
                if (_tv7.GetModbusVarProperties(TV7Class.TVarProperties.ValueType, _varPropw))
                {
                    // At most six password characters are sent and the rest of the block is
                    // zero-filled; for example, "12345678" is sent as "123456". Each char keeps
                    // only its low byte.
                    passwordLength = _tv7._password.Length > 6 ? 6 : _tv7._password.Length;

                    for (i = 0; i < _varPropw.m_size * 2; i++)
                    {
                        _bufferw[i] = 0x00;
                    }
                    for (i = 0; i < passwordLength; i++)
                    {
                        _bufferw[i] = (byte)_tv7._password[i];
                    }

                    _driver.Services.Logger.AddMessage("Запись пароля");

                    if ((err = ModbusProtocol.ReadWriteModbus_48(_transmitChanel._worker._transmitProtocol, _protoType, _repeatTout,
                        _repeatCnt, _transmitChanel._worker._buf, this._netAddr, ref _transmitChanel._worker._transmitProtocol._transactionId,
                        0, 0, null, _varPropw.m_addr, _varPropw.m_size, _bufferw, ref errcode, 
                        _transmitChanel, _extErrors, GetExtendedModbusSize())
                        ) != TypeError.no_error)		
                    {
                        return err;
                    }
                    // Reset so that if the following block lookup fails, the method reports
                    // failure instead of the password write's success.
                    err = TypeError.logicerror_error;
                }
            }
            if (attr._data._type == CItemProperties.Type.Service)							
            {
                if (attr._data._subtype == (int)CItemProperties.Service.TimeCorrection)	
                {
                    if (_tv7.GetModbusVarProperties(TV7Class.TVarProperties.ServiceCmd, _varPropw))
                    {
                        for (i = 0; i < _varPropw.m_size * 2; i++)
                        {
                            _bufferw[i] = 0x00;
                        }

                        // Command layout: a 16-bit code in bytes 0..1 (0 here), then the float
                        // value in bytes 2..5.
                        Array.Copy(BitConverter.GetBytes((ushort)0), 0, _bufferw, 0, 2);
                        Array.Copy(BitConverter.GetBytes(value), 0, _bufferw, 2, 4);

                        _driver.Services.Logger.AddMessage("Корректировка времени");

                        if ((err = ModbusProtocol.ReadWriteModbus_48(_transmitChanel._worker._transmitProtocol, _protoType, _repeatTout,
                            _repeatCnt, _transmitChanel._worker._buf, this._netAddr, ref _transmitChanel._worker._transmitProtocol._transactionId,
                            0, 0, null, _varPropw.m_addr, _varPropw.m_size, _bufferw, ref errcode, 
                            _transmitChanel, _extErrors, GetExtendedModbusSize())
                            ) == TypeError.no_error)	
                        {
                        }
                        

                    }
                } 
            }
            else if (attr._data._type == CItemProperties.Type.Tunes)						
            {
                if (attr._data._subtype == (int)CItemProperties.Tunes.Wi_txThreaty)		
                {
                    if (_tv7.GetModbusVarProperties(TV7Class.TVarProperties.ServiceCmd, _varPropw))
                    {
                        for (i = 0; i < _varPropw.m_size * 2; i++)
                        {
                            _bufferw[i] = 0x00;
                        }

                        // The command code depends on the Wi unit: unit 0 gives 2, 1 gives 3, 2
                        // gives 4, and any other unit falls back to 2.
                        switch (attr._data._unit)
                        {
                            case 0:
                                val = 2;
                                break;
                            case 1:
                                val = 3;
                                break;
                            case 2:
                                val = 4;
                                break;
                            default:
                                val = 2;
                                break;
                        }

                        Array.Copy(BitConverter.GetBytes(val), 0, _bufferw, 0, 2);
                        Array.Copy(BitConverter.GetBytes(value), 0, _bufferw, 2, 4);

                        _driver.Services.Logger.AddMessage("Установка txд");

                        if ((err = ModbusProtocol.ReadWriteModbus_48(_transmitChanel._worker._transmitProtocol, _protoType, _repeatTout,
                            _repeatCnt, _transmitChanel._worker._buf, this._netAddr, ref _transmitChanel._worker._transmitProtocol._transactionId,
                            0, 0, null, _varPropw.m_addr, _varPropw.m_size, _bufferw, ref errcode, 
                            _transmitChanel, _extErrors,GetExtendedModbusSize())
                            ) == TypeError.no_error)	
                        {
                        }
                    }
                }
            }
            else if (attr._data._type == CItemProperties.Type.Current)						
            {
                if (attr._data._subtype == (int)CItemProperties.Values.ActiveBd)	
                {
                    if (_tv7.GetModbusVarProperties(TV7Class.TVarProperties.ServiceCmd, _varPropw))
                    {
                        for (i = 0; i < _varPropw.m_size * 2; i++)
                        {
                            _bufferw[i] = 0x00;
                        }

                        // ActiveBd 1 writes code 7 and 2 writes code 8. Any other value is
                        // rejected without sending, after the password has already been written.
                        if (bdvalue == 1)
                        {
                            Array.Copy(BitConverter.GetBytes((ushort)7), 0, _bufferw, 0, 2);
                        }
                        else if (bdvalue == 2)
                        {
                            Array.Copy(BitConverter.GetBytes((ushort)8), 0, _bufferw, 0, 2);
                        }
                        else
                        {
                            return TypeError.logicerror_error;
                        }

                        _driver.Services.Logger.AddMessage("Установка активной БД");

                        err = ModbusProtocol.ReadWriteModbus_48(_transmitChanel._worker._transmitProtocol, _protoType, _repeatTout,		
                            _repeatCnt, _transmitChanel._worker._buf, this._netAddr, ref _transmitChanel._worker._transmitProtocol._transactionId,
                            0, 0, null, _varPropw.m_addr, _varPropw.m_size, _bufferw, ref errcode, 
                            _transmitChanel, _extErrors, GetExtendedModbusSize());
                    }
                }
            }
            return err;

        }

        /// Maximum register count for a single Modbus read operation
        private ushort GetExtendedModbusSize()
        {
            // Called for every exchange so the size follows the version currently held in the
            // image.
            ushort extended_size;
            // reducing modbus transfer size for versions less 0500
            if (_tv7.IsLess0500())
            {
                extended_size = EXTENDED_MODBUS_SIZE_LESS0500;
            }
            else
            {
                extended_size = EXTENDED_MODBUS_SIZE_MORE0500;
            }
            return extended_size;
        }
        #endregion

        #region Функции приложения					

        /// <summary>
        /// Loads the connection settings from the Connection item's properties. Missing properties
        /// keep their current values, as does an unrecognised protocol name.
        /// </summary>
        private void GetConnectionProperties(IElementOptions options)			
        {
            IProperty property = null;

            if ((property = options.Properties.Find("NetAddress")) != null)				
            {
                // Unboxed as int and then truncated to its low byte; for example, 300 becomes 44.
                _netAddr = (byte)(int)property.Value;
            }
            if ((property = options.Properties.Find("RepeatCnt")) != null)				
            {
                _repeatCnt = (int)property.Value;
            }
            if ((property = options.Properties.Find("RepeatTout")) != null)				
            {
                _repeatTout = (int)property.Value;
            }
            if ((property = options.Properties.Find("DeviceProtocolType")) != null) 	
            {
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
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Reads one named block into `_bufferr` and copies it into the image. It returns
        /// `logicerror_error` without I/O if the block is unknown. In `ReadWriteModbus_48`, the
        /// read address, size and buffer come before the write ones; zeros and null mark an unused
        /// side.
        /// </summary>
        internal TypeError ReadData(TV7Class.TVarProperties type)										
        {
            byte errcode = 0;
            TypeError err = TypeError.logicerror_error;

            if (_tv7.GetModbusVarProperties(type, _varPropr))	
            {
                if ((err = ModbusProtocol.ReadWriteModbus_48(_transmitChanel._worker._transmitProtocol, _protoType, _repeatTout,
                    _repeatCnt, _transmitChanel._worker._buf, this._netAddr, ref _transmitChanel._worker._transmitProtocol._transactionId,
                    _varPropr.m_addr, _varPropr.m_size, _bufferr, 0, 0, null, ref errcode, 
                    _transmitChanel, _extErrors, GetExtendedModbusSize())
                    ) == TypeError.no_error)	
                {
                    _tv7.CopyData(_varPropr, _bufferr, TV7Class.Direction.In);
                }
            }

            return err;
        }

        /// <summary>
        /// Fetches the sync archive record for one date and type. The date request is placed in the
        /// ValueType block, and the record is read from the ArchiveRecord (or ArchiveRecordItogi)
        /// block in one exchange. The result goes into the matching cache together with its error
        /// code.
        /// </summary>
        internal TypeError ReadSyncArchive(CItemProperties.Type type, Chrono chrono)	
        {
            byte errcode = 0;
            TypeError err = TypeError.logicerror_error;
            TV7Class.TVarProperties tvprop = 0;
            RefInt iAddr = new RefInt();
            CArchProp cpr = new CArchProp();
            string s = "";
            Date.DATE_CArchProp_to_Chrono(cpr, chrono);

            switch (type)
            {
                case CItemProperties.Type.HourArchive:
                    s = "Чтение часового архива";
                    break;
                case CItemProperties.Type.DailyArchive:
                    s = "Чтение суточного архива";
                    break;
                case CItemProperties.Type.MonthArchive:
                    s = "Чтение месячного архива";
                    break;
                case CItemProperties.Type.ItogoArchive:
                    s = "Чтение итогового архива";
                    break;
            }

            // Log line with the requested date and hour, each part two-digit padded.
            _driver.Services.Logger.AddMessage(s + string.Format(" за {0}.{1}.{2} {3}",
                chrono.da_day.ToString("D2"), chrono.da_mon.ToString("D2"), chrono.da_year.ToString("D2"), chrono.ti_hour.ToString(("D2"))));

            switch (type)
            {
                case CItemProperties.Type.HourArchive:
                case CItemProperties.Type.DailyArchive:
                case CItemProperties.Type.MonthArchive:
                    tvprop = TV7Class.TVarProperties.ArchiveRecord;
                    break;
                case CItemProperties.Type.ItogoArchive:
                    tvprop = TV7Class.TVarProperties.ArchiveRecordItogi;
                    break;
                default:
                    throw new ExceptionEx(string.Format("Device_TV7::ReadData (2) Необрабатываемый тип команды для обработки {0}",
                        type.ToString()), _driver.Services);
            }

            if (_tv7.GetModbusVarProperties(TV7Class.TVarProperties.ValueType, _varPropw))			
            {
                _tv7.FillModbusValueType(type, cpr, _bufferw, iAddr);

                if (_tv7.GetModbusVarProperties(tvprop, _varPropr))											
                {
                    err = ModbusProtocol.ReadWriteModbus_48(_transmitChanel._worker._transmitProtocol, _protoType, _repeatTout,
                        _repeatCnt, _transmitChanel._worker._buf, this._netAddr, ref _transmitChanel._worker._transmitProtocol._transactionId,			
                        _varPropr.m_addr, _varPropr.m_size, _bufferr, _varPropw.m_addr, _varPropw.m_size, _bufferw, ref errcode, 
                        _transmitChanel, _extErrors, GetExtendedModbusSize());

                    // Codes 0x84 and 0x85 are cached too, with their error code. The walk then
                    // finds the date, adds no value for it (`_error` nonzero) and steps past,
                    // instead of fetching it again on every pass.
                    if (err == TypeError.no_error || (err != TypeError.no_error && (errcode == 0x84 || errcode == 0x85)))	
                    {
                        _tv7.CopyData(_varPropr, _bufferr, TV7Class.Direction.In);

                        switch (type)
                        {
                            case CItemProperties.Type.HourArchive:
                                _hourArchiveCash.Add(chrono, errcode, _bufferr, _varPropr.m_size * 2);
                                break;
                            case CItemProperties.Type.DailyArchive:
                                _dailyArchiveCash.Add(chrono, errcode, _bufferr, _varPropr.m_size * 2);
                                break;
                            case CItemProperties.Type.MonthArchive:
                                _monthArchiveCash.Add(chrono, errcode, _bufferr, _varPropr.m_size * 2);
                                break;
                            case CItemProperties.Type.ItogoArchive:
                                _itogoArchiveCash.Add(chrono, errcode, _bufferr, _varPropr.m_size * 2);
                                break;
                            default:
                                throw new ExceptionEx(string.Format("Device_TV7::ReadSyncArchive " +
                                    "Необрабатываемый тип команды для обработки {0}", type.ToString()), _driver.Services);
                        }
                        // A date without a record is no failure of the connection.
                        return TypeError.no_error;
                    }

                    return err;
                }
            }

            return err;
        }

        /// <summary>
        /// Reads the sync archive date ranges into `_tv7._intervalDates` and stamps the reread time
        /// used by the 20-minute check.
        /// </summary>
        internal TypeError GetArchiveRange()					
        {
            TypeError err = TypeError.no_error;

            _driver.Services.Logger.AddMessage("Чтение интервалов дат синхронных архивов");

            if ((err = ReadData(TV7Class.TVarProperties.ArchiveValueInfo)) != TypeError.no_error)			
            {
                return err;
            }

            _tv7.GetIntervalDates(_tv7._intervalDates);

            _lastAnalizeArchiveRange = DateTime.Now;

            return err;
        }

        /// <summary>
        /// Reads async archive info for each kind into its read state. With copy true (at connect)
        /// the info is also saved as last seen; during work copy is false, so the change against
        /// the previous write index stays detectable.
        /// </summary>
        internal TypeError GetArchiveAsyncRange(bool copy)						
        {
            int i;
            TypeError err = TypeError.no_error;

            _driver.Services.Logger.AddMessage("Чтение интервалов дат асинхронных архивов");

            if ((err = ReadData(TV7Class.TVarProperties.ArchiveAsyncInfo)) != TypeError.no_error)			
            {
                return err;
            }

            for (i = 0; i < (int)CItemProperties.Async.Size; i++)
            {
                _tv7.GetAsyncArchInfo((CItemProperties.Async)i, _asyncArchRead[i]._asyncArchInfo);
            }

            _lastAnalizeArchiveAsyncRange = DateTime.Now;

            if (copy)
            {
                for (i = 0; i < (int)CItemProperties.Async.Size; i++)
                {
                    _asyncArchRead[i]._asyncArchInfoLast.CopyFrom(_asyncArchRead[i]._asyncArchInfo);
                }
            }

            return err;
        }

        /// <summary>
        /// Reads cnt consecutive async records starting at startIdx: the start index is placed in
        /// the ValueType block and cnt records are read in one exchange. Records are parsed at byte
        /// offset size*2*i, so with a 16-register record, record 3 starts at byte 96. Parsed
        /// records go to the kind's cache.
        /// </summary>
        internal TypeError ReadAsyncArchive(CItemProperties.Async type, int startIdx, int cnt)	
        {
            int i;
            byte errcode = 0;
            ushort size = 0;
            TypeError err = TypeError.logicerror_error;
            TV7Class.TVarProperties tvprop = 0;
            RefInt iAddr = new RefInt();
            CAsyncArchRec asyncRec = new CAsyncArchRec();
            string s = "";

            switch (type)
            {
                case CItemProperties.Async.CBD:
                    tvprop = TV7Class.TVarProperties.AsyncArchiveRecord_CBD;
                    s = "Чтение архива ИБД";
                    break;
                case CItemProperties.Async.Admin:
                    tvprop = TV7Class.TVarProperties.AsyncArchiveRecord_Admin;
                    s = "Чтение архива событий";
                    break;
                case CItemProperties.Async.Diagn:
                    tvprop = TV7Class.TVarProperties.AsyncArchiveRecord_Diagn;
                    s = "Чтение архива диагн.";
                    break;
                default:
                    throw new ExceptionEx(string.Format("Device_TV7::ReadAsyncArchive (1) " +
                        "Необрабатываемый тип команды для обработки {0}", type.ToString()), _driver.Services);
            }

            _driver.Services.Logger.AddMessage(s + string.Format(" (стартовый индекс {0}, количество {1})", startIdx, cnt));

            if (_tv7.GetModbusVarProperties(TV7Class.TVarProperties.ValueType, _varPropw))				
            {
                _tv7.FillModbusValueTypeAsync(type, startIdx, _bufferw, iAddr);

                if (_tv7.GetModbusVarProperties(tvprop, _varPropr))		
                {
                    size = _varPropr.m_size;
                    // The read size is one record times cnt. The original record size kept in size
                    // is used as the record stride when parsing: size * 2 bytes per record.
                    _varPropr.m_size = (ushort)(_varPropr.m_size * cnt);

                    if ((err = ModbusProtocol.ReadWriteModbus_48(_transmitChanel._worker._transmitProtocol, _protoType, _repeatTout,
                        _repeatCnt, _transmitChanel._worker._buf, this._netAddr, ref _transmitChanel._worker._transmitProtocol._transactionId,
                        _varPropr.m_addr, _varPropr.m_size, _bufferr, _varPropw.m_addr, _varPropw.m_size, _bufferw,
                        ref errcode, _transmitChanel, _extErrors, GetExtendedModbusSize())
                        ) == TypeError.no_error)					
                    {
                        // Only the first record goes into the image: its slot holds one record.
                        _varPropr.m_size = size;
                        _tv7.CopyData(_varPropr, _bufferr, TV7Class.Direction.In);

                        for (i = 0; i < cnt; i++)
                        {
                            if (_tv7.GetAsyncArchiveRecord(type, _bufferr, size * 2 * i, asyncRec))
                            {
                                _asyncArchiveCash[(int)type].Add(asyncRec);
                            }
                        }
                    }
                    else if (errcode == 0x84 || errcode == 0x85)			
                    {
                        return TypeError.no_error;
                    }
                }
            }

            return err;
        }

        /// <summary>
        /// Reads the four settings blocks in order and extracts `_tunes` only after all succeed, so
        /// a failure leaves the previous settings in place.
        /// </summary>
        internal TypeError GetTunes()											
        {
            TypeError err = TypeError.no_error;

            _driver.Services.Logger.AddMessage("Чтение инф. о настройках");
            if ((err = ReadData(TV7Class.TVarProperties.TunesInfo)) != TypeError.no_error)	
            {
                return err;
            }

            _driver.Services.Logger.AddMessage("Чтение инф. о незащ.настройках");
            if ((err = ReadData(TV7Class.TVarProperties.TunesInfoNoProtect)) != TypeError.no_error)		
            {
                return err;
            }

            _driver.Services.Logger.AddMessage("Чтение настроек");
            if ((err = ReadData(TV7Class.TVarProperties.Tunes)) != TypeError.no_error)			
            {
                return err;
            }

            _driver.Services.Logger.AddMessage("Чтение незащ.настроек");
            if ((err = ReadData(TV7Class.TVarProperties.TunesNoProtect)) != TypeError.no_error)		
            {
                return err;
            }

            _tv7.GetTunes(_tunes);			

            return err;
        }

        /// <summary>
        /// Reads the current and current-total blocks; the first failure stops the sequence.
        /// </summary>
        internal TypeError GetCurrent()											
        {
            TypeError err = TypeError.no_error;

            _driver.Services.Logger.AddMessage("Чтение текущих (значения)");
            if ((err = ReadData(TV7Class.TVarProperties.Current)) != TypeError.no_error)	
            {
                return err;
            }

            _driver.Services.Logger.AddMessage("Чтение текущих (итоговые значения)");
            if ((err = ReadData(TV7Class.TVarProperties.CurrentItogi)) != TypeError.no_error)		
            {
                return err;
            }

            return err;
        }
        /// <summary>
        /// Connection handshake: version, sync ranges, async ranges (saved as last seen), settings
        /// and current values, in that order. `_connection` becomes true only when all succeed; a
        /// failure returns with `_connection` unchanged.
        /// </summary>
        public override TypeError GetConnect()							
        {
            TypeError err = TypeError.no_error;

            _driver.Services.Logger.AddMessage("Чтение информации о приборе");
            if ((err = ReadData(TV7Class.TVarProperties.Version)) != TypeError.no_error)	
            {
                return err;
            }

            if ((err = GetArchiveRange()) != TypeError.no_error)			
            {
                return err;
            }

            if ((err = GetArchiveAsyncRange(true)) != TypeError.no_error)	
            {
                return err;
            }

            if ((err = GetTunes()) != TypeError.no_error)					
            {
                return err;
            }

            if ((err = GetCurrent()) != TypeError.no_error)					
            {
                return err;
            }

            _connection = true;													

            return err;
        }

        /// <summary>
        /// One worker pass: client commands, then subscription polls. An error from either clears
        /// `_connection` and is returned. An exception is reported and err keeps its last value:
        /// `logicerror_error` if the first step threw, `no_error` if the second did.
        /// </summary>
        public override TypeError WorkLoop()																
        {
            TypeError err = TypeError.logicerror_error;											

            try
            {
                if ((err = ExecuteClientCommands()) != TypeError.no_error)						
                {
                    _connection = false;														
                    return err;
                }

                if ((err = GetSubscribeValues()) != TypeError.no_error)							
                {
                    _connection = false;														
                    return err;
                }
            }
            catch (Exception ex)			
            {
                ExceptionEx.Informer(ex.Message);
                _transmitChanel.AddMessage(ClassError.exception_error, 0, ex.Message);
            }

            return err;
        }
        #endregion	
    }
}
