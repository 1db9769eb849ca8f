/*
 * Extends the common item settings with a CItemProperties record and a ClientCommandArray, both
 * created fresh for each instance.
 */
using InSAT.MasterOpc.Common;
using Device_TV7_Internal;
using CommonNamespace;

namespace LanvoTia.TV7
{
    internal class ItemProperties_TV7 :
        ItemProperties
    {
        public CItemProperties _data;
        public ClientCommandArray _clientCmd;

        public ItemProperties_TV7()
        {
            _data = new CItemProperties();
            _clientCmd = new ClientCommandArray();
        }
    }
}
