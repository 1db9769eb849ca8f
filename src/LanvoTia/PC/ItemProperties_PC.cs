/*
 * Extends ItemProperties so each item carries a Device_PC_Internal.CItemProperties object and a
 * ClientCommandArray, both created at construction.
 */
using InSAT.OPC;
using CommonNamespace;

namespace LanvoTia.PC
{
	internal class ItemProperties_PC : ItemProperties
	{
		public Device_PC_Internal.CItemProperties _data;
		public ClientCommandArray _clientCmd;
		//---------------------
		public ItemProperties_PC() : base()
		{
			_data = new Device_PC_Internal.CItemProperties();
			_clientCmd = new ClientCommandArray();
		}
	}
}
