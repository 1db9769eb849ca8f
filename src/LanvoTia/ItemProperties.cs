/*
 * Holds per-item settings, namely archive, writable, asynchronous-archive and subscribable flags
 * (subscribable defaults to true), together with the DriverItem they belong to.
 */
using InSAT.MasterOpc.Common;
using CommonNamespace;
using Device_TV7_Internal;

namespace LanvoTia
{
    internal class ItemProperties
    {
        public bool _isarchive = false;
        public bool _iswritable = false;
        public bool _isasyncarchive = false;
        public bool _issubscribeable = true;
        public DriverItem _item;

        public ItemProperties()
        {
        }
    }
}
