/*
 * Decodes archive records from a device byte buffer and keeps them in a bounded in-memory cache.
 * ArchiveCashRecord.GetFromBuffer walks one record field by field in a fixed order, reading each
 * value in BitConverter's host byte order. ArchiveCash stores at most 2880 such records and evicts
 * the earliest-inserted one once full. It sorts by record counter only when something has been
 * added or cleared since the last sort. A separate flag reports whether any record was added since
 * the caller last cleared it.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using CommonNamespace;

namespace PeltaTo
{
	internal class ArchiveCashRecord
	{
		public ulong	_RecordCounter; // Счетчик записей (сквозной)
		public float[]	_P;			// Ток потребления каналов (МкА)
		public float[]	_Pmin;		// Минимальный ток потребления каналов (МкА)
		public float[]	_Pmax;		// Максимальный ток потребления каналов (МкА)
		public float	_GLINmin;
		public float	_GLINmax;
		public float	_dVPlusLIN;
		public float	_dVMinusLIN;
		public double	_VPlusLIN;	// В(расчетное) РАСТ ЛИН
		public double	_VMinusLIN;	// В(расчетное) ДЕФ ЛИН
		public float[]	_K;			// Крутизна (КB)
		public float[]	_dV;		// Порог В(изм.)
		public double[] _V;			// В(расчетное)
		public byte		_dins;		// дискретные входы
		public byte		_dout;		// дискретные выходы
		public uint		_errors;	// ошибки
		public UInt16	_crccalibr;	// crc калибровочных
		public UInt16	_crctunes;	// crc настроечных
		public UInt32	_dNarabotka; // дельта наработки в сек
		public UInt32	_Narabotka; // наработка в часах
		public UInt32	_dNoPower; // дельта времени без напряжения в сек
		public UInt32	_NoPower; // время без напряжения в часах
		public UInt32	_pcSerial; // серный номер ПК ИКАРУС
		/// <summary>
		/// The constructor clears the timestamp, so a record that never reaches GetFromBuffer keeps
		/// a cleared time.
		/// </summary>
		public RTC		_chrono = new RTC();	// Дата и время записи
		public ArchiveCashRecord()
		{
			_P		= new float[2];
			_Pmin	= new float[2];
			_Pmax	= new float[2];
			//---------------------
			_K	= new float[2];
			_dV	= new float[2];
			_V	= new double[2];
			//---------------------
			_chrono.Clear();
		}
		/// <summary>
		/// Decodes one record that starts at offset and returns the number of bytes consumed, so
		/// the caller can step to the next record. Past the timestamp the layout is fixed: 8 bytes
		/// for the counter, then 118 bytes (6 floats, 2 doubles, 4 floats, 2 doubles, two bytes, a
		/// uint, two ushorts and five uints). The total is therefore 126 bytes plus the length the
		/// RTC reports.
		/// </summary>
		public virtual int GetFromBuffer(Byte [] buffer, int offset, ILogger logger)
		{
			int i;
			int getLen = 0;

			try
			{
				_RecordCounter	= BitConverter.ToUInt64(buffer, offset + getLen);
				// The stored counter is one more than the raw value read from the buffer.
				_RecordCounter++;
				getLen			+= Marshal.SizeOf(_RecordCounter);
				// The timestamp length comes from RTC.FromBuffer rather than a constant, so every
				// later offset depends on it.
				getLen			+= _chrono.FromBuffer(buffer, offset + getLen, logger);
				for(i = 0; i < _P.Length; i++)
				{
					_P[i]	= BitConverter.ToSingle(buffer, offset + getLen);
					getLen	+= Marshal.SizeOf(_P[i]);
				}
				for(i = 0; i < _Pmin.Length; i++)
				{
					_Pmin[i] = BitConverter.ToSingle(buffer, offset + getLen);
					getLen	+= Marshal.SizeOf(_Pmin[i]);
				}
				for(i = 0; i < _Pmax.Length; i++)
				{
					_Pmax[i] = BitConverter.ToSingle(buffer, offset + getLen);
					getLen	+= Marshal.SizeOf(_Pmax[i]);
				}
				_GLINmin = BitConverter.ToSingle(buffer, offset + getLen);
				getLen += Marshal.SizeOf(_GLINmin);
				_GLINmax = BitConverter.ToSingle(buffer, offset + getLen);
				getLen += Marshal.SizeOf(_GLINmax);
				_dVPlusLIN = BitConverter.ToSingle(buffer, offset + getLen);
				getLen += Marshal.SizeOf(_dVPlusLIN);
				_dVMinusLIN = BitConverter.ToSingle(buffer, offset + getLen);
				getLen += Marshal.SizeOf(_dVMinusLIN);
				_VPlusLIN = BitConverter.ToDouble(buffer, offset + getLen);
				getLen += Marshal.SizeOf(_VPlusLIN);
				_VMinusLIN = BitConverter.ToDouble(buffer, offset + getLen);
				getLen += Marshal.SizeOf(_VMinusLIN);
				for(i = 0; i < _K.Length; i++)
				{
					_K[i]	= BitConverter.ToSingle(buffer, offset + getLen);
					getLen	+= Marshal.SizeOf(_K[i]);
				}
				for(i = 0; i < _dV.Length; i++)
				{
					_dV[i] = BitConverter.ToSingle(buffer, offset + getLen);
					getLen	+= Marshal.SizeOf(_dV[i]);
				}
				for(i = 0; i < _V.Length; i++)
				{
					_V[i]	= BitConverter.ToDouble(buffer, offset + getLen);
					getLen	+= Marshal.SizeOf(_V[i]);
				}
				// The discrete input and output fields are single raw bytes, each advancing getLen
				// by 1.
				_dins		= buffer[offset + getLen];
				getLen		+= Marshal.SizeOf(_dins);
				_dout		= buffer[offset + getLen];
				getLen		+= Marshal.SizeOf(_dout);
				_errors		= BitConverter.ToUInt32(buffer, offset + getLen);
				getLen		+= Marshal.SizeOf(_errors);
				_crccalibr	= BitConverter.ToUInt16(buffer, offset + getLen);
				getLen		+= Marshal.SizeOf(_crccalibr);
				_crctunes	= BitConverter.ToUInt16(buffer, offset + getLen);
				getLen		+= Marshal.SizeOf(_crctunes);
				_dNarabotka = BitConverter.ToUInt32(buffer, offset + getLen);
				getLen		+= Marshal.SizeOf(_dNarabotka);
				_Narabotka = BitConverter.ToUInt32(buffer, offset + getLen);
				getLen		+= Marshal.SizeOf(_Narabotka);
				_dNoPower = BitConverter.ToUInt32(buffer, offset + getLen);
				getLen += Marshal.SizeOf(_dNoPower);
				_NoPower = BitConverter.ToUInt32(buffer, offset + getLen);
				getLen += Marshal.SizeOf(_NoPower);
				_pcSerial = BitConverter.ToUInt32(buffer, offset + getLen);
				getLen += Marshal.SizeOf(_pcSerial);

			}
			catch (Exception ex)
			{
				// If the buffer is too short, the exception is logged and not rethrown. Fields
				// past the failure point keep their earlier values.
				logger.AddMessage(ClassError.exception_error, 0, ex.Message);
			}
			// After a failure this is the count of bytes decoded before it, not the full record
			// length.
			return getLen;
		}
	};

	/// <summary>
	/// The cache is a plain ArrayList, and every element is cast to ArchiveCashRecord on read.
	/// </summary>
	internal class ArchiveCash
	{
		/// <summary>
		/// At 2880 records, each Add evicts one entry so the count never exceeds this.
		/// </summary>
		private const int _maxreccnt = 2880;
		private	bool _add;
		private ArrayList _records = new ArrayList();
		private bool _sort = true;

		public void Add(ArchiveCashRecord rec)
		{
			// Removes index 0, which is the earliest inserted record or, after Sort, the one with
			// the lowest counter.
			if(_records.Count >= _maxreccnt)
				_records.RemoveAt(0);
			//---------------------
			_records.Add(rec);
			// Marks the list as needing a sort, because new records are appended in arrival order.
			_sort = true;
			//---------------------
			_add  = true;
		}
		/// <summary>
		/// Does an O(n²) exchange sort into ascending _RecordCounter order, and only when _sort is
		/// set. Records with equal counters are compared but never swapped.
		/// </summary>
		public void Sort()
		{
			if(_sort)
			{
				for(int i = 0; i < _records.Count; i++)
				{
					for(int j = i + 1; j < _records.Count; j++)
					{
						if(((ArchiveCashRecord)_records[j])._RecordCounter <
							((ArchiveCashRecord)_records[i])._RecordCounter)
						{
							object temp = _records[i];
							//--------------------
							_records[i] = _records[j];
							_records[j] = temp;
						}
					}
				}
			}
			// Cleared whether or not a sort ran, so repeated calls do nothing until the next Add
			// or Clear.
			_sort = false;
		}
		/// <summary>
		/// Scans for the highest _RecordCounter independently of sort order. A tie goes to the
		/// earlier index, and if no counter exceeds 0, index 0 is returned.
		/// </summary>
		public ArchiveCashRecord GetLast()
		{
			if(_records.Count > 0)
			{
				int idx = 0;
				ulong max = 0;
				for(int i = 0 ; i < _records.Count; i++)
				{
					ArchiveCashRecord r = (ArchiveCashRecord)_records[i];
					if(r._RecordCounter > max)
					{
						idx = i;
						max = r._RecordCounter;
					}
				}
				return (ArchiveCashRecord)_records[idx];
			}
			return null;
		}
		public void Clear()
		{
			_records.Clear();
			// Clear leaves the _add flag as it was, so IsAdd can still report true after the list
			// is emptied.
			_sort = true;
		}
		public bool IsAdd()
		{
			return _add;
		}
		public void ClearAdd()
		{
			_add = false;
		}
		public int GetCount()
		{
			return _records.Count;
		}
		/// <summary>
		/// Returns null when i is at or past the current count.
		/// </summary>
		public ArchiveCashRecord GetAt(int i)
		{
			if(i < _records.Count)
				return (ArchiveCashRecord)_records[i];
			else
				return null;
		}
	}
}
