/*
 * Reads the records of one device archive file, one per call, into either a synchronous or an
 * asynchronous cache. Handle runs while idle: it reads the file descriptor, decides where to start
 * and how many records to fetch, and switches to the read state. While in that state the caller
 * repeatedly invokes ReadArchive, which fetches the record at _recNumber, advances it, and returns
 * to idle once the count is reached or too many CRC failures occur. FileDescr and whichever cache
 * IsSync selects must be set before either method is called.
 */
using System;
using CommonNamespace;
using LanvoTia;

namespace PeltaTo
{
	internal class FileReader
	{
		/// <summary>
		/// Up to 7 consecutive CRC failures are tolerated; the 8th ends the pass.
		/// </summary>
		public const	int MaxBadCrc = 7;
		public enum ReadState { idle = 0, read };
		private bool						_issync;
		private bool						_completed;
		private FileDescriptor			_fd;
		private ArchiveCash				_syncCash;
		private ArchiveAsyncCash			_asyncCash;
		private int							_badCrc;
		/// <summary>
		/// The next record index in the device's ring. It is not reset between passes, so an
		/// incremental pass resumes where the last one stopped.
		/// </summary>
		private int							_recNumber;
		private int							_recToRead;
		private int							_recordsRead;
		private bool						_isBusy;
		//-----------
		private FileDescriptor				_fdLast;
		private ReadState					_readState;
		private IArchiveDevice			_adi;
		/// <summary>
		/// Minimum interval between descriptor re-reads while idle, five minutes by default.
		/// </summary>
		private TimeSpan			_timediscrete = new TimeSpan(0, 5, 0);
		private DateTime					_lastReadDescrTime = new DateTime(0);
		//--------------------------------
		public FileReader(IArchiveDevice adi)
		{
			_adi			= adi;
			_completed		= false;
			_readState		= ReadState.idle;
			_fdLast			= new FileDescriptor();
			//------------
			_issync			= false;
			_badCrc			= 0;
			_isBusy			= false;
		}
		//---------------------
		public bool IsSync
		{
			get	{ return _issync;		}
			set	{ _issync = value;		}
		}
		//---------------------
		public bool Completed
		{
			get	{ return _completed;	}
		}
		//---------------------
		public FileDescriptor FileDescr
		{
			get	{ return _fd;			}
			set	{ _fd = value;			}
		}
		//---------------------
		public ArchiveCash SyncCash
		{
			get	{ return _syncCash;		}
			set { _syncCash = value;	}
		}
		//---------------------
		public ArchiveAsyncCash AsyncCash
		{
			get	{ return _asyncCash;	}
			set { _asyncCash = value;	}
		}
		//---------------------
		public TimeSpan TimeDiscrete
		{
			get	{ return _timediscrete;	}
			set {_timediscrete = value;	}
		}
		//---------------------
		public bool IsBusy
		{
			get	{ return _isBusy;		}
		}
		//---------------------
		public DateTime LastReadDescrTime
		{
			get	{ return _lastReadDescrTime;}
			set {_lastReadDescrTime = value;}
		}
		//---------------------
		public TypeError Handle(bool archiveCmd)
		{
			// Does nothing while a read pass is active. Only a failed descriptor read returns an
			// error code other than timeout_error; every other path returns no_error.
			Byte reason = 0;
			TypeError result = TypeError.logicerror_error;
			//---------------------
			if(_readState == ReadState.idle)
			{
				_isBusy = false;
				//---------------------
				if(!_completed)
				{
					// The device call receives _fileno - 1, while the log message shows _fileno
					// itself.
					_adi._transmitChanel.AddMessage(ClassError.infomessage_error,
						0, "Начальное чтение дескриптора файла " + _fd._fileno + "...");
					//---------------------
					result = _adi.ReadFileDescriptor(_fd._fileno - 1, _fd, ref reason);
					if(result == TypeError.no_error)
					{
						_lastReadDescrTime = DateTime.Now;
						//---------------------
						if(_fd._totalCounter > 0)
						{
							// The ring has wrapped, so the oldest record sits at nextidx. For
							// example, with reccount 100, total 250 and nextidx 51, the pass
							// starts at 51 and reads 100 records.
							if(_fd._totalCounter > _fd._reccount)
							{ 
								_recNumber = _fd._nextidx;
								_recToRead = _fd._reccount;
							}
							else		// догружаем то что есть
							{
								// Not yet wrapped, so reading starts at 1. With a total of 40,
								// records 1 to 40 are read.
								_recNumber = 1;
								_recToRead = (int)_fd._totalCounter;
							}
							//----------------
							_isBusy = true;
							_readState = ReadState.read;
							//----------------
							_recordsRead = 0;
							_badCrc = 0;
						}
						else	// Устройство еще не сохраняло данных в архив
						{
							// An empty archive counts as complete, so later calls take the
							// periodic re-read path.
							_completed = true;
						}
					}
					else
						return result;
				}
				else
				{
					// An archive command forces the re-read regardless of the elapsed time.
					if((DateTime.Now - _lastReadDescrTime >= _timediscrete) || archiveCmd)
					{
						//          Сохранить     Прочесть
						// Тотал       2            5
						// 5 - 2 = 3 записи
						_fdLast.CopyFrom(_fd);
						//---------------------
						_adi._transmitChanel.AddMessage(ClassError.infomessage_error,
							0, "Чтение дескриптора файла " + _fd._fileno + "...");
						//---------------------
						result = _adi.ReadFileDescriptor(_fd._fileno - 1, _fd, ref reason);
						if(result == TypeError.no_error)
						{
							_lastReadDescrTime = DateTime.Now;
							//---------------------
							if(_fd._totalCounter != _fdLast._totalCounter)
							{
								if(_fd._totalCounter < _fdLast._totalCounter)
								{
									// A counter that went backwards resets _completed, so the next
									// call performs a full initial read, and this call returns
									// timeout_error.
									_completed = false;
									return TypeError.timeout_error;
								}
								else
								{
									// Reads only the new records: with a previous total of 2 and a
									// current total of 5, 3 records are read starting at the
									// retained _recNumber.
									_isBusy = true;
									_readState = ReadState.read;
									//---------------------
									_recToRead = (int)(_fd._totalCounter - _fdLast._totalCounter);
									//---------------------
									_recordsRead = 0;
									_badCrc = 0;
								}
							}
						}
						else
							return result;
					}
				}
			}
			//---------------------
			return TypeError.no_error;
		}
		//---------------------
		public TypeError ReadArchive()
		{
			// Unless _issync is set, arec is tagged with the file number, so the asynchronous
			// cache can count per file.
			bool		completed = false;
			TypeError	result = TypeError.no_error;
			//---------------------
			ArchiveCashRecord rec = _adi.NewRecord();
			ArchiveAsyncCashRecord arec = new ArchiveAsyncCashRecord(0);
			if(!_issync)
				arec._fileno = _fd._fileno;
			//---------------------
			result = _adi.ReadArchive(_fd, _recNumber);
			// A failed device read returns early without counting or advancing, so the next call
			// retries the same index.
			if(result != TypeError.no_error)
				return result;
			//---------------------
			if(_issync)
			{
				rec.GetFromBuffer(_adi.BufferArch, 0, _adi._transmitChanel);
			}
			else
			{
				arec.GetFromBuffer(_adi.BufferArch, 0, _adi._transmitChanel);
			}
			//---------------------
			_recordsRead++;
			// Counted and advanced even when the CRC fails, so bad records still use up
			// _recToRead.
			_recNumber = (UInt16)Common.GetNextIdx(_recNumber, 1, _fd._reccount);
			//---------------------
			if(CheckSumm.CRC32(_adi.BufferArch, _fd._reclength))
			{
				// The CRC is checked over _fd._reclength bytes of BufferArch after decoding. A
				// good record resets the consecutive-failure count.
				_badCrc = 0;
				//---------------------
				if(_issync)
				{
					// Records are added only if their second, minute, hour, day and month fall
					// under these upper limits.
					if(rec._chrono.Sec < 60 && rec._chrono.Min < 60 && rec._chrono.Hour < 24
						&& rec._chrono.Day <= 31 && rec._chrono.Month <= 12)
						_syncCash.Add(rec);
				}
				else
				{
					if(arec._FEVS_Sys_RTC.Sec < 60 && arec._FEVS_Sys_RTC.Min < 60 && arec._FEVS_Sys_RTC.Hour < 24
						&& arec._FEVS_Sys_RTC.Day <= 31 && arec._FEVS_Sys_RTC.Month <= 12)
						_asyncCash.Add(arec);
				}
			}
			else
			{
				if(_issync)
				{
					// CRC failures count only once the cache already holds records, so failures
					// before any valid record never end the pass early.
					if(_syncCash.GetCount() > 0)
					{
						_badCrc++;
						//---------------------
						if(_badCrc > MaxBadCrc)
						{
							completed = true;
						}
					}
				}
				else
				{
					if(_asyncCash.GetCount(arec._fileno) > 0)
					{
						_badCrc++;
						//---------------------
						if(_badCrc > MaxBadCrc)
						{
							completed = true;
						}
					}
				}
			}
			//---------------------
			if(_recordsRead >= _recToRead)
			{
				// Reaching the planned count ends the pass even if some records were rejected.
				completed = true;
			}
			//---------------------
			if(completed)
			{
				// On finishing, the reader returns to idle and sorts the target cache once.
				_completed = true;
				_readState = ReadState.idle;
				if(_issync)
					_syncCash.Sort();
				else
					_asyncCash.Sort();
			}
			//---------------------
			return result;
		}
	}
}
