/*
 * Drives an AT-command modem over a serial port by writing text commands and collecting the
 * replies. ModemScriptCmd and ModemScript hold serializable lists of steps, and ModemInitter
 * builds two such lists when it is constructed. SendModemCommand or SendData writes a command and
 * records it in _lastCommand. RecieveModemAnswer then gathers bytes until the line goes quiet and
 * strips that echo, while RecieveModemAnswerEx, RecieveModemAnswerDialUp and FindModem call it in
 * loops until an expected reply arrives or a deadline passes. Failures are left in _strLastError
 * for GetStrLastError to hand out once, and SetCommPortClass must be called before any port
 * method.
 */
using System;
using System.IO.Ports;
using System.Collections;
using System.Threading;
using System.Text;
using CommonNamespace;

namespace LanvoTia
{
	[Serializable]
	public class ModemScriptCmd
	{
		/// <summary>
		/// Kinds of script step; SizeCmdType is 9, the number of kinds listed before it (0 to 8).
		/// </summary>
		public enum CmdType
		{ 
			FindModem=0,
			Pause=1,
			SetBaudRate=2,
			AtCmd=3,
			DisablePin=4,
			EnablePin=5,
			ThreePlus=6,
			DialUp=7,
			ClearRxBuf=8,
			SizeCmdType = 9
		}
		public CmdType _cmdType;				// тип команды
		/// <summary>
		/// FindModem passes an AtCmd step's _pause to RecieveModemAnswerEx as the reply timeout in
		/// milliseconds.
		/// </summary>
		public int     _pause;					// время паузы
		public int     _baudRate;				// скорость
		public string _atCmd;					// строка
		/// <summary>
		/// RecieveModemAnswerEx accepts either answer, but only where it is directly followed by a
		/// carriage return; an empty string switches that answer off.
		/// </summary>
		public string _atCmdAns1;				// ответ 1
		public string _atCmdAns2;				// ответ 2

		public ModemScriptCmd()
		{}
		public ModemScriptCmd(CmdType cmdType, int pause, int baudRate, string atCmd, string atCmdAns1, string atCmdAns2)
		{
			_cmdType = cmdType;
			_pause = pause;
			_baudRate = baudRate;
			_atCmd = atCmd;
			_atCmdAns1 = atCmdAns1;
			_atCmdAns2 = atCmdAns2;
		}

		/// <summary>
		/// Assigns every field onto par, so par ends up equal to this command while remaining a
		/// separate object.
		/// </summary>
		public void CopyThisToParam(ModemScriptCmd par)
		{
			par._cmdType = _cmdType;
			par._pause = _pause;
			par._baudRate = _baudRate;
			par._atCmd = _atCmd;
			par._atCmdAns1 = _atCmdAns1;
			par._atCmdAns2 = _atCmdAns2;
		}
	}

	[Serializable]
	public class ModemScript
	{
		public string _name;							// имя сценария
		public string _description;						// описание сценария
		/// <summary>
		/// Holds ModemScriptCmd objects in the order they are added; the list is untyped, so each
		/// element is cast back when read.
		/// </summary>
		public ArrayList _cmdArray;						// массив команд
		public int _isStandart;							// стандартный (1) или нет (0)
		public int _isEditable;							// доступно для редактирования (1) или нет (0)
		public int _isGsm;								// скрипт предназначен для GSM (1) или нет (0)
		// конструктор
		public ModemScript()
		{
			_name = "name";
			_description = "description";
			_cmdArray = new ArrayList();
		}
		// копируем тек. объект в par
		public void CopyThisToParam(ModemScript par)
		{
			par._name = _name;
			par._description = _description;
			par._isStandart = _isStandart;
			par._isEditable = _isEditable;
			par._isGsm = _isGsm;
			// удаляем команды в par._cmdArray
			par._cmdArray.Clear();
			// Each command is copied into a fresh ModemScriptCmd so that par never shares command
			// objects with this script; CopyThisToParam then overwrites every value given to the
			// constructor. par._cmdArray must not be null, which the default constructor
			// guarantees.
			for (int i = 0; i < _cmdArray.Count; i ++)
			{
				ModemScriptCmd tmpcmd = new ModemScriptCmd(ModemScriptCmd.CmdType.AtCmd, 3000, 9600, "AT", "OK", "0");
				ModemScriptCmd thismodemcmd = (ModemScriptCmd)_cmdArray[i];
				thismodemcmd.CopyThisToParam(tmpcmd);
				par._cmdArray.Add(tmpcmd);

			}
		}
	}

	/// <summary>
	/// The send and receive buffers, _lastCommand and _strLastError are shared by every call on an
	/// instance, so overlapping calls on one instance would mix their data.
	/// </summary>
	class ModemInitter
	{
		// local vars
		private CommonNamespace.ILogger _logger;
		private CommPortClass			_commPortClass;
		//
		private const int bufferSize = 1024;
		public const string _operationComplete = "Операция успешно завершена!";
		public const string _ModemUnexpectedAnswer = "Модем выдал неожиданный ответ \"{0}\" при выполнении команды \"{1}\"";
		public const string _ModemNotFound = "Модем не отвечает. Убедитесь в том, что он правильно подключен.";
		/// <summary>
		/// Number of bytes collected so far in _rbuffer by the current RecieveModemAnswer call;
		/// each call resets it to 0.
		/// </summary>
		private int _rlength;
		private int _wlength;
		private byte[] _rbuffer = new byte[bufferSize];
		private byte[] _wbuffer = new byte[bufferSize];
		private string _strLastError;
		/// <summary>
		/// Command text as passed in, without the carriage return SendModemCommand adds;
		/// RecieveModemAnswer removes it from the front of a reply.
		/// </summary>
		private string _lastCommand;
		// предопределенные скрипты
		public ModemScript _zeroScript;
		public ModemScript _disconnectScript;         // скрипт завершения сессии

		//
		// ModemInitter
		//
		public ModemInitter()
		{
			_strLastError = "";
			_lastCommand = "";
			// инициализируем предопределенные скрипты
			_zeroScript = new ModemScript();
			// Zero script: a FindModem step, then ATZ, ATE0 and ATV1, each waiting up to 3000 ms
			// for "OK" or "0".
			_zeroScript._cmdArray.Add(new ModemScriptCmd(ModemScriptCmd.CmdType.FindModem, 3000, 9600, "", "", ""));
			_zeroScript._cmdArray.Add(new ModemScriptCmd(ModemScriptCmd.CmdType.AtCmd, 3000, 9600, "ATZ", "OK", "0"));
			_zeroScript._cmdArray.Add(new ModemScriptCmd(ModemScriptCmd.CmdType.AtCmd, 3000, 9600, "ATE0", "OK", "0"));
			_zeroScript._cmdArray.Add(new ModemScriptCmd(ModemScriptCmd.CmdType.AtCmd, 3000, 9600, "ATV1", "OK", "0"));

			_disconnectScript = new ModemScript();
			// Disconnect script: a 1200 ms pause, a ThreePlus step, another 1200 ms pause, a
			// receive-buffer clear, then ATH waiting for "OK" or "0".
			_disconnectScript._cmdArray.Add(new ModemScriptCmd(ModemScriptCmd.CmdType.Pause, 1200, 9600, "ATZ", "OK", "0"));
			_disconnectScript._cmdArray.Add(new ModemScriptCmd(ModemScriptCmd.CmdType.ThreePlus, 3000, 9600, "ATZ", "OK", "0"));
			_disconnectScript._cmdArray.Add(new ModemScriptCmd(ModemScriptCmd.CmdType.Pause, 1200, 9600, "ATZ", "OK", "0"));
			_disconnectScript._cmdArray.Add(new ModemScriptCmd(ModemScriptCmd.CmdType.ClearRxBuf, 1200, 9600, "ATZ", "OK", "0"));
			_disconnectScript._cmdArray.Add(new ModemScriptCmd(ModemScriptCmd.CmdType.AtCmd, 3000, 9600, "ATH", "OK", "0"));
		}

		/*
		 * интерфейсные методы
		 */

		// GetStrLastError()
		// получить сообщение об ошибке
		internal string GetStrLastError()
		{
			string str;
			// Hands out the stored error once and clears it, so a second call with no new failure
			// returns the success text.
			if (_strLastError != "")
			{
				str = _strLastError;
			}
			else
			{
				str = _operationComplete;
			}
			_strLastError = "";
			return str;
		}

		// SetLogger()
		internal void SetLogger(CommonNamespace.ILogger logger)
		{
			_logger = logger;
		}

		// SetCommPortClass()
		internal void SetCommPortClass(CommPortClass com)
		{
			_commPortClass = com;
		}

		//
		// AddMessageInt()
		// добавление сообщений отладки в лог
		// 
		internal void AddMessageInt(ClassError _class, int code, string msg)
		{
			// The logger is optional; without one, messages are silently dropped.
			if (_logger != null)
			{
				_logger.AddMessage((_class), code, msg);
			}
		}

		// AddExceptionMessage()
		// отладочные сообщения
		internal void AddExceptionMessage(string method, string exception)
		{
			if (_logger != null)
			{
				// The runtime type name and method signature are included so the log shows where
				// the exception came from.
				_logger.AddMessage(ClassError.exception_error, 0, "class " + this.GetType().ToString() 
					+ " method " + method + ": " + exception);
			}
		}

		// SendModemCommand()
		// Посылка модему строки команды на WriteFile
		internal TypeError SendModemCommand(string cmd)
		{
			int i;
			TypeError res = TypeError.no_error;
			// запоминаем строку последней отправленной команды
			_lastCommand = cmd;
			// добавляем в конце строки '\r'
			cmd = cmd + "\r";
			// Log
			string linestr = cmd;
			linestr = linestr.Replace("\r", "");
			linestr = linestr.Replace("\n", "");
			// This logging call sits outside the try block, so if SetCommPortClass was never
			// called the resulting exception reaches the caller instead of becoming
			// commerror_error.
			_commPortClass.AddMessageInt(ClassError.infomessage_error, 1, "Command \"" + linestr + "\"");
			//
			try
			{
				// заполняем буфер
				_wlength = cmd.Length;
				// Casting each char to byte keeps only its low 8 bits, so only ASCII text is sent
				// unchanged. A command of 1024 or more characters, counting the added carriage
				// return, overruns _wbuffer; the exception is caught below and reported as
				// commerror_error.
				for(i = 0; i < _wlength; i++)
				{
					_wbuffer[i] = (byte)(cmd[i]);
				}

				// записываем строку в порт
				res = _commPortClass.WriteData(_wbuffer, 0, _wlength);
			}
			catch(Exception e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				res = TypeError.commerror_error;
			}
			return res;
		}

		// RecieveModemAnswer()
		// Прием ответа модема на запрос
		internal TypeError RecieveModemAnswer(ref string ans, int msTimeout, ref bool stop)
		{
			// Gathers one reply by polling in slices of at most 100 ms, treating the first slice
			// that times out after some bytes have arrived as the end of the reply. Example:
			// msTimeout 3000 and "OK\r\n" arriving in one poll gives _rlength 4, and the next poll
			// times out after 100 ms, ending the loop.
			int rlength = 0;
			int readTimeout = 100;
			TypeError res = TypeError.no_error;
			DateTime time = DateTime.Now;

			_rlength = 0;
			try
			{
				// A shorter overall timeout shrinks each poll, so a single poll does not outlast
				// the whole wait.
				if (readTimeout > msTimeout) readTimeout = msTimeout;
				while(true)
				{
					TimeSpan ParseTime = DateTime.Now - time;
					// The stop flag is checked before each poll and is also passed by reference to
					// ReadAnyData; once it is set, the method returns commerror_error.
					if (stop == true)
					{
						res = TypeError.commerror_error;
						return res;
					}
					//
					if (ParseTime.TotalMilliseconds >= msTimeout)
					{
						res = TypeError.timeout_error;
						return res;
					}
					//
					res = _commPortClass.ReadAnyData(_rbuffer, _rlength, _rbuffer.Length - _rlength, readTimeout, ref rlength, ref stop);
					if (res == TypeError.no_error)
					{
						_rlength += rlength;
					}
					else if (res == TypeError.timeout_error)
					{
						if (_rlength > 0)
							break;
						Thread.Sleep(0);
					}
					else
					{
						return res;
					}
				}
			
				//
				string answer = Encoding.ASCII.GetString(_rbuffer, 0, _rlength);
				// удаляем из ответа эхо последней отправленной команды
				if (answer.StartsWith(_lastCommand))
				{
					answer = answer.Remove(0, _lastCommand.Length);
				}

				//
				if (ans != null)
				{
					ans = ans + answer;
				}

				return(TypeError.no_error);
			}
			catch (Exception exp)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), exp.Message);
				_strLastError = exp.Message;
				res = TypeError.commerror_error;
			}
			return res;
		}

		// RecieveModemAnswerEx()
		// Прием ответа модема на запрос с проверкой на ответы 1 и 2
		internal TypeError RecieveModemAnswerEx(string cmd, string ans1, string ans2, int msTimeout, ref bool stop)
		{
			// Calls RecieveModemAnswer repeatedly against one overall deadline, accumulating the
			// reply in rstring until it contains ans1 or ans2.
			string rstring = "";
			string answerstr;
			TypeError res;
			DateTime time = DateTime.Now;
			if(ans1 != "")
			{
				ans1 = ans1 + "\r";
			}
			if(ans2 != "")
			{
				ans2 = ans2 + "\r";
			}
			 
			try
			{
				while (true)
				{
					if (stop == true)
					{
						res = TypeError.commerror_error;
						break;
					}
					//
					TimeSpan ParseTime = DateTime.Now - time;
					// At the deadline, an empty rstring gives timeout_error with "Modem timeout".
					// A non-empty one gives commerror_error, and _strLastError keeps the
					// unexpected-answer text set below.
					if (ParseTime.TotalMilliseconds >=msTimeout)
					{
						if(rstring == "")
						{
							_strLastError="Modem timeout";
							AddMessageInt(ClassError.modem_error, 0, _strLastError);
							res = TypeError.timeout_error;
							break;
						}
						else
						{
							AddMessageInt(ClassError.modem_error, 1, _strLastError);
							res = TypeError.commerror_error;
							break;
						}
					}

					//
					res=RecieveModemAnswer(ref rstring, (int)(msTimeout-ParseTime.TotalMilliseconds), ref stop);
					if (res == TypeError.no_error)
					{
						if ((ans1 != "" && (rstring.IndexOf(ans1) != -1)) || (ans2 != "" && (rstring.IndexOf(ans2) != -1)))
						{
							// Log
							string linestr = rstring;
							linestr = linestr.Replace("\r", "");
							linestr = linestr.Replace("\n", "");
							_commPortClass.AddMessageInt(ClassError.infomessage_error, 1, "Answer  \"" + linestr + "\"");
							//
							break;
						}
						else
						{
							// A reply without an expected answer does not end the loop. The
							// message is stored and reading continues, so a later chunk appended
							// to rstring can still complete a match.
							answerstr = rstring;
							answerstr = answerstr.Replace("\r", "");
							answerstr = answerstr.Replace("\n", "");
							_strLastError = String.Format(_ModemUnexpectedAnswer, answerstr, cmd);
							res = TypeError.commerror_error;
						}
					}
					else if (res == TypeError.timeout_error) Thread.Sleep(0);	// time-slice!
				}
			}
			catch(Exception exp)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), exp.Message);
				_strLastError = exp.Message;
				res = TypeError.commerror_error;
			}
			return res;
		}

		/// <summary>
		/// Tries the port's current speed first without reconfiguring it, then each listed rate in
		/// turn, skipping the one equal to startBaudrate. At each speed "AT" is sent up to twice,
		/// waiting 1000 ms for "OK" or "0". Example: startBaudrate 19200 tries 19200, 9600, 115200,
		/// 1200, 2400, 4800, 38400, 57600, which is at most 8 speeds and 16 attempts; a start rate
		/// not in the list gives 9 speeds.
		/// </summary>
		internal TypeError FindModem(int startBaudrate, ref bool is_quit)
		{
			TypeError err;
			int[] baudRates = new int[8] { 9600, 115200, 19200, 1200, 2400, 4800, 38400, 57600 };
			ModemScriptCmd findModemScriptCmd = new ModemScriptCmd(ModemScriptCmd.CmdType.AtCmd, 1000, 9600, "AT", "OK", "0");
			//
			for (int i = 0; i < baudRates.Length+1; i++)
			{
				// is_quit is also passed into each receive call; once it is set here, the search
				// returns timeout_error.
				if (is_quit) return TypeError.timeout_error;
				// первая попытка поиска идет на текущей скорости порта, далее порт перенастраивается на (i-1)-й индекс скорости
				if (i > 0) // first time start with the startBaudrate (no port reopen)
				{
					if (startBaudrate == baudRates[i-1]) 
						continue;
					if ((err = _commPortClass.SetFrameParams(baudRates[i-1], 8, Parity.None, StopBits.One, Handshake.None)) != TypeError.no_error)
					{
						return err;
					}
				}
				// разрешаем два раза посылать "AT" на скорости порта
				for (int attempts = 0; attempts < 2; attempts++)
				{
					// команда AT
					if ((err = SendModemCommand(findModemScriptCmd._atCmd)) != TypeError.no_error)
					{
						return err;
					}
					// прием ответа
					err = this.RecieveModemAnswerEx(findModemScriptCmd._atCmd, findModemScriptCmd._atCmdAns1, findModemScriptCmd._atCmdAns2, findModemScriptCmd._pause, ref is_quit);
					// Only timeout_error leads to another attempt. Success and any other error,
					// including commerror_error from an unexpected reply, return at once, so the
					// search stops at the first speed that answers with anything at all.
					switch (err)
					{
						case TypeError.timeout_error:
							break;
						default:
							return err;
						case TypeError.no_error:
							return err;
					}
				}
			}
			// Reached only when every speed stayed silent on both attempts.
			return TypeError.timeout_error;
		}

		internal TypeError SendData(string cmd)
		{
			// Works like SendModemCommand, but sends cmd exactly as given with no carriage return
			// added and logs with code 0; the whole cmd becomes _lastCommand for echo removal.
			int i;
			TypeError res = TypeError.no_error;
			// запоминаем строку последней отправленной команды
			_lastCommand = cmd;
			//
			// Log
			string linestr = cmd;
			linestr = linestr.Replace("\r", "");
			linestr = linestr.Replace("\n", "");
			_commPortClass.AddMessageInt(ClassError.infomessage_error, 0, "Command \"" + linestr + "\"");
			//
			try
			{
				// заполняем буфер
				_wlength = cmd.Length;
				for(i = 0; i < _wlength; i++)
				{
					_wbuffer[i] = (byte)(cmd[i]);
				}

				// записываем строку в порт
				res = _commPortClass.WriteData(_wbuffer, 0, _wlength);
			}
			catch(Exception e)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), e.Message);
				_strLastError = e.Message;
				res = TypeError.commerror_error;
			}
			return res;
		}

		internal TypeError RecieveModemAnswerDialUp(int msTimeout, ref bool stop)
		{
			// local vars
			string rstring = "";
			// Waits like RecieveModemAnswerEx, but for "CONNECT" anywhere in the reply, and ends
			// on the first chunk that lacks it. That chunk, with CR and LF removed, becomes
			// _strLastError, and the method returns commerror_error.
			TypeError res;
			DateTime time = DateTime.Now;
			string ans1 = "CONNECT";
			try
			{
				while(true)
				{

					if (stop == true)
					{
						res = TypeError.commerror_error;
						break;
					}
					//
					TimeSpan ParseTime = DateTime.Now - time;
					if (ParseTime.TotalMilliseconds >=msTimeout)
					{
						if(rstring == "")
						{
							_strLastError="Modem timeout";
							AddMessageInt(ClassError.modem_error, 0, _strLastError);
							res = TypeError.timeout_error;
							break;
						}
						else
						{
							AddMessageInt(ClassError.modem_error, 1, _strLastError);
							res = TypeError.commerror_error;
							break;
						}
					}

					//
					res = RecieveModemAnswer(ref rstring, (int)(msTimeout-ParseTime.TotalMilliseconds), ref stop);
					if (res == TypeError.no_error)
					{
						if(rstring.IndexOf(ans1) != -1)
						{
							// Log
							string linestr = rstring;
							linestr = linestr.Replace("\r", "");
							linestr = linestr.Replace("\n", "");
							_commPortClass.AddMessageInt(ClassError.infomessage_error, 1, "Answer  \"" + linestr + "\"");
							//
							break;
						}
						else
						{
							rstring = rstring.Replace("\r", "");
							rstring = rstring.Replace("\n", "");
							_strLastError = rstring;
							res = TypeError.commerror_error;
							break;
						}
					}
					else if (res == TypeError.timeout_error) System.Threading.Thread.Sleep(0);	// time-slice!
				}
			}
			catch(Exception exp)
			{
				AddExceptionMessage(System.Reflection.MethodInfo.GetCurrentMethod().ToString(), exp.Message);
				_strLastError=exp.Message;
				res = TypeError.commerror_error;
			}
			return res;
		}
	}
}
