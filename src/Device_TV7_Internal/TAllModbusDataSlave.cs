/*
 * Packed structs that mirror, byte for byte, the register blocks the meter serves over Modbus,
 * nested into one TAllModbusDataSlave image that TV7Class allocates, zeroes and reads through
 * pointers. Blocks come in several layouts: a one-database settings layout before 2.00, a
 * two-database one after it, and separate _AgroL blocks from 5.00, overlaid by explicit offsets
 * where two layouts share a start. Readers choose the layout by software version and cast pointers
 * between layouts whose leading fields match. Field order, field types and Pack = 1 are therefore
 * part of the contract, and changing any size shifts every later offset.
 */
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

    /// <summary>
    /// 12 bytes: three ushorts, a uint and a reserved ushort.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TInfoValue
    {
        public ushort m_typ;                    // тип комплекса (модель)
        /// <summary>
        /// Compared as one number, with the high byte as major and the low byte as minor: 0x0200 =
        /// 512 is 2.00 and 0x0408 = 1032 is 4.08, the thresholds TV7Class tests.
        /// </summary>
        public ushort m_SoftwareVersion;        // версия ПО, старший байт - major
        public ushort m_HardwareVersion;        // версия аппаратуры
        public uint m_LongSimm;                 // серийный номер
        public ushort m_reserve;
    }

    /// <summary>
    /// Logo then info, 16 + 12 = 28 bytes, the same bytes that open TAllModbusDataSlave.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TV7Version
    {
        public TLogo m_chPC6MLogo;
        public TInfoValue m_stInfoValue;
    }

    /// <summary>
    /// Six bytes, one per field. A year byte of 0..255 spans 2000..2255, and an all-zero record has
    /// month 0, which ToDateTime in TV7Class rejects as no date.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TChrono                       // в порядке LanvoTia.Chrono
    {
        public byte day;
        public byte mon;
        public byte year;                       // от 2000
        public byte hour;
        public byte min;
        public byte sec;
    }

    // Pipe values are kept per Wi, three pipe slots each: the slot of pipe p is
    // CalcWiNumber(p) * 3 + CalcPipeNumber(p), so a 3-Wi system groups its pipes 3 + 2 + 2.

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TCdb                   // текущие значения
    {
        /// <summary>
        /// TCdb totals 280 bytes, the offset at which TAgroL places its next block, so changing any
        /// field size here moves that block.
        /// </summary>
        public TChrono m_chrono;
        public float m_ExtParCurr;
        public byte m_NSExtPar;
        /// <summary>
        /// Nine-element arrays are indexed by pipe slot and three-element ones by Wi number.
        /// </summary>
        public fixed float m_t[9];
        public fixed float m_P[9];
        public fixed float m_Gv[9];
        public fixed float m_Gm[9];
        public fixed float m_W[9];
        /// <summary>
        /// One byte per pipe slot, while the Wi entries in m_NSwi are ushorts.
        /// </summary>
        public fixed byte m_NS[9];
        public fixed float m_dt[3];
        public fixed float m_tx[3];
        public fixed float m_Px[3];
        public fixed float m_ta[3];
        public fixed float m_Wwi[3];
        public fixed ushort m_NSwi[3];
        public ushort m_Events;
        public byte m_ActiveBd;
        public ushort m_HardErrors;
        public ushort m_DiscrInputs;
        public ushort m_EPipeEvent;
        public ushort m_RPipeEvent;
        public ushort m_NsReverse;
        /// <summary>
        /// Reserved byte that brings the block to an even 280.
        /// </summary>
        public byte m_reserve;
    }

    /// <summary>
    /// TCdb plus one uint: 284 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentData
    {
        public TCdb m_cdb;
        public uint m_cbd20;                    // нет в версиях до 2.00
    }

    /// <summary>
    /// 308 bytes. TV7Class also reads hour, daily and month archive records through this layout, so
    /// their values are floats.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TCdbArch               // запись часового архива (и текущего часа)
    {
        public TChrono m_chrono;
        public float m_ExtPar;
        public byte m_NSExtPar;
        public fixed float m_t[9];
        public fixed float m_P[9];
        public fixed float m_V[9];
        public fixed float m_M[9];
        public fixed byte m_NS[9];
        public fixed float m_dt[3];
        public fixed float m_tx[3];
        public fixed float m_Px[3];
        public fixed float m_ta[3];
        public fixed float m_dM[3];
        public fixed float m_Qwi[3];
        public fixed float m_Q12[3];
        public fixed float m_Qg[3];
        public fixed ushort m_NSwi[3];
        /// <summary>
        /// Wi-indexed bytes of the hour record; TSizeGaz repeats m_Si, m_T3, m_Ft, m_VNR and m_VOS
        /// in the same order.
        /// </summary>
        public fixed byte m_Si[3];
        public fixed byte m_T3[3];
        public fixed byte m_Ft[3];
        public fixed ushort m_VNR[3];
        public fixed ushort m_VOS[3];
        public ushort m_Events;
        public byte m_ActiveBd;
        public ushort m_HardErrors;
        public ushort m_EPipeEvent;
        public ushort m_RPipeEvent;
        public ushort m_NsReverse;
        public ushort m_ModbusTotalCounter;
        public ushort m_DisplayTotalCounter;
        public ushort m_NoPwrCnt;
        public float m_Qsum;
    }

    /// <summary>
    /// 328 bytes. Totals are doubles and counters are ints, where TCdbArch has floats and ushorts,
    /// so neither layout can be read through the other.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TSizeGaz               // итоговые значения
    {
        public TChrono m_chrono;
        public double m_ExtPar;
        public fixed double m_V[9];
        public fixed double m_M[9];
        public fixed double m_dM[3];
        public fixed double m_Qwi[3];
        public fixed double m_Q12[3];
        public fixed double m_Qg[3];
        public fixed byte m_Si[3];
        public fixed byte m_T3[3];
        public fixed byte m_Ft[3];
        public fixed ushort m_VNR[3];
        public fixed ushort m_VOS[3];
        /// <summary>
        /// Present only in the totals layout; GetItogValue reads them.
        /// </summary>
        public fixed ushort m_TVmin[3];
        public fixed ushort m_TVmax[3];
        public fixed ushort m_Tdt[3];
        public fixed ushort m_Tnopwr[3];
        public fixed ushort m_Terr[3];
        public ushort m_Events;
        public byte m_ActiveBd;
        public int m_ModbusTotalCounter;
        public int m_DisplayTotalCounter;
        public int m_NoPwrCnt;
        public double m_Qsum;
    }

    /// <summary>
    /// TCdbArch then TSizeGaz: 308 + 328 = 636 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentData_HourArch
    {
        public TCdbArch m_cdb;
        public TSizeGaz m_size_gaz;             // с версии 4.08
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentDataArch
    {
        public TCurrentData_HourArch m_HourArch;
    }

    /// <summary>
    /// Below 5.00 the current values and the current-hour record form one block of 280 + 4 + 636 =
    /// 920 bytes, and the totals TV7Class reads from 4.08 start at offset 280 + 4 + 308 = 592.
    /// </summary>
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
        public TCdbArch m_cdb;
        public TSizeGaz m_size_gaz;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentArchive
    {
        public TCurrentArchive_Hour m_Hour;
    }

    /// <summary>
    /// 54 raw bytes, 9 × 6, six being the size of one TChrono.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TArchives              // начало и конец часового, суточного, месячного, итогового архивов, сброс
    {
        public fixed byte m_data[9 * 6];
    }

    /// <summary>
    /// Four ushorts, 8 bytes.
    /// </summary>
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

        /// <summary>
        /// Index 0, 1 or 2 reads m_0, m_1 or m_2 by stepping 8 bytes from the address of m_0. This
        /// works because the three fields lie back to back under Pack = 1, and the getter returns a
        /// copy.
        /// </summary>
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

    /// <summary>
    /// Its first 32 bytes, 2 + 30, follow the TVariablesTypes layout that FillModbusValueType
    /// writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TAllInfo
    {
        public ushort m_SoftwareVersion;
        public fixed byte m_ValueType[30];      // запрос архива, пароль
        public TAllModbusDataSlave.TServiceCmd m_ServiceCmd;
        public TBuildTunesNoProtect m_BuildTunesNoProtect;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TVariablesTypes
    {
        public ushort m_SoftwareVersion;
        public fixed byte m_ValueType[30];
    }

    /// <summary>
    /// 34 bytes: seven bytes, two six-byte dates, three bytes and three floats.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TTunesSystem
    {
        public byte m_UnitType;
        public byte m_TermoSensor;
        public byte m_ClockTransfer;
        public byte m_UseBd2;
        public byte m_ChangeType;
        public byte m_AccessKeyboard;
        public byte m_AccessModbus;
        public TChrono m_Bd1Date;
        public TChrono m_Bd2Date;
        public byte m_ExtPar_UseType;
        public byte m_ExtPar_KontType;
        public byte m_ExtPar_UnitType;
        public float m_ExtPar_K;
        public float m_ExtPar_DPmin;
        public float m_ExtPar_DPmax;
    }

    /// <summary>
    /// 24 bytes per Wi.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TTunesWi
    {
        public byte m_Scheme;
        public byte m_T3;
        public byte m_FT;
        public byte m_TNsCtr;
        public byte m_dtNsCtr;
        public byte m_txType;
        public float m_txThreaty;
        public float m_PxThreaty;
        public byte m_QNsCtr;
        public float m_DisbProc;
        public byte m_dMNsCtr;
        public byte m_taType;
        public byte m_QvalueUse;
        public byte m_Reverse;
        public byte m_reserve;
    }

    /// <summary>
    /// 40 bytes per pipe slot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TTunesPipe
    {
        public byte m_ImpulseType;
        public float m_K;
        public byte m_CtrlPwrFlowmeter;
        public byte m_VNsCtr;
        public float m_Vmax;
        public float m_Vmin;
        public float m_Vdog;
        public float m_tdog;
        public float m_Pdog;
        public byte m_PSens;
        public float m_Pmax;
        public float m_Pp;
        public byte m_TelemetryFlowMode;
        public byte m_EmptyPipeEn;
        public byte m_EmptyPipeDD;
        public byte m_ReverseDD;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TTunesBd                      // настройки одной БД: три Wi, девять мест труб
    {
        /// <summary>
        /// These fields must stay declared in a row, because TV7Class reaches them as &amp;m_wi0 +
        /// n and &amp;m_pipe0 + slot. A block is 3 × 24 + 9 × 40 = 432 bytes.
        /// </summary>
        public TTunesWi m_wi0, m_wi1, m_wi2;
        public TTunesPipe m_pipe0, m_pipe1, m_pipe2, m_pipe3, m_pipe4, m_pipe5, m_pipe6, m_pipe7, m_pipe8;
    }

    /// <summary>
    /// 2 + 34 + 432 = 468 bytes, so m_bd0 starts at 36, as it does in TTunes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TTunes_1_1                    // до версии 2.00: одна БД
    {
        public byte m_salarm;                   // отчетный час
        public byte m_nalarm;                   // отчетные сутки
        public TTunesSystem m_system;
        public TTunesBd m_bd0;
    }

    /// <summary>
    /// 2 + 34 + 2 × 432 = 900 bytes, with m_bd1 starting at 468.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TTunes                        // с версии 2.00: две БД
    {
        public byte m_salarm;
        public byte m_nalarm;
        public TTunesSystem m_system;
        public TTunesBd m_bd0;
        public TTunesBd m_bd1;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TTunesNoProtect
    {
        public fixed byte m_data[16];
    }

    // Both layouts start at the same register, so the report hour and day sit in the same place
    // whichever layout the firmware has; 900 is sizeof(TTunes).
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct TTunesPlus
    {
        /// <summary>
        /// m_system and m_bd0 also share offsets 2 and 36 in both layouts.
        /// </summary>
        [FieldOffset(0)] public TTunes_1_1 m_Tunes_1_1;
        [FieldOffset(0)] public TTunes m_CBD;
        /// <summary>
        /// Under the one-database layout, bytes 468 to 899 belong to no field of m_Tunes_1_1, yet
        /// this block still starts at 900.
        /// </summary>
        [FieldOffset(900)] public TTunesNoProtect m_TunesNoProtect;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TChangeParams
    {
        public fixed byte m_data[16];
    }

    /// <summary>
    /// 16 bytes: 6 for the time, 2 for the code and 8 for the two values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TArchChangeBd_Less0500
    {
        public TChrono m_time;
        public ushort m_change_mo;              // код изменённого параметра (9 младших бит)
        public fixed uint m_mo_v[2];            // старое и новое значение
    }

    /// <summary>
    /// 18 bytes. The first 16 match TArchChangeBd_Less0500, which lets TV7Class read records of
    /// either layout through the shorter one; m_bd follows them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct TArchChangeBd_AgroL
    {
        public TChrono m_time;
        public ushort m_change_mo;
        public fixed uint m_mo_v[2];
        public ushort m_bd;
    }

    /// <summary>
    /// Three 16-byte records, 48 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TAsyncArchive
    {
        public TArchChangeBd_Less0500 m_arhcbd_Less0500;
        public TArchChangeBd_Less0500 m_arhadm_Less0500;
        public TArchChangeBd_Less0500 m_arhdi_Less0500;
    }

    // Firmware 5.00 and later: the same values in blocks of their own

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentData_AgroL
    {
        public TCdb m_cdb;
    }

    /// <summary>
    /// 308 + 328 + 4 = 640 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentData_HourArch_AgroL
    {
        public TCdbArch m_cdb;
        public TSizeGaz m_size_gaz;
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
        public TCdbArch m_cdb;
        public TSizeGaz m_size_gaz;
        public uint m_ext0501;                  // с версии 5.01
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TCurrentArchive_AgroL
    {
        public TCurrentArchive_Hour_AgroL m_Hour;
    }

    /// <summary>
    /// Same fields in the same order as TTunes, 900 bytes, which is what lets TV7Class cast a
    /// pointer to it into TTunes*.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TTunes_AgroL
    {
        public byte m_salarm;                   // отчетный час
        public byte m_nalarm;                   // отчетные сутки
        public TTunesSystem m_system;
        public TTunesBd m_bd0;
        public TTunesBd m_bd1;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TTunesPlus_AgroL
    {
        public TTunes_AgroL m_CBD;
    }

    /// <summary>
    /// 3 × 18 = 54 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TAsyncArchives_AgroL
    {
        public TArchChangeBd_AgroL m_arhcbd;
        public TArchChangeBd_AgroL m_arhadm;
        public TArchChangeBd_AgroL m_arhdi;
    }

    // m_CurrentDataPlus_len and m_arh_len mark where the 5.00 blocks end: they lie over the
    // m_ext0501 fields that 5.01 added (sizes of TCdb 280, TCdbArch 308, TSizeGaz 328).
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct TAgroL
    {
        [FieldOffset(0)] public TCurrentData_AgroL m_Current;
        [FieldOffset(280)] public TCurrentDataPlus_AgroL m_CurrentDataPlus;
        /// <summary>
        /// Offset 916 of the block: 280 + 636.
        /// </summary>
        [FieldOffset(280 + 636)] public uint m_CurrentDataPlus_len;
        [FieldOffset(920)] public TCurrentArchive_AgroL m_CurrentArchive;
        /// <summary>
        /// Offset 1556: 920 + 636.
        /// </summary>
        [FieldOffset(920 + 636)] public uint m_arh_len;
        [FieldOffset(1560)] public TTunesPlus_AgroL m_TunesPlus;
        [FieldOffset(2460)] public TAsyncArchives_AgroL m_AsyncArchives;
    }

    /// <summary>
    /// Blocks in register order. TV7Class allocates and zeroes sizeof of this struct as one
    /// unmanaged image, so every nested size above determines that allocation and every offset
    /// inside it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TAllModbusDataSlave
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct TServiceCmd       // служебная команда: код и значение
        {
            public ushort m_code;
            public float m_value;
            public fixed byte m_reserve[6];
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

    /// <summary>
    /// ConstStrIllegalVal is an ANSI copy of the text in unmanaged memory, made once when the class
    /// is first used. delete releases memory with FreeHGlobal, so it takes only pointers that came
    /// from the HGlobal allocators.
    /// </summary>
    public static unsafe class Globals
    {
        /// <summary>Текст недопустимого значения списка, native string.</summary>
        public static readonly sbyte* ConstStrIllegalVal = (sbyte*)Marshal.StringToHGlobalAnsi("Недопустимое значение");

        public static void delete(void* p)
        {
            Marshal.FreeHGlobal(new IntPtr(p));
        }
    }
}
