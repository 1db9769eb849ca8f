/*
 * TV7Class's value layer owns one zeroed unmanaged TAllModbusDataSlave image and maps OPC item
 * attributes onto fields of that image or of archive record buffers. Each getter returns an
 * OpcValue, or null when there is no value. It first chooses a layout by software version (below
 * 2.00, while IsLess0500 holds, or the AgroL blocks), then indexes pipe arrays by PipeSlot and Wi
 * arrays by the unit number. Dates pass through ToDateTime, which turns impossible TChrono values
 * into null so they never reach a DateTime constructor. The Fill methods build the archive-request
 * bytes, and GetAsyncArchiveRecord with the CBD_ helpers decodes event records into CAsyncArchRec.
 */
using System;
using System.Runtime.InteropServices;

namespace Device_TV7_Internal
{
    public partial class TV7Class
    {
        /// <summary>
        /// AllocHGlobal leaves the memory unset, so every byte of the image is zeroed here. Until
        /// data is read, every TChrono then reads as no date and the software version as 0, which
        /// GetOpcValue_Tunes takes for the one-database layout.
        /// </summary>
        public unsafe TV7Class()
        {
            int size = sizeof(TAllModbusDataSlave);
            m_pAll = (TAllModbusDataSlave*)Marshal.AllocHGlobal(size);
            for (int i = 0; i < size; i++)
                ((byte*)m_pAll)[i] = 0;
            // _intervalDates supplies the CArchProp entries that GetOpcValue_ArchRange reads.
            _intervalDates = new CIntervalDates();
            _password = "";
        }

        ~TV7Class()
        {
            Dispose(false);
        }

        /// <summary>
        /// A date that is no calendar date (an archive not yet kept is all zeros) is not valid.
        /// </summary>
        private void FillArchProp(TChrono chrono, CArchProp dest)
        {
            dest.Clear();
            dest.day = chrono.day;
            dest.mon = chrono.mon;
            dest.year = chrono.year;
            dest.hour = chrono.hour;
            dest.min = chrono.min;
            dest.sec = chrono.sec;
            // The raw fields are copied even for an impossible date; only valid and strValue
            // follow ToDateTime, and strValue is set only for a valid date, with a two-digit year.
            DateTime? date = ToDateTime(chrono);
            dest.valid = date != null;
            if (dest.valid)
                dest.strValue = date.Value.ToString("dd.MM.yy HH:mm:ss");
        }

        /// <summary>
        /// Returns null rather than letting DateTime throw on a field out of range. The month is
        /// tested before DaysInMonth, which itself throws for months outside 1..12, and || stops at
        /// the first failure.
        /// </summary>
        private static DateTime? ToDateTime(TChrono chrono)
        {
            // Example: day 29, month 2, year 23 meets DaysInMonth(2023, 2) = 28 and gives null,
            // while year 24 gives 29 and a date. Year bytes cover 2000..2255.
            if (chrono.mon < 1 || chrono.mon > 12 || chrono.day < 1 || chrono.day > DateTime.DaysInMonth(chrono.year + 2000, chrono.mon)
                || chrono.hour > 23 || chrono.min > 59 || chrono.sec > 59)
                return null;
            return new DateTime(chrono.year + 2000, chrono.mon, chrono.day, chrono.hour, chrono.min, chrono.sec);
        }

        /// <summary>
        /// The archive kind comes from _subtype and the entry from _unit, except reset, which has a
        /// single date; an unknown kind leaves prop null. The OPC timestamp is the read time, and
        /// the date itself is the value.
        /// </summary>
        private InSAT.OPC.OpcValue GetOpcValue_ArchRange(CItemProperties iAttr)
        {
            CArchProp prop = null;

            switch ((CItemProperties.ArchRange)iAttr._subtype)
            {
                // The Hour, Daily, Month and Itogi collections are indexed directly by _unit.
                case CItemProperties.ArchRange.hour: prop = _intervalDates.Hour[iAttr._unit]; break;
                case CItemProperties.ArchRange.daily: prop = _intervalDates.Daily[iAttr._unit]; break;
                case CItemProperties.ArchRange.month: prop = _intervalDates.Month[iAttr._unit]; break;
                case CItemProperties.ArchRange.itog: prop = _intervalDates.Itogi[iAttr._unit]; break;
                case CItemProperties.ArchRange.reset: prop = _intervalDates.Reset; break;
            };
            // An entry filled by FillArchProp is valid only when its fields passed ToDateTime, so
            // the constructor below gets a date it accepts.
            if (prop == null || !prop.valid)
                return null;
            return new InSAT.OPC.OpcValue(new DateTime(prop.year + 2000, prop.mon, prop.day, prop.hour, prop.min, prop.sec), InSAT.OPC.OpcQuality.Good, DateTime.Now);
        }

        /// <summary>
        /// Below 2.00 the settings hold one database, later two. Settings that the description
        /// gives as text are lists whose names the tree does not hold, so they show the code.
        /// </summary>
        private unsafe InSAT.OPC.OpcValue GetOpcValue_Tunes(CItemProperties iAttr)
        {
            object v = null;
            TTunes* tunes;
            // The number of databases the chosen layout holds; it bounds _bd below.
            int bdCount = 2;

            // 512 is 0x0200, version 2.00. Older firmware has TTunes_1_1, read through a TTunes
            // pointer: m_salarm, m_nalarm, m_system and m_bd0 sit at the same offsets in both, and
            // bdCount = 1 keeps m_bd1 out of reach. When IsLess0500 is false, the AgroL settings
            // are cast the same way, since TTunes_AgroL matches TTunes field for field.
            if (m_pAll->m_stInfoValue.m_SoftwareVersion < 512)
            {
                tunes = (TTunes*)&m_pAll->m_TunesPlus.m_Tunes_1_1;
                bdCount = 1;
            }
            else if (IsLess0500())
                tunes = &m_pAll->m_TunesPlus.m_CBD;
            else
                tunes = (TTunes*)&m_pAll->m_AgroL.m_TunesPlus.m_CBD;
            TTunesSystem* sys = &tunes->m_system;
            // A database the layout lacks gives no value, rather than a read past m_bd0 of a
            // one-database block.
            if (iAttr._bd >= bdCount)
                return null;
            TTunesBd* bd = iAttr._bd == 0 ? &tunes->m_bd0 : &tunes->m_bd1;
            // _unit serves as both Wi number and pipe number: wi steps _unit records of 24 bytes
            // from m_wi0, pipe steps PipeSlot(_unit) records of 40 bytes from m_pipe0, and the
            // subtype decides which one is read.
            TTunesWi* wi = &bd->m_wi0 + iAttr._unit;
            TTunesPipe* pipe = &bd->m_pipe0 + PipeSlot(iAttr._unit);

            // Byte flags become bool through != 0, and list settings become their code as text. An
            // unknown subtype leaves v null, so no value is published.
            switch ((CItemProperties.Tunes)iAttr._subtype)
            {
                case CItemProperties.Tunes.ReportHour: v = tunes->m_salarm; break;
                case CItemProperties.Tunes.ReportDay: v = tunes->m_nalarm; break;
                case CItemProperties.Tunes.UnitType: v = sys->m_UnitType.ToString(); break;
                case CItemProperties.Tunes.TermoSensor: v = sys->m_TermoSensor.ToString(); break;
                case CItemProperties.Tunes.ClockTransfer: v = sys->m_ClockTransfer != 0; break;
                case CItemProperties.Tunes.UseBd2: v = sys->m_UseBd2 != 0; break;
                case CItemProperties.Tunes.ChangeType: v = sys->m_ChangeType.ToString(); break;
                case CItemProperties.Tunes.AccessKeyboard: v = sys->m_AccessKeyboard.ToString(); break;
                case CItemProperties.Tunes.AccessModbus: v = sys->m_AccessModbus.ToString(); break;
                // An impossible date makes ToDateTime return null, the ?. then yields null, and
                // the item gets no value.
                case CItemProperties.Tunes.Bd1Date: v = ToDateTime(sys->m_Bd1Date)?.ToString("dd.MM.yy HH:mm:ss"); break;
                case CItemProperties.Tunes.Bd2Date: v = ToDateTime(sys->m_Bd2Date)?.ToString("dd.MM.yy HH:mm:ss"); break;
                case CItemProperties.Tunes.ExtPar_UseType: v = sys->m_ExtPar_UseType.ToString(); break;
                case CItemProperties.Tunes.ExtPar_KontType: v = sys->m_ExtPar_KontType.ToString(); break;
                case CItemProperties.Tunes.ExtPar_UnitType: v = sys->m_ExtPar_UnitType.ToString(); break;
                case CItemProperties.Tunes.ExtPar_K: v = sys->m_ExtPar_K; break;
                case CItemProperties.Tunes.ExtPar_DPmin: v = sys->m_ExtPar_DPmin; break;
                case CItemProperties.Tunes.ExtPar_DPmax: v = sys->m_ExtPar_DPmax; break;
                case CItemProperties.Tunes.Wi_Scheme: v = wi->m_Scheme; break;
                case CItemProperties.Tunes.Wi_T3: v = wi->m_T3; break;
                case CItemProperties.Tunes.Wi_FT: v = wi->m_FT; break;
                case CItemProperties.Tunes.Wi_TNsCtr: v = wi->m_TNsCtr.ToString(); break;
                case CItemProperties.Tunes.Wi_dtNsCtr: v = wi->m_dtNsCtr.ToString(); break;
                case CItemProperties.Tunes.Wi_txType: v = wi->m_txType.ToString(); break;
                case CItemProperties.Tunes.Wi_txThreaty: v = wi->m_txThreaty; break;
                case CItemProperties.Tunes.Wi_PxThreaty: v = wi->m_PxThreaty; break;
                case CItemProperties.Tunes.Wi_QNsCtr: v = wi->m_QNsCtr.ToString(); break;
                case CItemProperties.Tunes.Wi_DisbProc: v = wi->m_DisbProc; break;
                case CItemProperties.Tunes.Wi_dMNsCtr: v = wi->m_dMNsCtr.ToString(); break;
                case CItemProperties.Tunes.Wi_taType: v = wi->m_taType.ToString(); break;
                case CItemProperties.Tunes.Wi_QvalueUse: v = wi->m_QvalueUse.ToString(); break;
                case CItemProperties.Tunes.Wi_Reverse: v = wi->m_Reverse.ToString(); break;
                case CItemProperties.Tunes.Pipe_ImpulseType: v = pipe->m_ImpulseType.ToString(); break;
                case CItemProperties.Tunes.Pipe_K: v = pipe->m_K; break;
                case CItemProperties.Tunes.Pipe_CtrlPwrFlowmeter: v = pipe->m_CtrlPwrFlowmeter.ToString(); break;
                case CItemProperties.Tunes.Pipe_VNsCtr: v = pipe->m_VNsCtr.ToString(); break;
                case CItemProperties.Tunes.Pipe_Vmax: v = pipe->m_Vmax; break;
                case CItemProperties.Tunes.Pipe_Vmin: v = pipe->m_Vmin; break;
                case CItemProperties.Tunes.Pipe_Vdog: v = pipe->m_Vdog; break;
                case CItemProperties.Tunes.Pipe_tdog: v = pipe->m_tdog; break;
                case CItemProperties.Tunes.Pipe_Pdog: v = pipe->m_Pdog; break;
                case CItemProperties.Tunes.Pipe_PSens: v = pipe->m_PSens != 0; break;
                case CItemProperties.Tunes.Pipe_Pmax: v = pipe->m_Pmax; break;
                case CItemProperties.Tunes.Pipe_Pp: v = pipe->m_Pp; break;
                case CItemProperties.Tunes.Pipe_TelemetryFlowMode: v = pipe->m_TelemetryFlowMode.ToString(); break;
                case CItemProperties.Tunes.Pipe_EmptyPipeEn: v = pipe->m_EmptyPipeEn != 0; break;
                case CItemProperties.Tunes.Pipe_EmptyPipeDD: v = pipe->m_EmptyPipeDD; break;
                case CItemProperties.Tunes.Pipe_ReverseDD: v = pipe->m_ReverseDD != 0; break;
            };
            // Settings carry the read time as their timestamp.
            return v == null ? null : new InSAT.OPC.OpcValue(v, InSAT.OPC.OpcQuality.Good, DateTime.Now);
        }

        /// <summary>The slot of a pipe among the three pipe slots of each Wi.</summary>
        private int PipeSlot(int pipe)
        {
            // Both helpers take a byte, so pipe numbers above 255 wrap before the calculation; the
            // result indexes the nine pipe slots.
            return CalcWiNumber((byte)pipe) * 3 + CalcPipeNumber((byte)pipe);
        }

        /// <summary>
        /// Current items read the current block; totals (CurrentItogi) the totals part of the
        /// current-hour block, which firmware from 4.08 sends: below it they give no value.
        /// </summary>
        private unsafe InSAT.OPC.OpcValue GetOpcValue_Value(CItemProperties iAttr)
        {
            object v = null;
            bool less0500 = IsLess0500();
            // While IsLess0500 holds, current values and totals come from one block,
            // m_CurrentDataPlus. Otherwise the current values sit in m_AgroL.m_Current and the
            // totals in the hour record inside m_AgroL.m_CurrentDataPlus.
            TCdb* cdb = less0500 ? &m_pAll->m_CurrentDataPlus.m_cdb : &m_pAll->m_AgroL.m_Current.m_cdb;
            TSizeGaz* itog = less0500 ? &m_pAll->m_CurrentDataPlus.m_CurrentDataArch.m_HourArch.m_size_gaz
                : &m_pAll->m_AgroL.m_CurrentDataPlus.m_CurrentDataArch.m_HourArch.m_size_gaz;
            // p indexes nine-slot pipe arrays and w three-element Wi arrays; both derive from the
            // same _unit, and each case uses the one that fits its array.
            int p = PipeSlot(iAttr._unit), w = iAttr._unit;

            // Every type other than Current is read as a total: always once IsLess0500 is false,
            // and before that only from version 1032, which is 0x0408 or 4.08. Version 0x0407 =
            // 1031 therefore gives null for every total.
            if (iAttr._type == CItemProperties.Type.Current)
            {
                switch ((CItemProperties.Values)iAttr._subtype)
                {
                    // A null DateTime? boxes to a null object, so an impossible meter clock yields
                    // no value.
                    case CItemProperties.Values.Chrono: v = ToDateTime(cdb->m_chrono); break;
                    case CItemProperties.Values.ExtParCurr: v = cdb->m_ExtParCurr; break;
                    case CItemProperties.Values.NSExtPar: v = cdb->m_NSExtPar; break;
                    // Pipe arrays take slot p, so m_t[p] reads the float 4 × p bytes after the
                    // array start.
                    case CItemProperties.Values.t: v = cdb->m_t[p]; break;
                    case CItemProperties.Values.P: v = cdb->m_P[p]; break;
                    case CItemProperties.Values.Gv: v = cdb->m_Gv[p]; break;
                    case CItemProperties.Values.Gm: v = cdb->m_Gm[p]; break;
                    case CItemProperties.Values.W: v = cdb->m_W[p]; break;
                    case CItemProperties.Values.NS: v = cdb->m_NS[p]; break;
                    case CItemProperties.Values.dt: v = cdb->m_dt[w]; break;
                    case CItemProperties.Values.tx: v = cdb->m_tx[w]; break;
                    case CItemProperties.Values.Px: v = cdb->m_Px[w]; break;
                    case CItemProperties.Values.ta: v = cdb->m_ta[w]; break;
                    case CItemProperties.Values.Wwi: v = cdb->m_Wwi[w]; break;
                    case CItemProperties.Values.NSwi: v = cdb->m_NSwi[w]; break;
                    case CItemProperties.Values.Events: v = cdb->m_Events; break;
                    case CItemProperties.Values.ActiveBd: v = cdb->m_ActiveBd; break;
                    case CItemProperties.Values.HardErrors: v = cdb->m_HardErrors; break;
                    case CItemProperties.Values.DiscrInputs: v = cdb->m_DiscrInputs; break;
                    case CItemProperties.Values.EPipeEvent: v = cdb->m_EPipeEvent; break;
                    case CItemProperties.Values.RPipeEvent: v = cdb->m_RPipeEvent; break;
                    case CItemProperties.Values.NsReverse: v = cdb->m_NsReverse; break;
                };
            }
            else if (!less0500 || m_pAll->m_stInfoValue.m_SoftwareVersion >= 1032)
                v = GetItogValue(itog, iAttr._subtype, p, w);
            // Current values and totals are stamped with the read time, not with the meter's
            // clock.
            return v == null ? null : new InSAT.OPC.OpcValue(v, InSAT.OPC.OpcQuality.Good, DateTime.Now);
        }

        /// <summary>A value of the totals layout: the current totals and the totals archive records.</summary>
        private static unsafe object GetItogValue(TSizeGaz* itog, int subtype, int p, int w)
        {
            // Serves both current totals and totals archive records, so both read the same
            // offsets; a subtype the totals layout lacks returns null.
            object v = null;
            switch ((CItemProperties.Values)subtype)
            {
                case CItemProperties.Values.ExtPar: v = itog->m_ExtPar; break;
                case CItemProperties.Values.V: v = itog->m_V[p]; break;
                case CItemProperties.Values.M: v = itog->m_M[p]; break;
                case CItemProperties.Values.dM: v = itog->m_dM[w]; break;
                case CItemProperties.Values.Qwi: v = itog->m_Qwi[w]; break;
                case CItemProperties.Values.Q12: v = itog->m_Q12[w]; break;
                case CItemProperties.Values.Qg: v = itog->m_Qg[w]; break;
                case CItemProperties.Values.Si: v = itog->m_Si[w]; break;
                case CItemProperties.Values.T3: v = itog->m_T3[w]; break;
                case CItemProperties.Values.Ft: v = itog->m_Ft[w]; break;
                case CItemProperties.Values.VNR: v = itog->m_VNR[w]; break;
                case CItemProperties.Values.VOS: v = itog->m_VOS[w]; break;
                case CItemProperties.Values.TVmin: v = itog->m_TVmin[w]; break;
                case CItemProperties.Values.TVmax: v = itog->m_TVmax[w]; break;
                case CItemProperties.Values.Tdt: v = itog->m_Tdt[w]; break;
                case CItemProperties.Values.Tnopwr: v = itog->m_Tnopwr[w]; break;
                case CItemProperties.Values.Terr: v = itog->m_Terr[w]; break;
                case CItemProperties.Values.Events: v = itog->m_Events; break;
                case CItemProperties.Values.ActiveBd: v = itog->m_ActiveBd; break;
                case CItemProperties.Values.ModbusTotalCounter: v = itog->m_ModbusTotalCounter; break;
                case CItemProperties.Values.DisplayTotalCounter: v = itog->m_DisplayTotalCounter; break;
                case CItemProperties.Values.NoPwrCnt: v = itog->m_NoPwrCnt; break;
                case CItemProperties.Values.Qsum: v = itog->m_Qsum; break;
            };
            return v;
        }

        /// <summary>
        /// Hour, daily and month records have the hour record layout, totals records the totals
        /// layout; each value carries the record's own date.
        /// </summary>
        private unsafe InSAT.OPC.OpcValue GetOpcValue_Value_Archive(CItemProperties iAttr, byte[] buffer)
        {
            // buffer must hold one whole record from index 0: 328 bytes for a totals record and
            // 308 for hour, daily and month records.
            object v = null;
            DateTime? date;
            int p = PipeSlot(iAttr._unit), w = iAttr._unit;

            // Pinned so the array cannot move while struct pointers read it.
            fixed (byte* b = buffer)
            {
                if (iAttr._type == CItemProperties.Type.ItogoArchive)
                {
                    // The totals record opens with its TChrono, just as TCdbArch does.
                    date = ToDateTime(((TSizeGaz*)b)->m_chrono);
                    v = GetItogValue((TSizeGaz*)b, iAttr._subtype, p, w);
                }
                else
                {
                    // Hour, daily and month records share TCdbArch, so one switch serves all
                    // three.
                    TCdbArch* rec = (TCdbArch*)b;
                    date = ToDateTime(rec->m_chrono);
                    switch ((CItemProperties.Values)iAttr._subtype)
                    {
                        case CItemProperties.Values.ExtPar: v = rec->m_ExtPar; break;
                        case CItemProperties.Values.NSExtPar: v = rec->m_NSExtPar; break;
                        case CItemProperties.Values.t: v = rec->m_t[p]; break;
                        case CItemProperties.Values.P: v = rec->m_P[p]; break;
                        case CItemProperties.Values.V: v = rec->m_V[p]; break;
                        case CItemProperties.Values.M: v = rec->m_M[p]; break;
                        case CItemProperties.Values.NS: v = rec->m_NS[p]; break;
                        case CItemProperties.Values.dt: v = rec->m_dt[w]; break;
                        case CItemProperties.Values.tx: v = rec->m_tx[w]; break;
                        case CItemProperties.Values.Px: v = rec->m_Px[w]; break;
                        case CItemProperties.Values.ta: v = rec->m_ta[w]; break;
                        case CItemProperties.Values.dM: v = rec->m_dM[w]; break;
                        case CItemProperties.Values.Qwi: v = rec->m_Qwi[w]; break;
                        case CItemProperties.Values.Q12: v = rec->m_Q12[w]; break;
                        case CItemProperties.Values.Qg: v = rec->m_Qg[w]; break;
                        case CItemProperties.Values.NSwi: v = rec->m_NSwi[w]; break;
                        case CItemProperties.Values.Si: v = rec->m_Si[w]; break;
                        case CItemProperties.Values.T3: v = rec->m_T3[w]; break;
                        case CItemProperties.Values.Ft: v = rec->m_Ft[w]; break;
                        case CItemProperties.Values.VNR: v = rec->m_VNR[w]; break;
                        case CItemProperties.Values.VOS: v = rec->m_VOS[w]; break;
                        case CItemProperties.Values.Events: v = rec->m_Events; break;
                        case CItemProperties.Values.ActiveBd: v = rec->m_ActiveBd; break;
                        case CItemProperties.Values.HardErrors: v = rec->m_HardErrors; break;
                        case CItemProperties.Values.EPipeEvent: v = rec->m_EPipeEvent; break;
                        case CItemProperties.Values.RPipeEvent: v = rec->m_RPipeEvent; break;
                        case CItemProperties.Values.NsReverse: v = rec->m_NsReverse; break;
                        case CItemProperties.Values.ModbusTotalCounter: v = rec->m_ModbusTotalCounter; break;
                        case CItemProperties.Values.DisplayTotalCounter: v = rec->m_DisplayTotalCounter; break;
                        case CItemProperties.Values.NoPwrCnt: v = rec->m_NoPwrCnt; break;
                        case CItemProperties.Values.Qsum: v = rec->m_Qsum; break;
                    };
                }
            }
            // Both a value and a valid record date are needed. That date becomes the timestamp, so
            // every value of one record carries the same time.
            if (v == null || date == null)
                return null;
            return new InSAT.OPC.OpcValue(v, InSAT.OPC.OpcQuality.Good, date.Value);
        }

        /// <summary>
        /// The request in the archive-request block: byte 2 the archive (hour, daily, month,
        /// totals in the order of CItemProperties.ArchRange), bytes 3-8 the record's date.
        /// </summary>
        public unsafe void FillModbusValueType(CItemProperties.Type type, CArchProp date, byte[] buffer, RefInt iAddr)
        {
            // sizeof(TVariablesTypes) is 2 + 30 = 32 bytes, so buffer needs at least 32. Bytes 0-1
            // and 9-31 go out as zeros, and a type that is none of the four archives leaves byte 2
            // zero as well.
            Array.Clear(buffer, 0, sizeof(TVariablesTypes));
            switch (type)
            {
                case CItemProperties.Type.HourArchive: buffer[2] = (byte)CItemProperties.ArchRange.hour; break;
                case CItemProperties.Type.DailyArchive: buffer[2] = (byte)CItemProperties.ArchRange.daily; break;
                case CItemProperties.Type.MonthArchive: buffer[2] = (byte)CItemProperties.ArchRange.month; break;
                case CItemProperties.Type.ItogoArchive: buffer[2] = (byte)CItemProperties.ArchRange.itog; break;
            };
            // Same byte order as TChrono: day, month, year counted from 2000, hour, minute,
            // second.
            buffer[3] = date.day;
            buffer[4] = date.mon;
            buffer[5] = date.year;
            buffer[6] = date.hour;
            buffer[7] = date.min;
            buffer[8] = date.sec;
        }

        /// <summary>
        /// The request in the archive-request block: byte 2 the event archive (4 + its
        /// CItemProperties.Async), bytes 3-4 the index of its first record.
        /// </summary>
        public unsafe void FillModbusValueTypeAsync(CItemProperties.Async type, int startIdx, byte[] buffer, RefInt iAddr)
        {
            // Same 32-byte clear as FillModbusValueType, so every byte after 4 stays zero.
            Array.Clear(buffer, 0, sizeof(TVariablesTypes));
            // Event archive kinds follow the four archive kinds, so an Async value of 0 is sent as
            // 4 and 1 as 5.
            buffer[2] = (byte)(4 + (int)type);
            // The index goes out as little-endian 16 bits: startIdx 300 (0x012C) gives byte 3 =
            // 0x2C and byte 4 = 0x01, and bits above 16 are dropped.
            buffer[3] = (byte)startIdx;
            buffer[4] = (byte)(startIdx >> 8);
        }

        /// <summary>
        /// Reads one event record at offset (below 5.00 TArchChangeBd_Less0500, from 5.00
        /// TArchChangeBd_AgroL, which begins with the same fields); false for one without a valid
        /// date.
        /// </summary>
        public unsafe bool GetAsyncArchiveRecord(CItemProperties.Async type, byte[] buffer, int offset, CAsyncArchRec rec)
        {
            rec.Clear();
            // &buffer[offset] is bounds-checked, so an offset outside the array throws before
            // anything is read. The 16 record bytes from offset must lie inside buffer.
            fixed (byte* b = &buffer[offset])
            {
                // One pointer type serves both firmware layouts, because only their shared first
                // 16 bytes are read through it.
                TArchChangeBd_Less0500* prec = (TArchChangeBd_Less0500*)b;
                // An impossible time, such as an all-zero slot, ends with false before any field
                // of rec is set.
                if (ToDateTime(prec->m_time) == null)
                    return false;
                rec.day = prec->m_time.day;
                rec.mon = prec->m_time.mon;
                rec.year = prec->m_time.year;
                rec.hour = prec->m_time.hour;
                rec.min = prec->m_time.min;
                rec.sec = prec->m_time.sec;
                // Admin and diagnostic records show the whole m_change_mo, unmasked, and only the
                // first of the two values. Any other type keeps just the time and still returns
                // true.
                switch (type)
                {
                    case CItemProperties.Async.CBD:
                        GetAsyncArchiveRecord_CBD(rec, prec);
                        break;
                    case CItemProperties.Async.Admin:
                        rec.strDescr = string.Format("Событие ({0})", prec->m_change_mo);
                        rec.strValue[0] = prec->m_mo_v[0].ToString();
                        break;
                    case CItemProperties.Async.Diagn:
                        rec.strDescr = string.Format("Диагностика ({0})", prec->m_change_mo);
                        rec.strValue[0] = prec->m_mo_v[0].ToString();
                        break;
                };
            }
            return true;
        }

        // The tree names no parameter behind a change code: each range shows its group and the
        // code; settings of databases and the system are codes, those of pipes, Wi and the extra
        // input are values.

        private unsafe void CBD_UseBd(CAsyncArchRec par, TArchChangeBd_Less0500* prec)
        {
            // 0x1FF keeps the low 9 bits of the code, so m_change_mo 0x0A05 appears as 5.
            par.strDescr = string.Format("Управление БД ({0})", prec->m_change_mo & 0x1FF);
            GetByteValue(par, prec);
        }

        private unsafe void CBD_System(CAsyncArchRec par, TArchChangeBd_Less0500* prec)
        {
            // Same 9-bit code as CBD_UseBd, under the system group.
            par.strDescr = string.Format("Системные ({0})", prec->m_change_mo & 0x1FF);
            GetByteValue(par, prec);
        }

        private unsafe void CBD_Pipe(CAsyncArchRec par, TArchChangeBd_Less0500* prec)
        {
            // Pipe codes use the same 9-bit mask.
            par.strDescr = string.Format("Труба ({0})", prec->m_change_mo & 0x1FF);
            GetFloatValue(par, prec);
        }

        private unsafe void CBD_Wi(CAsyncArchRec par, TArchChangeBd_Less0500* prec)
        {
            // Wi group, with the same mask.
            par.strDescr = string.Format("ТВ ({0})", prec->m_change_mo & 0x1FF);
            GetFloatValue(par, prec);
        }

        private unsafe void CBD_ExtInp(CAsyncArchRec par, TArchChangeBd_Less0500* prec)
        {
            // Extra input group, with the same mask.
            par.strDescr = string.Format("Доп.имп.вход ({0})", prec->m_change_mo & 0x1FF);
            GetFloatValue(par, prec);
        }
    }
}
