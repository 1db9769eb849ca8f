/*
 * Drives one PC flowmeter over Modbus. The server callbacks Read, Write, Advise and HistoryRead
 * only queue ClientCommand objects under _sync, in arrays indexed by item type. WorkLoop then runs
 * them against the device, fills the PCClass register image and the archive caches, and marks each
 * command ready. Each item's timer runs ControlClientCommands, which answers the ready commands
 * and drops finished or cancelled ones. GetConnect must succeed before WorkLoop has data: it reads
 * every register block and, on the first connection, lists the archive files.
 */
using System;
using System.Collections;
using InSAT.MasterOpc.Common;
using InSAT.OPC;
using CommonNamespace;
using Device_PC_Internal;
using PeltaTo;

namespace LanvoTia.PC
{
    /// <summary>
    /// Расходомер ПК.
    /// </summary>
    internal class Device_PC : BasicDevice, IArchiveDevice
    {
        #region Параметры
        /// <summary>
        /// One entry per item type. It holds the shortest update period among that type's
        /// subscribed items, their count and the time the type was last read.
        /// GetSubscribeProperties rebuilds it only after a change flag is set.
        /// </summary>
        private SubscribeProperties[] _subscribeProperties;
        /// <summary>
        /// Set by GetConnect after all reads succeed and cleared when a WorkLoop step fails. While
        /// it is false, GetOpcValue reports CommFailure quality.
        /// </summary>
        private bool _connection;
        /// <summary>
        /// Holds non-archive items only: added in GetItemProperties and removed in RemoveChildItem.
        /// It is the source for the subscription intervals.
        /// </summary>
        private ArrayList _currentItems = new ArrayList();
        /// <summary>
        /// Lower bound applied by OnChange to every nonzero update period.
        /// </summary>
        private TimeSpan _minSubscribeInterval = new TimeSpan(0, 0, 5);
        /// <summary>
        /// Change flags that the callbacks set under _sync and that the worker clears when it
        /// consumes them.
        /// </summary>
        private ItemEvents _itemEvents = new ItemEvents();

        /// <summary>
        /// Pending commands per item type. Each command is also in its item's _clientCmd list, and
        /// it must leave both, as RemoveChildItem and ControlClientCommands ensure.
        /// </summary>
        private ClientCommandArray[] _cmdArray_Read = new ClientCommandArray[(int)CItemProperties.Type.Size];
        private ClientCommandArray[] _cmdArray_Write = new ClientCommandArray[(int)CItemProperties.Type.Size];
        private ClientCommandArray[] _cmdArray_HistoryRead = new ClientCommandArray[(int)CItemProperties.Type.Size];

        /// <summary>
        /// The archives are files (function 0x14) read by FileReader, one ArchiveReader and cache
        /// per archive type, indexed by the item type.
        /// </summary>
        private ArchiveReader[] _readers = new ArchiveReader[(int)CItemProperties.Type.Size];
        /// <summary>
        /// Record caches of the archives, filled by the FileReaders of each type and read by
        /// UpdateHDAVariables. Only the slots from ArchSyncMin to ArchAsyncEvents are created.
        /// </summary>
        private ArchiveCash[] _archiveCash = new ArchiveCash[(int)CItemProperties.Type.Size];
        /// <summary>
        /// The one cache of event records. Every FileReader gets it as AsyncCash, whatever its file
        /// type.
        /// </summary>
        private ArchiveAsyncCash _eventsArchiveCash = new ArchiveAsyncCash();
        /// <summary>
        /// Minimum time between two deliveries of cached records to the history commands of one
        /// archive type.
        /// </summary>
        private TimeSpan _readerUpdatePeriod = new TimeSpan(0, 0, 5);
        /// <summary>
        /// Counts the GetConnect calls that got past the block reads. Zero means the archive files
        /// have not been listed yet.
        /// </summary>
        private int _connectionCnt = 0;

        /// <summary>
        /// Messages for device exception codes; used whenever a protocol error is turned into text.
        /// </summary>
        private ModbusExtendErrors _extErrors = new ModbusExtendErrors();

        /// <summary>
        /// Guards the command arrays, the items' command lists, _currentItems, _itemEvents and the
        /// delivery of archive records, which are shared by the server callbacks and the worker.
        /// The Modbus exchanges themselves run outside the lock.
        /// </summary>
        private object _sync = new object();

        /// <summary>
        /// Link settings. GetConnectionProperties overwrites them from the Connection item's
        /// properties; a missing property keeps the default shown here, and _netAddr starts at 0.
        /// </summary>
        public ConnectionParams.ProtoType _protoType = ConnectionParams.ProtoType._modbusrtu;
        public int _repeatCnt = 5;
        public int _repeatTout = 3000;
        public byte _netAddr;

        /// <summary>
        /// _bufferr receives every read, including the archive records exposed through BufferArch,
        /// so its content holds only until the next exchange. _bufferw holds outgoing data for
        /// writes.
        /// </summary>
        private byte[] _bufferr = new byte[1024];
        private byte[] _bufferw = new byte[1024];

        /// <summary>
        /// Register image of the device. ReadData copies blocks into it, GetOpcValue decodes item
        /// values from it, and it keeps the password stored through the Access item.
        /// </summary>
        private PCClass _pc = new PCClass();
        /// <summary>
        /// Reused by every ReadData call; GetModbusVarProperties fills in the block's address and
        /// size.
        /// </summary>
        private CModbusVarProperties _varPropr = new CModbusVarProperties();

        /// <summary>
        /// Register of the Auth field (byte 402 of the Access block) and its length: the password
        /// goes there before a write to a block that needs it.
        /// </summary>
        private const ushort ADDR_AUTH = 201;
        /// <summary>
        /// Ten registers are 20 bytes. In WriteCmd a longer password is cut to 20 characters and a
        /// shorter one is padded with zeros.
        /// </summary>
        private const ushort SIZE_AUTH = 10;
        #endregion

        /// <summary>
        /// Fills every per-type slot of the subscription and command arrays, so later code can
        /// index them by any item type. _readers and _archiveCash exist only for the archive types.
        /// The code that uses them loops over that range or skips null entries.
        /// </summary>
        public Device_PC(IElementOptions options, IItemCallback callback, Driver driver, TransmitChanel transmitChanel)
            : base(options, callback, driver, transmitChanel)
        {
            _addChild = new Group.DelegateAddChild(AddChildItem);
            _removeChild = new Group.DelegateRemoveChild(RemoveChildItem);

            // Extra exception codes with the text shown for them; MakeStrProtocolError looks them
            // up.
            _extErrors.Add(0x0080, "Параметр доступен только на чтение");
            _extErrors.Add(0x0081, "Доступ запрещен");
            _extErrors.Add(0x0082, "Запрошено слишком много регистров");

            _subscribeProperties = new SubscribeProperties[(int)CItemProperties.Type.Size];
            for (int i = 0; i < (int)CItemProperties.Type.Size; i++)
            {
                _subscribeProperties[i] = new SubscribeProperties();
                _cmdArray_Read[i] = new ClientCommandArray();
                _cmdArray_Write[i] = new ClientCommandArray();
                _cmdArray_HistoryRead[i] = new ClientCommandArray();
            }
            // Relies on the archive types being consecutive in CItemProperties.Type, from
            // ArchSyncMin to ArchAsyncEvents. ExecuteHDAReadCommands loops over the same range,
            // and Parse uses the same order.
            for (int i = (int)CItemProperties.Type.ArchSyncMin; i <= (int)CItemProperties.Type.ArchAsyncEvents; i++)
            {
                _readers[i] = new ArchiveReader(this, i);
                _archiveCash[i] = new ArchiveCash();
            }
        }

        #region IDevice Members
        /// <summary>
        /// Items get GetItemProperties as their constructor delegate, so their kind is parsed while
        /// the DriverItem is built. Groups get the same add and remove delegates, so nested groups
        /// route their children back here. Any other kind throws.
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
                    throw new ExceptionEx(string.Format("Метод Device_PC::AddChildItem: неизвестный kind при создании {0}!", options.Kind), _driver.Services);
            }

            // The driver totals count items only. This step relies on _iAttr having been set while
            // the DriverItem was constructed.
            if (element != null && element.GetType() == typeof(DriverItem))
            {
                DriverItem item = (DriverItem)element;
                _driver._totalvariables++;
                if (item._iAttr._isarchive)
                    _driver._totalvariablesarch++;
                else
                    _driver._totalvariablescurr++;
            }
            return element;
        }

        /// <summary>
        /// Undoes AddChildItem's counters. Under _sync it then removes the item from polling, flags
        /// a change so the subscription intervals are recomputed, and drops its pending commands
        /// from the type arrays without answering them. Exceptions go to the channel log and are
        /// not passed on to the server.
        /// </summary>
        public void RemoveChildItem(IDriverElement element)
        {
            try
            {
                if (element is DriverItem)
                {
                    DriverItem item = (DriverItem)element;
                    _driver._totalvariables--;
                    if (item._iAttr._isarchive)
                        _driver._totalvariablesarch--;
                    else
                        _driver._totalvariablescurr--;

                    lock (_sync)
                    {
                        ItemProperties_PC iAttr = (ItemProperties_PC)item._iAttr;

                        _currentItems.Remove(element);
                        _itemEvents._onRemoveChildEvent = true;

                        for (int i = 0; i < iAttr._clientCmd.GetCount(); i++)
                            RemoveClientCmdFromArrays(iAttr._clientCmd.GetAt(i));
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
        /// Only records the change; the worker rebuilds the intervals on its next pass. Example: an
        /// update period of 00:00:02 becomes 00:00:05, while zero, meaning no subscription, stays
        /// as it is.
        /// </summary>
        public void OnChange(ItemProperties iAttr)
        {
            lock (_sync)
            {
                _itemEvents._onChangeEvent = true;
                if (iAttr._item._updatePeriod != TimeSpan.Zero && iAttr._item._updatePeriod < _minSubscribeInterval)
                    iAttr._item._updatePeriod = _minSubscribeInterval;
            }
        }

        /// <summary>
        /// The item timer is the only place where the answers to this item's commands are
        /// delivered.
        /// </summary>
        public void OnTimer(ItemProperties iAttr)
        {
            ControlClientCommands(iAttr);
        }

        /// <summary>
        /// Queues a direct read. The worker reads the item's whole block once for all pending reads
        /// of that type, and ControlClientCommands then answers from the image.
        /// </summary>
        public void Read(ItemProperties iAttr, IReadAnswer reading)
        {
            ItemProperties_PC attr = (ItemProperties_PC)iAttr;
            ClientCommand clientCmd = new ClientCommand(iAttr);

            lock (_sync)
            {
                clientCmd._type = ClientCommand.Type.DirectRead;
                clientCmd._readinganswer = reading;
                attr._clientCmd.Add(clientCmd);
                _cmdArray_Read[(int)attr._data._type].Add(clientCmd);
            }
        }

        /// <summary>
        /// The password is kept by the driver and sent before each write that needs it; the RwPass
        /// items and the access level go to the device.
        /// </summary>
        public void Write(ItemProperties iAttr, object value, IWriteAnswer writing)
        {
            ItemProperties_PC attr = (ItemProperties_PC)iAttr;
            ClientCommand clientCmd = new ClientCommand(iAttr);

            // Subtype 1 of Access is Password, its index in the Access names. The value is only
            // stored in the image and acknowledged at once; it is not queued. A value that is not
            // a string is stored as an empty password.
            if (attr._data._type == CItemProperties.Type.Access && attr._data._subtype == 1)
            {
                _pc._password = value as string ?? "";
                writing.OnWrite((int)SharedHelpers.ResultCodes.S_OK);
                return;
            }
            // Parse makes only RwPass and Access items writable, so writes to any other item fail
            // here.
            if (!attr._iswritable)
            {
                writing.OnWrite((int)SharedHelpers.ResultCodes.E_FAIL);
                return;
            }
            lock (_sync)
            {
                clientCmd._type = ClientCommand.Type.DirectWrite;
                clientCmd._writinganswer = writing;
                clientCmd._writingvalue = value;
                attr._clientCmd.Add(clientCmd);
                _cmdArray_Write[(int)attr._data._type].Add(clientCmd);
            }
        }

        /// <summary>
        /// The range runs from startTime to now. After its first delivery the command keeps
        /// collecting newer records until it is cancelled through the returned Advising.
        /// </summary>
        public IHistoricAdvising Advise(ItemProperties iAttr, DateTime startTime, IHistoricAdviseAnswer answer)
        {
            ClientCommand cmd = new ClientCommand(iAttr);

            cmd._type = ClientCommand.Type.Advise;
            cmd._adviseanswer = answer;
            if (!QueueHistoryCmd(cmd, startTime, DateTime.Now))
            {
                answer.OnRead((int)SharedHelpers.ResultCodes.E_FAIL);
                return null;
            }
            return new Advising(cmd, new Advising.DelegateOnChange(Cancel));
        }

        /// <summary>
        /// Fails at once for an item that is not an archive item, or when endTime is not after
        /// startTime.
        /// </summary>
        public void HistoryRead(ItemProperties iAttr, DateTime startTime, DateTime endTime, IHistorianReadAnswer answer)
        {
            ClientCommand cmd = new ClientCommand(iAttr);

            cmd._type = ClientCommand.Type.HistoryRead;
            cmd._historyreadanswer = answer;
            if (!QueueHistoryCmd(cmd, startTime, endTime))
                answer.OnRead((int)SharedHelpers.ResultCodes.E_FAIL);
        }

        /// <summary>Archive times are the device's local time; an empty range is refused.</summary>
        private bool QueueHistoryCmd(ClientCommand cmd, DateTime startTime, DateTime endTime)
        {
            ItemProperties_PC attr = (ItemProperties_PC)cmd._iAttr;

            cmd._startTime = startTime.ToLocalTime();
            cmd._endTime = endTime.ToLocalTime();
            if (!attr._isarchive || cmd._startTime >= cmd._endTime)
                return false;
            lock (_sync)
            {
                attr._clientCmd.Add(cmd);
                _cmdArray_HistoryRead[(int)attr._data._type].Add(cmd);
                // Makes the next ExecuteHDAReadCommands pass hand true to the readers' Handle.
                _itemEvents._archiveCmd = true;
            }
            return true;
        }

        /// <summary>
        /// Only flags the command; ControlClientCommands removes it on that item's next timer tick.
        /// </summary>
        public void Cancel(ClientCommand cmd)
        {
            lock (_sync)
            {
                cmd._iscancelled = true;
            }
        }

        /// <summary>
        /// The Connection item is true only while both the device and the channel are connected.
        /// Other current items come from the image; when disconnected they keep their value and
        /// time but get CommFailure quality. A null from the image, or an exception, leaves value
        /// null for CheckOpcValue.
        /// </summary>
        public OpcValue GetOpcValue(ItemProperties iAttr)
        {
            OpcValue value = null;
            ItemProperties_PC attr = (ItemProperties_PC)iAttr;

            try
            {
                if (attr._isarchive)
                {
                    value = new OpcValue("Use HDA client for archive variables!", OpcQuality.ConfigError, DateTime.Now);
                }
                else if (attr._data._type == CItemProperties.Type.Connection)
                {
                    value = new OpcValue(_connection && _transmitChanel._state == TransmitChanel.State.connect, OpcQuality.Good, DateTime.Now);
                }
                else
                {
                    value = _pc.GetOpcValue(attr._data);
                    if (value != null && (!_connection || _transmitChanel._state != TransmitChanel.State.connect))
                        value = new OpcValue(value.Value, OpcQuality.CommFailure, value.Time);
                }
            }
            catch (Exception ex)
            {
                ExceptionEx.Informer(ex.Message);
                _transmitChanel.AddMessage(ClassError.exception_error, 0, ex.Message);
            }

            return DriverItem.CheckOpcValue(value, _driver.Services);
        }
        #endregion

        /// <summary>Delivers finished reads and writes to the clients, on the item timer.</summary>
        private void ControlClientCommands(ItemProperties iAttr)
        {
            ItemProperties_PC attr = (ItemProperties_PC)iAttr;
            ClientCommandArray finishedCmds = new ClientCommandArray();
            OpcValue value;

            lock (_sync)
            {
                for (int i = 0; i < attr._clientCmd.GetCount(); i++)
                {
                    ClientCommand cmd = attr._clientCmd.GetAt(i);

                    if (cmd._isready)
                    {
                        if (cmd._type == ClientCommand.Type.DirectRead)
                        {
                            // A successful read answers with the image value at delivery time, not
                            // a value saved in the command, and the time is sent in UTC.
                            if (cmd._resultcode == (int)SharedHelpers.ResultCodes.S_OK)
                            {
                                value = GetOpcValue(iAttr);
                                cmd._readinganswer.OnRead(new OpcValue(value.Value, value.Quality, value.Time.ToUniversalTime()));
                            }
                            else
                                cmd._readinganswer.OnRead(cmd._resultcode);
                        }
                        else if (cmd._type == ClientCommand.Type.DirectWrite)
                        {
                            // After a write, the item's last value is refreshed from the image,
                            // which WriteCmd read back, whatever the result code.
                            iAttr._item._lastVal = GetOpcValue(iAttr);
                            cmd._writinganswer.OnWrite(cmd._resultcode);
                        }
                        else
                        {
                            // history: the values found so far; a HistoryRead ends with them, an
                            // advise stays for the records still to come
                            OpcValue[] values = new OpcValue[cmd._OPC_HDA_Values.Count];
                            for (int j = 0; j < values.Length; j++)
                            {
                                value = (OpcValue)cmd._OPC_HDA_Values[j];
                                values[j] = new OpcValue(value.Value, value.Quality, value.Time.ToUniversalTime());
                            }
                            cmd._OPC_HDA_Values.Clear();
                            if (cmd._type == ClientCommand.Type.HistoryRead)
                            {
                                if (cmd._resultcode == (int)SharedHelpers.ResultCodes.S_OK)
                                    cmd._historyreadanswer.OnRead(values, false);
                                else
                                    cmd._historyreadanswer.OnRead(cmd._resultcode);
                            }
                            else
                            {
                                // An advise is set back to not ready, so it stays in the lists and
                                // UpdateHDAVariables can fill it again. It leaves only when
                                // cancelled.
                                cmd._isready = false;
                                if (values.Length > 0)
                                    cmd._adviseanswer.OnRead(values);
                            }
                        }
                    }
                    // Finished commands are collected and removed after the loop, so the indices
                    // used while walking _clientCmd stay valid.
                    if (cmd._isready || cmd._iscancelled)
                    {
                        RemoveClientCmdFromArrays(cmd);
                        finishedCmds.Add(cmd);
                    }
                }
                for (int i = 0; i < finishedCmds.GetCount(); i++)
                    attr._clientCmd.Remove(finishedCmds.GetAt(i));
            }
        }

        /// <summary>
        /// Tries all three arrays, so the caller need not know what kind of command it is.
        /// </summary>
        private void RemoveClientCmdFromArrays(ClientCommand cmd)
        {
            int t = (int)((ItemProperties_PC)cmd._iAttr)._data._type;
            _cmdArray_Read[t].Remove(cmd);
            _cmdArray_Write[t].Remove(cmd);
            _cmdArray_HistoryRead[t].Remove(cmd);
        }

        #region Обработчики событий
        /// <summary>
        /// Kinds have the form DriverItem_&lt;group&gt;_&lt;name&gt;. For example,
        /// DriverItem_Current_Vplus gives type Current with subtype 2, after Discarge and
        /// ErrorCode. Every item callback is routed to this device before its kind is parsed.
        /// </summary>
        private ItemProperties GetItemProperties(DriverItem item)
        {
            ItemProperties_PC attr = new ItemProperties_PC();
            string kind = item._options.Kind;

            if (kind.StartsWith("DriverItem_"))
                kind = kind.Replace("DriverItem_", "");
            else
                throw new ExceptionEx(string.Format("Недопустимый kind для {0}", kind), _driver.Services);

            attr._item = item;
            attr._item._onchange = new DriverItem.DelegateOnChange(OnChange);
            attr._item._ontimer = new DriverItem.DelegateOnTimer(OnTimer);
            attr._item._getValue = new DriverItem.DelegateGetValue(GetOpcValue);
            attr._item._read = new DriverItem.DelegateRead(Read);
            attr._item._write = new DriverItem.DelegateWrite(Write);
            attr._item._advise = new DriverItem.DelegateAdvise(Advise);
            attr._item._historyread = new DriverItem.DelegateHistoryRead(HistoryRead);

            // The Connection item also supplies the network address, retries and protocol through
            // GetConnectionProperties, so these settings take effect when that item is created.
            if (kind == _PROPERTIES_DEV_CONNECTION)
            {
                GetConnectionProperties(attr._item._options);
                attr._data._type = CItemProperties.Type.Connection;
            }
            else if (kind.StartsWith("Common_"))
                Parse(kind.Replace("Common_", ""), attr, CItemProperties.Type.Common, false, "Name", "Serial", "A", "B", "SoftwareVersion");
            else if (kind.StartsWith("Current_"))
                Parse(kind.Replace("Current_", ""), attr, CItemProperties.Type.Current, false, "Discarge", "ErrorCode", "Vplus", "Vminus", "Narabotka", "NarabotkaError", "ADC");
            else if (kind.StartsWith("RwPass_"))
                Parse(kind.Replace("RwPass_", ""), attr, CItemProperties.Type.RwPass, true, "ClockCorrectValue", "SetComparatorF1", "SetComparatorF2");
            else if (kind.StartsWith("RwKey_"))
                Parse(kind.Replace("RwKey_", ""), attr, CItemProperties.Type.RwKey, false, "OutputTypeF1", "OutputTypeF2", "WeightImpulseF1", "Du", "PrecisionClass", "MaxFlow", "OtsechkaLevel", "Clock");
            else if (kind.StartsWith("Access_"))
                Parse(kind.Replace("Access_", ""), attr, CItemProperties.Type.Access, true, "Level", "Password");
            else if (kind.StartsWith("ArchSync_Min_"))
                Parse(kind.Replace("ArchSync_Min_", ""), attr, CItemProperties.Type.ArchSyncMin, false, ArchSyncNames);
            else if (kind.StartsWith("ArchSync_Hour_"))
                Parse(kind.Replace("ArchSync_Hour_", ""), attr, CItemProperties.Type.ArchSyncHour, false, ArchSyncNames);
            else if (kind.StartsWith("ArchSync_Daily_"))
                Parse(kind.Replace("ArchSync_Daily_", ""), attr, CItemProperties.Type.ArchSyncDaily, false, ArchSyncNames);
            else if (kind.StartsWith("ArchAsync_Events_"))
                Parse(kind.Replace("ArchAsync_Events_", ""), attr, CItemProperties.Type.ArchAsyncEvents, false, "Record");
            else
                throw new ExceptionEx(string.Format("Device_PC::GetItemProperties Необрабатываемое kind для {0}", _options.Kind), _driver.Services);

            lock (_sync)
            {
                // archive items take no part in the polling
                if (!attr._isarchive)
                    _currentItems.Add(attr._item);
                _itemEvents._onAddChildEvent = true;
            }
            return attr;
        }

        /// <summary>
        /// Shared by the minute, hour and daily archives, so the same subtype selects the same
        /// field of an ArchiveCashRecord_PC through GetValue.
        /// </summary>
        private static readonly string[] ArchSyncNames = { "Narabotka", "NarabotkaError", "Vplus", "Vminus", "Flow", "FlowMin", "FlowMax", "Errors" };

        /// <summary>The subtype of an item is the place of its name in the group, as PCClass decodes it.</summary>
        private void Parse(string kind, ItemProperties_PC iAttr, CItemProperties.Type type, bool writable, params string[] names)
        {
            iAttr._data._type = type;
            iAttr._data._subtype = Array.IndexOf(names, kind);
            iAttr._iswritable = writable;
            // Common values, settings and access change only by a write; only the current values are polled
            iAttr._issubscribeable = type == CItemProperties.Type.Current;
            iAttr._isarchive = type >= CItemProperties.Type.ArchSyncMin;
            iAttr._isasyncarchive = type == CItemProperties.Type.ArchAsyncEvents;
            if (iAttr._data._subtype < 0)
                throw new ExceptionEx(string.Format("Device_PC::Parse Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
        }

        /// <summary>
        /// The (byte)(int) cast needs an integer property and wraps larger values, so an address of
        /// 257 becomes 1. An unknown protocol name keeps the protocol set before.
        /// </summary>
        private void GetConnectionProperties(IElementOptions options)
        {
            IProperty property;

            if ((property = options.Properties.Find("NetAddress")) != null)
                _netAddr = (byte)(int)property.Value;
            if ((property = options.Properties.Find("RepeatCnt")) != null)
                _repeatCnt = (int)property.Value;
            if ((property = options.Properties.Find("RepeatTout")) != null)
                _repeatTout = (int)property.Value;
            if ((property = options.Properties.Find("DeviceProtocolType")) != null)
            {
                switch ((string)property.Value)
                {
                    case ConnectionParams.ProtocolFree: _protoType = ConnectionParams.ProtoType._free; break;
                    case ConnectionParams.ProtocolModbusRtu: _protoType = ConnectionParams.ProtoType._modbusrtu; break;
                    case ConnectionParams.ProtocolModbusAscii: _protoType = ConnectionParams.ProtoType._modbusascii; break;
                    case ConnectionParams.ProtocolModbusTcp: _protoType = ConnectionParams.ProtoType._modbustcp; break;
                    case ConnectionParams.ProtocolPpp: _protoType = ConnectionParams.ProtoType._ppp; break;
                    case ConnectionParams.ProtocolModbusRs: _protoType = ConnectionParams.ProtoType._modbusrtupc; break;
                }
            }
        }
        #endregion

        #region Опрос подписок и выполнение команд клиентов
        /// <summary>
        /// Recomputes everything from scratch. Example: Current items with periods of 10 s and 5 s
        /// give an interval of 5 s and a count of 2. A type whose items are all unsubscribeable or
        /// have a zero period keeps a count of 0 and is not polled.
        /// </summary>
        private void GetSubscribeProperties()
        {
            lock (_sync)
            {
                if (!(_itemEvents._onChangeEvent || _itemEvents._onAddChildEvent || _itemEvents._onRemoveChildEvent))
                    return;
                _itemEvents._onChangeEvent = _itemEvents._onAddChildEvent = _itemEvents._onRemoveChildEvent = false;
                foreach (SubscribeProperties p in _subscribeProperties)
                {
                    p._interval = TimeSpan.Zero;
                    p._subscribercnt = 0;
                }
                foreach (DriverItem item in _currentItems)
                {
                    ItemProperties_PC attr = (ItemProperties_PC)item._iAttr;
                    SubscribeProperties p = _subscribeProperties[(int)attr._data._type];
                    if (item._updatePeriod != TimeSpan.Zero && attr._issubscribeable)
                    {
                        if (p._subscribercnt == 0 || item._updatePeriod < p._interval)
                            p._interval = item._updatePeriod;
                        p._subscribercnt++;
                    }
                }
            }
        }

        /// <summary>
        /// A type is read once its shortest period has passed since _lastupdate. The first failing
        /// read stops the pass, and WorkLoop treats its error as a lost connection.
        /// </summary>
        private TypeError GetSubscribeValues()
        {
            TypeError err = TypeError.no_error;

            GetSubscribeProperties();
            for (int i = 0; i < _subscribeProperties.Length; i++)
            {
                if (_subscribeProperties[i]._subscribercnt != 0 &&
                    DateTime.Now - _subscribeProperties[i]._lastupdate >= _subscribeProperties[i]._interval)
                {
                    if ((err = ReadCurrentValues((CItemProperties.Type)i)) != TypeError.no_error)
                        break;
                    _subscribeProperties[i]._lastupdate = DateTime.Now;
                }
            }
            return err;
        }

        /// <summary>
        /// Maps item types to register blocks. Connection and archive types read nothing and return
        /// no_error.
        /// </summary>
        private TypeError ReadCurrentValues(CItemProperties.Type type)
        {
            TypeError err = TypeError.no_error;

            switch (type)
            {
                case CItemProperties.Type.Common:
                    // the name and the serial number lie in the RwKey block
                    if ((err = ReadData(PCClass.TVarProperties.Version)) == TypeError.no_error)
                        err = ReadData(PCClass.TVarProperties.RwKey);
                    break;
                case CItemProperties.Type.Current: err = ReadData(PCClass.TVarProperties.Current); break;
                case CItemProperties.Type.Access: err = ReadData(PCClass.TVarProperties.Access); break;
                case CItemProperties.Type.RwPass: err = ReadData(PCClass.TVarProperties.RwPass); break;
                case CItemProperties.Type.RwKey: err = ReadData(PCClass.TVarProperties.RwKey); break;
            }
            return err;
        }

        /// <summary>
        /// Pending reads are counted under the lock, but the device is read outside it, so the
        /// callbacks are not blocked during the exchange. Commands queued in between also get this
        /// read's result. A failure marks every pending read of that type E_FAIL and ends the pass.
        /// </summary>
        private TypeError ExecuteDAReadCommands()
        {
            TypeError err = TypeError.no_error;

            for (int t = 0; t < (int)CItemProperties.Type.Size; t++)
            {
                int pending = 0;
                lock (_sync)
                {
                    for (int i = 0; i < _cmdArray_Read[t].GetCount(); i++)
                        if (!_cmdArray_Read[t].GetAt(i)._iscancelled && !_cmdArray_Read[t].GetAt(i)._isready)
                            pending++;
                }
                if (pending == 0)
                    continue;

                err = ReadCurrentValues((CItemProperties.Type)t);
                // A direct read also counts as a subscription poll for the type, which delays its
                // next poll.
                _subscribeProperties[t]._lastupdate = DateTime.Now;
                lock (_sync)
                {
                    for (int i = 0; i < _cmdArray_Read[t].GetCount(); i++)
                    {
                        ClientCommand cmd = _cmdArray_Read[t].GetAt(i);
                        if (!cmd._iscancelled && !cmd._isready)
                        {
                            cmd._resultcode = err == TypeError.no_error ? (int)SharedHelpers.ResultCodes.S_OK : (int)SharedHelpers.ResultCodes.E_FAIL;
                            cmd._isready = true;
                        }
                    }
                }
                if (err != TypeError.no_error)
                    return err;
            }
            return err;
        }

        /// <summary>
        /// One write a pass. A write the device refuses answers E_FAIL and leaves the connection.
        /// </summary>
        private TypeError ExecuteDAWriteCommands()
        {
            // Takes the first pending write, by type order and then by queue order. Its result
            // goes only into the command, which is why no_error is always returned.
            ClientCommand cmd = null;

            lock (_sync)
            {
                for (int t = 0; t < (int)CItemProperties.Type.Size && cmd == null; t++)
                    for (int i = 0; i < _cmdArray_Write[t].GetCount() && cmd == null; i++)
                        if (!_cmdArray_Write[t].GetAt(i)._iscancelled && !_cmdArray_Write[t].GetAt(i)._isready)
                            cmd = _cmdArray_Write[t].GetAt(i);
            }
            if (cmd != null)
            {
                int result = WriteCmd(cmd) == TypeError.no_error ? (int)SharedHelpers.ResultCodes.S_OK : (int)SharedHelpers.ResultCodes.E_FAIL;
                lock (_sync)
                {
                    cmd._resultcode = result;
                    cmd._isready = true;
                }
            }
            return TypeError.no_error;
        }

        /// <summary>
        /// The password goes into the Auth field first (the RwPass block and the access level need
        /// it), then the value into its field; the block is read back.
        /// </summary>
        private TypeError WriteCmd(ClientCommand cmd)
        {
            ItemProperties_PC attr = (ItemProperties_PC)cmd._iAttr;
            byte[] value;
            ushort addr;
            TypeError err;
            byte errcode = 0;

            try
            {
                if (attr._data._type == CItemProperties.Type.RwPass)
                {
                    // The RwPass fields lie ten registers apart. Subtype 0 writes a 16-bit value
                    // at 420, and subtypes 1 and 2 write a float at 430 and 440. A boxed value of
                    // any other type fails the unboxing cast and returns logicerror_error.
                    addr = (ushort)(420 + attr._data._subtype * 10);
                    value = attr._data._subtype == 0 ? BitConverter.GetBytes((short)cmd._writingvalue) : BitConverter.GetBytes((float)cmd._writingvalue);
                }
                else
                {
                    // The only other writable item is the access level. GetAccessBits turns it
                    // into one 16-bit word, written at register 200.
                    addr = 200;
                    value = BitConverter.GetBytes(GetAccessBits((string)cmd._writingvalue));
                }
            }
            catch (Exception)
            {
                return TypeError.logicerror_error;
            }

            // Clearing first leaves zeros after a password shorter than 20 bytes. Each character
            // is cut to its low byte.
            Array.Clear(_bufferw, 0, SIZE_AUTH * 2);
            for (int i = 0; i < _pc._password.Length && i < SIZE_AUTH * 2; i++)
                _bufferw[i] = (byte)_pc._password[i];
            _driver.Services.Logger.AddMessage("Запись пароля");
            if ((err = ModbusProtocol.WriteModbus_10(_transmitChanel._worker._transmitProtocol, _protoType, _repeatTout, _repeatCnt,
                _transmitChanel._worker._buf, _netAddr, 0x10, ADDR_AUTH, SIZE_AUTH, _bufferw, ref errcode, _transmitChanel, _extErrors)) != TypeError.no_error)
                return err;

            _driver.Services.Logger.AddMessage("Запись параметра");
            if ((err = ModbusProtocol.WriteModbus_10(_transmitChanel._worker._transmitProtocol, _protoType, _repeatTout, _repeatCnt,
                _transmitChanel._worker._buf, _netAddr, 0x10, addr, (ushort)(value.Length / 2), value, ref errcode, _transmitChanel, _extErrors)) != TypeError.no_error)
            {
                _transmitChanel.AddMessage(ClassError.infomessage_error, 0, ModbusProtocol.MakeStrProtocolError(errcode, _extErrors));
                return err;
            }
            // Reading the block back refreshes the image. If that read fails, the write reports
            // E_FAIL even though the device accepted the value.
            return ReadCurrentValues(attr._data._type);
        }

        /// <summary>The access level as it reads ("пароль, кнопка" or "нет") to its bits.</summary>
        private static ushort GetAccessBits(string level)
        {
            ushort bits = 0;

            foreach (string name in level.Split(','))
            {
                int i = Array.IndexOf(PCClass.AccessLevelNames, name.Trim());
                if (i >= 0)
                    bits |= (ushort)(1 << i);
                else if (name.Trim() != "нет")
                    throw new FormatException(level);
            }
            return bits;
        }
        #endregion

        #region Функции приложения
        /// <summary>
        /// Reads one block into the image: the Current block is an input-register block (0x04), the
        /// others holding registers (0x03).
        /// </summary>
        internal TypeError ReadData(PCClass.TVarProperties type)
        {
            // Returns logicerror_error without any exchange when PCClass has no register layout
            // for the type. After an exchange, only a logicerror_error result adds a
            // protocol-error message to the channel log.
            byte errcode = 0;
            TypeError err = TypeError.logicerror_error;

            if (_pc.GetModbusVarProperties(type, _varPropr))
            {
                if ((err = ModbusProtocol.ReadModbus_03_04(_transmitChanel._worker._transmitProtocol, _protoType, _repeatTout, _repeatCnt,
                    _transmitChanel._worker._buf, _netAddr, (byte)(type == PCClass.TVarProperties.Current ? 0x04 : 0x03),
                    _varPropr.m_addr, _varPropr.m_size, _bufferr, ref errcode, _transmitChanel, _extErrors)) == TypeError.no_error)
                    _pc.CopyData(_varPropr, _bufferr, PCClass.Direction.In);
                else if (err == TypeError.logicerror_error)
                    _transmitChanel.AddMessage(ClassError.infomessage_error, 0, ModbusProtocol.MakeStrProtocolError(errcode, _extErrors));
            }
            return err;
        }

        #region Архивы
        /// <summary>
        /// Exposes the read buffer, so a FileReader can decode a record from it right after
        /// ReadArchive.
        /// </summary>
        public byte[] BufferArch { get { return _bufferr; } }
        TransmitChanel IArchiveDevice._transmitChanel { get { return _transmitChanel; } }
        public ArchiveCashRecord NewRecord() { return new ArchiveCashRecord_PC(); }

        /// <summary>
        /// Lists the archive files (1, 2, ... until exception 02) and gives each to the reader of
        /// its file type.
        /// </summary>
        private TypeError ReadFileDescriptors()
        {
            TypeError err;
            byte errorcode = 0;
            FileDescriptor fd;

            for (int i = 0; true; i++)
            {
                if ((err = ReadFileDescriptor(i, fd = new FileDescriptor(), ref errorcode)) != TypeError.no_error)
                {
                    if (errorcode != 2)
                        return err;
                    _transmitChanel.AddMessage(ClassError.infomessage_error, 0, "Файлов больше нет...");
                    return TypeError.no_error;
                }
                FileReader reader = new FileReader(this);
                reader.FileDescr = fd;
                reader.TimeDiscrete = new TimeSpan(1, 0, 0);
                reader.IsSync = (FileDescriptor.Type)fd._filetype != FileDescriptor.Type.Events_Arch;
                reader.AsyncCash = _eventsArchiveCash;
                CItemProperties.Type type = CItemProperties.Type.Size;
                switch ((FileDescriptor.Type)fd._filetype)
                {
                    case FileDescriptor.Type.Min_Arch: type = CItemProperties.Type.ArchSyncMin; break;
                    case FileDescriptor.Type.Hour_Arch: type = CItemProperties.Type.ArchSyncHour; break;
                    case FileDescriptor.Type.Daily_Arch: type = CItemProperties.Type.ArchSyncDaily; break;
                    case FileDescriptor.Type.Events_Arch: type = CItemProperties.Type.ArchAsyncEvents; break;
                }
                if (type != CItemProperties.Type.Size)
                {
                    reader.SyncCash = _archiveCash[(int)type];
                    _readers[(int)type].Readers.Add(reader);
                }
            }
        }

        /// <summary>
        /// Uses the same argument order as ReadArchive: file file+1, record 0, 8 registers into
        /// _bufferr. The descriptor is filled only when the read succeeds.
        /// </summary>
        public TypeError ReadFileDescriptor(int file, FileDescriptor fd, ref byte errorcode)
        {
            TypeError result;

            if ((result = ModbusProtocol.ReadModbus_14(_transmitChanel._worker._transmitProtocol, _protoType, _repeatTout, _repeatCnt,
                _transmitChanel._worker._buf, _netAddr, (ushort)(file + 1), 0, 8, _bufferr, ref errorcode, _transmitChanel, _extErrors)) == TypeError.no_error)
            {
                fd.FromBuffer((ushort)(file + 1), _bufferr);
            }
            return result;
        }

        /// <summary>
        /// The record length is in bytes and is rounded up to whole registers, so a 13-byte record
        /// reads 7 registers.
        /// </summary>
        public TypeError ReadArchive(FileDescriptor fd, int recNumber)
        {
            byte errorcode = 0;

            _driver.Services.Logger.AddMessage(string.Format("Чтение архива (Файл {0}, запись {1})", fd._fileno, recNumber));
            return ModbusProtocol.ReadModbus_14(_transmitChanel._worker._transmitProtocol, _protoType, _repeatTout, _repeatCnt,
                _transmitChanel._worker._buf, _netAddr, fd._fileno, (ushort)recNumber, (ushort)((fd._reclength + 1) / 2), _bufferr,
                ref errorcode, _transmitChanel, _extErrors);
        }

        /// <summary>
        /// Lets the readers read (one record a pass) and hands the cached records to the history
        /// commands once a reader has finished a pass.
        /// </summary>
        private TypeError ExecuteHDAReadCommands()
        {
            // The _archiveCmd flag is taken and cleared once, and every archive type with history
            // commands gets the same value in Handle. Types with no commands are skipped, so their
            // readers do not advance. Timeouts from Handle are tolerated. After that, at most one
            // busy reader reads one record, and its result is the result of this pass.
            TypeError result;
            bool archcmd;

            lock (_sync)
            {
                archcmd = _itemEvents._archiveCmd;
                _itemEvents._archiveCmd = false;
            }
            for (int t = (int)CItemProperties.Type.ArchSyncMin; t <= (int)CItemProperties.Type.ArchAsyncEvents; t++)
            {
                if (_cmdArray_HistoryRead[t].GetCount() == 0)
                    continue;
                if ((result = _readers[t].Handle(archcmd)) != TypeError.no_error && result != TypeError.timeout_error)
                    return result;
                // Delivery waits until the reader is idle with a completed pass and
                // _readerUpdatePeriod has passed since this type's last delivery.
                if (!_readers[t].IsBusy && _readers[t].Completed && DateTime.Now - _readers[t].LastUpdateTime >= _readerUpdatePeriod)
                {
                    _readers[t].LastUpdateTime = DateTime.Now;
                    UpdateHDAVariables(_cmdArray_HistoryRead[t], t);
                }
            }
            for (int t = (int)CItemProperties.Type.ArchSyncMin; t <= (int)CItemProperties.Type.ArchAsyncEvents; t++)
            {
                FileReader reader = _readers[t].GetBusy();
                if (reader != null)
                    return reader.ReadArchive();
            }
            return TypeError.no_error;
        }

        /// <summary>
        /// Gives each command the records newer than those it has: within its range until it is
        /// first answered, then every new one (an advise). A HistoryRead with none fails.
        /// </summary>
        private void UpdateHDAVariables(ClientCommandArray cmdarray, int type)
        {
            // _recCounter makes delivery incremental: a record whose counter is not above the
            // command's last one is skipped. Before the first answer, only records dated within
            // the command's range are taken; after it, any newer record is. Records whose time
            // cannot be converted are skipped silently. An event record becomes text holding its
            // event code and its old and new values, each read as a 32-bit unsigned integer.
            lock (_sync)
            {
                for (int i = 0; i < cmdarray.GetCount(); i++)
                {
                    ClientCommand cmd = cmdarray.GetAt(i);
                    int count = 0;

                    if (cmd._iscancelled || cmd._isready)
                        continue;
                    int n = type == (int)CItemProperties.Type.ArchAsyncEvents ? _eventsArchiveCash.GetTotalCount() : _archiveCash[type].GetCount();
                    for (int j = 0; j < n; j++)
                    {
                        ulong counter;
                        RTC chrono;
                        object value;
                        if (type == (int)CItemProperties.Type.ArchAsyncEvents)
                        {
                            ArchiveAsyncCashRecord rec = _eventsArchiveCash.GetAt(j);
                            counter = rec._RecordCounterGlob;
                            chrono = rec._FEVS_Sys_RTC;
                            value = string.Format("Событие {0}: с {1} на {2}", rec._FEVS_event,
                                BitConverter.ToUInt32(rec._FEVS_OldVal, 0), BitConverter.ToUInt32(rec._FEVS_NewVal, 0));
                        }
                        else
                        {
                            ArchiveCashRecord_PC rec = (ArchiveCashRecord_PC)_archiveCash[type].GetAt(j);
                            counter = rec._RecordCounter;
                            chrono = rec._chrono;
                            value = rec.GetValue(((ItemProperties_PC)cmd._iAttr)._data._subtype);
                        }
                        if (cmd._recCounter >= counter)
                            continue;
                        try
                        {
                            DateTime date = chrono.ToDateTime();
                            if (cmd._hdareadcompleted || (date >= cmd._startTime && date <= cmd._endTime))
                            {
                                cmd._OPC_HDA_Values.Add(new OpcValue(value, OpcQuality.Good, date));
                                cmd._recCounter = counter;
                                count++;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // An advise with no new records stays not ready and waits for the next
                    // delivery. A HistoryRead is always made ready.
                    if (count > 0 || cmd._type == ClientCommand.Type.HistoryRead)
                    {
                        cmd._hdareadcompleted = true;
                        cmd._resultcode = count > 0 ? (int)SharedHelpers.ResultCodes.S_OK : (int)SharedHelpers.ResultCodes.E_FAIL;
                        cmd._isready = true;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Reads the five blocks in order. Any failure returns before _connection is set, so
        /// GetOpcValue keeps reporting CommFailure. On a reconnect the descriptors' read time is
        /// reset to DateTime's minimum; the list of files itself is not rebuilt.
        /// </summary>
        public override TypeError GetConnect()
        {
            TypeError err;

            _driver.Services.Logger.AddMessage("Чтение информации о приборе");
            foreach (PCClass.TVarProperties type in new[] { PCClass.TVarProperties.Version, PCClass.TVarProperties.Current,
                PCClass.TVarProperties.Access, PCClass.TVarProperties.RwPass, PCClass.TVarProperties.RwKey })
            {
                if ((err = ReadData(type)) != TypeError.no_error)
                    return err;
            }
            // the archive files are listed once; a reconnect rereads their descriptors
            if (_connectionCnt++ == 0)
            {
                if ((err = ReadFileDescriptors()) != TypeError.no_error)
                    return err;
            }
            else
            {
                foreach (ArchiveReader reader in _readers)
                    if (reader != null)
                        foreach (FileReader file in reader.Readers)
                            file.LastReadDescrTime = new DateTime(0);
            }
            _connection = true;
            return TypeError.no_error;
        }

        /// <summary>
        /// Each pass runs at most one write, then the pending direct reads, one archive step and
        /// the subscriptions that are due, in that order. The first error stops the pass, clears
        /// _connection and is returned. After an exception, err keeps what the last finished step
        /// returned, or logicerror_error if none finished, and _connection is left as it was.
        /// </summary>
        public override TypeError WorkLoop()
        {
            TypeError err = TypeError.logicerror_error;

            try
            {
                if ((err = ExecuteDAWriteCommands()) != TypeError.no_error || (err = ExecuteDAReadCommands()) != TypeError.no_error
                    || (err = ExecuteHDAReadCommands()) != TypeError.no_error || (err = GetSubscribeValues()) != TypeError.no_error)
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
