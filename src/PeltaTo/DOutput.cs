namespace PeltaTo
{
    using System;
    using CommonNamespace;
    using System.Runtime.InteropServices;

    internal class DOutput
    {
        #region public members

        public const int	DOUTPUTCNT	= 1;

        /// <summary>
        /// Mode numbers match tDOut and the indexes of StrMode.
        /// </summary>
        public ushort _mode;			// режим работы дискретного выхода                     	2
        /// <summary>
        /// Set point compared with P1, P2 or G in modes 3..8.
        /// </summary>
        public float _ustavka;			// уставка для включения по P1, P2 или G          		4

        /// <summary>
        /// Конструктор
        /// </summary>
        public DOutput()
        {
            Clear();
        }

        /// <summary>
        /// Размер данных в буфере
        /// </summary>
        public int Size { get { return 6; } }

        /// <summary>
        /// Обнуляет значения
        /// </summary>
        public void Clear()
        {
            _mode = 0;
            _ustavka = 0;
        }

        /// <summary>
        /// Копирование буфера
        /// </summary>
        /// <param name="buffer">Буфер из которого копируется</param>
        /// <param name="offset">Смещение от начала буфера</param>
        /// <param name="logger">Куда писать ошибки</param>
        /// <returns>Количество считанных байт</returns>
        public int FromBuffer(byte[] buffer, int offset, ILogger logger)
        {
            int count = 0;
            try
            {
                // BitConverter uses the machine byte order, little-endian on Windows.
                _mode = BitConverter.ToUInt16(buffer, offset + count);
                count += Marshal.SizeOf(_mode);
                _ustavka = BitConverter.ToSingle(buffer, offset + count);
                count += Marshal.SizeOf(_ustavka);
                // Logs but does not reject a wrong length; the caller gets count either way.
                if (count != Size)
                {
                    logger.AddMessage(ClassError.exception_error, 0, GetType().ToString() + " unexpected length");
                }
            }
            catch (Exception e)
            {
                // On an exception, for example a buffer shorter than offset + 6, count holds only
                // the bytes read before the failure and the fields may be half updated.
                logger.AddMessage(ClassError.exception_error, 0, e.Message);
            }
            return count;
        }

        /// <summary>
        /// Копирование в буфер
        /// </summary>
        /// <param name="buffer">Что копируется</param>
        /// <param name="offset">Смещение в буфере</param>
        /// <param name="logger">Куда писать ошибки</param>
        /// <returns>Количество записанных байт</returns>
        public int ToBuffer(byte[] buffer, int offset, ILogger logger)
        {
            int count = 0;
            try
            {
                // Each helper advances count through ref, so offset + count moves to the next
                // field; the order must mirror FromBuffer.
                Common.UInt16ToBuffer(_mode, buffer, offset + count, ref count);
                Common.FloatToBuffer(_ustavka, buffer, offset + count, ref count);
                if (count != Size)
                {
                    logger.AddMessage(ClassError.exception_error, 0, GetType().ToString() + " unexpected length");
                }
            }
            catch (Exception e)
            {
                logger.AddMessage(ClassError.exception_error, 0, e.Message);
            }
            return count;
        }

        /// <summary>
        /// Копирует различные свойства
        /// </summary>
        /// <param name="src">Источник</param>
        public void CopyFrom(DOutput src)
        {
            _mode = src._mode;
            _ustavka = src._ustavka;
        }

        #endregion
        #region режимы

        /// <summary>
        /// Режимы работы дискретного выхода
        /// </summary>
        public enum tDOut
        {
            off_dout = 0,  //0-выключен
            din1_dout, //1-вкл. по сраб.дискр.вх.1
            din2_dout, //2-вкл. по сраб.дискр.вх.2
            p1more_dout,   //3-вкл. при P1>уставки
            p1less_dout,   //4-вкл. при P1<уставки
            p2more_dout,   //5-вкл. при P2>уставки
            p2less_dout,   //6-вкл. при P2<уставки
            gmore_dout,    //7-вкл. при G>уставки
            gless_dout,    //8-вкл. при G<уставки
            mdb_dout,      //9-вкл. по ком.RS-232
            /// <summary>
            /// Count of modes; valid modes are below this value.
            /// </summary>
            size_dout	//10 - размер для защиты
        }

        #endregion
        #region названия режимов

        /// <summary>
        /// Ten captions, one per tDOut value from off_dout to mdb_dout; size_dout has no caption.
        /// </summary>
        public static string[] StrMode = new string[] {
			"выключен",	// 0
			"вкл. по сраб.дискр.вх.1", // 1
 			"вкл. по сраб.дискр.вх.2", // 2
 			"вкл. при P1>уставки", // 3
 			"вкл. при P1<уставки", // 4
			"вкл. при P2>уставки", // 5
			"вкл. при P2<уставки", // 6
			"вкл. при G>уставки", // 7
			"вкл. при G<уставки", // 8
			"вкл. по ком.RS-232", // 9
		};

        #endregion

    }
}
