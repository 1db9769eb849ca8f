/*
 * Wraps one IPv4 TCP connection. OpenSocket connects, WriteData sends, ReadData takes only bytes
 * already waiting, and ReadAnyData polls ReadData until data arrives, a stop flag is set or a
 * deadline passes. Each operation returns a TypeError code instead of throwing; the failure text
 * is kept in _strLastError for GetStrLastError to hand over once, and exceptions also go to
 * ExceptionEx and the optional logger. Successful transfers are dumped through the logger and
 * light its in or out lamp. Reads and writes before OpenSocket hit a null _socket, which the
 * general catch turns into commerror_error.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LanvoTia
{
	/// <summary>
	/// Summary description for Socket.
	/// </summary>
	internal class SocketClass
	{
		private	string	_ipaddress="";	// Строка IP-адреса
		private int		_ipport;		// IP порт 
		/// <summary>
		/// A new socket is created by each OpenSocket call. CloseSocket only shuts it down, and
		/// Close is called in the finalizer.
		/// </summary>
		private	Socket	_socket;		// Сокет

		private	CommonNamespace.ILogger	_logger;
		private	string								_strLastError;
	
		public SocketClass()
		{
			_ipaddress = "";
			_ipport = 0; 
			_logger	= null;
			_strLastError = "";
		}
		//--------------------------------
		// Деструктор
		//--------------------------------
		~SocketClass()
		{
			// Закрываем сокет
			CloseSocket();

			// Close is wrapped because _socket is null when OpenSocket never ran; any exception
			// here is dropped.
			try
			{
				_socket.Close();
			}
			catch(Exception)
			{
			}

		}

		internal	string GetStrLastError()
		{
			// Read-and-clear: each message is returned once, and an empty value yields the success
			// text.
			string	tstr = (_strLastError.Equals("") == true) ? 
				"Операция успешно завершена!" : _strLastError;
			_strLastError = "";
			return	tstr;
		}

		internal	void SetLogger(CommonNamespace.ILogger logger)
		{
			_logger = logger;
		}

		internal void AddMessageInt(CommonNamespace.ClassError _class, int code, string msg)
		{
			if (_logger!=null)
			{
				_logger.AddMessage(_class, code, msg);
			}
		}

		internal	void AddExceptionMessage(string method, string exception)
		{
			// Log lines carry the runtime type name and the calling method's signature, so the
			// source of a failure is visible.
			ExceptionEx.Informer(exception);
			if (_logger!=null)
			{
				_logger.AddMessage(CommonNamespace.ClassError.exception_error, 0,
					"class " + GetType().ToString() + " method " + method + ": " + exception);
			}
		}

		internal void ShowBufferSocket(string header, byte[]outBuffer,
			int offset, int count, bool isOut)
		{
			if (_logger!=null)
			{
				_logger.ShowBuffer(header, outBuffer, offset, count, isOut);
			}
		}


		//----------------------------------------------------------------
		// Метод открывает сокет для записи и чтения
		// Входные параметры: 
		//
		// _ipaddress - IP адрес, через который производится соединение
		// _ipport	- порт, к которому осуществляется подключение
		// Выходные параметры:
		// возвращается код ошибки(no_error,commerror_error)
		//----------------------------------------------------------------
		internal CommonNamespace.TypeError OpenSocket(string ipaddress, int ipport)
		{
			CommonNamespace.TypeError	err = CommonNamespace.TypeError.no_error;

			// Параметры соединения
			_ipaddress = ipaddress;
			_ipport = ipport;

			try
			{
				_socket = new Socket(AddressFamily.InterNetwork,
					SocketType.Stream,
					ProtocolType.Tcp);
				// A 100 ms receive timeout bounds a blocking Receive, but ReadData calls Receive
				// only when bytes are already available.
				_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 100);
				// IPAddress.Parse accepts only a literal address, so a host name throws here and
				// ends in the general catch as commerror_error.
				_socket.Connect(IPAddress.Parse(_ipaddress), _ipport);

				// Завершаем метод в случае неудачной попытки соединения
				if (!_socket.Connected)
				{
					_strLastError = "Socket not connected!";
					err = CommonNamespace.TypeError.commerror_error;
				}
			}
			catch(SocketException ex)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex.Message);
				_strLastError = ex.Message;
				err = CommonNamespace.TypeError.commerror_error;
			}
			catch(Exception ex)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex.Message);
				_strLastError = ex.Message;
				err = CommonNamespace.TypeError.commerror_error;
			}
			return err;
		}

		//----------------------------------------------------------------
		// Метод закрывает сокет
		// Входные параметры: 
		//
		// Выходные параметры:
		// возвращается код ошибки(no_error,commerror_error)
		//----------------------------------------------------------------
		internal CommonNamespace.TypeError CloseSocket()
		{
			CommonNamespace.TypeError	err = CommonNamespace.TypeError.no_error;

			if(_socket != null)
			{
				try
				{
					if(_socket.Connected)
					{	// закрываем сокет

						// Shutdown stops both directions but does not close the Socket object; the
						// next OpenSocket builds a new one. A socket that is not connected is left
						// alone and no_error is returned.
						_socket.Shutdown(SocketShutdown.Both);
						Thread.Sleep(10);
					}
				}
				catch(Exception ex)
				{
					AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex.Message);
					_strLastError = ex.Message;
					err = CommonNamespace.TypeError.commerror_error;
				}
			}
			return	err;
		}

		//----------------------------------------------------------------
		// Метод записывает данные в сокет
		// Входные параметры: 
		// outBuffer - буфер, в котором находятся данные для записи в сокет
		// offset - смещение данных относительно начала буфера outBuffer 
		// count - количество байт, которые необходимо записать в сокет
		// Выходные параметры:
		// возвращается код ошибки(no_error,commerror_error)
		//----------------------------------------------------------------
		internal CommonNamespace.TypeError WriteData(byte[] outBuffer,
			int offset, int count)
		{
			CommonNamespace.TypeError	err = CommonNamespace.TypeError.no_error;

			try
			{
				// Проверяем соединение 
				if(!_socket.Connected)
				{
					_strLastError = "No socket connection";
					err = CommonNamespace.TypeError.commerror_error;
				}
				else
				{

					// The byte count returned by Send is not checked; success means only that the
					// call returned without an exception.
					_socket.Send(outBuffer, offset, count, SocketFlags.None);

					if (_logger!=null)
					{
						_logger.LampOut();
					}
				}
			}

			catch(ArgumentNullException ex)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex.Message);
				_strLastError = ex.Message;
				err = CommonNamespace.TypeError.commerror_error;
			}

			catch(ArgumentOutOfRangeException ex)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex.Message);
				_strLastError = ex.Message;
				err = CommonNamespace.TypeError.commerror_error;
			}
			catch(SocketException ex)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex.Message);
				_strLastError = ex.Message;
				err = CommonNamespace.TypeError.commerror_error;
			}
			catch(ObjectDisposedException ex)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex.Message);
				_strLastError = ex.Message;
				err = CommonNamespace.TypeError.commerror_error;
			}
			catch(Exception ex)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex.Message);
				_strLastError = ex.Message;
				err = CommonNamespace.TypeError.commerror_error;
			}

			if (err == CommonNamespace.TypeError.no_error)
			{
				// The dump is logged only after an error-free send, with the count padded to three
				// digits (7 becomes 007).
				ShowBufferSocket(string.Format( "OUT>>> {0}:{1} ({2} bytes)", this._ipaddress, this._ipport.ToString(), count.ToString("D3")),
					outBuffer, offset, count, true);
			}

			return	err;
		}

	//----------------------------------------------------------------
	// Метод прочитывает данные из сокета установленному таймауту чтения
	// Входные параметры: 
	// inBuffer - буфер, в котором результат записи из сокета
	// offset - смещение записанных данных относительно начала буфера inBuffer 
	// count - максимальное количество байт, которые необходимо считать из сокета
	//
	// Выходные параметры:
	// nBytesRead - фактическое количество байт, записанное в буфер
	//----------------------------------------------------------------
	internal CommonNamespace.TypeError ReadData(byte[] inBuffer,	
		int offset, int count, ref int nBytesRead)
	{
		CommonNamespace.TypeError	err = CommonNamespace.TypeError.no_error;

		// Reset first, so any failure reports zero bytes.
		nBytesRead = 0;

		try
		{
			// Проверяем соединение 
			if(_socket.Connected == false)
			{
				_strLastError = "No socket connection";
				err = CommonNamespace.TypeError.commerror_error;
			}
			else
			{
				// Polling: Receive runs only when Available is positive and returns at once with
				// up to count bytes. With nothing queued, the call ends immediately with
				// timeout_error, and ReadAnyData does the waiting.
				if (_socket.Available>0)
				{
					nBytesRead = _socket.Receive(inBuffer, offset, count, 
						SocketFlags.None);
				}
				else
				{
					err = CommonNamespace.TypeError.timeout_error;
				}
			}
		}

		catch(ArgumentNullException ex)
		{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex.Message);
			_strLastError = ex.Message;
			err = CommonNamespace.TypeError.commerror_error;
		}

		catch(ArgumentOutOfRangeException ex)
		{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex.Message);
			_strLastError = ex.Message;
			err = CommonNamespace.TypeError.commerror_error;
		}
		catch(SocketException ex)
		{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex.Message);
			_strLastError = ex.Message;
			err = CommonNamespace.TypeError.commerror_error;
		}
		catch(ObjectDisposedException ex)
		{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex.Message);
			_strLastError = ex.Message;
			err = CommonNamespace.TypeError.commerror_error;
		}
		catch(System.Security.SecurityException ex)
		{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex.Message);
			_strLastError = ex.Message;
			err = CommonNamespace.TypeError.commerror_error;
		}
		catch(Exception ex)
		{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex.Message);
			_strLastError = ex.Message;
			err = CommonNamespace.TypeError.commerror_error;
		}

		if (err == CommonNamespace.TypeError.no_error)
		{
			ShowBufferSocket(string.Format( "IN >>> {0}:{1} ({2} bytes)", this._ipaddress, this._ipport.ToString(), nBytesRead.ToString("D3")),
				inBuffer, offset, nBytesRead,  false);
			if (_logger!= null)
			{
				_logger.LampIn();
			}
		}

		return	err;
	}

		/// <summary>
		/// Repeats ReadData until it returns something other than timeout_error, the stop flag is
		/// set, or msTimeout ms have passed since the call began. Each attempt may fill the whole
		/// rest of inBuffer after offset.
		/// </summary>
		internal	CommonNamespace.TypeError ReadAnyData(byte[] inBuffer, int offset, int count, 
			int msTimeout, ref int nBytesRead, ref bool stop)
		{
			CommonNamespace.TypeError	err = CommonNamespace.TypeError.no_error;
			DateTime		currTime = DateTime.Now;

			nBytesRead = 0;

			while(true)
			{
				// stop is passed by ref, so a change to the flag is seen on each pass; it ends the
				// wait as commerror_error, not timeout_error.
				if (stop)
				{
					err = CommonNamespace.TypeError.commerror_error;
					break;
				}

				nBytesRead = 0;

				// Example: with msTimeout 100 and no data, polling continues until 100 ms have
				// passed and then returns timeout_error. An msTimeout of 0 or less returns
				// timeout_error before any read.
				if((DateTime.Now - currTime).TotalMilliseconds >= msTimeout) 
				{
					err = CommonNamespace.TypeError.timeout_error;
					break;
				}

				err = ReadData(inBuffer, offset, inBuffer.Length - offset,
					ref nBytesRead);
				if(err!=CommonNamespace.TypeError.timeout_error) 
					break;

				// Sleep(0) only yields the time slice, so the loop polls with no fixed delay
				// between attempts.
				Thread.Sleep(0);
			}	
			return	err;
		}
}
}
