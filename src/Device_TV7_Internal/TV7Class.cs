/*
 * Maps a single unmanaged image of the device's Modbus register space (m_pAll) to register
 * windows, copies raw bytes between that image and caller buffers, and turns image fields into OPC
 * values. GetModbusVarProperties gives a block's start register and length, and CopyData then
 * moves that many registers in or out of the image. Layout choices depend on the software version
 * stored in the image itself: codes below 1280 use the older layout and codes from 1280 up use the
 * m_AgroL block. Every member except Dispose dereferences m_pAll, so the image must be allocated
 * and filled before any of them is called, and nothing may use it after ReleaseData.
 */
using System;
using System.Runtime.InteropServices;

namespace Device_TV7_Internal
{
    public partial class TV7Class : IDisposable
    {
        /// <summary>
        /// Copy direction for CopyData: In writes the caller's buffer into the image, Out reads the
        /// image into the buffer; Size only counts the two real members.
        /// </summary>
        public enum Direction
        {
            Size = 2,
            Out = 1,
            In = 0
        };
        /// <summary>
        /// GetSysType yields _3WI_SYS only for model code 5 and _2WI_SYS for every other code;
        /// _SIZE_SYS is a count, not a real type.
        /// </summary>
        public enum TSysType //  тип архитектуры комплекса
        {
            _SIZE_SYS = 2,		// колличество типов
            _3WI_SYS = 1,		//3-х ниточный
            _2WI_SYS = 0		// 2-х ниточный

        };
        public CIntervalDates _intervalDates;

        /// <summary>
        /// Returned as the value of Service items with subtype 1 in GetOpcValue_Service.
        /// </summary>
        public string _password;

        /// <summary>
        /// Selectors for GetModbusVarProperties; Size is only a count and reaches the default
        /// branch, which returns false.
        /// </summary>
        public enum TVarProperties
        {
            Version = 0,
            Current = 1,
            CurrentItogi = 2,
            ArchiveValueInfo = 3,
            ArchiveAsyncInfo = 4,
            TunesInfo = 5,
            TunesInfoNoProtect = 6,
            Tunes = 7,
            TunesNoProtect = 8,
            ArchiveRecord = 9,
            ArchiveRecordItogi = 10,
            AsyncArchiveRecord_CBD = 11,
            AsyncArchiveRecord_Admin = 12,
            AsyncArchiveRecord_Diagn = 13,
            ValueType = 14,
            ChangeParam = 15,
            ServiceCmd = 16,
            Size = 17
        };
        /// <summary>
        /// Base of the register image: each 16-bit register is two bytes, so register n starts at
        /// byte 2n; released by ReleaseData through Globals.delete.
        /// </summary>
        private unsafe TAllModbusDataSlave* m_pAll;
        /// <summary>
        /// Writes the block's start register into par.m_addr and its length in registers into
        /// par.m_size; returns false only for a selector with no case. Positions come from field
        /// offsets within the image, so the result follows the struct layout. Some lengths are then
        /// shortened for older software versions, whose blocks end earlier.
        /// </summary>
        public unsafe bool GetModbusVarProperties(TVarProperties type, CModbusVarProperties par)
        {
            // The version code holds the major number in its high byte and the minor in its low
            // byte, as GetOpcValue_Common shows, so 1280 is 0x0500, version 5.00.
            bool Less0500 = IsLess0500();
            switch (type)
            {
                case TVarProperties.Version:
                    {
                        // The byte offset is halved: a field 40 bytes into the image gives
                        // register 20.
                        par.m_addr = (UInt16)(((byte*)&m_pAll->m_chPC6MLogo - (byte*)m_pAll) >> 1);
                        // Sizes are in bytes, so halving gives registers: a 12-byte struct is 6
                        // registers.
                        par.m_size = (UInt16)(sizeof(TV7Version) >> 1);
                    }; break;
                case TVarProperties.Current:
                    {
                        if (Less0500)
                        {
                            par.m_addr = (UInt16)(((byte*)&m_pAll->m_CurrentDataPlus.m_cdb - (byte*)m_pAll) >> 1);
                            par.m_size = (UInt16)(sizeof(TCurrentData) >> 1);
                            // Below 512 (0x0200, version 2.00) the current block is two registers
                            // shorter than the full struct.
                            if (m_pAll->m_stInfoValue.m_SoftwareVersion < 512)
                                par.m_size -= 2;//sizeof(TCBD20);
                        }
                        else
                        {
                            par.m_addr = (UInt16)(((byte*)&m_pAll->m_AgroL.m_Current.m_cdb - (byte*)m_pAll) >> 1);
                            par.m_size = (UInt16)(sizeof(TCurrentData_AgroL) >> 1);
                        };
                    }; break;
                case TVarProperties.CurrentItogi:
                    {
                        if (Less0500)
                        {
                            par.m_addr = (UInt16)(((byte*)&m_pAll->m_CurrentDataPlus.m_CurrentDataArch.m_HourArch.m_cdb - (byte*)m_pAll) >> 1);
                            par.m_size = (UInt16)(sizeof(TCurrentData_HourArch) >> 1);
                            // Before 1032 (0x0408) the hour totals stop at m_size_gaz, so the
                            // length becomes the distance from m_cdb to that field instead of the
                            // struct size.
                            if (m_pAll->m_stInfoValue.m_SoftwareVersion < 1032)
                            {
                                par.m_size = (UInt16)(((byte*)&m_pAll->m_CurrentDataPlus.m_CurrentDataArch.m_HourArch.m_size_gaz - (byte*)&m_pAll->m_CurrentDataPlus.m_CurrentDataArch.m_HourArch.m_cdb) >> 1);
                            }
                        }
                        else
                        {
                            par.m_addr = (UInt16)(((byte*)&m_pAll->m_AgroL.m_CurrentDataPlus.m_CurrentDataArch.m_HourArch.m_cdb - (byte*)m_pAll) >> 1);
                            par.m_size = (UInt16)(sizeof(TCurrentData_HourArch_AgroL) >> 1);
                            // In the AgroL layout, versions before 1281 (0x0501) end the block at
                            // m_CurrentDataPlus_len.
                            if (m_pAll->m_stInfoValue.m_SoftwareVersion < 1281)
                            {
                                par.m_size = (UInt16)(((byte*)&m_pAll->m_AgroL.m_CurrentDataPlus_len - (byte*)&m_pAll->m_AgroL.m_CurrentDataPlus.m_CurrentDataArch.m_HourArch.m_cdb) >> 1);
                            }
                        }
                    }; break;
                case TVarProperties.ArchiveValueInfo:
                    {
                        par.m_addr = (UInt16)(((byte*)&m_pAll->m_Archives - (byte*)m_pAll) >> 1);
                        par.m_size = (UInt16)(sizeof(TArchives) >> 1);
                    }; break;
                case TVarProperties.ArchiveAsyncInfo:
                    {
                        par.m_addr = (UInt16)(((byte*)&m_pAll->m_AsyncArchives - (byte*)m_pAll) >> 1);
                        par.m_size = (UInt16)(sizeof(TAsyncArchives) >> 1);
                    }; break;
                case TVarProperties.TunesInfo:
                    {
                        par.m_addr = (UInt16)(((byte*)&m_pAll->m_Info - (byte*)m_pAll) >> 1);
                        par.m_size = (UInt16)(sizeof(TAllInfo) >> 1);
                    }; break;
                case TVarProperties.TunesInfoNoProtect:
                    {
                        par.m_addr = (UInt16)(((byte*)&m_pAll->m_Info.m_BuildTunesNoProtect - (byte*)m_pAll) >> 1);
                        par.m_size = (UInt16)(sizeof(TBuildTunesNoProtect) >> 1);
                    }; break;
                case TVarProperties.Tunes:
                    {
                        // Three layouts: below 512 the m_Tunes_1_1 block; from 512 up to 1279 the
                        // TTunes block at m_CBD; from 1280 up the AgroL block.
                        if (m_pAll->m_stInfoValue.m_SoftwareVersion < 512)
                        {
                            par.m_addr = (UInt16)(((byte*)&m_pAll->m_TunesPlus.m_Tunes_1_1 - (byte*)m_pAll) >> 1);
                            par.m_size = (UInt16)(sizeof(TTunes_1_1) >> 1);
                        }
                        else
                            if (Less0500)
                            {
                                par.m_addr = (UInt16)(((byte*)&m_pAll->m_TunesPlus.m_CBD - (byte*)m_pAll) >> 1);
                                par.m_size = (UInt16)(sizeof(TTunes) >> 1);
                            }
                            else
                            {
                                par.m_addr = (UInt16)(((byte*)&m_pAll->m_AgroL.m_TunesPlus.m_CBD - (byte*)m_pAll) >> 1);
                                par.m_size = (UInt16)(sizeof(TTunes_AgroL) >> 1);
                            };
                    }; break;
                case TVarProperties.TunesNoProtect:
                    {
                        par.m_addr = (UInt16)(((byte*)&m_pAll->m_TunesPlus.m_TunesNoProtect - (byte*)m_pAll) >> 1);
                        par.m_size = (UInt16)(sizeof(TTunesNoProtect) >> 1);
                    }; break;
                case TVarProperties.ArchiveRecord:
                    {
                        if (Less0500)
                        {
                            par.m_addr = (UInt16)(((byte*)&m_pAll->m_CurrentArchive.m_Hour.m_cdb - (byte*)m_pAll) >> 1);
                            par.m_size = (UInt16)(sizeof(TCurrentArchive_Hour) >> 1);
                            // Trims by version in registers: below 512 removes 16 (2+2+4+2+2+4),
                            // 512 to 514 removes 14, 515 to 1031 removes 4, and 1032 to 1279 keeps
                            // the full record size.
                            if (m_pAll->m_stInfoValue.m_SoftwareVersion < 512)
                            {
                                par.m_size -= 2;
                                par.m_size -= 2;
                                par.m_size -= 4;
                                par.m_size -= 2;
                                par.m_size -= 2;
                                par.m_size -= 4;
                            }
                            else
                                if (m_pAll->m_stInfoValue.m_SoftwareVersion < 515)
                                {
                                    par.m_size -= 2;
                                    par.m_size -= 4;
                                    par.m_size -= 2;
                                    par.m_size -= 2;
                                    par.m_size -= 4;
                                }
                                else
                                    if (m_pAll->m_stInfoValue.m_SoftwareVersion < 1032)
                                    {
                                        par.m_size -= 4;
                                    }
                        }
                        else
                        {
                            par.m_addr = (UInt16)(((byte*)&m_pAll->m_AgroL.m_CurrentArchive.m_Hour.m_cdb - (byte*)m_pAll) >> 1);
                            par.m_size = (UInt16)(sizeof(TCurrentArchive_Hour_AgroL) >> 1);
                            if (m_pAll->m_stInfoValue.m_SoftwareVersion < 1281)
                            {
                                // AgroL records before 1281 end at m_arh_len, so the length is
                                // measured up to that field.
                                par.m_size = (UInt16)(((byte*)&m_pAll->m_AgroL.m_arh_len - (byte*)&m_pAll->m_AgroL.m_CurrentArchive.m_Hour.m_cdb) >> 1);
                            }
                        };
                    }; break;
                case TVarProperties.ArchiveRecordItogi:
                    {
                        if (Less0500)
                        {
                            // The totals part starts at m_size_gaz inside the hour record. Its
                            // length is the record size minus the bytes before that field, halved:
                            // a 100-byte record with m_size_gaz at byte 40 gives 30 registers.
                            par.m_addr = (UInt16)(((byte*)&m_pAll->m_CurrentArchive.m_Hour.m_size_gaz - (byte*)m_pAll) >> 1);
                            par.m_size = (UInt16)((sizeof(TCurrentArchive_Hour) - ((byte*)&m_pAll->m_CurrentArchive.m_Hour.m_size_gaz - (byte*)&m_pAll->m_CurrentArchive.m_Hour.m_cdb)) >> 1);
                            // Below 515 the totals part loses 20 registers (2+2+4+2+2+8); from 515
                            // to 1031 it loses 8.
                            if (m_pAll->m_stInfoValue.m_SoftwareVersion < 515)
                            {
                                par.m_size -= 2;
                                par.m_size -= 2;
                                par.m_size -= 4;
                                par.m_size -= 2;
                                par.m_size -= 2;
                                par.m_size -= 8;
                            }
                            else
                                if (m_pAll->m_stInfoValue.m_SoftwareVersion < 1032)
                                {
                                    par.m_size -= 8;
                                }
                        }
                        else
                        {
                            par.m_addr = (UInt16)(((byte*)&m_pAll->m_AgroL.m_CurrentArchive.m_Hour.m_size_gaz - (byte*)m_pAll) >> 1);
                            // Runs from m_size_gaz to the end of the whole TCurrentArchive_AgroL
                            // block, not just to the end of the hour record.
                            par.m_size = (UInt16)(((byte*)&m_pAll->m_AgroL.m_CurrentArchive + sizeof(TCurrentArchive_AgroL) - (byte*)&m_pAll->m_AgroL.m_CurrentArchive.m_Hour.m_size_gaz) >> 1);
                            if (m_pAll->m_stInfoValue.m_SoftwareVersion < 1281)
                            {
                                par.m_size = (UInt16)(((byte*)&m_pAll->m_AgroL.m_arh_len - (byte*)&m_pAll->m_AgroL.m_CurrentArchive.m_Hour.m_size_gaz) >> 1);
                            }
                        };
                    }; break;
                case TVarProperties.AsyncArchiveRecord_CBD:
                    {
                        if (Less0500)
                        {
                            // Convert.ToUInt16 throws OverflowException when the register number
                            // exceeds 65535, whereas the casts in the other cases keep only the
                            // low 16 bits.
                            par.m_addr = Convert.ToUInt16(((byte*)&m_pAll->m_AsyncArchive.m_arhcbd_Less0500 - (byte*)m_pAll) >> 1);
                            par.m_size = (UInt16)(sizeof(TArchChangeBd_Less0500) >> 1);
                        }
                        else
                        {
                            par.m_addr = (UInt16)(((byte*)&m_pAll->m_AgroL.m_AsyncArchives.m_arhcbd - (byte*)m_pAll) >> 1);
                            par.m_size = (UInt16)(sizeof(TArchChangeBd_AgroL) >> 1);
                        };
                    }; break;
                case TVarProperties.AsyncArchiveRecord_Admin:
                    {
                        if (Less0500)
                        {
                            par.m_addr = (UInt16)(((byte*)&m_pAll->m_AsyncArchive.m_arhadm_Less0500 - (byte*)m_pAll) >> 1);
                            // The admin record uses the same record struct as the CBD record in
                            // each layout.
                            par.m_size = (UInt16)(sizeof(TArchChangeBd_Less0500) >> 1);
                        }
                        else
                        {
                            par.m_addr = (UInt16)(((byte*)&m_pAll->m_AgroL.m_AsyncArchives.m_arhadm - (byte*)m_pAll) >> 1);
                            par.m_size = (UInt16)(sizeof(TArchChangeBd_AgroL) >> 1);
                        };
                    }; break;
                case TVarProperties.AsyncArchiveRecord_Diagn:
                    {
                        if (Less0500)
                        {
                            par.m_addr = (UInt16)(((byte*)&m_pAll->m_AsyncArchive.m_arhdi_Less0500 - (byte*)m_pAll) >> 1);
                            par.m_size = (UInt16)(sizeof(TArchChangeBd_Less0500) >> 1);
                        }
                        else
                        {
                            par.m_addr = (UInt16)(((byte*)&m_pAll->m_AgroL.m_AsyncArchives.m_arhdi - (byte*)m_pAll) >> 1);
                            par.m_size = (UInt16)(sizeof(TArchChangeBd_AgroL) >> 1);
                        };
                    }; break;
                case TVarProperties.ValueType:
                    {
                        par.m_addr = (UInt16)(((byte*)&m_pAll->m_Info.m_SoftwareVersion - (byte*)m_pAll) >> 1);
                        par.m_size = (UInt16)(sizeof(TVariablesTypes) >> 1);
                    }; break;
                case TVarProperties.ChangeParam:
                    {
                        par.m_addr = (UInt16)(((byte*)&m_pAll->m_ChangeParam - (byte*)m_pAll) >> 1);
                        par.m_size = (UInt16)(sizeof(TChangeParams) >> 1);
                    }; break;
                case TVarProperties.ServiceCmd:
                    {
                        par.m_addr = (UInt16)(((byte*)&m_pAll->m_Info.m_ServiceCmd - (byte*)m_pAll) >> 1);
                        par.m_size = (UInt16)(sizeof(TAllModbusDataSlave.TServiceCmd) >> 2);
                    }; break;
                default: return false;
            };
            return true;
        }

        /// <summary>
        /// Turns the register window back into bytes: address 20 with size 5 covers image bytes 40
        /// to 49. The caller's buffer is always used from index 0. Any exception from Marshal.Copy,
        /// such as a null buffer or one shorter than m_size*2 bytes, makes the method return false.
        /// </summary>
        public unsafe bool CopyData(CModbusVarProperties par, byte[] buffer, Direction dir)
        {
            try
            {
                IntPtr ptr = new IntPtr(((byte*)m_pAll) + (par.m_addr << 1));

                if (dir == Direction.In)
                {
                    Marshal.Copy(buffer, 0, ptr, par.m_size << 1);
                }
                else
                {
                    Marshal.Copy(ptr, buffer, 0, par.m_size << 1);
                };
            }
            catch (Exception)
            {
                return false;
            };

            return true;
        }

        public unsafe void GetIntervalDates(CIntervalDates dest)
        {
            // Reads m_Archives as nine consecutive TChrono entries: 0 to 3 are hour, daily, month
            // and totals for the first set, 4 to 7 the same for the second set, and 8 the reset
            // entry.
            TChrono* chrono = (TChrono*)(&(m_pAll->m_Archives));

            FillArchProp(chrono[0], dest.Hour[0]);
            FillArchProp(chrono[1], dest.Daily[0]);
            FillArchProp(chrono[2], dest.Month[0]);
            FillArchProp(chrono[3], dest.Itogi[0]);
            FillArchProp(chrono[4], dest.Hour[1]);
            FillArchProp(chrono[5], dest.Daily[1]);
            FillArchProp(chrono[6], dest.Month[1]);
            FillArchProp(chrono[7], dest.Itogi[1]);
            FillArchProp(chrono[8], dest.Reset);
        }

        public unsafe void GetAsyncArchInfo(CItemProperties.Async type, CAsyncArchInfo dest)
        {
            // The enum value indexes m_sf directly. Only values 0 to 2 are copied, and for any
            // other value dest is left as it was. This always reads m_AsyncArchives, whatever the
            // software version.
            int pos = (int)type;

            if (pos < 3)
            {
                dest.m_MaxRecCnt = m_pAll->m_AsyncArchives.m_sf[pos].RecCnt;
                dest.m_IndexToWrite = m_pAll->m_AsyncArchives.m_sf[pos].Index;
                dest.m_SizeOfRecord = m_pAll->m_AsyncArchives.m_sf[pos].RecSZ;
                // Bit 0 of flags alone marks a looping archive; the other bits are ignored.
                dest.m_IsLoop = (m_pAll->m_AsyncArchives.m_sf[pos].flags & 1) != 0;
            };
        }

        public unsafe void GetTunes(Tunes tunes)
        {
            // The older layout reads the report hour and day from m_Tunes_1_1 even for versions
            // 512 to 1279, while GetModbusVarProperties maps TTunes at m_CBD for those versions.
            if (this.IsLess0500())
            {
                tunes._systemTunes._reportHour = m_pAll->m_TunesPlus.m_Tunes_1_1.m_salarm;
                tunes._systemTunes._reportDay = m_pAll->m_TunesPlus.m_Tunes_1_1.m_nalarm;
            }
            else
            {
                tunes._systemTunes._reportHour = m_pAll->m_AgroL.m_TunesPlus.m_CBD.m_salarm;
                tunes._systemTunes._reportDay = m_pAll->m_AgroL.m_TunesPlus.m_CBD.m_nalarm;
            };
        }

        /// <summary>
        /// Dispatches by item type. Archive types return null here because their values need a
        /// record buffer and go through GetOpcValueArchive. Unlisted types also return null. Any
        /// exception becomes a null value with CommFailure quality, stamped with the local time.
        /// </summary>
        public InSAT.OPC.OpcValue GetOpcValue(CItemProperties iAttr)
        {
            InSAT.OPC.OpcValue Result = null;

            try
            {
                switch (iAttr._type)
                {
                    case CItemProperties.Type.Common:
                        {
                            Result = GetOpcValue_Common(iAttr);
                        }; break;
                    case CItemProperties.Type.Tunes:
                        {
                            Result = GetOpcValue_Tunes(iAttr);
                        }; break;
                    case CItemProperties.Type.ArchRange:
                        {
                            Result = GetOpcValue_ArchRange(iAttr);
                        }; break;
                    case CItemProperties.Type.Current:
                    case CItemProperties.Type.CurrentItogi:
                        {
                            Result = GetOpcValue_Value(iAttr);
                        }; break;
                    case CItemProperties.Type.HourArchive:
                    case CItemProperties.Type.DailyArchive:
                    case CItemProperties.Type.MonthArchive:
                    case CItemProperties.Type.ItogoArchive:
                    case CItemProperties.Type.AsyncArchive:
                        break;
                    case CItemProperties.Type.Service:
                        {
                            Result = GetOpcValue_Service(iAttr);
                        }; break;
                };
            }
            catch (Exception)
            {
                Result = new InSAT.OPC.OpcValue(null, InSAT.OPC.OpcQuality.CommFailure, DateTime.Now);
            };

            return Result;
        }

        /// <summary>
        /// Handles only the hour, daily, month and totals archives from the given buffer; other
        /// types, including async, return null. Exceptions are handled as in GetOpcValue.
        /// </summary>
        public InSAT.OPC.OpcValue GetOpcValueArchive(CItemProperties iAttr, byte[] buffer)
        {
            InSAT.OPC.OpcValue Result = null;


            try
            {
                switch (iAttr._type)
                {
                    case CItemProperties.Type.HourArchive:
                    case CItemProperties.Type.DailyArchive:
                    case CItemProperties.Type.MonthArchive:
                    case CItemProperties.Type.ItogoArchive:
                        {
                            Result = GetOpcValue_Value_Archive(iAttr, buffer);
                        }; break;
                };
            }
            catch (Exception)
            {
                Result = new InSAT.OPC.OpcValue(null, InSAT.OPC.OpcQuality.CommFailure, DateTime.Now);
            };

            return Result;
        }

        /// <summary>
        /// True for versions below 5.00 (0x0500), which selects the older layout throughout the
        /// class.
        /// </summary>
        public unsafe bool IsLess0500()
        {
            return m_pAll->m_stInfoValue.m_SoftwareVersion < 1280;
        }

        /// <summary>
        /// Frees the image and clears the pointer, so a second call does nothing.
        /// </summary>
        private unsafe void ReleaseData()
        {
            if (m_pAll != null)
            {
                Globals.delete(m_pAll);
                m_pAll = null;
            };
        }

        /// <summary>
        /// Subtype 0 gives the model string, 1 the software version, 2 the hardware version and 3
        /// m_LongSimm as Int32; any other subtype gives null.
        /// </summary>
        private unsafe InSAT.OPC.OpcValue GetOpcValue_Common(CItemProperties iAttr)
        {
            InSAT.OPC.OpcValue Value = null;

            switch (iAttr._subtype)
            {
                case 0:
                    {
                        Value = new InSAT.OPC.OpcValue(GetStrModel(), InSAT.OPC.OpcQuality.Good, DateTime.Now);
                    }; break;
                case 1:
                    {
                        UInt16 Minors, Majors;
                        // Example: 1281 is 0x0501, so major 5 and minor 1, shown as "5.01" because
                        // D2 pads the minor to two digits.
                        Minors = (UInt16)(m_pAll->m_stInfoValue.m_SoftwareVersion & 0xFF);
                        Majors = (UInt16)((m_pAll->m_stInfoValue.m_SoftwareVersion >> 8) & 0xFF);
                        Value = new InSAT.OPC.OpcValue(Majors.ToString() + "." + Minors.ToString("D2"), InSAT.OPC.OpcQuality.Good, DateTime.Now);
                    }; break;
                case 2:
                    {
                        UInt16 Minors, Majors;
                        Minors = (UInt16)(m_pAll->m_stInfoValue.m_HardwareVersion & 0xFF);
                        Majors = (UInt16)((m_pAll->m_stInfoValue.m_HardwareVersion >> 8) & 0xFF);
                        Value = new InSAT.OPC.OpcValue(Majors.ToString() + "." + Minors.ToString("D2"), InSAT.OPC.OpcQuality.Good, DateTime.Now);
                    }; break;
                case 3:
                    {
                        Value = new InSAT.OPC.OpcValue((Int32)m_pAll->m_stInfoValue.m_LongSimm, InSAT.OPC.OpcQuality.Good, DateTime.Now);
                    }; break;
            };

            return Value;
        }

        /// <summary>
        /// Subtype 0 always reports the constant 0, subtype 1 reports _password, and any other
        /// subtype gives null.
        /// </summary>
        private InSAT.OPC.OpcValue GetOpcValue_Service(CItemProperties iAttr)
        {
            InSAT.OPC.OpcValue Value = null;

            switch (iAttr._subtype)
            {
                case 0:
                    {
                        Value = new InSAT.OPC.OpcValue(0, InSAT.OPC.OpcQuality.Good, DateTime.Now);
                    }; break;
                case 1:
                    {
                        Value = new InSAT.OPC.OpcValue(_password, InSAT.OPC.OpcQuality.Good, DateTime.Now);
                    }; break;
            };

            return Value;
        }

        private unsafe void GetAsyncArchiveRecord_CBD(CAsyncArchRec par, TArchChangeBd_Less0500* prec)
        {
            // The low 9 bits hold the change code (0 to 511). The code ranges 0-15, 16-36, 37-58,
            // 59-81 and 82-98 each pick a formatter, and 99 or above falls to UnknownType. For
            // example, code 40 goes to CBD_Pipe.
            UInt16 res = (UInt16)(prec->m_change_mo & 0x1FF);

            if (res <= 15)
            {
                CBD_UseBd(par, prec);
            }
            else if (res >= 16 && res <= 36)
            {
                CBD_System(par, prec);
            }
            else if (res >= 37 && res <= 58)
            {
                CBD_Pipe(par, prec);
            }
            else if (res >= 59 && res <= 81)
            {
                CBD_Wi(par, prec);
            }
            else if (res >= 82 && res <= 98)
            {
                CBD_ExtInp(par, prec);
            }
            else
            {
                UnknownType(par, prec);
            };
        }

        private unsafe void UnknownType(CAsyncArchRec par, TArchChangeBd_Less0500* prec)
        {
            // The text includes the masked code so an unrecognised record still shows its number.
            par.strDescr = string.Format("Неизв.тип измен. знач.({0})", (UInt16)(prec->m_change_mo & 0x1FF));
            par.strValue[0] = @"---";
            par.strValue[1] = @"---";
        }

        /// <summary>
        /// Returns the list entry when type is below ListSize, otherwise the illegal-value text
        /// followed by the number, e.g. type 7 with a 5-entry list. ListSize must not exceed the
        /// real list length.
        /// </summary>
        private unsafe string CommonMarkedLine_GetListItem(UInt16 type, sbyte** pStrList, Byte ListSize)
        {
            string Result = null;

            if (type < ListSize)
            {
                Result = new string(pStrList[type]);
            }
            else
            {
                Result = string.Format("{0} ({1})", new string(Globals.ConstStrIllegalVal), type);
            };

            return Result;
        }

        private unsafe void GetListValue(CAsyncArchRec par, TArchChangeBd_Less0500* prec, sbyte** ppStrList, Int32 StrListSize)
        {
            for (int a = 0; a < 2; ++a)
            {
                // Only the first byte of each of the two value slots is used as the list index, so
                // a slot holding 3 selects entry 3.
                Byte bMO = *((byte*)&prec->m_mo_v[a]);
                if (bMO < StrListSize)
                {
                    par.strValue[a] = new string(ppStrList[bMO]);
                }
                else
                {
                    par.strValue[a] = string.Format("{0} ({1})", new string(Globals.ConstStrIllegalVal), bMO);
                };
            };
        }

        private unsafe void GetByteValue(CAsyncArchRec par, TArchChangeBd_Less0500* prec)
        {
            for (int a = 0; a < 2; ++a)
            {
                Byte bMO = *((byte*)&prec->m_mo_v[a]);
                par.strValue[a] = bMO.ToString();
            };
        }

        private unsafe void GetFloatValue(CAsyncArchRec par, TArchChangeBd_Less0500* prec)
        {
            for (int a = 0; a < 2; ++a)
            {
                // Reinterprets the bytes of each value slot as a float before formatting it with
                // the current culture.
                float fMO = *((float*)&prec->m_mo_v[a]);
                par.strValue[a] = fMO.ToString();
            };
        }

        /// <summary>
        /// Group count: 2 for _2WI_SYS and 3 for _3WI_SYS.
        /// </summary>
        private Byte CalcWiNumberTotal()
        {
            byte Result = 0;


            switch (GetSysType())
            {
                case TSysType._2WI_SYS:
                    Result = 2;
                    break;
                case TSysType._3WI_SYS:
                    Result = 3;
                    break;
            };

            return Result;
        }

        /// <summary>
        /// Maps a global pipe index to its Wi group. With _2WI_SYS, pipes 0-2 give 0, 3-5 give 1
        /// and 6 or more give 2. With _3WI_SYS, pipes 0-2 give 0, 3-4 give 1 and 5 or more give 2.
        /// For example, pipe 4 gives 1 in both.
        /// </summary>
        private Byte CalcWiNumber(Byte pipe)
        {
            byte Result = 0;


            switch (GetSysType())
            {
                case TSysType._2WI_SYS:
                    if (pipe < 3)
                        Result = 0;
                    else if (pipe < 6)
                        Result = 1;
                    else
                        Result = 2;
                    break;
                case TSysType._3WI_SYS:
                    if (pipe < 3)
                        Result = 0;
                    else if (pipe < 5)
                        Result = 1;
                    else
                        Result = 2;
                    break;
            };

            return Result;
        }

        /// <summary>
        /// Position of the pipe inside its group, matching CalcWiNumber. With _2WI_SYS it is pipe
        /// mod 3, so pipe 4 gives 1; with _3WI_SYS, pipe 6 gives 6-5=1.
        /// </summary>
        private Byte CalcPipeNumber(Byte pipe)
        {
            byte Result = 0;


            switch (GetSysType())
            {
                case TSysType._2WI_SYS:
                    Result = (byte)(pipe % 3);
                    break;
                case TSysType._3WI_SYS:
                    if (pipe < 3)
                        Result = pipe;
                    else if (pipe < 5)
                        Result = (byte)(pipe - 3);
                    else
                        Result = (byte)(pipe - 5);
                    break;
            };

            return Result;
        }

        /// <summary>
        /// Inverse of CalcWiNumber: the first global pipe of a group. With _2WI_SYS it is wi*3;
        /// with _3WI_SYS it is 0, 3 or 5.
        /// </summary>
        private Byte CalcFirstPipe(Byte wi)
        {
            byte Result = 0;


            switch (GetSysType())
            {
                case TSysType._2WI_SYS:
                    Result = (byte)(wi * 3);
                    break;
                case TSysType._3WI_SYS:
                    if (wi == 0)
                        Result = 0;
                    else if (wi == 1)
                        Result = 3;
                    else
                        Result = 5;
                    break;
            };

            return Result;
        }

        /// <summary>
        /// Pipes per group: always 3 with _2WI_SYS, and 3, 2, 2 with _3WI_SYS. Together with
        /// CalcFirstPipe this gives the ranges 0-2, 3-4 and 5-6.
        /// </summary>
        private Byte CalcPipeCnt(Byte wi)
        {
            Byte Result = 0;


            switch (GetSysType())
            {
                case TSysType._2WI_SYS:
                    Result = 3;
                    break;
                case TSysType._3WI_SYS:
                    if (wi == 0)
                        Result = 3;
                    else if (wi == 1)
                        Result = 2;
                    else
                        Result = 2;
                    break;
            };

            return Result;
        }

        private unsafe TSysType GetSysType()
        {
            TSysType Result;

            // Model code 5 alone selects the 3-Wi arrangement; any other code, including unknown
            // ones, counts as 2-Wi.
            if (m_pAll->m_stInfoValue.m_typ == 5)
            {
                Result = TSysType._3WI_SYS;
            }
            else
            {
                Result = TSysType._2WI_SYS;
            };

            return Result;
        }

        private unsafe string GetStrModel()
        {
            string Result = "";

            // Model codes 0 to 5 map to fixed strings. Any other code returns "unknown" at once,
            // so it never gets the suffix.
            switch (m_pAll->m_stInfoValue.m_typ)
            {
                case 0:
                    Result = "1";
                    break;
                case 1:
                    Result = "2";
                    break;
                case 2:
                    Result = "3";
                    break;
                case 3:
                    Result = "4";
                    break;
                case 4:
                    Result = "4.1";
                    break;
                case 5:
                    Result = "5";
                    break;
                default:
                    Result = "unknown";
                    return Result;
            };
            // From version 5.00 up an "M" is appended: code 4 with version 0x0500 gives "4.1M".
            if (m_pAll->m_stInfoValue.m_SoftwareVersion >= 1280)
                Result = Result + "M";
            return Result;
        }

        protected virtual void Dispose(bool disposing)
        {
            // With disposing false nothing is released, so the image is freed only through an
            // explicit Dispose call.
            if (disposing)
            {
                ReleaseData();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // ReleaseData has already run, so finalization is suppressed.
            GC.SuppressFinalize(this);
        }
    };
};
