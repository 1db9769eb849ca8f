/*
 * Holds a fixed 2048-byte transmit buffer and a receive buffer, each with the count of bytes it
 * currently uses.
 */
namespace LanvoTia
{
    internal class Buffers
    {
        public const int _maxBuffSize = 2048;
        public byte []_wBuffer = new byte[_maxBuffSize];
        public byte []_rBuffer = new byte[_maxBuffSize];
        public int _wLength = 0;
        public int _rLength = 0;
    }
}
