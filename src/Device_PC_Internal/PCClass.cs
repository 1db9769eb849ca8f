/*
 * Maps a block of Modbus slave data held in unmanaged memory at m_pAll onto register ranges and
 * onto OPC item values. GetModbusVarProperties turns a block kind into a start register and a word
 * count, and CopyData uses those two numbers to move bytes between a caller's buffer and the
 * block. GetOpcValue dispatches on an item's type to per-group readers, each of which reads a
 * fixed byte offset inside the same block. m_pAll is the shared state for all of this: Dispose
 * hands it to Globals.delete and sets it to null, so every read and copy must happen before
 * disposal.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using InSAT.OPC;
using Device_TV7_Internal;

namespace Device_PC_Internal
{
    public partial class PCClass : IDisposable
    {
        /// <summary>
        /// Not taken from the block: Access item subtype 1 returns this field as it stands.
        /// </summary>
        public string _password;            //установленный пароль
        private static string _StrConstUnknownValue;
        /// <summary>
        /// Base of the data block. Every reader adds a byte offset to this pointer, and ReleaseData
        /// sets it to null.
        /// </summary>
        public unsafe TAllModbusDataSlave* m_pAll;
        //выходные сигналы
        public System.Collections.ArrayList _outputTypeValue = new ArrayList();
        public System.Collections.ArrayList _outputTypeName  = new ArrayList();
        //Dn
        public System.Collections.ArrayList _duTypeValue = new ArrayList();
        public System.Collections.ArrayList _duTypeName  = new ArrayList();
        //класс точности
        public System.Collections.ArrayList _precisionClassTypeValue  = new ArrayList(); 
        public System.Collections.ArrayList _precisionClassTypeName  = new ArrayList();
        //тип фильтра
        public System.Collections.ArrayList _filterTypeValue = new ArrayList();
        public System.Collections.ArrayList _filterTypeName = new ArrayList();
        //порядок фильтра
        public System.Collections.ArrayList _filterOrderValue = new ArrayList();
        public System.Collections.ArrayList _filterOrderName = new ArrayList();

        /// <summary>
        /// Names the register blocks that GetModbusVarProperties knows. Size is a count, not a
        /// block, and that method returns false for it.
        /// </summary>
        public enum TVarProperties
        {
            Version,
            Current,
            Access,
            RwButton,
            RwPass,
            RwKey,
            Size
        };

        /// <summary>
        /// SizePar is the last member, so its value equals the number of members before it.
        /// </summary>
        public enum Address
        {
            VersionInfo,
            IrRo,
            HrRwButton,
            HrRwPass,
            HrRwKey,
            AccessLevel,
            Auth,
            CurrentDischarge,
            ErrorCode,
            IntegralPlus,
            IntegralMinus,
            NarabotkaTime,
            AdcCodeKalibr,
            NarabotkaErrorTime,
            TextVersion,
            K,
            B,
            DeviceType,
            SoftVersion,
            HardVersion,
            EndianMode,
            CrcFix,
            SoftVersionInt,
            StatusReg,
            KalibrQ1,
            KalibrU1,
            KalibrQ2,
            KalibrU2,
            Zero,
            ClockCorrectPredel,
            ClockCorrectValue,
            SetComparatorF1,
            SetComparatorF2,
            NetAddress,
            OutputTypeF1,
            OutputTypeF2,
            WeightImpulseF1,
            Test500Hz,
            Du,
            PrecisionClass,
            MaxFlow,
            SerialNumber,
            OtsechkaLevel,
            RTC,
            FilterType,
            FilterOrder,
            ImitationAdc,
            ImitationFlow,
            ImitationFOut,
            SerialNumber2,
            ResetArchives,
            IBobbin,
            SizePar

        };

        /// <summary>
        /// CopyData tests only for In, so Size and any other value copy in the Out direction.
        /// </summary>
        public enum Direction
        {
            In,
            Out,
            Size
        };

        /// <summary>
        /// Fills par with the first register and the length in 16-bit words of one block. It
        /// returns false for Size or any unlisted value and leaves par unchanged.
        /// </summary>
        public bool GetModbusVarProperties(TVarProperties type, CModbusVarProperties par)
        {
            unsafe
            {
                switch (type)
                {
                    case TVarProperties.Version:
                        // Register addresses count 16-bit words from the start of the block, so
                        // each byte offset is halved: Current at byte 200 becomes register 100,
                        // RwKey at byte 1000 becomes register 500.
                        par.m_addr = 0;
                        // 40 words are 80 bytes, so Version spans bytes 0..79. That range holds
                        // the word at byte 12 and the floats at 14 and 18.
                        par.m_size = 40;
                        break;  
                    case TVarProperties.Current:
                        par.m_addr = 200 / 2;
                        // 18 words are 36 bytes, bytes 200..235, which ends exactly after the int
                        // at 232.
                        par.m_size = 18; 
                        break;
                    case TVarProperties.Access:
                        par.m_addr = 400 / 2;
                        // 11 words are 22 bytes, bytes 400..421. That range starts with the access
                        // word at 400.
                        par.m_size = 11; 
                        break;                    
                    case TVarProperties.RwButton:
                        par.m_addr = 600 / 2;
                        // 40 words are 80 bytes, bytes 600..679, which holds the four floats at
                        // 600, 620, 640 and 660.
                        par.m_size = 40; 
                        break;
                    case TVarProperties.RwPass:
                        par.m_addr = 800 / 2;
                        // Up to SetComparatorF2, the float at bytes 880..883.
                        par.m_size = 42; 
                        break;
                    case TVarProperties.RwKey:
                        par.m_addr = 1000 / 2;
                        // 186 / 2 = 93 words: the block is bytes 1000..1185 and holds the values
                        // read at 1080, 1100, 1120 and 1140.
                        par.m_size = 186 / 2;
                        break;
                    default:
                        return false;                        
                }
                return true;
            }
            
        }

        /// <summary>
        /// Turns registers back into bytes: the copy starts at m_pAll + m_addr*2 and moves m_size*2
        /// bytes. For RwKey that is byte 1000 and 186 bytes. A null or too-short buffer makes
        /// Marshal.Copy throw, and that becomes false.
        /// </summary>
        public bool CopyData(CModbusVarProperties par, byte[] buffer, Direction dir) 
        {
            unsafe 
            {
                try
                {
                    IntPtr ptr = new System.IntPtr((byte*)m_pAll + par.m_addr*2);
                    if (dir == Direction.In)
                    {
                        // In writes the buffer into the block; the else branch reads the block
                        // into the buffer.
                        System.Runtime.InteropServices.Marshal.Copy(buffer, 0, ptr, par.m_size*2);
                    }
                    else
                    {
                        System.Runtime.InteropServices.Marshal.Copy(ptr, buffer, 0, par.m_size*2);
                    }
                }
                catch (Exception)
                {
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// Returns the raw word at byte 400, the same word that GetOpcValue_Access decodes bit by
        /// bit.
        /// </summary>
        public unsafe ushort GetAccessLevel()
        {
            return unchecked(*(ushort*)((byte*)m_pAll + 400));
        }

		public unsafe short GetPredelClockCorrection()
		{
			// Byte 820 is register 410, inside the RwPass block (bytes 800..883).
			return unchecked(*(short*)((byte*)m_pAll + 820));

		}

        public unsafe bool GotClock()
        {
            // Tests bit 0 of the word at byte 12 in the Version block.
            if (((*(ushort*)((byte*)m_pAll + 12) & 1)) != 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //конвертирование десятичных байт числа в BCD байты
        public static byte BinByteToBcdByte(byte Src)
        {
            // Puts the tens in the high nibble and the units in the low nibble, so 45 gives 0x45.
            // Inputs of 100 and above do not fit: 123 gives (12 << 4) | 3, cut to the byte 0xC3.
            byte Res = unchecked((byte)((Src / 10 << 4) | (Src % 10)));
            return Res;
        }

        
        //конвертирование BCD байт в десятичные байты
        public static byte BcdByteToBinByte(byte Src)
        {
            // The reverse step: 0x45 gives 4 * 10 + 5 = 45.
            byte Res = (byte)((Src >> 4) * 10 + ((Src & 0x0F)));
            return Res;
        }

        /// <summary>
        /// An unknown item type gives null, and so does an unknown subtype inside a reader. Any
        /// exception thrown by a reader becomes a BAD_COMM_FAILURE value with null data.
        /// </summary>
        public OpcValue GetOpcValue(CItemProperties iAttr)
        {
            OpcValue Value = null;

            try
            {
                switch (iAttr._type)
                {
                    case CItemProperties.Type.Common:
                        Value = GetOpcValue_Common(iAttr); break;
                    case CItemProperties.Type.Current:
                        Value = GetOpcValue_Current(iAttr); break;
                    case CItemProperties.Type.Access:
                        Value = GetOpcValue_Access(iAttr); break;
                    case CItemProperties.Type.RwButton:
                        Value = GetOpcValue_RwButton(iAttr); break;
                    case CItemProperties.Type.RwPass:
                        Value = GetOpcValue_RwPass(iAttr); break;     
                    case CItemProperties.Type.RwKey:
                        Value = GetOpcValue_RwKey(iAttr); break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
                Value = new OpcValue(null, OpcQuality.BAD_COMM_FAILURE, DateTime.Now);
            }

            return Value;
        }

        /// <summary>
        /// Releases the block only when called with disposing set to true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseData();
            }

        }
        public void Dispose()
        {
            this.Dispose(true);
            // No further cleanup is needed once the block is released, so finalization is
            // suppressed.
            GC.SuppressFinalize(this);
        }

        private unsafe void ReleaseData()
        {
            // The null check makes a second Dispose do nothing.
            if (m_pAll != null)
            {

                Globals.delete((void*)m_pAll);
                // Cleared so that ReleaseData cannot free the same block twice.
                m_pAll = null;

            }
        }
        private unsafe OpcValue GetOpcValue_Common(CItemProperties iAttr)
        {
            OpcValue Value = null;

            switch (iAttr._subtype)
            {
                case 0: //версия ПО
                    {
                        // Joins a fixed prefix, the word at 1080, the word at 1120 and the low
                        // byte of the word at 1100 as one character. For example, 3, 7 and 0x41
                        // give "prefix-3-7-A". The cast through sbyte sign-extends, so a byte of
                        // 0x80 gives the character U+FF80.
                        string strValue = string.Format("{0}-{1}-{2}-{3}", "Elletec", *(ushort*)((byte*)m_pAll + 1080),
                             *(ushort*)((byte*)m_pAll + 1120), new string((char)(sbyte)(*(ushort*)((byte*)m_pAll + 1100) & 255), 1));
                        Value = new OpcValue(strValue, OpcQuality.GOOD, DateTime.Now);
                    }
                    break;
                case 1: //текущий архивный каунтер
                    {
                        // Reads the int at 1140, inside the RwKey block.
                        Value = new OpcValue(*(int*)((byte*)m_pAll + 1140), OpcQuality.GOOD, DateTime.Now);
                    }
                    break;
                case 2: //количество импульсов(долита)
                    {
                        // Float at byte 14 in the Version block. Subtype 3 reads the next float,
                        // at 18.
                        Value = new OpcValue(*(float*)((byte*)m_pAll + 14), OpcQuality.GOOD, DateTime.Now);
                    }
                    break;
                case 3: //количество импульсов(перелита)
                    {
                        Value = new OpcValue(*(float*)((byte*)m_pAll + 18), OpcQuality.GOOD, DateTime.Now);
                    }
                    break;
                case 4: //внутреннее меню
                    {
                        ushort a, b;

                        // The word at byte 2 is split into two bytes: b is the low byte and a is
                        // the high byte.
                        b = unchecked((ushort)(*(ushort*)((byte*)m_pAll + 2) & 255));
                        a = unchecked((ushort)(*(ushort*)((byte*)m_pAll + 2) >> 8 & 255));
                        // The low byte is padded to two digits, so the word 0x0105 reads as
                        // "1.05".
                        string strValue = string.Format("{0}.{1}", a.ToString(), b.ToString("D2"));
                        Value = new OpcValue(strValue, OpcQuality.GOOD, DateTime.Now);
                    }
                    break;
                default:
                    break;
            }
            return Value;
        }

        /// <summary>
        /// Every subtype reads inside the Current block (bytes 200..235). There is no default case,
        /// so an unknown subtype returns null.
        /// </summary>
        private unsafe OpcValue GetOpcValue_Current(CItemProperties iAttr)
        {
            OpcValue Value = null;

            switch (iAttr._subtype)
            {
                case 0: //текущий расход
                    {
                        Value = new OpcValue(*(float*)((byte*)m_pAll + 200), OpcQuality.GOOD, DateTime.Now);
                    }
                    break;
                case 1: //код ошибки
                    {
                        // The raw uint at byte 204 goes through PrintSysError, and that result
                        // becomes the item value.
                        Value = new OpcValue(PrintSysError(*(uint*)((byte*)m_pAll + 204)), OpcQuality.GOOD, DateTime.Now);
                    }
                    break;
                case 2: //коэффициент затухания переходных процессов
                    {
                        // Subtypes 2 and 3 read 8-byte doubles at 208 and 216, which is why the
                        // next int is at 224.
                        Value = new OpcValue(*(double*)((byte*)m_pAll + 208), OpcQuality.GOOD, DateTime.Now);
                    }
                    break;
                case 3: //абстрактная единица силы тока
                    {
                        Value = new OpcValue(*(double*)((byte*)m_pAll + 216), OpcQuality.GOOD, DateTime.Now);
                    }
                    break;
                case 4://секунды накопления ошибочного расхода
                    {
                        Value = new OpcValue(*(int*)((byte*)m_pAll + 224), OpcQuality.GOOD, DateTime.Now);
                    }
                    break;
                case 5: //набор битов событий
                    {
                        // Subtype 5 reads byte 232 and subtype 6 reads 228, so the offsets do not
                        // follow subtype order.
                        Value = new OpcValue(*(int*)((byte*)m_pAll + 232), OpcQuality.GOOD, DateTime.Now);
                    }
                    break;
                case 6: //объем газа на выходе КС
                    {
                        Value = new OpcValue(*(float*)((byte*)m_pAll + 228), OpcQuality.GOOD, DateTime.Now);
                    }
                    break;
            }
            return Value;

        }

        /// <summary>
        /// The names of the access-level bits 0, 1 and 2, as the Access_Level item reads them and
        /// a write to it gives them.
        /// </summary>
        public static readonly string[] AccessLevelNames = { "пароль", "ключ", "кнопка" };

        /// <summary>
        /// Subtype 0 decodes the bits of the access word. Subtype 1 returns the stored password.
        /// Any other subtype returns null.
        /// </summary>
        private unsafe OpcValue GetOpcValue_Access(CItemProperties iAttr)
        {
            string access = "";

            switch (iAttr._subtype)
            {
                case 0: //уровень доступа
                    {
                        // Bit i of the word at 400 adds AccessLevelNames[i]. For example, 0b101
                        // gives "пароль, кнопка".
                        for (int i = 0; i < AccessLevelNames.Length; i++)
                        {
                            if ((*(ushort*)((byte*)m_pAll + 400) & (1 << i)) != 0)
                            {
                                if (access != "")
                                {
                                    access = access + ", ";
                                }
                                access = access + AccessLevelNames[i];
                            }
                        }
                        // With none of the three bits set, the item reads "нет".
                        if (access == "")
                        {
                            access = "нет";
                        }

                        return new OpcValue(access, OpcQuality.GOOD, DateTime.Now);
                    }
                case 1: //пароль
                    {
                        return new OpcValue(_password, OpcQuality.GOOD, DateTime.Now);
                    }
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// Reads floats spaced 20 bytes apart, at 600, 620, 640 and 660. An unknown subtype leaves
        /// the value null.
        /// </summary>
        private unsafe OpcValue GetOpcValue_RwButton(CItemProperties iAttr)
        {
            OpcValue Value = null;

            switch (iAttr._subtype)
            {
                case 0: //ток разряда
                    {
                        Value = new OpcValue(*(float*)((byte*)m_pAll + 600), OpcQuality.GOOD, DateTime.Now);
                    }
                    break;
                case 1: //сигнал на выходе F1
                    {
                        Value = new OpcValue(*(float*)((byte*)m_pAll + 620), OpcQuality.GOOD, DateTime.Now);
                    }
                     break;
                case 2: //сигнал на выходе F2
                    {
                        Value = new OpcValue(*(float*)((byte*)m_pAll + 640), OpcQuality.GOOD, DateTime.Now);
                    }
                     break;
                case 3: //текущее время до среза КРАБ
                    {
                        Value = new OpcValue(*(float*)((byte*)m_pAll + 660), OpcQuality.GOOD, DateTime.Now);
                    }
                    break;
                default:
                    break;
            }
            return Value;

        }
    }
}
