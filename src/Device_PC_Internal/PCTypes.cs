using System.Runtime.InteropServices;

namespace Device_PC_Internal
{
    public class CItemProperties
    {
        public Type _type;

        public int _subtype;

        public CItemProperties()
        {
            // Type.Size marks an item whose category is not yet set.
            _type = Type.Size;
            _subtype = -1;
        }

        public enum Type
        {
            Connection,
            Common,
            Current,
            Access,
            RwButton,
            RwPass,
            RwKey,
            ArchSyncMin,
            ArchSyncHour,
            ArchSyncDaily,
            ArchAsyncEvents,
            Size
        }
    }

    public class CModbusVarProperties
    {
        public ushort m_addr;

        public ushort m_size;
    }

    /// <summary>
    /// The flowmeter's register space as PCClass reads it by byte offset: the Version block at 0,
    /// Current at 200, Access at 400, RwButton at 600, RwPass at 800 and RwKey at 1000..1185.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TAllModbusDataSlave
    {
        public fixed byte m_data[1200];
    }
}
