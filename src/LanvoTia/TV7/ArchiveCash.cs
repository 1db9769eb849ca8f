using System;
using System.Collections;
using CommonNamespace;
using Device_TV7_Internal;
namespace LanvoTia.TV7
{
	/// <summary>
	/// Запись в кеше архива TV7, через который идет побайтовое чтение
	/// </summary>
	internal class ArchiveCashRecord
	{
		// максимальный размер записи
		public const int _maxdata = 400;

		/// <summary>
		/// Copied rather than referenced in the constructor, so later changes to the caller's
		/// Chrono do not alter the cached key.
		/// </summary>
		public Chrono _chrono = new Chrono();
		public byte _error;
		public byte[] _data = new byte[_maxdata]; // full data of record
		public int	_length;

		// конструктор
		public ArchiveCashRecord(Chrono chrono, byte error, byte[] data, int length)
		{
			_chrono.Copy(chrono);
			_error = error;
			// Length is clamped first to the source array and then to the 400-byte record buffer;
			// for example a length of 500 with a 450-byte array stores 400 bytes.
			if (length > data.Length)
				length = data.Length;
			int ltemp = length<_data.Length ? length : _data.Length;
			Array.Copy(data, 0, _data, 0, ltemp);
			_length = ltemp;
		}
	}

	/// <summary>
	/// Кеш побайтового чтения архива TV7
	/// </summary>
	internal class ArchiveCash
	{
		// список записей: новые помещаются в конец списка
		private ArrayList _records = new ArrayList();

		// размер кеша
		private const int _maxreccnt = 1440;

		// конструктор
		public ArchiveCash(){}

		// добавление записи в кеш. Параметры записи выставляет сам TV7
		public void Add(Chrono chrono, byte error, byte[] data, int length)
		{
			// контроль переполнения списка
			if (_records.Count >= _maxreccnt)
				_records.RemoveAt(0);

			// создать и добавить запись в список
			ArchiveCashRecord rec = new ArchiveCashRecord(chrono, error, data, length);
			_records.Add(rec);
		}

		// поиск записи в кеше по хроно: возвращет NULL, если ничего не найдено
		public ArchiveCashRecord Search(Chrono chrono)
		{
			// Linear scan from oldest to newest; the first record with an equal date and time down
			// to the second wins, so duplicates added later are never returned.
			for (int i=0; i<_records.Count; i++)
			{
				ArchiveCashRecord rec = (ArchiveCashRecord)_records[i];
				if((rec._chrono.da_day == chrono.da_day) &&
					(rec._chrono.da_mon == chrono.da_mon) &&
					(rec._chrono.da_year == chrono.da_year) &&
					(rec._chrono.ti_hour == chrono.ti_hour) &&
					(rec._chrono.ti_min == chrono.ti_min) &&
					(rec._chrono.ti_sec == chrono.ti_sec))
					return rec;
			}
			return null;
		}

		// очистить кэш
		public void Clear()
		{
			_records.Clear();
		}
	}
}
