/*
 * Holds the settings for one link to a device in public fields that callers can change: the
 * channel kind, serial port parameters, a phone number, an IP address and port, and a mode. It
 * also holds string constants for channel and protocol names.
 */
using System.IO.Ports;

namespace LanvoTia
{
    internal class ConnectionParams
    {
        public const string Direct = "Непосредственное";
        public const string Modem = "Модемное";
        public const string IPNetworkTCP = "IP network (TCP)";
        public const string ProtocolFree = "FREE";
        public const string ProtocolModbusRtu = "Modbus RTU";
        public const string ProtocolModbusAscii = "Modbus ASCII";
        public const string ProtocolModbusTcp = "Modbus TCP";
        public const string ProtocolPpp = "Modbus PPP";
        public const string ProtocolModbusRs = "Modbus RS";

        /// <summary>
        /// In each enum the last member, _size, takes the count of the members before it, so
        /// ChanelType._size is 3, Mode._size is 2 and ProtoType._size is 6.
        /// </summary>
        public enum ChanelType
        {
            _directcom,
            _modemcom,
            _ipnet,
            _size
        }

        public enum Mode
        {
            _auto,
            _manual,
            _size
        }

        public enum ProtoType
        {
            _free,
            _modbusrtu,
            _modbusascii,
            _modbustcp,
            _ppp,
            _modbusrtupc,
            _size
        }

        /// <summary>
        /// Fields with no initializer start at zero, so a new instance has _directcom, Parity.None,
        /// Handshake.None, _usblin false and _auto.
        /// </summary>
        public ChanelType _type;
        public string _comname = "COM1";
        public int _combaudRate = 9600;
        public int _comdataBits = 8;
        public Parity _comparity;
        public StopBits _comstopbits = StopBits.One;
        public Handshake _comhandshake;
        public bool _usblin;
        public string _phonenumber = "0123456789";
        public string _ipaddress = "0.0.0.0";
        public int _ipport = 5001;
        public Mode _mode;
    }
}
