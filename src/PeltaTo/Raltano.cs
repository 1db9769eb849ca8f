/*
 * Holds two blocks of device data, a table of calibration floats and a record of current readings.
 * Each block can read itself from a byte buffer at a given offset and write itself back, always in
 * its fixed field order. FromBuffer and ToBuffer walk the fields in the same order, add up the
 * bytes used and return that count, so a caller can place blocks back to back by adding the result
 * to its offset. Both compare the count with Size and log any mismatch. Exceptions are logged
 * rather than thrown, leaving any fields read before the failure changed.
 */
using System;
using System.Runtime.InteropServices;
using System.IO.Ports;
using CommonNamespace;

namespace PeltaTo
{
	//
	//
	// Amperemeter
	//
	//

	class Kalibr
	{
		/// <summary>
		/// The m_*inp* arrays hold two values each and the m_*out* arrays one each; these lengths
		/// fix Size and the serialized layout.
		/// </summary>
		public float[] m_adcinpmin = new float[2];
		public float[] m_adcinpmax = new float[2];
		public float[] m_iinpmin = new float[2];
		public float[] m_iinpmax = new float[2];
		public float[] m_adcoutmin = new float[1];
		public float[] m_adcoutmax = new float[1];
		public float[] m_ioutmin = new float[1];
		public float[] m_ioutmax = new float[1];

		public Kalibr()
		{
			// All values start at zero, so a fresh object serializes as all-zero floats.
			Clear();
		}
		// очистка данных
		public void Clear()
		{
			for (int i = 0; i < m_adcinpmin.Length; i ++) m_adcinpmin[i] = 0;
			for (int i = 0; i < m_adcinpmax.Length; i ++) m_adcinpmax[i] = 0;
			for (int i = 0; i < m_iinpmin.Length; i ++) m_iinpmin[i] = 0;
			for (int i = 0; i < m_iinpmax.Length; i ++) m_iinpmax[i] = 0;
			for (int i = 0; i < m_adcoutmin.Length; i ++) m_adcoutmin[i] = 0;
			for (int i = 0; i < m_adcoutmax.Length; i ++) m_adcoutmax[i] = 0;
			for (int i = 0; i < m_ioutmin.Length; i ++) m_ioutmin[i] = 0;
			for (int i = 0; i < m_ioutmax.Length; i ++) m_ioutmax[i] = 0;
		}
		// размер данных в буфере
		public int Size
		{
			get 
			{
				// Twelve floats of 4 bytes each, (2+2+2+2+1+1+1+1) × 4 = 48. Element [0] is read
				// for its size, so every array needs at least one element.
				return 
					m_adcinpmin.Length*Marshal.SizeOf(m_adcinpmin[0]) + 
					m_adcinpmax.Length*Marshal.SizeOf(m_adcinpmax[0]) + 
					m_iinpmin.Length*Marshal.SizeOf(m_iinpmin[0]) + 
					m_iinpmax.Length*Marshal.SizeOf(m_iinpmax[0]) + 
					m_adcoutmin.Length*Marshal.SizeOf(m_adcoutmin[0]) + 
					m_adcoutmax.Length*Marshal.SizeOf(m_adcoutmax[0]) + 
					m_ioutmin.Length*Marshal.SizeOf(m_ioutmin[0]) + 
					m_ioutmax.Length*Marshal.SizeOf(m_ioutmax[0]);
			}
		}

		// taken from buffer
		public int FromBuffer(byte[] buffer, int offset, ILogger logger)
		{
			// Reads floats in declaration order at offset+res using BitConverter, in the machine's
			// byte order. The buffer needs 48 bytes from offset; if it is shorter, BitConverter
			// throws, the exception is logged and the byte count reached so far is returned.
			// logger must not be null.
			int i;
			int res = 0;
			try
			{
				for (i = 0; i < m_adcinpmin.Length; i ++)
				{
					m_adcinpmin[i] = BitConverter.ToSingle(buffer, offset+res);
					res += Marshal.SizeOf(m_adcinpmin[i]);
				}
				for (i = 0; i < m_adcinpmax.Length; i ++)
				{
					m_adcinpmax[i] = BitConverter.ToSingle(buffer, offset+res);
					res += Marshal.SizeOf(m_adcinpmax[i]);
				}
				for (i = 0; i < m_iinpmin.Length; i ++)
				{
					m_iinpmin[i] = BitConverter.ToSingle(buffer, offset+res);
					res += Marshal.SizeOf(m_iinpmin[i]);
				}
				for (i = 0; i < m_iinpmax.Length; i ++)
				{
					m_iinpmax[i] = BitConverter.ToSingle(buffer, offset+res);
					res += Marshal.SizeOf(m_iinpmax[i]);
				}
				for (i = 0; i < m_adcoutmin.Length; i ++)
				{
					m_adcoutmin[i] = BitConverter.ToSingle(buffer, offset+res);
					res += Marshal.SizeOf(m_adcoutmin[i]);
				}
				for (i = 0; i < m_adcoutmax.Length; i ++)
				{
					m_adcoutmax[i] = BitConverter.ToSingle(buffer, offset+res);
					res += Marshal.SizeOf(m_adcoutmax[i]);
				}
				for (i = 0; i < m_ioutmin.Length; i ++)
				{
					m_ioutmin[i] = BitConverter.ToSingle(buffer, offset+res);
					res += Marshal.SizeOf(m_ioutmin[i]);
				}
				for (i = 0; i < m_ioutmax.Length; i ++)
				{
					m_ioutmax[i] = BitConverter.ToSingle(buffer, offset+res);
					res += Marshal.SizeOf(m_ioutmax[i]);
				}
				if (res != this.Size)
				{
					logger.AddMessage(ClassError.exception_error, 0, this.GetType().ToString() + " unexpected length");
				}
			}
			catch(Exception e)
			{
				logger.AddMessage(ClassError.exception_error, 0, e.Message);
			}
			return res;
		}


		// put to buffer
		public int ToBuffer(byte[] buffer, int offset, ILogger logger)
		{
			// Writes in the same order FromBuffer reads. Each Common.FloatToBuffer call gets the
			// absolute position offset+res and res by reference, and the final check expects res
			// to have grown by the bytes written.
			int i;
			int res = 0;
			try
			{
				for (i = 0; i < m_adcinpmin.Length; i ++)
				{
					Common.FloatToBuffer(m_adcinpmin[i], buffer, offset+res, ref res);
				}
				for (i = 0; i < m_adcinpmax.Length; i ++)
				{
					Common.FloatToBuffer(m_adcinpmax[i], buffer, offset+res, ref res);
				}
				for (i = 0; i < m_iinpmin.Length; i ++)
				{
					Common.FloatToBuffer(m_iinpmin[i], buffer, offset+res, ref res);
				}
				for (i = 0; i < m_iinpmax.Length; i ++)
				{
					Common.FloatToBuffer(m_iinpmax[i], buffer, offset+res, ref res);
				}
				for (i = 0; i < m_adcoutmin.Length; i ++)
				{
					Common.FloatToBuffer(m_adcoutmin[i], buffer, offset+res, ref res);
				}
				for (i = 0; i < m_adcoutmax.Length; i ++)
				{
					Common.FloatToBuffer(m_adcoutmax[i], buffer, offset+res, ref res);
				}
				for (i = 0; i < m_ioutmin.Length; i ++)
				{
					Common.FloatToBuffer(m_ioutmin[i], buffer, offset+res, ref res);
				}
				for (i = 0; i < m_ioutmax.Length; i ++)
				{
					Common.FloatToBuffer(m_ioutmax[i], buffer, offset+res, ref res);
				}
				if (res != this.Size)
				{
					logger.AddMessage(ClassError.exception_error, 0, this.GetType().ToString() + " unexpected length");
				}
			}
			catch(Exception e)
			{
				logger.AddMessage(ClassError.exception_error, 0, e.Message);
			}
			return res;
		}
		// 
		// Clone
		public void CopyFrom(Kalibr src)
		{
			// Copies element by element into this object's own arrays, so no arrays are shared
			// afterwards; src needs at least as many elements in each array.
			int i;
			for (i = 0; i < m_adcinpmin.Length; i ++) 
				m_adcinpmin[i] = src.m_adcinpmin[i];
			for (i = 0; i < m_adcinpmax.Length; i ++) 
				m_adcinpmax[i] = src.m_adcinpmax[i];
			for (i = 0; i < m_iinpmin.Length; i ++) 
				m_iinpmin[i] = src.m_iinpmin[i];
			for (i = 0; i < m_iinpmax.Length; i ++) 
				m_iinpmax[i] = src.m_iinpmax[i];
			for (i = 0; i < m_adcoutmin.Length; i ++) 
				m_adcoutmin[i] = src.m_adcoutmin[i];
			for (i = 0; i < m_adcoutmax.Length; i ++) 
				m_adcoutmax[i] = src.m_adcoutmax[i];
			for (i = 0; i < m_ioutmin.Length; i ++) 
				m_ioutmin[i] = src.m_ioutmin[i];
			for (i = 0; i < m_ioutmax.Length; i ++) 
				m_ioutmax[i] = src.m_ioutmax[i];
		}
	}

	class Current
	{
		// достоверно известные ошибки
		public enum tHRDErr
		{
			/// <summary>
			/// size_hrderr equals 13, the number of codes listed before it.
			/// </summary>
			kalibr_enable_hrderr,
			access_enable_hrderr,
			adc_hrderr,
			flash_hrderr,
			p1min_hrderr,
			p1max_hrderr,
			p2min_hrderr,
			p2max_hrderr,
			nolin_hrderr,
			change_tunes_hrderr,
			no_pwr_hrderr,
			key_hrderr,
			calibr_hrderr,
			size_hrderr
		}


		// local vars
		public RTC		_chrono;			// наше время (в контроллере =0)
		public float    _dischargelin;		// текущая входн. ёмкость в Ач (линейная)
		public double   _vintegralpluslin;			// значение интегратора по напряжению для линейной в вольт-секундах
		public double   _vintegralminuslin;
		/// <summary>
		/// _vintegral and _pressure get two elements each in the constructor; Clear and both
		/// serializers loop over their Length.
		/// </summary>
		public double[]   _vintegral;			// значение интегратора по напряжению в вольт-секундах
		public float[]    _pressure;			// величина давления в барах
		public byte     _dins;				// маска входных дискретных сигналов
		public byte     _dout;				// маска выходных дискретных сигналов
		public float    _iout;				// выходной ток в амперах
		public uint     _errors;				// ошибки
		public uint     _timecorr;			// время подкорректировки в секундах (за какое время)
		public uint		_narabotka;			// наработка
		public uint		_nopower;			// отключения питания
		public uint		_pcserial;			// серийный номер

		public Current()
		{
			// The arrays and _chrono are created before Clear runs, because Clear writes into all
			// of them.
			_chrono = new RTC();
			_vintegral = new double[2];
			_pressure = new float[2];
			Clear();
		}

		// очистка данных
		public void Clear()
		{
			_chrono.Clear();
			_dischargelin = 0;
			for (int i = 0; i < _vintegral.Length; i ++) _vintegral[i] = 0;
			for (int i = 0; i < _pressure.Length; i ++) _pressure[i] = 0;
			_dins = 0;
			_dout = 0;
			_iout = 0;
			_errors = 0;
			_timecorr = 0;
			_vintegralpluslin = 0;
			_vintegralminuslin = 0;
			_narabotka = 0;
			_nopower = 0;
			_pcserial = 0;
		}

		// размер данных в буфере
		public int Size { get { return 76; } }
		
		// ***************************************************************************************************************

		// taken from buffer
		public int FromBuffer(byte[] buffer, int offset, ILogger logger)
		{
			// Fields after _chrono take 70 bytes (4 + 8 + 8 + 2×8 + 2×4 + 1 + 1 + 4 + 5×4). The
			// fixed Size of 76 therefore matches only when _chrono uses 6 bytes; otherwise the
			// unexpected-length message is logged.
			int i;
			int res = 0;
			try
			{
				// _chrono comes first, and the length it returns advances res before the remaining
				// fields are read.
				res += _chrono.FromBuffer(buffer, offset+res, logger);
				//
				_dischargelin = BitConverter.ToSingle(buffer, offset+res);
				res += Marshal.SizeOf(_dischargelin);
				_vintegralpluslin = BitConverter.ToDouble(buffer, offset+res);
				res += Marshal.SizeOf(_vintegralpluslin);
				_vintegralminuslin = BitConverter.ToDouble(buffer, offset+res);
				res += Marshal.SizeOf(_vintegralminuslin);
				for (i = 0; i < _vintegral.Length; i ++)
				{
					_vintegral[i] = BitConverter.ToDouble(buffer, offset+res);
					res += Marshal.SizeOf(_vintegral[i]);
				}
				for (i = 0; i < _pressure.Length; i ++)
				{
					_pressure[i] = BitConverter.ToSingle(buffer, offset+res);
					res += Marshal.SizeOf(_pressure[i]);
				}
				// The two masks are single bytes copied directly, each advancing res by 1.
				_dins = buffer[offset+res];
				res ++;
				_dout = buffer[offset+res];
				res ++;
				_iout = BitConverter.ToSingle(buffer, offset+res);
				res += Marshal.SizeOf(_iout);
				_errors = BitConverter.ToUInt32(buffer, offset+res);
				res += Marshal.SizeOf(_errors);
				_timecorr = BitConverter.ToUInt32(buffer, offset+res);
				res += Marshal.SizeOf(_timecorr);
				_narabotka = BitConverter.ToUInt32(buffer, offset+res);
				res += Marshal.SizeOf(_narabotka);
				_nopower = BitConverter.ToUInt32(buffer, offset+res);
				res += Marshal.SizeOf(_nopower);
				_pcserial = BitConverter.ToUInt32(buffer, offset+res);
				res += Marshal.SizeOf(_pcserial);
				if (res != this.Size)
				{
					logger.AddMessage(ClassError.exception_error, 0, this.GetType().ToString() + " unexpected length");
				}
			}
			catch(Exception e)
			{
				logger.AddMessage(ClassError.exception_error, 0, e.Message);
			}
			return res;
		}

		// put to buffer
		public int ToBuffer(byte[] buffer, int offset, ILogger logger)
		{
			int i;
			int res = 0;
			try
			{
				// The field order mirrors FromBuffer exactly, so any change to one must be made in
				// the other or round trips will shift every later field.
				res += _chrono.ToBuffer(buffer, offset+res, logger);
				//
				Common.FloatToBuffer(_dischargelin, buffer, offset+res, ref res);
				Common.DoubleToBuffer(_vintegralpluslin, buffer, offset+res, ref res);
				Common.DoubleToBuffer(_vintegralminuslin, buffer, offset+res, ref res);
				for (i = 0; i < _vintegral.Length; i ++)
				{
					Common.DoubleToBuffer(_vintegral[i], buffer, offset+res, ref res);
				}
				for (i = 0; i < _pressure.Length; i ++)
				{
					Common.FloatToBuffer(_pressure[i], buffer, offset+res, ref res);
				}
				buffer[offset+res] = _dins;
				res ++;
				buffer[offset+res] = _dout;
				res ++;
				Common.FloatToBuffer(_iout, buffer, offset+res, ref res);
				Common.UInt32ToBuffer(_errors, buffer, offset+res, ref res);
				Common.UInt32ToBuffer(_timecorr, buffer, offset+res, ref res);
				Common.UInt32ToBuffer(_narabotka, buffer, offset+res, ref res);
				Common.UInt32ToBuffer(_nopower, buffer, offset+res, ref res);
				Common.UInt32ToBuffer(_pcserial, buffer, offset+res, ref res);
				if (res != this.Size)
				{
					logger.AddMessage(ClassError.exception_error, 0, this.GetType().ToString() + " unexpected length");
				}
			}
			catch (Exception e)
			{
				logger.AddMessage(ClassError.exception_error, 0, e.Message);
			}
			return res;
		}
	}
}
