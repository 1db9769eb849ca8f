/*
 * Identifies one data item of a device by a category (_type) plus two integers, _subtype and
 * _number. The nested enums number the items within each category starting from 0, and every enum
 * ends with a Size member equal to its count.
 */
using System;

namespace PeltaTo
{
    public class Device_ADI_ItemData
    {
        public enum Type
        {
			Connection		= 0,
			Common			= 1,
			Current			= 2,
			Tunes			= 3,
			ArchSyncHour	= 4,
			ArchSyncDaily	= 5,
			ArchSyncMonth	= 6,
			ArchAsyncEvents	= 7,
			/// <summary>
			/// Size follows the last category, so it equals 8, the number of categories; Common's
			/// Size is 7, Current's 12, Tunes' 9, ArchSync's 21 and ArchAsyncEvents' 1.
			/// </summary>
			Size
        }
        public int _subtype;
        public int _number;	
        public Type _type;

		public enum Common
		{
			Name = 0,
			Serial = 1,
			HardwareVersion = 2,
			SoftwareVersion = 3,
			CrcPoMean = 4,
			CrcTunes = 5,
			CrcKalibr = 6,
			Size
		}
		public enum Current
		{
			Date = 0,
			Discharge_LIN = 1,
			VPlus_LIN = 2,
			VMinus_LIN = 3,
			V = 4,
			P=5,
			IOut=6,
			Errors = 7,
			RTCCorrection=8,
			Narabotka=9,
			NoPower=10,
			PCSerial=11,
			Size
		}
		public enum Tunes
		{
			NetNum = 0,
			ReportHour = 1,
			ReportDay = 2,
			Piterflow=3,
			BaudRate=4,
			Weight=5,
			Pmax = 6,
			IOutGmin=7,
			IOutGmax = 8,
			Size
		}
		public enum ArchSync
		{
			Date = 0,
			Pmid = 1,
			Pmin = 2,
			Pmax = 3,
			Gmin_LIN = 4,
			Gmax_LIN = 5,
			dVPlus = 6,
			dVMinus = 7,
			VPlus = 8,
			VMinus = 9,
			Weight = 10,
			dV = 11,
			V = 12,
			Errors = 13,
			CRCKalibr = 14,
			CRCTunes = 15,
			dNarabotka = 16,
			Narabotka = 17,
			dNoPower = 18,
			NoPower = 19,
			PCSerial = 20,
			Size
		}
		public enum ArchAsyncEvents
		{
			Record = 0,
			Size
		}
    }
}
