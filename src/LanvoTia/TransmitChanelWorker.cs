/*
 * Drives one communication channel chosen by _params._type: a direct serial port, a serial port
 * with a dial-up modem, or a TCP socket. Connect and Disconnect open or close that transport; on
 * the modem path they also run AT command scripts through ModemInitter over the same CommPortClass
 * instance. WriteData and ReadData route traffic to the port or the socket. Errors come back as
 * TypeError codes, with their text kept for a single GetStrLastError read. The public _stop flag
 * is checked by writes, reads and scripts and is passed by reference into read and modem waits, so
 * setting it ends them early.
 */
using System;
using System.Threading;

namespace LanvoTia
{
	/// <summary>
	/// Summary description for TransmitChanelWorker.
	/// </summary>
	internal class TransmitChanelWorker
	{
		public ConnectionParams _params;		// Параметры соединения (порт, сокет)
		public bool		_isConnected;		// Признак наличия соединения

		public TransmitProtocol _transmitProtocol; // Протокол передачи

		// Буфера для операций чтения и записи 
		public	Buffers	_buf;

		private	CommonNamespace.ILogger _logger;

		private string	_strLastError="";
		public	bool _stop;
		private CommPortClass		_commPort;	// Класс порта
		private SocketClass			_socket;	// Класс сокета
		private ModemInitter		_modemInitter;// Класс инициализации модема
		public TransmitChanelWorker(CommonNamespace.ILogger logger)
		{
			_logger = logger;

			_params = new ConnectionParams();
			_commPort = new CommPortClass();
			_commPort.SetLogger(_logger);
			_socket = new SocketClass();
			_socket.SetLogger(_logger);
			_modemInitter = new ModemInitter();
			_modemInitter.SetLogger(_logger);
			// The modem initter talks through the same port object that Connect opens, so modem
			// commands and data share one port.
			_modemInitter.SetCommPortClass(_commPort);

			_transmitProtocol = new TransmitProtocol(this);
			_buf = new Buffers();
		}

		internal	string GetStrLastError()
		{
			string	tstr = (_strLastError.Equals("") == true) ? 
				"Операция успешно завершена!" : _strLastError;
			_strLastError = "";
			return	tstr;
		}

		//--------------------------------------------------
		// открытие порта или сокета в зависимости от настроек
		//--------------------------------------------------
		public CommonNamespace.TypeError Connect()
		{
			CommonNamespace.TypeError	err = CommonNamespace.TypeError.commerror_error;

			// The channel of the current type is closed first, and if that fails nothing is
			// opened. An unknown type fails in Disconnect, so Connect returns logicerror_error.
			if((err = Disconnect())!=CommonNamespace.TypeError.no_error)
			{
				return err;
			}

			switch (_params._type)
			{
				case ConnectionParams.ChanelType._directcom:
					// A direct line is opened with the configured frame settings and RTS is
					// raised; if either step fails, its code and message are kept.
					if ((err = _commPort.OpenPort(_params._comname, _params._combaudRate,
						_params._comdataBits, _params._comparity,
						_params._comstopbits, _params._comhandshake))!=CommonNamespace.TypeError.no_error)
					{
						_strLastError = _commPort.GetStrLastError();
					}
					else if((err = _commPort.SetRTS(true))!=CommonNamespace.TypeError.no_error)
					{
						_strLastError = _commPort.GetStrLastError();
					}
					break;
				case ConnectionParams.ChanelType._modemcom:
					// ConnectModem sets _strLastError itself for port failures; script failures
					// are reported only through the modem initter's logger.
					if((err = ConnectModem())!=CommonNamespace.TypeError.no_error)
					{
					}
					break;
				case ConnectionParams.ChanelType._ipnet:
					if ((err = _socket.OpenSocket(_params._ipaddress, _params._ipport))!=CommonNamespace.TypeError.no_error)
					{
						_strLastError = _socket.GetStrLastError();
					}
					break;
				default:
					_strLastError = "Неизвестный тип соединения!";
					err = CommonNamespace.TypeError.commerror_error;
					break;
			}

			return err;
		}
		//--------------------------------
		// закрытие порта или сокета
		//--------------------------------
		public CommonNamespace.TypeError Disconnect()
		{
			CommonNamespace.TypeError	err = CommonNamespace.TypeError.commerror_error;

			switch (_params._type)
			{
				case ConnectionParams.ChanelType._directcom:
					if((err = _commPort.ClosePort())!=CommonNamespace.TypeError.no_error)
					{
						_strLastError = _commPort.GetStrLastError();
					}
					break;
				case ConnectionParams.ChanelType._modemcom:
					if((err = DisconnectModem())!=CommonNamespace.TypeError.no_error)
					{
					}
					break;
				case ConnectionParams.ChanelType._ipnet:
					if ((err = _socket.CloseSocket())!=CommonNamespace.TypeError.no_error)
					{
						_strLastError = _socket.GetStrLastError();
					}
					break;
				default:
					_strLastError = "Неизвестный тип соединения!";
					err = CommonNamespace.TypeError.logicerror_error;
					break;
			}

			return err;
		}
		//---------------------------------------------------
		// Запись в коммуникационный порт
		//---------------------------------------------------
		public CommonNamespace.TypeError WriteData(byte[] buffer, int count)
		{
			CommonNamespace.TypeError	err = CommonNamespace.TypeError.commerror_error;

			try
			{
				// A pending stop rejects the write with commerror_error and leaves _strLastError
				// unchanged.
				if (_stop)
				{
					return	CommonNamespace.TypeError.commerror_error;
				}
				switch (_params._type)
				{
					case ConnectionParams.ChanelType._directcom:
					case ConnectionParams.ChanelType._modemcom:
						if((err = _commPort.WriteData(buffer, 0, count))!=CommonNamespace.TypeError.no_error)
						{
							_strLastError = _commPort.GetStrLastError();
						}
						break;
					case ConnectionParams.ChanelType._ipnet:
						if((err = _socket.WriteData(buffer, 0, count))!=CommonNamespace.TypeError.no_error)
						{
							_strLastError = _socket.GetStrLastError();
						}
						break;
					default:
						_strLastError = "Неизвестный тип соединения!";
						err = CommonNamespace.TypeError.commerror_error;
						break;
				}
			}
			catch(Exception ex)
			{
				ExceptionEx.Informer(ex.Message);
				_strLastError = ex.Message;
				err = CommonNamespace.TypeError.commerror_error;
			}
			return	err;
		}
		//---------------------------------------------------
		// Чтение из коммуникационного порта
		//---------------------------------------------------
		public CommonNamespace.TypeError ReadData(byte[] buffer, 
			int offset, ref int nBytesRead, int msTimeout)
		{
			int	tmpBytesRead = 0;
			int	msTimeoutCurr = 100;
			CommonNamespace.TypeError	err = CommonNamespace.TypeError.no_error;
			DateTime		currTime = DateTime.Now;
			TimeSpan	ts;
			bool	badConnTypeFlag = false;

			nBytesRead = 0;
			try
			{
				switch (_params._type)
				{
					case ConnectionParams.ChanelType._directcom:
					case ConnectionParams.ChanelType._modemcom:

						// Serial channels get port timeouts for the whole request; the socket path
						// relies on polling instead.
						SetCommTimeoutsEx(msTimeout);
						break;
				}

				// Приводим таймаут в соответствии с запрашиваемым
				if (msTimeoutCurr > msTimeout)
				{
					msTimeoutCurr = msTimeout;
				}

				while (true)
				{
					ts = DateTime.Now - currTime;

					if (_stop)
					{
						err = CommonNamespace.TypeError.commerror_error;
						break;
					}

					if(ts.TotalMilliseconds >= msTimeout) 
					{
						err = CommonNamespace.TypeError.timeout_error;
						break;
					}

					switch (_params._type)
					{
						case ConnectionParams.ChanelType._directcom:
						case ConnectionParams.ChanelType._modemcom:

							// nBytesRead is still 0 on every pass, so reading always starts at
							// offset and may fill the rest of buffer.
							if((err = _commPort.ReadAnyData(buffer, offset + nBytesRead, 
								buffer.Length - offset - nBytesRead, msTimeoutCurr, ref tmpBytesRead, 
								ref _stop))!=CommonNamespace.TypeError.no_error)
							{
								_strLastError = _commPort.GetStrLastError();
							}
							break;
						case ConnectionParams.ChanelType._ipnet:
							if((err = _socket.ReadAnyData(buffer, offset + nBytesRead, 
								buffer.Length - offset - nBytesRead, msTimeoutCurr, ref tmpBytesRead,
								ref _stop))!=CommonNamespace.TypeError.no_error)
							{
								_strLastError = _socket.GetStrLastError();
							}
							break;
						default:
							badConnTypeFlag = true;
							_strLastError = "Неизвестный тип соединения!";
							err = CommonNamespace.TypeError.commerror_error;
							break; 
					}

					if (badConnTypeFlag)
					{
						break;
					}

					// The first pass that returns data ends the call, so nBytesRead holds one
					// chunk, which may be less than a full message.
					if (err==CommonNamespace.TypeError.no_error)
					{
						nBytesRead += tmpBytesRead;
						break;
					}
					else
					{
						// A timed-out slice is retried until the overall deadline. Any other error
						// ends the read with the port's or socket's message.
						if(err==CommonNamespace.TypeError.timeout_error)
						{
							Thread.Sleep(0);
							continue;
						}
						else
						{
							break;
						}
					}
				}
			}
			catch(Exception ex)
			{
				_strLastError = ex.Message;
				err = CommonNamespace.TypeError.commerror_error;
			}
			return	err;
		}
		//-----------------------------------------------
		// Выполняет скрипт модема.
		//-----------------------------------------------
		public CommonNamespace.TypeError ExecuteScript(ModemScript script)
		{
			// err decides whether the script stops, but errTypeError is what gets returned: the
			// code of the last command that set one.
			bool	err = false;
			int			i,j;
			int			combaudRate = _params._combaudRate;
			string	msg="";
			CommonNamespace.TypeError	errTypeError = CommonNamespace.TypeError.no_error;

			for(i=0;i<script._cmdArray.Count;i++)
			{
				if (_stop)
				{
					err = true;
					break;
				}

				ModemScriptCmd _cmd = (ModemScriptCmd)script._cmdArray[i];

				switch (_cmd._cmdType)
				{
					case ModemScriptCmd.CmdType.FindModem:
				
						// A FindModem failure is logged but does not set err, so the script goes
						// on. Only a timeout caused by a stop ends it.
						if((errTypeError = _modemInitter.FindModem(combaudRate, ref _stop))!=CommonNamespace.TypeError.no_error)
						{
							if(errTypeError==CommonNamespace.TypeError.timeout_error)
							{
								if (_stop)
								{
									err = true;
								}
								else
								{
									_modemInitter.AddMessageInt(CommonNamespace.ClassError.modem_error, 
										2, "Модем не отвечает. Убедитесь в том, что он правильно подключен.");
								}
							}
							else
							{
								_modemInitter.AddMessageInt(CommonNamespace.ClassError.modem_error, 1, 
									_modemInitter.GetStrLastError());							
							}
						}
						break;
					case ModemScriptCmd.CmdType.Pause:
				
						// Waits in 100 ms steps, checking _stop before each, with at least one
						// step. For example, 250 gives 200 ms and 50 gives 100 ms.
						int	steps = _cmd._pause/100;
						if(steps == 0) 
							steps = 1;
						for(j = 0; j < steps; j++)
						{
							if (_stop)
							{
								err = true;
								break;
							}

							Thread.Sleep(100);
						}
						break;
					case ModemScriptCmd.CmdType.SetBaudRate:
				
						// Reframes the open port at the command's baud rate with 8 data bits, no
						// parity, one stop bit and no handshake.
						if((errTypeError = _commPort.SetFrameParams(_cmd._baudRate,
							8,
							System.IO.Ports.Parity.None,
							System.IO.Ports.StopBits.One,
							System.IO.Ports.Handshake.None))
							!=CommonNamespace.TypeError.no_error
							)
						{
							_modemInitter.AddMessageInt(CommonNamespace.ClassError.modem_error, 
								1, _commPort.GetStrLastError());							
							err = true;
						}
						break;
					case ModemScriptCmd.CmdType.AtCmd:
				
						// After the command is sent, RecieveModemAnswerEx checks the reply against
						// the two expected answers. Any failure stops the script, and it is logged
						// unless a stop caused it.
						if((errTypeError = _modemInitter.SendModemCommand(_cmd._atCmd))
							!=CommonNamespace.TypeError.no_error)
						{
							_modemInitter.AddMessageInt(CommonNamespace.ClassError.modem_error, 
								1, _modemInitter.GetStrLastError());							
							err = true;
						}
						else if((errTypeError = _modemInitter.RecieveModemAnswerEx(_cmd._atCmd, _cmd._atCmdAns1, _cmd._atCmdAns2,_cmd._pause, ref _stop))
							!=CommonNamespace.TypeError.no_error)
						{
							if (!_stop)
							{
								if(errTypeError==CommonNamespace.TypeError.timeout_error)
								{
									_modemInitter.AddMessageInt(CommonNamespace.ClassError.modem_error, 
										2, "Модем не отвечает. Убедитесь в том, что он правильно подключен.");
								}
								else
								{
									_modemInitter.AddMessageInt(CommonNamespace.ClassError.modem_error, 
										1, _modemInitter.GetStrLastError());							
								}
							}
							err = true;
						}
						break;
					case ModemScriptCmd.CmdType.ThreePlus:
				
						// The escape string is sent without logging; a failure only stops the
						// script.
						if((errTypeError = _modemInitter.SendData("+++"))
							!=CommonNamespace.TypeError.no_error)
						{
							err = true;
						}
						break;
					case ModemScriptCmd.CmdType.DialUp:
				
						// Works like AtCmd, but the reply goes to RecieveModemAnswerDialUp with
						// _pause, which is 120000 for the dial step built in ConnectModem.
						if((errTypeError = _modemInitter.SendModemCommand(_cmd._atCmd))
							!=CommonNamespace.TypeError.no_error)
						{
							_modemInitter.AddMessageInt(CommonNamespace.ClassError.modem_error, 
								1, _modemInitter.GetStrLastError());
							err = true;
						}
						else if((errTypeError = _modemInitter.RecieveModemAnswerDialUp(_cmd._pause, ref _stop))
							!=CommonNamespace.TypeError.no_error)
						{
							if (!_stop)
							{
								if(errTypeError==CommonNamespace.TypeError.timeout_error)
								{
									_modemInitter.AddMessageInt(CommonNamespace.ClassError.modem_error, 
										2, "Модем не отвечает. Убедитесь в том, что он правильно подключен.");
								}
								else
								{
									_modemInitter.AddMessageInt(CommonNamespace.ClassError.modem_error, 
										1, _modemInitter.GetStrLastError());							
								}
							}
							err = true;
						}
						break;
					case ModemScriptCmd.CmdType.ClearRxBuf:
				
						msg = "";
						// Reads whatever the modem sent within 100 ms and logs it on one line with
						// CR and LF removed. The result never stops the script.
						_modemInitter.RecieveModemAnswer(ref msg, 100, ref _stop);
						if(!msg.Equals(""))
						{
							msg = msg.Replace("\r", "");
							msg = msg.Replace("\n", "");
							_modemInitter.AddMessageInt(CommonNamespace.ClassError.infomessage_error,0,"Answer  \"" + msg + "\"");
						}
						break;
					default:
				
						// Unknown command types are skipped.
						break;
				}

				if (err)
				{
					break;
				}
			}

			return errTypeError;
		}


		public CommonNamespace.TypeError ConnectModem()
		{
			int				combaudRate = _params._combaudRate;
			string			msg="";
			CommonNamespace.TypeError		err = CommonNamespace.TypeError.no_error;

			ModemScript	script = new ModemScript();
			// The script starts from _zeroScript through CopyThisToParam, and the dial command for
			// _params._phonenumber is then appended.
			_modemInitter._zeroScript.CopyThisToParam(script);

			// Добавление набора номера телефона
			script._cmdArray.Add(new ModemScriptCmd(ModemScriptCmd.CmdType.DialUp, 120000, 9600, "ATDT"+_params._phonenumber, "CONNECT", "0"));

			if((err = _commPort.OpenPort(_params._comname, _params._combaudRate,
				_params._comdataBits, _params._comparity,
				_params._comstopbits, _params._comhandshake))!=CommonNamespace.TypeError.no_error)
			{
				_strLastError = _commPort.GetStrLastError();
				return	err;
			}

			else if((err = _commPort.SetRTS(true))!=CommonNamespace.TypeError.no_error)
			{
				_strLastError = _commPort.GetStrLastError();
				return	err;
			}

			// Input pending on the newly opened port is read for 100 ms and discarded before the
			// script runs.
			_modemInitter.RecieveModemAnswer(ref msg, 100, ref _stop);
			// Script failures are logged inside ExecuteScript, so only the code is returned and
			// _strLastError is not set.
			if((err = ExecuteScript(script))!=CommonNamespace.TypeError.no_error)
			{
				return	err;
			}
			return	err;
		}

		public CommonNamespace.TypeError DisconnectModem()
		{
			CommonNamespace.TypeError		err = CommonNamespace.TypeError.no_error;

			ModemScript	_script = _modemInitter._disconnectScript;

			// The hang-up script runs only on an open port. Its result is replaced by ClosePort's,
			// and a closed port returns no_error.
			if (_commPort.IsOpen())
			{
				err = ExecuteScript(_script);
				if((err = _commPort.ClosePort())!=CommonNamespace.TypeError.no_error)
				{
					_strLastError = _commPort.GetStrLastError();
				}
			}
			return err;
		}


		public void SetCommTimeoutsEx(int msTimeout)
		{	
			// Passes the timeout straight to the port; ReadData calls this for serial channels.
			_commPort.SetTimeoutsEx(msTimeout);
		}
	}
}
