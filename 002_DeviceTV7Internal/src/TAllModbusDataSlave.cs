using System;
using System.Runtime.InteropServices;

namespace Device_TV7_Internal
{
    // The meter's register space as TV7Class keeps it: packed, little-endian as the driver stores
    // it. A struct "Plus" begins with the fields of the struct it extends, so a block's start
    // register is the address of its first field.

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TLogo
    {
        public fixed sbyte m_text[16];          // заставка прибора
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TInfoValue
    {
        public ushort m_typ;                    // тип комплекса (модель)
        public ushort m_SoftwareVersion;        // версия ПО, старший байт - major
        public ushort m_HardwareVersion;        // версия аппаратуры
        public uint m_LongSimm;                 // серийный номер
        public ushort m_reserve;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TV7Version
    {
        public TLogo m_chPC6MLogo;
        public TInfoValue m_stInfoValue;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TChrono
    {
        public byte sec;
        public byte min;
        public byte hour;
        public byte day;
        public byte mon;
        public byte year;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TCdb                   // текущие значения
    {
        public fixed byte m_data[240];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentData
    {
        public TCdb m_cdb;
        public uint m_cbd20;                    // нет в версиях до 2.00
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TSizeGaz               // итоговые значения, с версии 4.08
    {
        public fixed byte m_data[80];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentData_HourArch
    {
        public TCdb m_cdb;
        public TSizeGaz m_size_gaz;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentDataArch
    {
        public TCurrentData_HourArch m_HourArch;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentDataPlus
    {
        public TCdb m_cdb;
        public uint m_cbd20;
        public TCurrentDataArch m_CurrentDataArch;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentArchive_Hour
    {
        public TCdb m_cdb;
        public TSizeGaz m_size_gaz;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentArchive
    {
        public TCurrentArchive_Hour m_Hour;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TArchives              // диапазоны архивов: начало и конец, сброс
    {
        public fixed byte m_data[9 * 6];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TAsyncArchInfo
    {
        public ushort RecCnt;
        public ushort Index;
        public ushort RecSZ;
        public ushort flags;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TAsyncArchInfo3
    {
        public TAsyncArchInfo m_0;
        public TAsyncArchInfo m_1;
        public TAsyncArchInfo m_2;

        public unsafe TAsyncArchInfo this[int i]
        {
            get { fixed (TAsyncArchInfo* p = &m_0) return p[i]; }
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TAsyncArchives
    {
        public TAsyncArchInfo3 m_sf;            // ИБД, события, диагностика
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TBuildTunesNoProtect
    {
        public fixed byte m_data[16];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TAllInfo
    {
        public ushort m_SoftwareVersion;
        public fixed byte m_ValueType[30];      // запрос архива, пароль
        public TAllModbusDataSlave.__Ctest m_ServiceCmd;
        public TBuildTunesNoProtect m_BuildTunesNoProtect;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TVariablesTypes
    {
        public ushort m_SoftwareVersion;
        public fixed byte m_ValueType[30];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TTunes_1_1
    {
        public byte m_salarm;                   // отчетный час
        public byte m_nalarm;                   // отчетные сутки
        public fixed byte m_data[198];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TTunes
    {
        public fixed byte m_data[400];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TTunesNoProtect
    {
        public fixed byte m_data[16];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TTunesPlus
    {
        public TTunes_1_1 m_Tunes_1_1;
        public TTunes m_CBD;
        public TTunesNoProtect m_TunesNoProtect;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TChangeParams
    {
        public fixed byte m_data[16];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TArchChangeBd_Less0500
    {
        public TChrono m_time;
        public ushort m_change_mo;              // код изменённого параметра (9 младших бит)
        public fixed uint m_mo_v[2];            // старое и новое значение
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TArchChangeBd_AgroL
    {
        public TChrono m_time;
        public ushort m_change_mo;
        public fixed uint m_mo_v[2];
        public ushort m_bd;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TAsyncArchive
    {
        public TArchChangeBd_Less0500 m_arhcbd_Less0500;
        public TArchChangeBd_Less0500 m_arhadm_Less0500;
        public TArchChangeBd_Less0500 m_arhdi_Less0500;
    }

    // Firmware 5.00 and later

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TCdb_AgroL
    {
        public fixed byte m_data[280];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentData_AgroL
    {
        public TCdb_AgroL m_cdb;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TSizeGaz_AgroL
    {
        public fixed byte m_data[96];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentData_HourArch_AgroL
    {
        public TCdb_AgroL m_cdb;
        public TSizeGaz_AgroL m_size_gaz;
        public uint m_ext0501;                  // с версии 5.01
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentDataArch_AgroL
    {
        public TCurrentData_HourArch_AgroL m_HourArch;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentDataPlus_AgroL
    {
        public TCurrentDataArch_AgroL m_CurrentDataArch;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentArchive_Hour_AgroL
    {
        public TCdb_AgroL m_cdb;
        public TSizeGaz_AgroL m_size_gaz;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentArchive_AgroL
    {
        public TCurrentArchive_Hour_AgroL m_Hour;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TTunes_AgroL
    {
        public byte m_salarm;                   // отчетный час
        public byte m_nalarm;                   // отчетные сутки
        public fixed byte m_data[478];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TTunesPlus_AgroL
    {
        public TTunes_AgroL m_CBD;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TAsyncArchives_AgroL
    {
        public TArchChangeBd_AgroL m_arhcbd;
        public TArchChangeBd_AgroL m_arhadm;
        public TArchChangeBd_AgroL m_arhdi;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TAgroL
    {
        public TCurrentData_AgroL m_Current;
        public TCurrentDataPlus_AgroL m_CurrentDataPlus;
        public uint m_CurrentDataPlus_len;
        public TCurrentArchive_AgroL m_CurrentArchive;
        public uint m_arh_len;
        public TTunesPlus_AgroL m_TunesPlus;
        public TAsyncArchives_AgroL m_AsyncArchives;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TAllModbusDataSlave
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct __Ctest           // служебная команда: код и значение
        {
            public ushort m_code;
            public float m_value;
            public ushort m_reserve;
        }

        public TLogo m_chPC6MLogo;
        public TInfoValue m_stInfoValue;
        public TCurrentDataPlus m_CurrentDataPlus;
        public TArchives m_Archives;
        public TAsyncArchives m_AsyncArchives;
        public TAllInfo m_Info;
        public TTunesPlus m_TunesPlus;
        public TCurrentArchive m_CurrentArchive;
        public TAsyncArchive m_AsyncArchive;
        public TChangeParams m_ChangeParam;
        public TAgroL m_AgroL;
    }

    public static unsafe class Module1
    {
        /// <summary>Текст недопустимого значения списка, native string.</summary>
        public static readonly sbyte* ConstStrIllegalVal = (sbyte*)Marshal.StringToHGlobalAnsi("Недопустимое значение");

        public static void delete(void* p)
        {
            Marshal.FreeHGlobal(new IntPtr(p));
        }
    }
}
