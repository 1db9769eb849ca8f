/*
 * Decodes event archive records from a device buffer and keeps them in one bounded cache shared by
 * several files. A reader fills a fresh ArchiveAsyncCashRecord with GetFromBuffer and passes it to
 * Add. Add marks the cache unsorted and raises the new-data flag. Sort then orders records by
 * global counter, and IsAdd with ClearAdd let a consumer notice additions since it last cleared
 * the flag.
 */
using System;
using System.Collections;
using CommonNamespace;

namespace PeltaTo
{
	/// <summary>
	/// One event archive record; _fileno tags which file it came from, since several files share
	/// one cache.
	/// </summary>
	internal class ArchiveAsyncCashRecord
	{
		public Byte		_FEVS_event;
		public uint		_FEVS_iTime_Stamp;
		public uint		_FEVS_eTime_Stamp;
		public RTC		_FEVS_Sys_RTC;
		public byte		_FEVS_ptype;
		public ushort	_FEVS_iID;
		public Byte []	_FEVS_OldVal;
		public Byte []	_FEVS_NewVal;
		public Byte []	_FEVS_Key_UID;
		public uint		_Sys_Errors;
		public uint		_RecordCounterGlob;
		public ushort	_fileno;
		//---------------------			
		public ArchiveAsyncCashRecord(ushort file)
		{
			_fileno = file;

			_FEVS_event = 0;
			_FEVS_iTime_Stamp = 0;
			_FEVS_eTime_Stamp = 0;
			_FEVS_Sys_RTC = new RTC();
			_FEVS_ptype = 0;
			_FEVS_iID = 0;
			// OldVal, NewVal and Key_UID are preallocated at 8, 8 and 4 bytes because
			// GetFromBuffer copies into these arrays in place rather than replacing them.
			_FEVS_OldVal = new Byte[8];
			_FEVS_NewVal = new Byte[8];
			_FEVS_Key_UID = new Byte[4];
			_Sys_Errors = 0;
			_RecordCounterGlob = 0;
		}
		//---------------------
		public void GetFromBuffer(Byte [] buffer, int offset, ILogger logger)
		{
			// The first 8 bytes after offset are skipped, not decoded. Fields after Sys_RTC shift
			// with the length FromBuffer returns. With no bounds check or catch, a buffer too
			// short for this layout throws out of the method.
			int getLen = offset;
			//---------------------
			getLen += 8;
			//---------------------		|	event (1); 
			_FEVS_event = buffer[getLen++];
			//---------------------		|	iTime_Stamp (4);
			_FEVS_iTime_Stamp = BitConverter.ToUInt32(buffer, getLen);
			getLen += sizeof(uint);
			//---------------------		|	eTime_Stamp (4);
			_FEVS_eTime_Stamp = BitConverter.ToUInt32(buffer, getLen);
			getLen += sizeof(uint);
			//---------------------		|	Sys_RTC (8);
			getLen += _FEVS_Sys_RTC.FromBuffer(buffer, getLen, logger);
			//---------------------		|	ptype (1);
			_FEVS_ptype = buffer[getLen++];
			//---------------------		|	iID (2);
			_FEVS_iID = BitConverter.ToUInt16(buffer, getLen);
			getLen += sizeof(ushort);
			//---------------------		|	OldVal (8);
			Array.Copy(buffer, getLen, _FEVS_OldVal, 0, 8);
			getLen+=8;
			//---------------------		|	NewVal (8);
			Array.Copy(buffer, getLen, _FEVS_NewVal, 0, 8);
			getLen+=8;
			//---------------------		|	Key_UID (4);
			Array.Copy(buffer, getLen, _FEVS_Key_UID, 0, 4);
			getLen+=4;
			//---------------------		|	Sys_Errors (4);
			_Sys_Errors = BitConverter.ToUInt32(buffer, getLen);
			getLen += sizeof(uint);
			//---------------------		|	RecordCounterGlob (4);
			_RecordCounterGlob = BitConverter.ToUInt32(buffer, getLen);
			getLen += sizeof(uint);
		}
	};

	/// <summary>
	/// Shared event cache for all files, ordered by global counter after Sort.
	/// </summary>
	internal class ArchiveAsyncCash
	{
		/// <summary>
		/// Eviction drops the oldest inserted record regardless of file.
		/// </summary>
		private const int _maxreccnt = 3072;
		/// <summary>
		/// Every Add raises _add and only ClearAdd lowers it; Clear leaves it unchanged.
		/// </summary>
		private	bool _add;
		private ArrayList _records = new ArrayList();
		/// <summary>
		/// Starts true and is set again by Add and Clear, so Sort does its pass only after a
		/// change.
		/// </summary>
		private bool _sort = true;

		public void Add(ArchiveAsyncCashRecord rec)
		{
			// The limit counts records of all files together, so one file's reads can evict
			// another file's records.
			if(_records.Count >= _maxreccnt)
				_records.RemoveAt(0);
			//---------------------
			_records.Add(rec);
			_sort = true;
			//---------------------
			_add  = true;
		}
		public void Sort()
		{
			if(_sort)
			{
				// Exchange sort ascending by _RecordCounterGlob. Counters 5,3,4 become 3,5,4 after
				// i=0, then 3,4,5 after i=1.
				for(int i = 0; i < _records.Count; i++)
				{
					for(int j = i + 1; j < _records.Count; j++)
					{
						if(((ArchiveAsyncCashRecord)_records[j])._RecordCounterGlob <
							((ArchiveAsyncCashRecord)_records[i])._RecordCounterGlob)
						{
							object temp = _records[i];
							//--------------------
							_records[i] = _records[j];
							_records[j] = temp;
						}
					}
				}
			}
			_sort = false;
		}
		/// <summary>
		/// If no record matches the file, or all matches have counter 0, null is returned.
		/// </summary>
		public ArchiveAsyncCashRecord GetLast(ushort file)
		{
			if(_records.Count > 0)
			{
				int idx = -1;
				ulong max = 0;
				for(int i = 0 ; i < _records.Count; i++)
				{
					ArchiveAsyncCashRecord r = (ArchiveAsyncCashRecord)_records[i];
					// Strict > means the earliest index wins among records with equal maximum
					// counters.
					if(r._fileno == file && r._RecordCounterGlob > max)
					{
						idx = i;
						max = r._RecordCounterGlob;
					}
				}
				return idx < 0 ? null : (ArchiveAsyncCashRecord)_records[idx];
			}
			return null;
		}
		/// <summary>
		/// Returns 0 both for an empty cache and when all counters are 0.
		/// </summary>
		public ulong GetMaxRecordCounterGlob()
		{
			if(_records.Count > 0)
			{
				// idx starts at 0, so with all counters 0 the first record's 0 is returned. Unlike
				// GetLast, the scan spans every file.
				int idx = 0;
				ulong max = 0;
				for(int i = 0 ; i < _records.Count; i++)
				{
					ArchiveAsyncCashRecord r = (ArchiveAsyncCashRecord)_records[i];
					if(r._RecordCounterGlob > max)
					{
						idx = i;
						max = r._RecordCounterGlob;
					}
				}
				return ((ArchiveAsyncCashRecord)_records[idx])._RecordCounterGlob;
			}
			return 0;
		}
		public void Clear()
		{
			_records.Clear();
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
		/// <summary>
		/// Counts by linear scan over the whole cache.
		/// </summary>
		public int GetCount(ushort file)
		{
			uint cnt = 0;
			for(int i = 0 ; i < _records.Count; i++)
			{
				ArchiveAsyncCashRecord r = (ArchiveAsyncCashRecord)_records[i];
				if(r._fileno == file)
				{
					cnt++;
				}
			}

			return (int)cnt;
		}
		public int GetTotalCount()
		{
			return _records.Count;
		}
		public ArchiveAsyncCashRecord GetAt(int i)
		{
			// A negative i passes this check, and the ArrayList indexer then throws.
			if(i < _records.Count)
				return (ArchiveAsyncCashRecord)_records[i];
			else
				return null;
		}
	}
}
