namespace LanvoTia
{
	/// <summary>
	/// Summary description for Chrono.
	/// </summary>
	internal	class Chrono	// Структура данных с датой и временем, формат записи как на тесте.
	{
		/// <summary>
		/// Date and time are kept as raw bytes; zero in every field means cleared, which is not a
		/// valid day or month.
		/// </summary>
		public byte	da_day=0;	/* 1 .. 31 */
		public byte da_mon=0; /* 1 .. 12 */
		/// <summary>
		/// The year is a single byte, so only a two-digit or offset year fits.
		/// </summary>
		public byte da_year=0;
		public byte ti_hour=0; /* 0 .. 23 */
		public byte ti_min=0; /* 0 .. 59 */
		public byte ti_sec=0; /* 0 .. 59 */

		// Очистка
		public	void	Clear()
		{
			da_day = 0;
			da_mon = 0;
			da_year = 0;
			ti_hour = 0;
			ti_min = 0;
			ti_sec = 0;
		}

		// Копирование
		public	void	Copy(Chrono src)
		{
			da_day = src.da_day;
			da_mon = src.da_mon;
			da_year = src.da_year;
			ti_hour = src.ti_hour;
			ti_min = src.ti_min;
			ti_sec = src.ti_sec;
		}

		public	Chrono()
		{
			Clear();
		}
	}

	/// <summary>
	/// Hour-resolution archive stamp; it has no minutes or seconds and no Copy method.
	/// </summary>
	internal class ChronoArch	// Структура данных с датой и временем, формат записи как на тесте.
	{
		public byte	da_day=0;	/* 1 .. 31 */
		public byte da_mon=0; /* 1 .. 12 */
		public byte da_year=0;
		public byte ti_hour=0; /* 0 .. 23 */

		// Очистка
		public	void	Clear()
		{
			da_day = 0;
			da_mon = 0;
			da_year = 0;
			ti_hour = 0;
		}

		public	ChronoArch()
		{
			Clear();
		}
	}
}
