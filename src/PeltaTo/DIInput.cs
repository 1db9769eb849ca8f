/*
 * Holds the settings of one discrete input (mode, contact level, pulse weight and debounce time)
 * and converts them to and from a 10-byte block in a byte buffer. FromBuffer and ToBuffer handle
 * the fields in the same order and advance a local offset by each field's size. Both log, rather
 * than throw, when the buffer is too short or the length comes out wrong.
 */
using System;
using CommonNamespace;
using System.Runtime.InteropServices;

namespace PeltaTo
{
    class DIInput
    {
        public const int DIINPUTCNT = 2; // число входных импульсных сигналов

        //************** параметры *****************************
        public enum tDIType
        {
            notused_ditype = 0,             // не используется
            impulse_count_ditype,           //счетчик импульсов
            discrete_inp_ditype,            // дискретный вход
            size_ditype
        };

        public enum tLevelType
        {

            nz_leveltype = 0,    // замыкание на контакт
            nr_leveltype,       // размыкание контакта
            size_leveltype
        };
        /// <summary>
        /// Holds one label per tDIType value before size_ditype, in enum order, so a stored _type
        /// can index it. StrLevelType below does the same for tLevelType.
        /// </summary>
        public static string[] StrDIType =
        {
                "не исп.","счет имп.","дискр.вход"};
        public static string[] StrLevelType =
        {
                "НЗ","НР"};
        
        
        // Тип по 
        public ushort _type;      // тип по tDIType
        // Уровень входа
        public ushort _level;     // уровень по tLevelType
        // Вес импульса
        public float _weight;     // вес импульса в граммах - для счетчика импульсов
        // Время антидребезга
        public ushort _tantibounce; // время антидребезга [10..60000]

        //**********************************************************

        public DIInput() 
        {
            Clear();
        }

        public int Size
        {
            get
            {
                // Two ushorts, a float and another ushort: 2 + 2 + 4 + 2 = 10 bytes.
                return 10;
            }
        }

        public void Clear()
        {
             _type=0;
             _level=0;
             _weight=0;
             _tantibounce=0;
        }



       
        public int FromBuffer(byte[] buffer, int offset, ILogger logger)
        {
            int idx = 0;
            try
            {
                // Marshal.SizeOf gives 2 for each ushort and 4 for the float, so idx runs 0, 2, 4,
                // 8, 10. A buffer ending before offset + 10 throws inside the try, and the count
                // of bytes read so far is returned.
                _type = BitConverter.ToUInt16(buffer, offset + idx); idx += Marshal.SizeOf(_type);
                _level = BitConverter.ToUInt16(buffer, offset + idx); idx += Marshal.SizeOf(_level);
                _weight = BitConverter.ToSingle(buffer, offset + idx); idx += Marshal.SizeOf(_weight);
                _tantibounce = BitConverter.ToUInt16(buffer, offset + idx); idx += Marshal.SizeOf(_tantibounce);
                if (idx != Size)
                    logger.AddMessage(ClassError.exception_error, 0, GetType().ToString() + " unexpected length");
            }
            catch (Exception ex)
            {
                logger.AddMessage(ClassError.exception_error, 0, ex.Message);
            }
            return idx;
        }



        public int ToBuffer(byte[] buffer, int offset, ILogger logger)
        {
            int idx = 0;
            try
            {
                // idx is passed by ref so each helper can advance it. The write position offset +
                // idx is computed before each call, and the fields go in the same order that
                // FromBuffer reads them.
                Common.UInt16ToBuffer(_type, buffer, offset + idx, ref idx);
                Common.UInt16ToBuffer(_level, buffer, offset + idx, ref idx);
                Common.FloatToBuffer(_weight, buffer, offset + idx, ref idx);
                Common.UInt16ToBuffer(_tantibounce, buffer, offset + idx, ref idx);
                if (idx != Size)
                    logger.AddMessage(ClassError.exception_error, 0, GetType().ToString() + " unexpected length");
            }
            catch (Exception ex)
            {
                logger.AddMessage(ClassError.exception_error, 0, ex.Message);
            }
            return idx;
        }

        /// <summary>
        /// Copies the fields one by one. A null src throws at the first assignment.
        /// </summary>
        public void CopyFrom(DIInput src)
        {
            _type = src._type;
            _level = src._level;
            _weight = src._weight;
            _tantibounce = src._tantibounce;
        }
    }
}
