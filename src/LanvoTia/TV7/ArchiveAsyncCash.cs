using System;
using System.Collections;
using CommonNamespace;
using Device_TV7_Internal;
namespace LanvoTia.TV7
{
	/// <summary>
	/// Запись в кеше асинхронного чтения архива TV7
	/// </summary>
	internal class ArchiveAsyncCashRecord
	{
		public DateTime _chrono;
		public int	_increment;
		public string _strDescr = "";
		public string[] _strValue = new string[2];
	}

	/// <summary>
	/// Кеш асинхронного чтения архива TV7
	/// </summary>
	internal class ArchiveAsyncCash
	{
		// счетчик добавленных записей
		private int increment = 0;

		// список записей: новые помещаются в конец списка
		private ArrayList _records = new ArrayList();

		// размер кеша
		private const int _maxreccnt = 1000;

		// конструктор
		public ArchiveAsyncCash(){}

		// добавление записи в кеш. Параметры записи выставляет сам TV7
		public void Add(CAsyncArchRec par)
		{
			// контроль переполнения списка
			if (_records.Count >= _maxreccnt)
				_records.RemoveAt(0);

			// создать и добавить запись в список
			ArchiveAsyncCashRecord rec = new ArchiveAsyncCashRecord();
			// Device years are two-digit offsets from 2000; an out-of-range field makes the
			// DateTime constructor throw, and the record is then not added.
			rec._chrono = new DateTime(par.year+2000, par.mon, par.day, par.hour, par.min, par.sec);
			// The counter keeps growing across Clear and after evictions, so it orders records by
			// arrival even when list positions shift.
			rec._increment = increment++;
			rec._strDescr = par.strDescr;
			rec._strValue[0] = par.strValue[0];
			rec._strValue[1] = par.strValue[1];
			_records.Add(rec);
		}

		// очистить кэш
		public void Clear()
		{
			_records.Clear();
		}

		public int GetCount()
		{
			return _records.Count;
		}

		public ArchiveAsyncCashRecord GetAt(int i)
		{
			// Negative indexes are not guarded and will throw from the ArrayList.
			if (i < _records.Count)
				return (ArchiveAsyncCashRecord)_records[i];
			else
				return null;
		}
	}
}
