/*
 * Polls a list of FileReader objects and folds their state into busy and completed flags for one
 * archive type. IsBusy, Completed and GetBusy report what the last Handle pass found, so Handle
 * must run first.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using CommonNamespace;

namespace PeltaTo
{
	/// <summary>
	/// Polls all file readers of one archive type and aggregates their busy and completed state.
	/// </summary>
	internal class ArchiveReader
	{
		private bool						_isbusy;
		private bool						_completed;
		private IArchiveDevice			_adi;
		private int						_archType;

		List<FileReader>	_readers	= new List<FileReader>();

		private DateTime			_lastUpdateTime = new DateTime(0);
		//---------------------
		public ArchiveReader(IArchiveDevice adi, int archType)
		{
			_adi		= adi;
			_archType	= archType;
		}
		//---------------------
		public List<FileReader> Readers
		{
			get { return _readers;			}
		}
		//---------------------
		public bool IsBusy
		{
			get { return _isbusy;			}
		}
		//---------------------
		public bool Completed
		{
			get	{ return _completed;		}
		}
		//---------------------
		public DateTime LastUpdateTime
		{
			get	{ return _lastUpdateTime;	}
			set	{ _lastUpdateTime = value;	}
		}
		//---------------------
		public int ArchType
		{
			get	{ return _archType;			}
		}
		//---------------------
		public TypeError Handle(bool archiveCmd)
		{
			int i;
			int activeCnt	= 0;
			int	idleCnt		= 0;
			TypeError result = TypeError.no_error;
			//---------------------
			for(i = 0; i < _readers.Count; i++)
			{
				TypeError r;
				//---------------------
				result = r = _readers[i].Handle(archiveCmd);
				if(r == TypeError.no_error)
				{
					if(_readers[i].IsBusy)
						activeCnt++;
				}
				else
					return result;
				//---------------------
				if(_readers[i].Completed)
					idleCnt++;
			}
			//---------------------
			if(activeCnt == 0)
			{
				// With no busy reader, Handle returns timeout_error. An empty list takes this path
				// and also counts as completed, since 0 equals 0. Three readers with one busy give
				// no_error and IsBusy true.
				_isbusy = false;
			}
			else
			{
				_isbusy = true;
			}
			//---------------------
			_completed = (idleCnt == _readers.Count);
			//---------------------
			if(activeCnt > 0)
				return TypeError.no_error;
			else
				return TypeError.timeout_error;
		}
		//---------------------
		public FileReader GetBusy()
		{
			if(_isbusy)
			{
				for(int i = 0; i < _readers.Count; i++)
				{
					if(_readers[i].IsBusy)
						return _readers[i];
				}
				return null;
			}
			else
				return null;
		}
	}
}
