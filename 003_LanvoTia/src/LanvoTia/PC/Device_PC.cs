using System;
using System.Collections;
using InSAT.MasterOpc.Common;
using InSAT.OPC;
using CommonNamespace;
using Device_PC_Internal;

namespace LanvoTia.PC
{
    /// <summary>
    /// Расходомер ПК.
    /// </summary>
    internal class Device_PC : BasicDevice
    {
        #region Параметры
        private SubscribeProperties[] _subscribeProperties;
        private bool _connection;
        private ArrayList _currentItems = new ArrayList();
        private ArrayList _archiveItems = new ArrayList();
        private TimeSpan _minSubscribeInterval = new TimeSpan(0, 0, 5);
        private ItemEvents _itemEvents = new ItemEvents();

        private ClientCommandArray[] _cmdArray_Read = new ClientCommandArray[(int)CItemProperties.Type.Size];
        private ClientCommandArray[] _cmdArray_Write = new ClientCommandArray[(int)CItemProperties.Type.Size];

        private ModbusExtendErrors _extErrors = new ModbusExtendErrors();

        private object _sync = new object();

        public ConnectionParams.ProtoType _protoType = ConnectionParams.ProtoType._modbusrtu;
        public int _repeatCnt = 5;
        public int _repeatTout = 3000;
        public byte _netAddr;

        private byte[] _bufferr = new byte[1024];
        private byte[] _bufferw = new byte[1024];

        private PCClass _pc = new PCClass();
        private CModbusVarProperties _varPropr = new CModbusVarProperties();

        /// <summary>
        /// Register of the Auth field (byte 402 of the Access block) and its length: the password
        /// goes there before a write to a block that needs it.
        /// </summary>
        private const ushort ADDR_AUTH = 201;
        private const ushort SIZE_AUTH = 10;
        #endregion

        public Device_PC(IElementOptions options, IItemCallback callback, Driver driver, TransmitChanel transmitChanel)
            : base(options, callback, driver, transmitChanel)
        {
            _addChild = new Group.DelegateAddChild(AddChildItem);
            _removeChild = new Group.DelegateRemoveChild(RemoveChildItem);

            _extErrors.Add(0x0080, "Параметр доступен только на чтение");
            _extErrors.Add(0x0081, "Доступ запрещен");
            _extErrors.Add(0x0082, "Запрошено слишком много регистров");

            _subscribeProperties = new SubscribeProperties[(int)CItemProperties.Type.Size];
            for (int i = 0; i < (int)CItemProperties.Type.Size; i++)
            {
                _subscribeProperties[i] = new SubscribeProperties();
                _cmdArray_Read[i] = new ClientCommandArray();
                _cmdArray_Write[i] = new ClientCommandArray();
            }
        }

        #region IDevice Members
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
                        _archiveItems.Remove(element);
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

        public void OnChange(ItemProperties iAttr)
        {
            lock (_sync)
            {
                _itemEvents._onChangeEvent = true;
                if (iAttr._item._updatePeriod != TimeSpan.Zero && iAttr._item._updatePeriod < _minSubscribeInterval)
                    iAttr._item._updatePeriod = _minSubscribeInterval;
            }
        }

        public void OnTimer(ItemProperties iAttr)
        {
            ControlClientCommands(iAttr);
        }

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

            if (attr._data._type == CItemProperties.Type.Access && attr._data._subtype == 1)
            {
                _pc._password = value as string ?? "";
                writing.OnWrite((int)SharedHelpers.ResultCodes.S_OK);
                return;
            }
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

        /// <summary>The archives are not read yet (issue 7): history requests fail at once.</summary>
        public IHistoricAdvising Advise(ItemProperties iAttr, DateTime startTime, IHistoricAdviseAnswer answer)
        {
            answer.OnRead((int)SharedHelpers.ResultCodes.E_FAIL);
            return null;
        }

        public void HistoryRead(ItemProperties iAttr, DateTime startTime, DateTime endTime, IHistorianReadAnswer answer)
        {
            answer.OnRead((int)SharedHelpers.ResultCodes.E_FAIL);
        }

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
                            if (cmd._resultcode == (int)SharedHelpers.ResultCodes.S_OK)
                            {
                                value = GetOpcValue(iAttr);
                                cmd._readinganswer.OnRead(new OpcValue(value.Value, value.Quality, value.Time.ToUniversalTime()));
                            }
                            else
                                cmd._readinganswer.OnRead(cmd._resultcode);
                        }
                        else
                        {
                            iAttr._item._lastVal = GetOpcValue(iAttr);
                            cmd._writinganswer.OnWrite(cmd._resultcode);
                        }
                    }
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

        private void RemoveClientCmdFromArrays(ClientCommand cmd)
        {
            int t = (int)((ItemProperties_PC)cmd._iAttr)._data._type;
            _cmdArray_Read[t].Remove(cmd);
            _cmdArray_Write[t].Remove(cmd);
        }

        #region Обработчики событий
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
            else if (kind.StartsWith("ArchSync_") || kind.StartsWith("ArchAsync_"))
            {
                attr._isarchive = true;
                attr._data._type = CItemProperties.Type.Connection;
            }
            else
                throw new ExceptionEx(string.Format("Device_PC::GetItemProperties Необрабатываемое kind для {0}", _options.Kind), _driver.Services);

            lock (_sync)
            {
                if (!attr._isarchive)
                    _currentItems.Add(attr._item);
                else
                    _archiveItems.Add(attr._item);
                _itemEvents._onAddChildEvent = true;
            }
            return attr;
        }

        /// <summary>The subtype of an item is the place of its name in the group, as PCClass decodes it.</summary>
        private void Parse(string kind, ItemProperties_PC iAttr, CItemProperties.Type type, bool writable, params string[] names)
        {
            iAttr._data._type = type;
            iAttr._data._subtype = Array.IndexOf(names, kind);
            iAttr._iswritable = writable;
            // Common values, settings and access change only by a write; only the current values are polled
            iAttr._issubscribeable = type == CItemProperties.Type.Current;
            if (iAttr._data._subtype < 0)
                throw new ExceptionEx(string.Format("Device_PC::Parse Необрабатываемое kind для {0}", _options.Kind), _driver.Services);
        }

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
                    addr = (ushort)(420 + attr._data._subtype * 10);
                    value = attr._data._subtype == 0 ? BitConverter.GetBytes((short)cmd._writingvalue) : BitConverter.GetBytes((float)cmd._writingvalue);
                }
                else
                {
                    addr = 200;
                    value = BitConverter.GetBytes(GetAccessBits((string)cmd._writingvalue));
                }
            }
            catch (Exception)
            {
                return TypeError.logicerror_error;
            }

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
            return ReadCurrentValues(attr._data._type);
        }

        /// <summary>The access level as it reads ("пароль, кнопка" or "нет") to its bits.</summary>
        private static ushort GetAccessBits(string level)
        {
            string[] names = { "пароль", "ключ", "кнопка" };
            ushort bits = 0;

            foreach (string name in level.Split(','))
            {
                int i = Array.IndexOf(names, name.Trim());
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
            _connection = true;
            return TypeError.no_error;
        }

        public override TypeError WorkLoop()
        {
            TypeError err = TypeError.logicerror_error;

            try
            {
                if ((err = ExecuteDAWriteCommands()) != TypeError.no_error || (err = ExecuteDAReadCommands()) != TypeError.no_error
                    || (err = GetSubscribeValues()) != TypeError.no_error)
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
