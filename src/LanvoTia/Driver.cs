/*
 * Hosts the transmit channels and drives them all from one Windows Forms timer that fires every
 * 1000 ms. AddChild wraps each requested element in a TransmitChanel and keeps it in a list. Start
 * logs the version, build date and variable counts, then enables the timer and starts each
 * channel. Stop stops each channel first and then disables the timer. On every tick OnTimer calls
 * each channel in list order.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using InSAT.MasterOpc.Common;
using System.Windows.Forms;
using System.Collections;

namespace LanvoTia
{
    internal class Driver : IDriver
    {
        string _strBuildDate = "";
        DateTime _buildDate = new DateTime(0);

        public int _swMajor = 2;
        public int _swMinor = 2;

        public TimeSpan _minTimerPeriod = new TimeSpan(0, 0, 0, 0, 1000);

        IServices _Services = null;
        ArrayList _TransmitChanels = new ArrayList();
        /// <summary>
        /// A Windows Forms timer raises Tick through the message loop of the thread that owns it,
        /// so channel polling runs there rather than on a pool thread.
        /// </summary>
        Timer _timer = new Timer();

        public int _totalvariables = 0;
        public int _totalvariablescurr = 0;
        public int _totalvariablesarch = 0;

        #region constructor
        //////////
        // constructor
        public Driver(IServices Services)
        {
            //сервер
            _Services = Services;

            // The build date is read from the calling assembly; any failure only changes the
            // logged text and does not stop construction.
            try
            {
                _buildDate = CommonNamespace.DateFormatter.GetBuildDateTime(Assembly.GetCallingAssembly());
                _strBuildDate = string.Format("{0} {1}",
                    CommonNamespace.DateFormatter.Date_DDMMYYYY(_buildDate),
                    CommonNamespace.DateFormatter.Date_HHMMSS(_buildDate));
            }
            catch (Exception)
            {
                _strBuildDate = "(build date error)";
            }
        }
        #endregion

        #region IDriver:Members
        //////////
        // AddChild
        public IDriverElement AddChild(IElementOptions options, IItemCallback callback)
        {
            // Every child of the driver becomes a TransmitChanel whatever its options are, and it
            // is remembered so that Start, Stop and the timer reach it.
            DriverElement chanel = new TransmitChanel(options, callback, this);
            _TransmitChanels.Add(chanel);
            return chanel;
        }
        //////////
        // RemoveChild
        public void RemoveChild(IDriverElement element)
        {
            // If stopping the channel throws, the error is rethrown as ExceptionEx and the channel
            // stays in the list, because the Remove call below is never reached.
            try
            {
                ((TransmitChanel)element).Stop(true);
            }
            catch (Exception ex)
            {
                throw new ExceptionEx(ex.Message, _Services);
            }

            _TransmitChanels.Remove(element);
        }
        //////////
        // Start
        public void Start()
        {
            if (_Services != null)
                _Services.Logger.AddMessage(string.Format("Старт ПО {0}.{1} от {2}, DA переменных - {3}, HDA переменных - {4}", _swMajor, _swMinor.ToString("D2"), _strBuildDate, _totalvariablescurr, _totalvariablesarch));

            // Each Start adds the handler again, and Stop removes it, so Start and Stop are
            // expected to alternate.
            _timer.Tick += new EventHandler(OnTimer);
            _timer.Interval = (int)_minTimerPeriod.TotalMilliseconds;
            _timer.Enabled = true;

            foreach (TransmitChanel transmitChanel in _TransmitChanels)
            {
                transmitChanel.Start();
            }
        }
        //////////
        // Stop
        public void Stop()
        {
            foreach (TransmitChanel transmitChanel in _TransmitChanels)
            {
                transmitChanel.Stop(true);
            }

            _timer.Enabled = false;
            _timer.Tick -= new EventHandler(OnTimer);
        }
        //////////
        // Dispose
        public void Dispose()
        {
        	// Stop runs only while the timer is enabled, so the channels are not stopped a second
        	// time after an earlier Stop.
        	if (_timer.Enabled) Stop();
            _timer.Dispose();
        }

        #endregion

        //////////
        // OnTimer
        void OnTimer(object sender, EventArgs e)
        {
            foreach (DriverElement transmitChanel in _TransmitChanels)
            {
                // Each channel is wrapped on its own so that one failing channel is reported and
                // logged while the rest still get their tick.
                try
                {
                    transmitChanel.OnTimer();
                }
                catch (Exception ex)
                {
                    ExceptionEx.Informer(ex.Message);
                    _Services.Logger.AddMessage(ex.Message);
                }
            }
        }

        public IServices Services
        {
            get { return _Services; }
        }
    }
}
