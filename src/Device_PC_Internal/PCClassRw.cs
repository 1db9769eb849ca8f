using System;
using System.Collections;
using System.Runtime.InteropServices;
using InSAT.OPC;
using Device_TV7_Internal;

namespace Device_PC_Internal
{
    public partial class PCClass
    {
        // The fields of the RwPass and RwKey blocks lie 20 bytes apart in the order of the Address
        // enum: RwPass Zero 800, ClockCorrectPredel 820, ClockCorrectValue 840, SetComparatorF1 860,
        // SetComparatorF2 880; RwKey OutputTypeF1 1000, OutputTypeF2 1020, WeightImpulseF1 1040,
        // Test500Hz 1060, Du 1080, PrecisionClass 1100, MaxFlow 1120, SerialNumber 1140,
        // OtsechkaLevel 1160, RTC 1180 (six BCD bytes).

        /// <summary>
        /// The tree names no output type, diameter, precision class or filter, so the lists stay
        /// empty and such values show their code.
        /// </summary>
        public unsafe PCClass()
        {
            int size = sizeof(TAllModbusDataSlave);
            m_pAll = (TAllModbusDataSlave*)Marshal.AllocHGlobal(size);
            for (int i = 0; i < size; i++)
                ((byte*)m_pAll)[i] = 0;
            _password = "";
            _StrConstUnknownValue = "unknown value";
        }

        /// <summary>The name of a code from a value/name list pair, or the code itself.</summary>
        private static string GetListName(ArrayList values, ArrayList names, int code)
        {
            int i = values.IndexOf(code);
            return i >= 0 ? (string)names[i] : code.ToString();
        }

        private unsafe OpcValue GetOpcValue_RwPass(CItemProperties iAttr)
        {
            object v = null;
            switch (iAttr._subtype)
            {
                case 0: v = *(short*)((byte*)m_pAll + 840); break;     //коррекция часов
                case 1: v = *(float*)((byte*)m_pAll + 860); break;     //порог компаратора 1
                case 2: v = *(float*)((byte*)m_pAll + 880); break;     //порог компаратора 2
            }
            return v == null ? null : new OpcValue(v, OpcQuality.GOOD, DateTime.Now);
        }

        private unsafe OpcValue GetOpcValue_RwKey(CItemProperties iAttr)
        {
            object v = null;
            byte* p = (byte*)m_pAll;
            switch (iAttr._subtype)
            {
                case 0: v = GetListName(_outputTypeValue, _outputTypeName, *(ushort*)(p + 1000)); break;
                case 1: v = GetListName(_outputTypeValue, _outputTypeName, *(ushort*)(p + 1020)); break;
                case 2: v = *(float*)(p + 1040); break;
                case 3: v = *(ushort*)(p + 1080); break;
                case 4: v = GetListName(_precisionClassTypeValue, _precisionClassTypeName, *(ushort*)(p + 1100)); break;
                case 5: v = *(ushort*)(p + 1120); break;
                case 6: v = *(float*)(p + 1160); break;
                case 7:
                    // BCD seconds, minutes, hours, day, month, year from 2000; only a device with
                    // a clock has it
                    if (GotClock())
                        v = new DateTime(2000 + BcdByteToBinByte(p[1185]), BcdByteToBinByte(p[1184]), BcdByteToBinByte(p[1183]),
                            BcdByteToBinByte(p[1182]), BcdByteToBinByte(p[1181]), BcdByteToBinByte(p[1180]));
                    break;
            }
            return v == null ? null : new OpcValue(v, OpcQuality.GOOD, DateTime.Now);
        }

        /// <summary>The tree names no error bit, so the error word shows as its code.</summary>
        public static string PrintSysError(uint error)
        {
            return string.Format("0x{0:X8}", error);
        }
    }
}
