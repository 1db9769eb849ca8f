using System;
using InSAT.MasterOpc.Common;
using InSAT.OPC;

namespace LanvoTia
{
    /// <summary>
    /// Leaf of the tree, the host's item. Its owner (channel or device) fills the delegates through
    /// the constructor delegate; the item forwards the host's calls to them and pushes new values
    /// to the callback on its subscription period.
    /// </summary>
    internal class DriverItem : DriverElement, IDriverItem
    {
        public delegate ItemProperties DelegateConstructor(DriverItem item);
        public delegate void DelegateOnChange(ItemProperties iAttr);
        public delegate void DelegateOnTimer(ItemProperties iAttr);
        public delegate OpcValue DelegateGetValue(ItemProperties iAttr);
        public delegate void DelegateRead(ItemProperties iAttr, IReadAnswer reading);
        public delegate void DelegateWrite(ItemProperties iAttr, object value, IWriteAnswer writing);
        public delegate IHistoricAdvising DelegateAdvise(ItemProperties iAttr, DateTime startTime, IHistoricAdviseAnswer answer);
        public delegate void DelegateHistoryRead(ItemProperties iAttr, DateTime startTime, DateTime endTime, IHistorianReadAnswer answer);

        public DelegateOnChange _onchange = null;
        public DelegateOnTimer _ontimer = null;
        public DelegateGetValue _getValue = null;
        public DelegateRead _read = null;
        public DelegateWrite _write = null;
        public DelegateAdvise _advise = null;
        public DelegateHistoryRead _historyread = null;

        public ItemProperties _iAttr;
        /// <summary>Период подписки; zero means the item is not subscribed.</summary>
        public TimeSpan _updatePeriod = TimeSpan.Zero;
        /// <summary>The value last pushed to the host.</summary>
        public OpcValue _lastVal = null;
        private DateTime _lastUpdate = DateTime.MinValue;

        public DriverItem(IElementOptions options, IItemCallback callback, Driver driver, DelegateConstructor constructor)
            : base(options, callback, driver)
        {
            _iAttr = constructor(this);

            IProperty pr = options.Properties.Find("Interval");
            if (pr != null)
                _updatePeriod = (TimeSpan)pr.Value;
            if (_onchange != null)
                _onchange(_iAttr);
        }

        //////////
        // OnTimer
        public override void OnTimer()
        {
            if (_ontimer != null)
                _ontimer(_iAttr);

            if (_updatePeriod == TimeSpan.Zero || _iAttr._isarchive || !_iAttr._issubscribeable || _callback == null ||
                (DateTime.Now - _lastUpdate) < _updatePeriod)
                return;
            _lastUpdate = DateTime.Now;

            OpcValue value = _getValue(_iAttr);
            if (_lastVal != null && Equals(_lastVal.Value, value.Value) && _lastVal.Quality == value.Quality)
                return;
            _lastVal = value;
            _callback.OnValue(new OpcValue(value.Value, value.Quality, value.Time.ToUniversalTime()));
        }

        public void Read(IReadAnswer answer)
        {
            _read(_iAttr, answer);
        }

        public void Write(object value, IWriteAnswer answer)
        {
            _write(_iAttr, value, answer);
        }

        public IHistoricAdvising Advise(DateTime startTime, IHistoricAdviseAnswer answer)
        {
            return _advise(_iAttr, startTime, answer);
        }

        public void HistoryRead(DateTime startTime, DateTime endTime, IHistorianReadAnswer answer)
        {
            _historyread(_iAttr, startTime, endTime, answer);
        }

        /// <summary>
        /// A value that could not be made (null) goes to the host as a value with bad quality.
        /// </summary>
        public static OpcValue CheckOpcValue(OpcValue value, IServices services)
        {
            if (value == null)
                return new OpcValue(null, OpcQuality.BAD_COMM_FAILURE, DateTime.Now);
            return value;
        }
    }
}
