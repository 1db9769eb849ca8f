/*
 * Keeps five 16-bit settings and moves them to and from a byte buffer in one fixed field order,
 * ten bytes in all. FromBuffer and ToBuffer each return the number of bytes they covered. A length
 * mismatch or an exception is logged through the given logger instead of being thrown.
 */
using System;
using System.Runtime.InteropServices;
using CommonNamespace;

namespace PeltaTo
{
	/// <summary>
	/// Общие настройки
	/// </summary>
	internal class CommonTunes
	{
		/// <summary>
		/// Indexed by tBaudRates: COM_9600 is 0 for "9600", COM_19200 is 1 for "19200", and
		/// SIZE_BAUDRATE, 2, is the entry count.
		/// </summary>
		public static string[] StrBaudRates = {"9600", "19200"};

		public enum tBaudRates
		{
			COM_9600 = 0,
			COM_19200,
			SIZE_BAUDRATE
		}

		public ushort _netAddr = 0;
		public ushort _reportHour = 0;
		public ushort _reportDay = 0;
		public ushort _piterflow = 0;
		public ushort _baudrate = 0;

		public CommonTunes()
		{
			Clear();
		}

        /// <summary>
        /// Five ushort fields at 2 bytes each.
        /// </summary>
        public int Size
        {
            get
            {
                return 10;
            }
        }
        public void Clear()
		{
			_netAddr = 0;
			_reportHour = 0;
			_reportDay = 0;
			_piterflow = 0;
			_baudrate = 0;
		}
		
        /// <summary>
        /// Reads the fields in declaration order at offset+offs, with offs growing by 2 each time;
        /// with offset 4, _baudrate comes from bytes 12 and 13. A short buffer throws, fields
        /// already read keep their new values, and the partial count is returned.
        /// </summary>
        public int FromBuffer(byte[] buffer, int offset, ILogger logger)
		{
			int offs = 0;
			try
			{
				_netAddr = BitConverter.ToUInt16(buffer, offset+offs);
				offs += Marshal.SizeOf(_netAddr);

				_reportHour = BitConverter.ToUInt16(buffer, offset+offs);
				offs += Marshal.SizeOf(_reportHour);

				_reportDay = BitConverter.ToUInt16(buffer, offset+offs);
				offs += Marshal.SizeOf(_reportDay);

				_piterflow = BitConverter.ToUInt16(buffer, offset+offs);
				offs += Marshal.SizeOf(_piterflow);

				_baudrate = BitConverter.ToUInt16(buffer, offset+offs);
				offs += Marshal.SizeOf(_baudrate);

				if (offs != Size)
					logger.AddMessage(ClassError.exception_error, 0, this.GetType().ToString()+" unexpected length");
			}
			catch (Exception e)
			{
				logger.AddMessage(ClassError.exception_error, 0, e.Message);
			}
			return offs;
		}
		
        public int ToBuffer(byte[] buffer, int offset, ILogger logger)
		{
			int offs = 0;
			try
			{
				Common.UInt16ToBuffer(_netAddr, buffer, offset+offs, ref offs);
				Common.UInt16ToBuffer(_reportHour, buffer, offset+offs, ref offs);
				Common.UInt16ToBuffer(_reportDay, buffer, offset+offs, ref offs);
				Common.UInt16ToBuffer(_piterflow, buffer, offset+offs, ref offs);
				Common.UInt16ToBuffer(_baudrate, buffer, offset+offs, ref offs);

				if (offs != Size)
					logger.AddMessage(ClassError.exception_error, 0, this.GetType().ToString()+" unexpected length");
			}
			catch (Exception e)
			{
				logger.AddMessage(ClassError.exception_error, 0, e.Message);
			}
			return offs;
		}

		public void CopyFrom(CommonTunes src)
		{
			_netAddr = src._netAddr;
			_reportHour = src._reportHour;
			_reportDay = src._reportDay;
			_piterflow = src._piterflow;
			_baudrate = src._baudrate;
		}
	}
}
