/*
 * Extends ItemProperties with a data block and a client command array. Both are created in the
 * constructor, so neither starts out null.
 */
using LanvoTia;

namespace PeltaTo
{
    class ItemProperties_ADI : ItemProperties
    {
        // Данные
        public Device_ADI_ItemData _data;

        // Команды
        public ClientCommandArray _clientCmd;   // команды

        public ItemProperties_ADI()
        {
            _data = new Device_ADI_ItemData();
            _clientCmd = new ClientCommandArray();
        }
    }
}
