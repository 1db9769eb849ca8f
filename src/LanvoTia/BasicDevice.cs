using CommonNamespace;
using InSAT.MasterOpc.Common;

namespace LanvoTia
{
    /// <summary>
    /// Базовый класс для устройств в конфигурации группы
    /// </summary>
    internal class BasicDevice : Group
    {

        /// <summary>
        /// size is not a real state; it counts the members before it, so new states go above it.
        /// </summary>
        public enum State
        {
            disconnected,
            connected,

            size
        };

        /// <summary>
        /// Property key naming the device's connection setting.
        /// </summary>
        public const string _PROPERTIES_DEV_CONNECTION = "DevConnection";

        public TransmitChanel _transmitChanel;

        /// <summary>Текущее состояние устройства/текущая фаза автомата</summary>
        public State _state;


        public BasicDevice(IElementOptions options, IItemCallback callback, Driver driver, TransmitChanel transmitChanel)
            : base(options, callback, driver)
        {
            _transmitChanel = transmitChanel;

        }

        public virtual TypeError GetConnect()
        {
            // Deliberately throws instead of returning a TypeError: a subclass that forgets to
            // override fails loudly, and the message carries the configured Kind.
            throw new ExceptionEx(string.Format("Метод BasicDevice::GetConnect не должен был вызываться для {0}", _options.Kind), _driver.Services);
        }

        public virtual TypeError WorkLoop()
        {
            throw new ExceptionEx(string.Format("Метод BasicDevice::WorkLoop не должен был вызываться для {0}", _options.Kind), _driver.Services);
        }



    } // class BasicDevice
} // namespace
