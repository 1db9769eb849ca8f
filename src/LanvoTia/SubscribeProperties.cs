using System;

namespace LanvoTia
{
    /// <summary>
    /// Subscription of one data type: the shortest period among its items, their count and the
    /// time of the last read.
    /// </summary>
    internal class SubscribeProperties
    {
        public TimeSpan _interval = TimeSpan.Zero;
        public int _subscribercnt = 0;
        public DateTime _lastupdate = DateTime.MinValue;
    }
}
