/*
 * Computes checksums over byte arrays: a CRC-16 using the reflected 0xA001 polynomial, an 8-bit
 * two's-complement sum, a CRC-32 residue check, and a CRC-16 using the reflected 0x8408 polynomial
 * that is inverted at the end. Every method is static and keeps no state. The per-byte helpers
 * fold one byte into a running register that the caller passes in and gets back.
 */
using System;

namespace LanvoTia
{
	/// <summary>
	/// Summary description for CheckSumm.
	/// </summary>
	internal class CheckSumm
	{
		public	const ulong		CRC32_Pre	= 0xFFFFFFFF;
		public	const ulong		CRC32_Pnom	= 0xEDB88320;
		public	const ulong		CRC32_XOR	= 0xFFFFFFFF;

		public	const ushort	CRC16_Pre	= 0xFFFF;
		public	const ushort	CRC16_Pnom	= 0x8408; 
		public	const ushort	CRC16_XOR	= 0xFFFF;

		public static ushort Crc16(byte[] Data, int size)
		{
			byte	j;
			int		count = size;
			ushort		CRC = 0xFFFF;
			int		data_ptr = 0;

			while(count-- > 0)
			{
				// Equivalent to CRC ^ Data[data_ptr]: the high byte is kept and the data byte is
				// XORed into the low byte. For example, 0xFFFF with 0x01 gives 0xFF00 + 0xFE =
				// 0xFFFE.
				CRC = (ushort)(CRC / 0x100 * 0x100 + ((CRC % 0x100) ^  Data[data_ptr]));
				for(j = 0; j < 8; j++)
				{
					if(( CRC & 01 ) == 0x01) 
					{
						CRC = (ushort)( (CRC >> 1) ^  0xA001 );
					}
					else
					{
						CRC = (ushort)(CRC >> 1);
					}
				}
				data_ptr++;
			}
			return CRC;
		}

		public static byte Crc( byte[] Data, int length)
		{
			byte Crc = 0;
			Int16 i = 0;

			for(i = 0; i < length; i++)
			{
				Crc += Data[i];
			}
			// Negates the wrapping byte sum, so the data plus this checksum totals zero mod 256.
			// For example, bytes 0x10 and 0x20 sum to 0x30, which gives 0xD0.
			return (Crc = (byte)(~Crc+1));  
		}
		// CRC32
		public static bool CRC32(byte[] Data, ulong len)
		{
			ulong	i;
			ulong	CRC = 0xFFFFFFFF;

			for(i = 0; i < len; i++)
			{
				CRC = CRC32_Calc_Byte(Data[i], CRC);
			}
			if (CRC32_Check(CRC))
			{
				return true;
			}

			return false;
		}

		public static	ulong	CRC32_Calc_Byte(byte _D, ulong _C)
		{
			byte	i = 8;

			_C ^= ((ulong)_D & 0xFF);
			do     // Обработай все биты
			{
				// Образец сдвигается справа
				if(( _C & 01 ) != 0) 
					_C = (_C >> 1) ^ CRC32_Pnom; 
				else 
					_C >>= 1;
			} while(--i != 0);
			return _C;   // Вывести регистр CRC
		}


		public static	bool CRC32_Check(ulong _C)
		{
			// The data must end with its own little-endian CRC-32; the register, not XORed, then
			// lands on this standard CRC-32 residue.
			if(_C !=  0xDEBB20E3) return	false;

			return true;
		}

		public static	ushort	CRC16_Calc_Byte(byte _D, ushort _C)
		{
			byte	i = 8;

			_C ^= (ushort)(_D &  0xFF);
			do     // Обработай все биты
			{
				// Образец сдвигается справа
				if(( _C & 01 ) != 0) 
					_C = (ushort)((_C >> 1) ^ CRC16_Pnom); 
				else 
					_C >>= 1;
			} while(--i != 0);
			return _C;   // Вывести регистр CRC
		}


		public static ushort Crc16PC(byte[] Data, int size)
		{
			ushort	i;
			ushort	CRC = 0xFFFF;

			for(i = 0; i < size; i++)
			{
				CRC = CRC16_Calc_Byte(Data[i], CRC);
			}
			CRC ^= 0xFFFF;
			return CRC;
		}

		public static	bool CRC16_Check(ulong _C)
		{
			if(_C !=  0x0000F0B8) return	false;

			return true;
		}

	}
}
