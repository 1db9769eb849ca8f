using System;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using Device_PC_Internal;
using Device_TV7_Internal;
using CommonNamespace;

namespace LanvoTia
{
	/// <summary>
	/// Класс реализует необходимый функционал низкоуровневой работы
	/// с последовательными портами.
	/// </summary>
	/// 

	// библиотека для обращения к uarts

	internal class CommPortClass
	{
		// public 
		#region Object Creation

		/// <summary>
		/// Constructor of the class.  Set various private member variables to
		/// passed default values.
		/// </summary>
		internal CommPortClass()
		{
			_strLastError	= "";
			_name			= "";
			// -1 marks baud rate and data bits as unset until OpenPort is called.
			_baudRate		= -1;
			_dataBits		= -1;
			_parity			= Parity.None;
			_stopbits		= StopBits.One;
			_handshake		= Handshake.None;
			_logger			= null;

			// Создаем объект - порт
			_handle = new SerialPort();
		}

		/// <summary>
		/// Destructor of the class to ensure that the port and associated
		/// resources are released properly upon destruction.
		/// </summary>
		~CommPortClass()
		{
			if (_handle != null)
				if (_handle.IsOpen)
					this.ClosePort();
		}
		#endregion


		#region Additional interfaces.Low-level access.
		internal  void GetUnsafeHandle()
		{
			try
			{
				object fs = _handle.BaseStream;
				Type t = fs.GetType();
				// The native handle is taken from a private field of the port's stream by
				// reflection; if that field is absent the handle stays null and the kernel32 calls
				// below receive null.
				_unsafehandle = (SafeFileHandle)t.GetField("_handle", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).GetValue(fs);
			}
			catch(Exception)
			{
				_unsafehandle = null;
			}
		}

		internal void SetTimeouts(int ReadIntervalTimeout, 
			                      int ReadTotalTimeoutMultiplier,
                                  int ReadTotalTimeoutConstant,
                                  int WriteTotalTimeoutMultiplier,
                                  int WriteTotalTimeoutConstant)
		{
			try
			{
				COMMTIMEOUTS ct;
				ct.ReadIntervalTimeout			= ReadIntervalTimeout;				
				ct.ReadTotalTimeoutMultiplier	= ReadTotalTimeoutMultiplier;
				ct.ReadTotalTimeoutConstant		= ReadTotalTimeoutConstant;
				ct.WriteTotalTimeoutMultiplier	= WriteTotalTimeoutMultiplier;
				ct.WriteTotalTimeoutConstant	= WriteTotalTimeoutConstant;

				CommPortClass.SetCommTimeouts(_unsafehandle, ref ct);
			}
			catch (Exception exc)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), exc.Message);
				_strLastError = exc.Message;
			}
		}

		[StructLayout(LayoutKind.Sequential)]
			internal struct COMMTIMEOUTS
		{
			internal int ReadIntervalTimeout;
			internal int ReadTotalTimeoutMultiplier;
			internal int ReadTotalTimeoutConstant;
			
			internal int WriteTotalTimeoutMultiplier;
			internal int WriteTotalTimeoutConstant;
		}

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool GetCommTimeouts(SafeFileHandle hFile, out COMMTIMEOUTS lpCommTimeouts);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool SetCommTimeouts(SafeFileHandle hFile, [In] ref COMMTIMEOUTS lpCommTimeouts);

		internal void SetLine(uint line)
		{					
			bool fRes = false;
			
			// At most two attempts: an aborted operation clears the port error once and retries,
			// and any other failure is logged.
			for (int i=0; i<2; i++)
			{
				fRes = CommPortClass.EscapeCommFunction(_unsafehandle, line);
				if (fRes)
					break;
				
				int lastError = Marshal.GetLastWin32Error();
				
				// A failure with no Win32 error code set is treated as nothing to retry.
				if (lastError == 0)
					break;
		
                if ((lastError == ERROR_OPERATION_ABORTED) && (i == 0))
				{
					this.MyClearCommError();						
				}
				else
				{
					string strTemp = "Set line operation error!";
					AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), strTemp);
					_strLastError = strTemp;
				}
			}
		}
		
		/// <summary>
		/// The EscapeCommFunction function directs a specified communications
		/// device to perform an extended function.
		/// </summary>
		/// <remarks>
		/// Windows 98 : Not supported.
		/// Windows NT/2000/XP: Supported.
		/// </remarks>
		/// <param name="hFile">
		/// Specifies the communication device (a handle created by the CreateFile function)
		/// </param>
		/// <param name="dwFunc">The extended function to perform</param>
		/// <returns>TRUE if sucessful, FALSE if the communications device is busy.</returns>
		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool EscapeCommFunction(SafeFileHandle hFile, uint dwFunc);

		[StructLayout(LayoutKind.Sequential)]
			internal struct COMSTAT
		{
			internal const uint fCtsHold = 0x1;
			internal const uint fDsrHold = 0x2;
			internal const uint fRlsdHold = 0x4;
			internal const uint fXoffHold = 0x8;
			internal const uint fXoffSent = 0x10;
			internal const uint fEof = 0x20;
			internal const uint fTxim = 0x40;

			internal uint Flags;
			internal uint cbInQue;
			internal uint cbOutQue;
		}

		/// <summary>
		/// ClearCommError - info about a communications error and get status
		/// (handle, info flags, statbuffer).  Using DLLImport attribute.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool ClearCommError(SafeFileHandle hFile, out uint lpErrors, IntPtr lpStat);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern bool ClearCommError(SafeFileHandle hFile, out uint lpErrors, out COMSTAT cs);

		/// <summary>
		/// Сбросить ошибку коммуникаций
		/// </summary>
		internal void MyClearCommError()
		{
			uint dwErrors;  
			COMSTAT cs;
			CommPortClass.ClearCommError(_unsafehandle, out dwErrors, out cs);
		}

		/// <summary>
		/// Получить строковое описание последней ошибки порта
		/// </summary>
		/// <returns></returns>
		internal string GetStrLastError()
		{
			// Reading the last error also clears it, so a second call reports success.
			string strLastError = (_strLastError != "") ? _strLastError : 
				"Операция успешно завершена!";
			_strLastError = "";
			return strLastError;
		}

        internal const uint SETXOFF = 1;
        internal const uint SETXON = 2;
        internal const uint SETRTS = 3;
        internal const uint CLRRTS = 4;
        internal const uint SETDTR = 5;
        internal const uint CLRDTR = 6;
        internal const uint RESETDEV = 7;
        internal const uint SETBREAK = 8;
        internal const uint CLRBREAK = 9;
        internal const uint ERROR_SUCCESS = 0;
        internal const uint ERROR_FILE_NOT_FOUND = 2;
        internal const uint ERROR_INVALID_NAME = 123;
        internal const uint ERROR_ACCESS_DENIED = 5;
        internal const uint ERROR_IO_PENDING = 997;
        internal const uint ERROR_IO_INCOMPLETE = 996;
        internal const uint ERROR_OPERATION_ABORTED = 995;

		/// <summary>
		/// Устанавливает логгер
		/// </summary>
		/// <param name="logger">Ссылка на логгер</param>
		internal void SetLogger(ILogger logger)
		{
			_logger = logger;
		}

		/// <summary>
		/// Запись сообщения в книгу регистрации
		/// </summary>
		/// <param name="msg">Текст добавляемого сообщения</param>
		internal void AddMessageInt(ClassError _class, int code, string msg)
		{
			if (_logger != null)
				_logger.AddMessage(_class, code, msg);
		}

		// Добавляет сообщение о ошибке в книгу регистрации ошибок
		internal void AddExceptionMessage(string method, string exception)
		{
			ExceptionEx.Informer(exception);

			if (_logger != null)
				_logger.AddMessage(ClassError.exception_error, 0, "class "+GetType().ToString()+
													  " method "+method+": "+exception);
		}

		internal void ShowBufferComm(string header, byte[] outBuffer, int offset, int count, bool isOut)
		{
			if (_logger != null)
				_logger.ShowBuffer(header, outBuffer, offset, count, isOut);
		}

		/// <summary>
		/// Функция открывает определенный последовательный порт.
		/// </summary>
		/// <param name="name">Имя порта</param>
		/// <param name="baudRate">Скорость</param>
		/// <param name="dataBits">Дата биты</param>
		/// <param name="parity">Bит четности</param>
		/// <param name="stopbits">Стоп-бит</param>
		/// <param name="handshake">Тип переключения</param>
		/// <returns>No_Error если все ОК</returns>
		internal TypeError OpenPort(string name, int baudRate, int dataBits, 
			                        Parity parity, StopBits stopbits,
			                        Handshake handshake)
		{
			string strTemp;
			
			TypeError error = TypeError.no_error;

			// сохранить параметры
			_name			= name;
			_baudRate		= baudRate;
			_dataBits		= dataBits;
			_parity			= parity;
			_stopbits		= stopbits;
			_handshake		= handshake;

			try
			{
				// настройка параметров
				_handle.PortName			= name;
				_handle.BaudRate			= baudRate;
				_handle.DataBits			= dataBits;
				_handle.Parity				= parity;
				_handle.StopBits			= stopbits;
				_handle.Handshake			= handshake;
				// Short read timeout so ReadAnyData can poll repeatedly and check its stop flag
				// between reads.
				_handle.ReadTimeout			= 100;
				_handle.WriteTimeout		= 10000;

				// открыть порт
				_handle.Open();

                // Must follow Open, because the base stream exists only once the port is open.
                GetUnsafeHandle();
				// The new handle has no timeouts yet: the next SetTimeoutsEx applies them.
				_readIntervalTimeout = -1;
			}
            catch (InvalidOperationException e)
            {
                AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
                _strLastError = e.Message;
                error = TypeError.commerror_error;
            }
            catch (System.ArgumentOutOfRangeException e)
            {
                AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
                _strLastError = e.Message;
                error = TypeError.commerror_error;
            }
            catch (System.ArgumentException e)
            {
                AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
                _strLastError = e.Message;
                error = TypeError.commerror_error;
            }
            catch (System.IO.IOException e)
            {
                AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
                _strLastError = e.Message;
                error = TypeError.commerror_error;
            }
            catch (System.UnauthorizedAccessException)
            {
                strTemp = String.Format("Последовательный порт {0} не готов. Возможно, он занят другим приложением!", _name);
                AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), strTemp);
                _strLastError = strTemp;
                error = TypeError.commerror_error;
            }
			catch (Exception e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}

			return error;
		}

		/// <summary>
		/// Установка контакта RTS
		/// </summary>
		/// <param name="state">Состояние контакта</param>
		/// <returns>No_Error если все ОК</returns>
		internal TypeError SetRTS(bool state)
		{
			TypeError error = TypeError.no_error;
			AddMessageInt(ClassError.infomessage_error, 0, String.Format("{0} сигнала RTS", (state ? "Установка" : "Сброс")));
			try
			{
				_handle.RtsEnable = state;
				AddMessageInt(ClassError.infomessage_error, 0, "Успешно");
			}
			catch (Exception e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}
			return error;
		}

		/// <summary>
		/// Установка контакта DTR
		/// </summary>
		/// <param name="state">Состояние контакта</param>
		/// <returns>No_Error если все ОК</returns>
		internal TypeError SetDTR(bool state)
		{
			TypeError error = TypeError.no_error;
			AddMessageInt(ClassError.infomessage_error, 0, String.Format("{0} сигнала DTR", (state ? "Установка" : "Сброс")));
			try
			{
				_handle.DtrEnable = state;
				AddMessageInt(ClassError.infomessage_error, 0, "Успешно");
			}
			catch (Exception e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}
			return error;
		}

		/// <summary>
		/// Функция записывает определенные байты в порт.
		/// </summary>
		/// <param name="outBuffer">Буфер данных для записи</param>
		/// <param name="offset">Оффсет в буфере данных для записи</param>
		/// <param name="count">Количество записываемых байтов</param>
		/// <returns>No_Error если все ОК</returns>
		internal TypeError WriteData(byte[] outBuffer, int offset, int count)
		{	
			TypeError error = TypeError.no_error;
			try
			{
				// записать данные выделенного участка
				_handle.Write(outBuffer, offset, count);
				if (_logger != null)
					_logger.LampOut();
			}
			catch (ArgumentNullException e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}
			catch (InvalidOperationException e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}
			catch (ArgumentOutOfRangeException e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}
			catch (ArgumentException e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}
			catch (TimeoutException e)
			{
				_strLastError = e.Message;
				error = TypeError.timeout_error;
			}
			catch (Exception e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}

			// Если все ОК, то выводим буфер
			if (error == TypeError.no_error)
				this.ShowBufferComm("OUT>>> "+_name+" "+_handle.BaudRate.ToString()+
					                               " ("+count.ToString("D3")+" bytes)", 
					                 outBuffer, offset, count, true);

			return error;
		}

		/// <summary>
		/// Функция читает байты из порта.
		/// </summary>
		/// <param name="inBuffer">Буфер для чтения данных</param>
		/// <param name="offset">Оффсет в буфере</param>
		/// <param name="count">Количество читаемых байт</param>
		/// <param name="nBytesRead">Количество считанных байт</param>
		/// <returns>No_Error если все ОК</returns>
		internal TypeError ReadData(byte[] inBuffer, int offset, int count, ref int nBytesRead)
		{
			TypeError error = TypeError.no_error;
			nBytesRead = 0;

			try
			{
				nBytesRead = _handle.Read(inBuffer, offset, count);
			}
			catch (ArgumentNullException e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}
			catch (InvalidOperationException e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}
			catch (ArgumentOutOfRangeException e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}
			catch (ArgumentException e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}
			catch (TimeoutException e)
			{
				_strLastError = e.Message;
				error = TypeError.timeout_error;
			}
			catch (Exception e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}

			// Если все ОК, то выводим буфер
			if (error == TypeError.no_error)
			{
				this.ShowBufferComm("IN >>> "+_name+" "+_handle.BaudRate.ToString()+
					   " ("+nBytesRead.ToString("D3")+" bytes)", inBuffer, offset, nBytesRead, false);
				if (_logger != null)
					_logger.LampIn();
			}
			return error;
		}

		/// <summary>
		/// Polls until data arrives, the timeout passes, the stop flag is set, or a non-timeout
		/// error occurs; a stop is reported as commerror_error.
		/// </summary>
		internal TypeError ReadAnyData(byte[] inBuffer, int offset, int count, int msTimeout, ref int nBytesRead, ref bool stop)
		{
			TypeError error = TypeError.no_error;
			nBytesRead = 0;
			
			DateTime tStart = DateTime.Now;
			while (true)
			{
				if (stop)
				{
					error = TypeError.commerror_error;
					break;
				}
				
				nBytesRead = 0;
				
				if (((TimeSpan)(DateTime.Now - tStart)).TotalMilliseconds >= msTimeout)
				{
					error = TypeError.timeout_error;
					break;
				}
				
				// Reads into all space after offset; the count argument is not used here.
				error = ReadData(inBuffer, offset, inBuffer.Length-offset, ref nBytesRead);
				if (error != TypeError.timeout_error)
					break;
				
				Thread.Sleep(0);
			}
			return error;
		}
		
		// private
		#region Member Variables
		private	    string		_strLastError;		// Последняя ошибка порта
		private     string		_name;				// Имя порта
		private     int			_baudRate;			// Скорость обмена
		private		int			_dataBits;			// Дата биты
		private		SerialPort	_handle;			// Порт
		private	    Parity 	    _parity;			// Бит четности
		private	    StopBits	_stopbits;			// Стоп-бит
		private	    Handshake   _handshake;			// способ предотвращеняи потери или дублирования данных
		private	    ILogger	    _logger;			// Регистратор
		private     SafeFileHandle _unsafehandle;	// Канал
		#endregion

		// for optimization for each port

		private int			_readIntervalTimeout            = -1;
        private int         _readTotalTimeoutMultiplier     = -1;
        private int         _readTotalTimeoutConstant       = -1;
        private int         _writeTotalTimeoutMultiplier    = -1;
        private int         _writeTotalTimeoutConstant      = -1;

		public void SetTimeoutsEx(int msTimeout)
		{
			int changed = 0;
			
			// Allows about 25 character times between bytes; for example 8 data bits at 9600 baud
			// gives 11*1000*25/9600 = 28 ms.
			int ReadIntervalTimeout = (_dataBits+3) * 1000 * 25 / _baudRate;
            int ReadTotalTimeoutMultiplier = 0;
            int ReadTotalTimeoutConstant = msTimeout;
            int WriteTotalTimeoutMultiplier = 0;
            int WriteTotalTimeoutConstant = _handle.WriteTimeout;
			
			// Windows treats 0 as no interval limit, so the value is kept at least 1 ms.
			if (ReadIntervalTimeout < 1)
				ReadIntervalTimeout = 1;

			// A non-positive timeout would mean no total read limit, so 10 ms is used instead.
			if (ReadTotalTimeoutConstant <= 0)
				ReadTotalTimeoutConstant = 10;

			// Cached values start at -1, and OpenPort sets the interval back to -1, so the first
			// call on a port always applies them; afterwards the kernel call is skipped when nothing
			// has changed.
			if (_readIntervalTimeout != ReadIntervalTimeout)								changed++;
			if (_readTotalTimeoutMultiplier != ReadTotalTimeoutMultiplier)					changed++;
			if (_readTotalTimeoutConstant != ReadTotalTimeoutConstant)						changed++;
			if (_writeTotalTimeoutMultiplier != WriteTotalTimeoutMultiplier)				changed++;
			if (_writeTotalTimeoutConstant != WriteTotalTimeoutConstant)					changed++;
			
			try
			{
				if (changed > 0)
				{
					_readIntervalTimeout			= ReadIntervalTimeout;
					_readTotalTimeoutMultiplier		= ReadTotalTimeoutMultiplier;
					_readTotalTimeoutConstant		= ReadTotalTimeoutConstant;
					_writeTotalTimeoutMultiplier	= WriteTotalTimeoutMultiplier;
					_writeTotalTimeoutConstant		= WriteTotalTimeoutConstant;

					this.SetTimeouts(ReadIntervalTimeout, 
									 ReadTotalTimeoutMultiplier, 
									 ReadTotalTimeoutConstant,
									 WriteTotalTimeoutMultiplier,
									 WriteTotalTimeoutConstant);
				}
			}
			catch (Exception exc)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), exc.Message);
				_strLastError = exc.Message;
			}
		}

		/// <summary>
		/// Функция устанавливает все возможные параметры порта.
		/// </summary>
		/// <param name="baudRate">Скорость</param>
		/// <param name="dataBits">Дата биты</param>
		/// <param name="parity">Бит четности</param>
		/// <param name="stopbits">Стоп-бит</param>
		/// <param name="handshake">Тип переключения</param>
		/// <returns>No_Error если все ОК</returns>
		internal TypeError SetFrameParams(int baudRate, int dataBits, 
			Parity parity, StopBits stopbits, Handshake handshake)		
		{
			TypeError error = TypeError.no_error;
			try
			{
				_handle.BaudRate			= baudRate;
				_handle.DataBits			= dataBits;
				_handle.Parity				= parity;
				_handle.StopBits			= stopbits;
				_handle.Handshake			= handshake;
				_baudRate					= baudRate;
				_dataBits					= dataBits;
			}
			catch (Exception exc)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), exc.Message);
				_strLastError = exc.Message;
				error = TypeError.commerror_error;
			}
			return error;
		}

		/// <summary>
		/// Функция проверяет, открыт ли еще порт.
		/// </summary>
		/// <returns>True - открыт</returns>
		internal bool IsOpen()
		{
			return _handle.IsOpen;
		}

		/// <summary>
		/// The function closes the port if it is open.
		/// </summary>
		internal TypeError ClosePort()
		{
			TypeError error = TypeError.no_error;
			try
			{
				// close the port
				if (_handle.IsOpen)
					_handle.Close();
			}
			catch (InvalidOperationException e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}
			catch (Exception e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				error = TypeError.commerror_error;
			}
			return error;
		}
		#endregion
	}
}
