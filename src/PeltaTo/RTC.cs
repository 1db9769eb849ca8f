/*
 * Keeps the six raw date and time bytes exactly as stored and builds a DateTime only on request.
 * Invalid values therefore pass through a read and a write unchanged and fail only in ToDateTime.
 */
using System;
using CommonNamespace;

namespace PeltaTo
{
    /// <summary>
    /// Date and time as the device keeps them: six bytes day, month, year (from 2000), hour,
    /// minute, second, in the order of LanvoTia.Chrono.
    /// </summary>
    class RTC
    {
        public byte Day;
        public byte Month;
        public byte Year;
        public byte Hour;
        public byte Min;
        public byte Sec;

        public RTC()
        {
            Clear();
        }

        /// <summary>
        /// Each field is a single byte, so this layout needs no byte-order handling.
        /// </summary>
        public int Size { get { return 6; } }

        public void Clear()
        {
            Day = 0;
            Month = 0;
            Year = 0;
            Hour = 0;
            Min = 0;
            Sec = 0;
        }

        public int FromBuffer(byte[] buffer, int offset, ILogger logger)
        {
            int idx = 0;
            try
            {
                Day = buffer[offset + idx++];
                Month = buffer[offset + idx++];
                Year = buffer[offset + idx++];
                Hour = buffer[offset + idx++];
                Min = buffer[offset + idx++];
                Sec = buffer[offset + idx++];
            }
            catch (Exception ex)
            {
                logger.AddMessage(ClassError.exception_error, 0, ex.Message);
            }
            return idx;
        }

        /// <summary>
        /// Writes the fields in the same order that FromBuffer reads them. Unlike the float blocks,
        /// it does not compare its count with Size.
        /// </summary>
        public int ToBuffer(byte[] buffer, int offset, ILogger logger)
        {
            int idx = 0;
            try
            {
                buffer[offset + idx++] = Day;
                buffer[offset + idx++] = Month;
                buffer[offset + idx++] = Year;
                buffer[offset + idx++] = Hour;
                buffer[offset + idx++] = Min;
                buffer[offset + idx++] = Sec;
            }
            catch (Exception ex)
            {
                logger.AddMessage(ClassError.exception_error, 0, ex.Message);
            }
            return idx;
        }

        /// <summary>
        /// An invalid date throws.
        /// </summary>
        public DateTime ToDateTime()
        {
            // The Year byte is an offset from 2000, so years run from 2000 to 2255. After Clear,
            // Month and Day are 0, so this call throws.
            return new DateTime(Year + 2000, Month, Day, Hour, Min, Sec);
        }
    }
}
