using System;

namespace PeltaTo
{
/// <summary>
/// Дескриптор архива Raltano
/// </summary>
	internal class FileDescriptor
	{
		// Тип файла архива
		public enum Type
		{
			Events_Arch = 0,
			Hour_Arch,
			Daily_Arch,
			Month_Arch,
			Min_Arch,
			Size_Arch
		}
		
		public ushort _fileno;		// Порядковый номер файла конфигурации
		public ushort _descrlength;	// Длина дескриптора в байтах
		public ushort _rectype;		// Тип записи
		public ushort _reccount;	// Количество записей в файле
		public ushort _reclength;	// Размер одной записи в байтах
		public ushort _filetype;	// Тип файла архива
		public ushort _nextidx;		// Номер следующей записи для записи
		/// <summary>
		/// The only 32-bit field; all others are 16-bit.
		/// </summary>
		public uint _totalCounter;	// Общее количество записей
			
		public FileDescriptor()
		{
			_fileno = 0;
			_descrlength = 0;
			_rectype = 0;
			_reccount = 0;
			_reclength = 0;
			_filetype = 0;
			_nextidx = 0;
			_totalCounter = 0;
		}
		
		/// <summary>
		/// Record 0 of file fileno as ReadModbus_14 leaves it: seven words, then the 32-bit total.
		/// Fields are taken with BitConverter, so the byte order of each word follows the host
		/// (little-endian on Windows) as the buffer is filled by ReadModbus_14.
		/// </summary>
		public void FromBuffer(ushort fileno, byte[] buffer)
		{
			_fileno = fileno;
			_descrlength = BitConverter.ToUInt16(buffer, 0);
			_rectype = BitConverter.ToUInt16(buffer, 2);
			_reccount = BitConverter.ToUInt16(buffer, 4);
			_reclength = BitConverter.ToUInt16(buffer, 6);
			_filetype = BitConverter.ToUInt16(buffer, 8);
			_nextidx = BitConverter.ToUInt16(buffer, 10);
			_totalCounter = BitConverter.ToUInt32(buffer, 12);
		}

		public void CopyFrom(FileDescriptor src)
		{
			_fileno = src._fileno;
			_descrlength = src._descrlength;
			_rectype = src._rectype;
			_reccount = src._reccount;
			_reclength = src._reclength;
			_filetype = src._filetype;
			_nextidx = src._nextidx;
			_totalCounter = src._totalCounter;
		}
	}
}
