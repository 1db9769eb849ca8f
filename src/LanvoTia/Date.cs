namespace LanvoTia
{
    using PeltaTo;
    using CommonNamespace;
    using System;
    using Device_TV7_Internal;

    /// <summary>
    /// Вспомогательные методы по работе с датами и временем
    /// </summary>
    internal class Date
    {
        /// <summary>
        /// Количество дней в месяцах (без учета високосных лет)
        /// </summary>
        public static byte[] days_in_month_c = new byte[] { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

        /// <summary>
        /// Таблица дней недели по остатку от деления количества дней на 7
        /// </summary>
        public static byte[] day_of_week_c = new byte[] { 6, 7, 1, 2, 3, 4, 5 };

        /// <summary>
        /// Проверить кол-во дней в месяце по дате
        /// </summary>
        /// <param name="Mon">Месяц</param>
        /// <param name="Year">Год</param>
        /// <returns>Кол-во дней в месяце</returns>
        static public byte DATE_DaysInMonth(byte Mon, byte Year)
        {
            // February is leap whenever Year is divisible by 4, with Year counted from 2000 (see
            // DATE_DateTime_to_Chrono), so Year 0 is leap; this holds for 2000..2099 since 2100 is
            // not leap. Mon must be 1..12: Mon 0 reads index -1 and Mon 13 reads index 12, both
            // throwing IndexOutOfRangeException.
            if (Mon == 2)
                return (byte)(((Year % 4) == 0) ? 29 : 28);

            return days_in_month_c[Mon - 1];
        }

        public const bool	TIME_BACK	= false;	/*Время назад	*/
        public const bool	TIME_FORWARD =true;	/*Время вперед */

        /// <summary>
        /// Сделать +1 к секундам
        /// </summary>
        static public bool DATE_SecInr(Chrono pDat)
        {
            // Each step helper returns true only when the field wraps, so callers carry into the
            // next larger unit only on a real roll-over.
            if (pDat.ti_sec < 59)
            {
                pDat.ti_sec++;
                return false;
            }
            else
            {
                pDat.ti_sec = 0;
                return true;
            }
        }

        /// <summary>
        /// Сделать -1 к секундам
        /// </summary>
        static public bool DATE_SecDcr(Chrono pDat)
        {
            if (pDat.ti_sec > 0)
            {
                pDat.ti_sec--;
                return false;
            }
            else
            {
                pDat.ti_sec = 59;
                return true;
            }
        }

        /// <summary>
        /// Сделать +1 к минутам
        /// </summary>
        static public bool DATE_MinInr(Chrono pDat)
        {
            if (pDat.ti_min < 59)
            {
                pDat.ti_min++;
                return false;
            }
            else
            {
                pDat.ti_min = 0;
                return true;
            }
        }

        /// <summary>
        /// Сделать -1 к минутам
        /// </summary>
        static public bool DATE_MinDcr(Chrono pDat)
        {
            if (pDat.ti_min > 0)
            {
                pDat.ti_min--;
                return false;
            }
            else
            {
                pDat.ti_min = 59;
                return true;
            }
        }

        /// <summary>
        /// Сделать +1 к часам
        /// </summary>
        static public bool DATE_HourInr(Chrono pDat)
        {
            if (pDat.ti_hour < 23)
            {
                pDat.ti_hour++;
                return false;
            }
            else
            {
                pDat.ti_hour = 0;
                return true;
            }
        }

        /// <summary>
        /// Сделать -1 к часам
        /// </summary>
        static public bool DATE_HourDcr(Chrono pDat)
        {
            if (pDat.ti_hour > 0)
            {
                pDat.ti_hour--;
                return false;
            }
            else
            {
                pDat.ti_hour = 23;
                return true;
            }
        }

        /// <summary>
        /// Сделать +1 к датам
        /// </summary>
        static public void DATE_DateInr(Chrono pDat)
        {
            // A day of 0 is incremented to 1 and stays in the same month; the month is not
            // range-checked before DATE_DaysInMonth is called.
            pDat.da_day++;

            if (pDat.da_day > DATE_DaysInMonth(pDat.da_mon, pDat.da_year))
            {
                pDat.da_day = 1;
                pDat.da_mon++;
                if (pDat.da_mon > 12)
                {
                    pDat.da_mon = 1;
                    pDat.da_year++;
                }
            }
        }

        /// <summary>
        /// Сделать -1 к датам
        /// </summary>
        static public void DATE_DateDcr(Chrono pDat)
        {
            if (pDat.da_day > 1)
            {
                pDat.da_day--;
            }
            else
            {
                if (pDat.da_mon > 1)
                {
                    pDat.da_mon--;
                }
                else
                {
                    pDat.da_mon = 12;
                    pDat.da_year--;
                }
                // The new month length is taken after the year has moved, so stepping back from 1
                // March of year 24 lands on 29 February.
                pDat.da_day = DATE_DaysInMonth(pDat.da_mon, pDat.da_year);
            }
        }

        /// <summary>
        /// Получить разницу в часах между временем ptrChrono1 и ptrChrono2 (float)
        /// </summary>
        static public float DATE_ChronoDifFloat(Chrono ptrChrono1, Chrono ptrChrono2)
        {
            long TotDaysDif, TotHourDif, TotMinDif, TotSecDif;


            // Each part is subtracted separately and may be negative; the sum is still exact
            // because days, hours, minutes and seconds are combined with their weights. Example:
            // 01.03 00:00 minus 28.02 23:30 of year 23 gives 1 day, -23 h, -30 min = 24 - 23 - 0.5
            // = 0.5 h.
            TotDaysDif = DATE_DaysInDate(ptrChrono1) - DATE_DaysInDate(ptrChrono2);
            // The sbyte casts make the byte difference signed; hours, minutes and seconds stay
            // well below 128, so the casts do not change the value.
            TotHourDif = (sbyte)ptrChrono1.ti_hour - (sbyte)ptrChrono2.ti_hour;
            TotMinDif = (sbyte)ptrChrono1.ti_min - (sbyte)ptrChrono2.ti_min;
            TotSecDif = (sbyte)ptrChrono1.ti_sec - (sbyte)ptrChrono2.ti_sec;

            return ((float)TotDaysDif * 24) + TotHourDif + (((float)TotMinDif + ((float)TotSecDif / 60)) / 60);
        }

        /// <summary>
        /// Получить разницу в часах между временем ptrChrono1 и ptrChrono2 (long)
        /// </summary>
        static public long DATE_ChronoDifInt(Chrono ptrChrono1, Chrono ptrChrono2)
        {
            long TotDaysDif, TotHourDif;


            // Minutes and seconds are ignored, so 10:59 minus 10:00 gives 0 and 11:00 minus 10:59
            // gives 1.
            TotDaysDif = DATE_DaysInDate(ptrChrono1) - DATE_DaysInDate(ptrChrono2);
            TotHourDif = (sbyte)ptrChrono1.ti_hour - (sbyte)ptrChrono2.ti_hour;

            return (TotDaysDif * 24) + TotHourDif;
        }

        /// <summary>
        /// Получить количество дней с первого дня в дату
        /// </summary>
        static public long DATE_DaysInDate(Chrono pDat)
        {
            long hy;
            // Days are counted from 1 January of year 0 with the same every-fourth-year leap rule
            // as DATE_DaysInMonth. Example: year 5, 3 March gives 1461 + 366 + 31 + 28 + 2 = 1888.
            long ml = pDat.da_year / 4;
            long rem = pDat.da_year % 4;
            ushort dd;
            byte m;


            // In each 4-year block the first year (dd % 4 == 0) is the leap one, matching Year % 4
            // == 0.
            hy = ml * 1461; //В 4-х годах 365*4+1 день
            //rem - количество годов за пределами кратными 4-м
            for (dd = 0; dd < rem; dd++)
                hy = hy + ((dd % 4 == 0) ? 366 : 365);

            //Сложить дни, начиная с начала текущего года

            for (m = 0; m < pDat.da_mon - 1; m++)
                hy = hy + DATE_DaysInMonth((byte)(m + 1), pDat.da_year);


            // The day is zero-based, so 1 January of year 0 counts as day 0.
            hy = hy + (pDat.da_day - 1);

            return hy;
        }

        /// <summary>
        ///  Браузинг по месяцу
        /// </summary>
        /// <param name="Direct">Направление</param>
        /// <param name="pDat">Указатель на дату/время</param>
        static public void DATE_BrowseMonth(bool Direct, Chrono pDat)
        {
            // Direct is a bool, so the two cases cover every value and the switch always acts.
            switch (Direct)
            {
                case TIME_BACK:
                    if (pDat.da_mon > 1)
                        pDat.da_mon--;
                    else
                    {
                        pDat.da_mon = 12;
                        pDat.da_year--;
                    }
                    break;

                case TIME_FORWARD:
                    if (pDat.da_mon < 12)
                        pDat.da_mon++;
                    else
                    {
                        pDat.da_mon = 1;
                        pDat.da_year++;
                    }
                    break;
            }
        }

        /// <summary>
        ///  Браузинг по дню
        /// </summary>
        /// <param name="Direct">Направление</param>
        /// <param name="pDat">Указатель на дату/время</param>
        static public void DATE_BrowseDay(bool Direct, Chrono pDat)
        {
            switch (Direct)
            {
                case TIME_BACK: DATE_DateDcr(pDat); break;

                case TIME_FORWARD: DATE_DateInr(pDat); break;
            }
        }

        /// <summary>
        ///  Браузинг по часу
        /// </summary>
        /// <param name="Direct">Направление</param>
        /// <param name="pDat">Указатель на дату/время</param>
        static public void DATE_BrowseHour(bool Direct, Chrono pDat)
        {
            switch (Direct)
            {
                case TIME_BACK:
                    if (DATE_HourDcr(pDat))
                    {
                        DATE_DateDcr(pDat);
                    }
                    break;

                case TIME_FORWARD:
                    if (DATE_HourInr(pDat))
                    {
                        DATE_DateInr(pDat);
                    }
                    break;
            }
        }

        /// <summary>
        ///  Браузинг по минуте
        /// </summary>
        /// <param name="Direct">Направление</param>
        /// <param name="pDat">Указатель на дату/время</param>
        static public void DATE_BrowseMin(bool Direct, Chrono pDat)
        {
            switch (Direct)
            {
                case TIME_BACK:
                    // The && short-circuits: the hour moves only when the minute wrapped, and the
                    // date only when the hour wrapped too.
                    if (DATE_MinDcr(pDat) && DATE_HourDcr(pDat))
                    {
                        DATE_DateDcr(pDat);
                    }
                    break;

                case TIME_FORWARD:
                    if (DATE_MinInr(pDat) && DATE_HourInr(pDat))
                    {
                        DATE_DateInr(pDat);
                    }
                    break;
            }
        }

        /// <summary>
        /// Браузинг по секунде
        /// </summary>
        /// <param name="Direct">Направление</param>
        /// <param name="pDat">Указатель на дату/время</param>
        static public void DATE_BrowseSec(bool Direct, Chrono pDat)
        {
            switch (Direct)
            {
                case TIME_BACK:
                    if (DATE_SecDcr(pDat) && DATE_MinDcr(pDat) && DATE_HourDcr(pDat))
                    {
                        DATE_DateDcr(pDat);
                    }
                    break;

                case TIME_FORWARD:
                    // Same chain as DATE_BrowseMin, one level deeper: second, then minute, hour
                    // and date, each only on a wrap of the previous one.
                    if (DATE_SecInr(pDat) && DATE_MinInr(pDat) && DATE_HourInr(pDat))
                    {
                        DATE_DateInr(pDat);
                    }
                    break;
            }
        }

        /// <summary>
        /// Обнулить минуты и секунды в дате
        /// </summary>
        static public void DATE_ResetMinAndSecChrono(Chrono pDat)
        {
            pDat.ti_min = 0;
            pDat.ti_sec = 0;
        }

        /// <summary>
        /// Получить день, в котором надо формировать суточный или месячный отчет на день Day в месяце
        /// </summary>
        /// <param name="Mon">месяц</param>
        /// <param name="Year">год</param>
        /// <param name="report_day">день по настройкам</param>
        /// <returns></returns>
        static public byte DATE_GetReportDayForDate(byte Mon, byte Year, byte report_day)
        {

            // Clamps a configured report day to the month length, so report_day 31 gives 30 in
            // April and 28 or 29 in February.
            byte DaysInMon = DATE_DaysInMonth(Mon, Year);

            if (DaysInMon < report_day)
                return DaysInMon;

            return report_day;
        }

        /// <summary>
        /// Получить день месяца, в котором day_of_week является последним днем недели в месяце
        /// </summary>
        /// <returns></returns>
        static public byte DATE_GetLastDayOfWeekInMonth(Chrono chrono, byte day_of_week)
        {

            // Writes to the Chrono passed in: on return chrono.da_day holds the found day, not the
            // caller's original day.
            chrono.da_day = DATE_DaysInMonth(chrono.da_mon, chrono.da_year);

            // Seven days back from the month end always cover every weekday once, so the loop
            // returns for any day_of_week that day_of_week_c can produce (1..7).
            for (byte i = 0; i < 7; i++)
            {
                if (DATE_GetDayOfWeek(chrono) == day_of_week)
                    return chrono.da_day;

                else
                    chrono.da_day--;
            }

            return chrono.da_day;
        }

        /// <summary>
        /// Получить день недели по датер
        /// </summary>
        /// <param name="pChrono">Указатель на дату</param>
        /// <returns>День недели</returns>
        static public byte DATE_GetDayOfWeek(Chrono pChrono)
        {
            // all_days is ushort and sums 365 or 366 per year, so it wraps past 65535, after about
            // 179 years; byte years up to 255 go beyond that.
            ushort all_days = 0;



            //Сложить все дни по годам
            if (pChrono.da_year > 0)
            {
                for (ushort i = 0; i < pChrono.da_year; i++)
                {
                    if ((i % 4) == 0)
                        all_days += 366;
                    else
                        all_days += 365;
                }
            }

            //Сложить все дни по месяцам
            for (ushort i = 0; i < pChrono.da_mon; i++)
            {
                // Full months before the current one are added, then the current day itself, so 1
                // January of year 0 gives all_days 1.
                if (i == (pChrono.da_mon - 1))
                    all_days += pChrono.da_day;
                else
                {
                    all_days += days_in_month_c[i];

                    if ((i == 1) && ((pChrono.da_year % 4) == 0))
                        all_days++;
                }
            }

            // (all_days - 1) % 7 indexes day_of_week_c; day 1 of year 0 maps to 6, the table is
            // then 7, 1, 2, 3, 4, 5 for the following days.
            return day_of_week_c[((all_days - 1) % 7)];
        }

        /// <summary>
        /// Проверить корректность месяца, числа, года, часа, минуты, секунды по Chrono 
        /// </summary>
        /// <param name="pChrono"></param>
        /// <returns>true - не ошибка</returns>
        static public bool DATE_CheckDateTime(Chrono pChrono)
        {
            if (DATE_CheckDate(pChrono))
            {
                if (DATE_CheckTime(pChrono))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Проверить корректность числа, месяца, года  по Chrono
        /// </summary>
        /// <param name="pChrono"></param>
        /// <returns>true - не ошибка</returns>
        static public bool DATE_CheckDate(Chrono pChrono)
        {
            // The month is checked before the day, whose bound depends on it; years below 10 are
            // rejected.
            if ((pChrono.da_mon == 0) || (pChrono.da_mon > 12) || (pChrono.da_day == 0) ||
                (pChrono.da_day > DATE_DaysInMonth(pChrono.da_mon, pChrono.da_year)) || (pChrono.da_year < 10))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Проверить корректность часа, минуты, секунды по Chrono
        /// </summary>
        /// <param name="pChrono"></param>
        /// <returns>true - не ошибка</returns>
        static public bool DATE_CheckTime(Chrono pChrono)
        {
            if ((pChrono.ti_hour > 23) || (pChrono.ti_min > 59) || (pChrono.ti_sec > 59))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Приведение Chrono к ChronoArch
        /// </summary>
        static public void DATE_ChronoToChronoArch(Chrono pChrono, ChronoArch pChronoArch)
        {
            // ChronoArch gets date and hour only; minutes and seconds are dropped.
            pChronoArch.da_day = pChrono.da_day;
            pChronoArch.da_mon = pChrono.da_mon;
            pChronoArch.da_year = pChrono.da_year;
            pChronoArch.ti_hour = pChrono.ti_hour;
        }

        /// <summary>
        /// Привдение ChronoArch к Chrono
        /// </summary>
        static public void DATE_ChronoArchToChrono(ChronoArch pChronoArch, Chrono pChrono)
        {
            // Clear first so minutes and seconds, which ChronoArch lacks, come out as zero rather
            // than staying from an earlier value.
            pChrono.Clear();
            pChrono.da_day = pChronoArch.da_day;
            pChrono.da_mon = pChronoArch.da_mon;
            pChrono.da_year = pChronoArch.da_year;
            pChrono.ti_hour = pChronoArch.ti_hour;
        }
        /// <summary>
        ///  Браузинг на день по месяцу
        /// </summary>
        /// <param name="Direct">Направление</param>
        /// <param name="pDat">Указатель на дату/время</param>
        /// <param name="ReportDay">Отчетный день</param>
        static public void DATE_BrowseMonthReportDay(bool Direct, Chrono pDat, byte ReportDay)
        {
            // The month moves before the day is set, so the clamp uses the new month's length;
            // ReportDay 31 going forward into February gives 28 or 29.
            DATE_BrowseMonth(Direct, pDat);
            pDat.da_day = ReportDay;
            byte DaysInMon = DATE_DaysInMonth(pDat.da_mon, pDat.da_year);
            if (pDat.da_day > DaysInMon)
            {
                pDat.da_day = DaysInMon;
            }
        }

        /// <summary>
        /// Преобразует дату и время из CArchProp в Chrono
        /// </summary>
        /// <param name="dest">выходной Chrono</param>
        /// <param name="src">входной CArchProp</param>
        static public void DATE_CArchProp_to_Chrono(Chrono dest, CArchProp src)
        {
            dest.da_day = src.day;
            dest.da_mon = src.mon;
            dest.da_year = src.year;
            dest.ti_hour = src.hour;
            dest.ti_min = src.min;
            dest.ti_sec = src.sec;
        }

        /// <summary>
        /// Преобразует дату и время из Chrono в CArchProp 
        /// </summary>
        /// <param name="dest">выходной CArchProp</param>
        /// <param name="src">входной Chrono</param>
        static public void DATE_CArchProp_to_Chrono(CArchProp dest, Chrono src)
        {
            dest.day = src.da_day;
            dest.mon = src.da_mon;
            dest.year = src.da_year;
            dest.hour = src.ti_hour;
            dest.min = src.ti_min;
            dest.sec = src.ti_sec;
        }

        static public void DATE_DateTime_to_Chrono(Chrono dest, System.DateTime src)
        {
            dest.da_day = (byte)src.Day;
            dest.da_mon = (byte)src.Month;
            // Years are stored as an offset from 2000 in one byte; years before 2000 or after 2255
            // wrap in the unchecked cast.
            dest.da_year = (byte)(src.Year - 2000);
            dest.ti_hour = (byte)src.Hour;
            dest.ti_min = (byte)src.Minute;
            dest.ti_sec = (byte)src.Second;
        }
    }
}
