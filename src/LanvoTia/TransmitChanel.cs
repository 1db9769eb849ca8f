/*
 * Runs one communication channel of the driver: it owns at most one "Connection" item plus device
 * children, and a background thread that connects, polls and disconnects them. GetItemProperties
 * binds each connection item's callbacks to this class and loads that item's properties into
 * _worker._params. OPC writes only store a pending command in _cmd under _sync. MainThread takes
 * that command on each pass, calls _worker.Connect or Disconnect, updates _state, and while
 * connected calls Work to step every device. Start must be called for commands to take effect, and
 * Stop posts exit and waits for the thread to end.
 */
namespace LanvoTia
{
    /// <summary>
    /// Marks what a child item of the channel is; only transmitChanel items get values or accept
    /// writes.
    /// </summary>
    internal class ItemProperties_TransmitChanel : ItemProperties
    {
        public enum Type
        {
            transmitChanel = 0,
            size
        }
        /// <summary>
        /// Stays size until GetItemProperties classifies the item, and anything left as size is
        /// rejected by GetOpcValue and Write.
        /// </summary>
        public Type _type = Type.size;
    }

    internal class TransmitChanel : Group, CommonNamespace.ILogger
    {
        /// <summary>
        /// Serves both as the channel's actual state (_state) and as the pending command (_cmd),
        /// where size in _cmd means no command is waiting.
        /// </summary>
        public enum State
        {
            disconnect = 0,
            connect = 1,
            exit = 2,
            size
        }

        /// <summary>
        /// Does the real connect and disconnect and holds the connection parameters; the
        /// constructor's defaults apply until a Connection item overrides them.
        /// </summary>
        public TransmitChanelWorker _worker = null;
        public State _state = State.disconnect;
        /// <summary>
        /// Written by Write, Start and Stop, and read then reset to size by MainThread; every
        /// access is made under _sync.
        /// </summary>
        public State _cmd = State.size;
        public object _sync = new object();

        /// <summary>
        /// Non-null while a Connection item exists, which is how AddChildItem refuses a second one.
        /// </summary>
        private DriverItem _connectionProperties = null;
        private System.Threading.Thread _thread = null;

        public TransmitChanel(InSAT.MasterOpc.Common.IElementOptions options, InSAT.MasterOpc.Common.IItemCallback callback, Driver driver)
            : base(options, callback, driver)
        {
            // Sets AddChildItem and RemoveChildItem as this group's child handlers.
            _addChild = new DelegateAddChild(AddChildItem);
            _removeChild = new DelegateRemoveChild(RemoveChildItem);

            // Default link is a direct serial connection on COM5 at 9600 baud, 8 data bits, no
            // parity, one stop bit, no handshake.
            _worker = new TransmitChanelWorker(this);
            _worker._params._type = ConnectionParams.ChanelType._directcom;
            _worker._params._comname = "COM5";
            _worker._params._combaudRate = 9600;
            _worker._params._comdataBits = 8;
            _worker._params._comparity = System.IO.Ports.Parity.None;
            _worker._params._comstopbits = System.IO.Ports.StopBits.One;
            _worker._params._comhandshake = System.IO.Ports.Handshake.None;
            _worker._params._ipaddress = "0.0.0.0";
            _worker._params._ipport = 5001;
            _worker._params._phonenumber = "0123456789";
        }

        ~TransmitChanel()
        {
            try
            {
                // setStop true also raises _worker._stop; exceptions are logged here so none leave
                // the finalizer.
                Stop(true);
            }
            catch (System.Exception exc)
            {
                ExceptionEx.Informer(exc.Message);
                _driver.Services.Logger.AddMessage(exc.Message);
            }
        }

        #region delegate
        public InSAT.MasterOpc.Common.IDriverElement AddChildItem(InSAT.MasterOpc.Common.IElementOptions options, InSAT.MasterOpc.Common.IItemCallback callback)
        {
            InSAT.MasterOpc.Common.IDriverElement item = null;

            // Maps the element kind to an object: "Connection" becomes a DriverItem, and the three
            // device groups become device objects that receive this channel.
            switch (options.Kind)
            {
                case "Connection":
                    {
                        if (_connectionProperties == null)
                            item = _connectionProperties = new DriverItem(options, callback, _driver, GetItemProperties);
                        else
                            throw new ExceptionEx(@"Допускается не более одной переменной ""Канал связи""!", _driver.Services);
                    }
                    break;

                case "Group_TV7HEATMETER":
                    item = new TV7.Device_TV7(options, callback, _driver, this);
                    break;

                case "Group_PCFLOWMETER":
                    item = new PC.Device_PC(options, callback, _driver, this);
                    break;
                case "Group_ADI":
                    item = new PeltaTo.Device_ADI(options, callback, _driver, this);
                    break;

            }

            // Any unlisted kind leaves item null and ends up here as a category mismatch.
            if (item == null)
                throw new ExceptionEx(@"Не соответствие категорий (TransmitChanel::AddChildItem)", _driver.Services);

            // The exact type check counts plain DriverItem variables only, so device objects never
            // touch the driver's totals; archive and current counters split by _isarchive.
            if ((item != null) && (item.GetType() == typeof(DriverItem)))
            {
                DriverItem driverItem = (DriverItem)item;
                _driver._totalvariables++;
                if (driverItem._iAttr._isarchive)
                    _driver._totalvariablesarch++;
                else
                    _driver._totalvariablescurr++;
            }

            return item;
        }
        public void RemoveChildItem(InSAT.MasterOpc.Common.IDriverElement element)
        {
            // Clearing the slot lets a new Connection item be added later.
            if (element == _connectionProperties)
                _connectionProperties = null;
            // Decrements the same counters AddChildItem raised, using the same exact type and
            // archive test.
            if ((element != null) && (element.GetType() == typeof(DriverItem)))
            {
                DriverItem driverItem = (DriverItem)element;
                _driver._totalvariables--;
                if (driverItem._iAttr._isarchive)
                    _driver._totalvariablesarch--;
                else
                    _driver._totalvariablescurr--;
            }
        }

        /// <summary>
        /// Serves as the property factory for the Connection DriverItem: every item callback points
        /// back to this channel, and only the Connection kind becomes a writable transmitChanel
        /// item.
        /// </summary>
        private ItemProperties GetItemProperties(DriverItem item)
        {
            ItemProperties_TransmitChanel iAttr = new ItemProperties_TransmitChanel();
            iAttr._item = item;
            iAttr._item._onchange = new DriverItem.DelegateOnChange(OnChange);
            iAttr._item._ontimer = new DriverItem.DelegateOnTimer(OnTimer);
            iAttr._item._getValue = new DriverItem.DelegateGetValue(GetOpcValue);
            iAttr._item._read = new DriverItem.DelegateRead(Read);
            iAttr._item._write = new DriverItem.DelegateWrite(Write);
            iAttr._item._advise = new DriverItem.DelegateAdvise(Advise);
            iAttr._item._historyread = new DriverItem.DelegateHistoryRead(HistoryRead);

            switch (item._options.Kind)
            {
                case "Connection":
                    {
                        // Copies the item's configured properties into _worker._params at the
                        // moment the item is created.
                        GetConnectionProperties(iAttr._item._options);
                        iAttr._type = ItemProperties_TransmitChanel.Type.transmitChanel;
                        iAttr._iswritable = true;
                        break;
                    }

                default:
                    // Other kinds stay unclassified, so reads throw and writes answer E_FAIL.
                    iAttr._type = ItemProperties_TransmitChanel.Type.size;
                    break;
            }

            return iAttr;
        }

        private void GetConnectionProperties(InSAT.MasterOpc.Common.IElementOptions options)
        {
            ConnectionParams param = _worker._params;
            InSAT.MasterOpc.Common.IProperty pr = null;

            // Every property is optional; a missing property or an unrecognized text value keeps
            // the previous setting, so ByteSize "9" leaves 8 data bits. The casts expect string,
            // int or bool values and throw on any other type.
            if ((pr = options.Properties.Find("ConnectType")) != null)
                switch ((string)pr.Value)
                {
                    case "Непосредственное": param._type = ConnectionParams.ChanelType._directcom; break;
                    case "Модемное": param._type = ConnectionParams.ChanelType._modemcom; break;
                    case "IP network (TCP)": param._type = ConnectionParams.ChanelType._ipnet; break;
                }

            if ((pr = options.Properties.Find("CommPort")) != null)
                param._comname = (string)pr.Value;

            if ((pr = options.Properties.Find("BaudRate")) != null)
                param._combaudRate = (int)pr.Value;

            if ((pr = options.Properties.Find("ByteSize")) != null)
                switch ((string)pr.Value)
                {
                    case "7": param._comdataBits = 7; break;
                    case "8": param._comdataBits = 8; break;
                }

            if ((pr = options.Properties.Find("Parity")) != null)
                switch ((string)pr.Value)
                {
                    case "нет": param._comparity = System.IO.Ports.Parity.None; break;
                    case "неч.": param._comparity = System.IO.Ports.Parity.Odd; break;
                    case "чет.": param._comparity = System.IO.Ports.Parity.Even; break;
                    case "маркер": param._comparity = System.IO.Ports.Parity.Mark; break;
                    case "пробел": param._comparity = System.IO.Ports.Parity.Space; break;
                }

            if ((pr = options.Properties.Find("StopBits")) != null)
                switch ((string)pr.Value)
                {
                    case "1": param._comstopbits = System.IO.Ports.StopBits.One; break;
                    case "1.5": param._comstopbits = System.IO.Ports.StopBits.OnePointFive; break;
                    case "2": param._comstopbits = System.IO.Ports.StopBits.Two; break;
                }

            if ((pr = options.Properties.Find("PhoneNumber")) != null)
                param._phonenumber = (string)pr.Value;

            if ((pr = options.Properties.Find("IPAddress")) != null)
                param._ipaddress = (string)pr.Value;

            if ((pr = options.Properties.Find("IPPort")) != null)
                param._ipport = (int)pr.Value;

            if ((pr = options.Properties.Find("Mode")) != null)
            {
                // Only the exact value "авто" selects automatic mode; any other text means manual.
                if ((string)pr.Value == "авто")
                    param._mode = ConnectionParams.Mode._auto;
                else
                    param._mode = ConnectionParams.Mode._manual;
            }

            if ((pr = options.Properties.Find("USBLIN")) != null)
                param._usblin = (bool)pr.Value;
        }

        public InSAT.OPC.OpcValue GetOpcValue(ItemProperties iAttr)
        {
            InSAT.OPC.OpcValue value = null;
            ItemProperties_TransmitChanel prop = (ItemProperties_TransmitChanel)iAttr;

            switch (prop._type)
            {
                case ItemProperties_TransmitChanel.Type.transmitChanel:
                    // Reports true while the channel is connected and false otherwise, always with
                    // good quality and the current local time.
                    value = new InSAT.OPC.OpcValue((_state == State.connect), InSAT.OPC.OpcQuality.GoodNonSpecific, System.DateTime.Now);
                    break;

                default: throw new ExceptionEx(string.Format(@"Недопустимый тип данных DriverItemConnection::_type для {0}", _options.Kind), _driver.Services);
            }

            return DriverItem.CheckOpcValue(value, _driver.Services);
        }

        public void OnChange(ItemProperties iAttr)
        {
        }

        public void OnTimer(ItemProperties iAttr)
        {
        }

        public void Read(ItemProperties iAttr, InSAT.MasterOpc.Common.IReadAnswer reading)
        {
            // Answers synchronously with the current value.
            reading.OnRead(GetOpcValue(iAttr));
        }

        /// <summary>
        /// A write only queues a command and is answered at once; MainThread carries out the
        /// actual connect or disconnect later.
        /// </summary>
        public void Write(ItemProperties iAttr, object value, InSAT.MasterOpc.Common.IWriteAnswer writing)
        {
            ItemProperties_TransmitChanel prop = (ItemProperties_TransmitChanel)iAttr;
            switch (prop._type)
            {
                case ItemProperties_TransmitChanel.Type.transmitChanel:
                    {
                        // The value must be a bool or the cast throws; a second write before the
                        // thread takes the first replaces it.
                        bool b = (bool)value;
                        lock (_sync)
                        {
                            if (b)
                                _cmd = State.connect;
                            else
                                _cmd = State.disconnect;
                        }
                        // S_OK confirms only that the command was queued, not that the link came
                        // up.
                        writing.OnWrite((int)SharedHelpers.ResultCodes.S_OK);
                    }
                    break;

                default: writing.OnWrite((int)SharedHelpers.ResultCodes.E_FAIL); break;
            }
        }

        public InSAT.MasterOpc.Common.IHistoricAdvising Advise(ItemProperties iAttr, System.DateTime startTime, InSAT.MasterOpc.Common.IHistoricAdviseAnswer answer)
        {
            // Historical subscription is not offered: the answer gets E_FAIL and no subscription
            // object is returned.
            answer.OnRead((int)SharedHelpers.ResultCodes.E_FAIL);
            return null;
        }

        public void HistoryRead(ItemProperties iAttr, System.DateTime startTime, System.DateTime endTime, InSAT.MasterOpc.Common.IHistorianReadAnswer answer)
        {
            answer.OnRead((int)SharedHelpers.ResultCodes.E_FAIL);
        }
        #endregion

        #region ILogger
        //ILogger
        public void LampIn()
        {
        }

        public void LampOut()
        {
        }

        /// <summary>
        /// Class and code are dropped; only the text reaches the driver log.
        /// </summary>
        public void AddMessage(CommonNamespace.ClassError _class, int code, string msg)
        {
            _driver.Services.Logger.AddMessage(msg);
        }

        /// <summary>
        /// Logs a hex dump and a raw frame of buffer[offset..offset+count). With header "TX", count
        /// 3 and bytes 01 0A FF the text is "TX 003 bytes: 01 0A FF". The slice is copied into its
        /// own array for AddFrame, and isOut selects Stream over Response.
        /// </summary>
        public void ShowBuffer(string header, byte[] buffer, int offset, int count, bool isOut)
        {
            int i;
            string sout = string.Format("{0} {1} bytes:", header, count.ToString("D3"));
            byte[] bytes = new byte[count];
            for (i = 0; i < count; i++)
            {
                sout += string.Format(" {0}", buffer[offset + i].ToString("X2"));

                bytes[i] = buffer[offset + i];
            }
            AddMessage(CommonNamespace.ClassError.infomessage_error, 2, sout);

            _driver.Services.Logger.AddFrame(bytes, isOut ? InSAT.MasterOpc.Common.FrameKind.Stream : InSAT.MasterOpc.Common.FrameKind.Response, header);
        }
        #endregion

        #region WorkerThread
        public void Start()
        {
            lock (_sync)
            {
                // Automatic mode queues an initial connect; manual mode waits for a write.
                if (_worker._params._mode == ConnectionParams.Mode._auto)
                    _cmd = State.connect;
                else
                    _cmd = State.size;

                _worker._stop = false;
            }

            // Ends any previous thread before a new one is created.
            Stop(false);

            _thread = new System.Threading.Thread(MainThread);
            // A background thread does not keep the process alive on shutdown.
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void Stop(bool setStop)
        {
            try
            {
                if (_thread != null)
                {
                    int i = 0;
                    // Waits up to 1000 joins of 10 ms, about ten seconds, for the thread to see
                    // the exit command.
                    int num = 1000;

                    lock (_sync)
                    {
                        _cmd = State.exit;
                        if (setStop)
                        {
                            // setStop also raises the worker's stop flag; Work checks it before
                            // each device so a long polling pass ends early.
                            _worker._stop = true;
                        }
                    }
                    if (_thread.IsAlive)
                    {
                        for (i = 0; i < num; i++)
                        {
                            _thread.Join(10);
                            if (_thread.IsAlive == false)
                                break;
                        }

                        // i reaching num means the thread never finished, so the link is closed
                        // here and the thread is aborted.
                        if (i == num)
                        {
                            _worker._stop = false;
                            _worker.Disconnect();
                            _thread.Abort();
                        }
                    }
                    _thread = null;
                }
            }
            catch (System.Exception exc)
            {
                ExceptionEx.Informer(exc.Message);
                _driver.Services.Logger.AddMessage(exc.Message);
            }
        }

        public void MainThread()
        {
            try
            {
                while (true)
                {
                    State cmd;
                    lock (_sync)
                    {
                        // Taking the command and resetting it in one locked step makes each write
                        // act once.
                        cmd = _cmd;
                        _cmd = State.size;
                    }

                    // In automatic mode an idle, disconnected channel reconnects by itself, so a
                    // failed connect is retried on the next pass.
                    if (_worker._params._mode == ConnectionParams.Mode._auto && cmd == State.size && _state == State.disconnect)
                        cmd = State.connect;

                    switch (cmd)
                    {
                        case State.connect:
                            {
                                // _state changes only on success; after a failed Connect the
                                // channel stays disconnected.
                                if (_worker.Connect() == CommonNamespace.TypeError.no_error)
                                    _state = State.connect;
                                break;
                            }

                        case State.disconnect:
                        case State.exit:
                            {
                                // Exit clears the stop flag before Disconnect and then returns,
                                // which ends the thread that Stop is joining.
                                if (cmd == State.exit)
                                    _worker._stop = false;
                                if (_worker.Disconnect() == CommonNamespace.TypeError.no_error)
                                    _state = State.disconnect;
                                if (cmd == State.exit)
                                    return;
                                break;
                            }

                        case State.size:
                            {
                                if (_state == State.connect)
                                {
                                    // When no device connected or answered and no stop was
                                    // requested, the channel disconnects; automatic mode then
                                    // reconnects on a later pass.
                                    if (Work() == 0 && _worker._stop == false && _worker.Disconnect() == CommonNamespace.TypeError.no_error)
                                        _state = State.disconnect;

                                }
                                else
                                {
                                    // While disconnected, each pass idles 500 ms plus the 100 ms
                                    // below.
                                    System.Threading.Thread.Sleep(500);
                                }
                                break;
                            }
                    }
                    // Paces every pass of the loop.
                    System.Threading.Thread.Sleep(100);
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Whether aborted or failed, the thread closes the link before it ends.
                _worker._stop = false;
                _worker.Disconnect();
            }
            catch (System.Exception exc)
            {
                _worker._stop = false;
                _worker.Disconnect();
                ExceptionEx.Informer(exc.Message);
                _driver.Services.Logger.AddMessage(exc.Message);
            }
        }

        /// <summary>
        /// Makes one polling pass over the children and returns how many devices connected or ran a
        /// good work loop. With three devices where one connects, one works and one fails, it
        /// returns 2. Other child elements are skipped.
        /// </summary>
        public int Work()
        {
            int i;
            int numGood = 0;
            DriverElement driverItem = null;
            BasicDevice device = null;
            try
            {
                for (i = 0; i < _driverElements.Count; i++)
                {
                    // A raised stop flag ends the pass early with the count so far.
                    if (_worker._stop)
                        return numGood;
                    try
                    {
                        driverItem = (DriverElement)_driverElements[i];
                        if (driverItem is LanvoTia.BasicDevice)
                        {
                            device = (LanvoTia.BasicDevice)_driverElements[i];
                            switch (device._state)
                            {
                                case BasicDevice.State.disconnected:
                                    {
                                        // A disconnected device tries to connect and counts only
                                        // if that succeeds.
                                        if (device.GetConnect() == CommonNamespace.TypeError.no_error)
                                        {
                                            device._state = BasicDevice.State.connected;
                                            numGood++;
                                        }
                                    }
                                    break;
                                case BasicDevice.State.connected:
                                    {
                                        // A failed work loop marks the device disconnected, so the
                                        // next pass tries GetConnect again.
                                        if (device.WorkLoop() != CommonNamespace.TypeError.no_error)
                                            device._state = BasicDevice.State.disconnected;
                                        else
                                            numGood++;
                                    }
                                    break;
                                default: _driver.Services.Logger.AddMessage("Недопустимое значение состояния подключения прибора!"); break;
                            }
                        }
                    }
                    catch (System.Threading.ThreadAbortException)
                    {
                        return numGood;
                    }
                    catch (System.Exception exc)
                    {
                        // An error in one device is logged and the loop goes on to the next
                        // device.
                        ExceptionEx.Informer(exc.Message);
                        _driver.Services.Logger.AddMessage(exc.Message);
                    }
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                return numGood;
            }
            catch (System.Exception exc)
            {
                ExceptionEx.Informer(exc.Message);
                _driver.Services.Logger.AddMessage(exc.Message);
            }

            return numGood;
        }
        #endregion
    }

    /// <summary>
    /// Message text constants; _CommNotReady takes the port name in {0}.
    /// </summary>
    internal class Strings
    {
        public const string _CommNotReady = "Последовательный порт {0} не готов. Возможно, он занят другим приложением!";
        public const string _Completed = "Операция успешно завершена!";

        public const string _UnknownConnectionType = "Неизвестный тип соединения!";
        public const string _UnknownProtocolType = "Неизвестный протокол!";
    }
}
