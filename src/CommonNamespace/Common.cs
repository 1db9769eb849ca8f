using System;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using InSAT.MasterOpc.Common;

namespace CommonNamespace
{
    interface ILogger
    {
        void LampIn();
        void LampOut();
        void AddMessage(ClassError _class, int code, string msg);
        void ShowBuffer(string header, byte[] buffer, int offset, int count, bool isOut);
    }

    public enum TypeError
    {
        no_error = 0,
        timeout_error,
        commerror_error,
        logicerror_error,
        size_error
    }

	public enum ClassError
	{
		exception_error,	        // сообщения из ByteArrayProtocol, ошибки обработки и логических несоответствий
		infomessage_error,          // общая информация
        communication_error,        // состояние канала связи
        protocol_error,             // сообщения из ByteArrayProtocol, ошибки протокола
        modem_error,                // сообщения модема TMH
        size_error
    }

    public enum ExceptionError
    {
        trivial,
        size_error
    }

    public enum InformationError
    {
        status,
        modeminternal,
        hexbuffer,
        size_error
    }

	public enum ProtocolError
	{
		executionerror,
		illegal_answer_format,
		illegal_function,
        size_error
    }

    public enum CommunicationError
    {
        connection_state,
        size_error
    }

    public enum ModemError
    {
        timeout,
        executionerror,
        notfound,
        size_error
    }

    class Common
    {
        public enum KindOfItem
        {
            UNKNOWN = 0,
            ITEM,
            GROUP
        }

        public static KindOfItem GetKindOfItem(IElementOptions options)
        {
            // Kind is matched by prefix only and is case-sensitive; a null Kind throws here.
            if (options.Kind.StartsWith("DriverItem_"))
                return KindOfItem.ITEM;
            if (options.Kind.StartsWith("Group_"))
                return KindOfItem.GROUP;

            return KindOfItem.UNKNOWN;
        }
        // не определено
        public const int IDLE = 0;
        // значение TCP порта по умолчанию
        public const int MODBUS_TCPMAX_PORT = 5000;

        /// <summary>
        /// Reverses the bytes in place within [offset, offset+length); for odd length the middle
        /// byte stays put, e.g. length 3 swaps only the first and last.
        /// </summary>
        public static void ReverseBytes(byte[] buffer, int offset, int length)
        {
            for (int i = 0; i < length / 2; i++)
            {
                byte tmp = buffer[offset + length - i - 1];
                buffer[offset + length - i - 1] = buffer[offset + i];
                buffer[offset + i] = tmp;
            }
        }

        static public string GetStringResource(string resource, ILogger logger)
        {
            string result = "";

            try
            {
                // A missing resource name gives a null stream, and the method then returns an
                // empty string without logging anything.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream != null)
                    {
                        using (StreamReader sr = new StreamReader(stream))
                            result = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                // logger may be null; read errors are then silently dropped and the empty string
                // is returned.
                if (logger != null)
                    logger.AddMessage(ClassError.exception_error, 0, e.Message);
            }

            return result;
        }

        public static int GetNextIdx(int Idx, int min, int max)
        {
            // Cyclic step within [min, max] inclusive: with min 0 and max 3, index 3 wraps to 0,
            // and any index above max also resets to min.
            if (Idx >= max)
                Idx = min;
            else
                Idx++;
            return Idx;
        }

        public static int GetPrevIdx(int Idx, int min, int max)
        {
            // Backward counterpart: index at or below min wraps to max.
            if (Idx <= min)
                Idx = max;
            else
                Idx--;
            return Idx;
        }
        // Преобразование массива byte в объект
        // Offset первый байт объекта в массиве
        // возвращаемое значение объект определенного типа
        // в outlength передается длина объекта
        public static object ByteArrayToStructure(byte[] buffer, int offset, Type type, ref int outlength)
        {
            int size;
            object buf = null;
            IntPtr buffIntPtr = IntPtr.Zero;
            outlength = 0;
            try
            {
                // Marshal.SizeOf fails for types without a fixed layout; the catch then returns
                // null with outlength left at 0, so callers must check both.
                size = System.Runtime.InteropServices.Marshal.SizeOf(type);
                buffIntPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                // Copies exactly SizeOf(type) bytes starting at offset; if fewer remain in buffer,
                // Marshal.Copy throws and the result is null.
                System.Runtime.InteropServices.Marshal.Copy(buffer, offset, buffIntPtr, size);
                buf = System.Runtime.InteropServices.Marshal.PtrToStructure(buffIntPtr, type);
                outlength = size;
            }
            catch (Exception)
            {
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(buffIntPtr);
            }
            return buf;
        }

		// Преобразование объекта в массив bytes
		// structure объект 
		// buffer входной/выходной массив
		// offset первый байт объекта в массиве
		// outlength в параметр передается размер объекта структуры
		public static void StructureToByteArray(object structure, byte[] buffer, int offset, ref int outlength)
		{
			int size;
			IntPtr buffIntPtr = IntPtr.Zero;
			outlength = 0;
			try
			{
				size = System.Runtime.InteropServices.Marshal.SizeOf(structure.GetType());
				buffIntPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
				// The memory was just allocated by AllocHGlobal and holds no structure yet, so
				// there are no old contents to free.
				System.Runtime.InteropServices.Marshal.StructureToPtr(structure, buffIntPtr, false);
				// The buffer must have at least size bytes from offset; otherwise the copy throws,
				// nothing is written and outlength stays 0.
				System.Runtime.InteropServices.Marshal.Copy(buffIntPtr, buffer, offset, size);
				outlength = size;
			}
			catch (Exception)
			{
			}
			finally
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(buffIntPtr);
			}
		}

        // Запись в буфер
        public static void UInt16ToBuffer(UInt16 val, Byte[] buffer, int offset, ref int len)
        {
            byte[] buf = null;
            // BitConverter uses the machine byte order, little-endian on Windows; wire formats in
            // network order need ReverseBytes afterwards.
            buf = BitConverter.GetBytes(val);
            Array.Copy(buf, 0, buffer, offset, buf.Length);
            // len is accumulated rather than set, so successive calls can grow a running frame
            // length; the offset is still passed in separately by the caller.
            len += buf.Length;

        }

        // Запись в буфер
        public static void UInt32ToBuffer(UInt32 val, Byte[] buffer, int offset, ref int len)
        {
            byte[] buf = null;
            buf = BitConverter.GetBytes(val);
            Array.Copy(buf, 0, buffer, offset, buf.Length);
            len += buf.Length;
        }

        // Запись в буфер
        public static void FloatToBuffer(float val, Byte[] buffer, int offset, ref int len)
        {
            byte[] buf = null;
            buf = BitConverter.GetBytes(val);
            Array.Copy(buf, 0, buffer, offset, buf.Length);
            len += buf.Length;
        }

        // Запись в буфер
        public static void DoubleToBuffer(double val, Byte[] buffer, int offset, ref int len)
        {
            byte[] buf = null;
            buf = BitConverter.GetBytes(val);
            Array.Copy(buf, 0, buffer, offset, buf.Length);
            len += buf.Length;
        }

        // Возращает то же число или число плюс один байт, чтобы получилось четное число
        public static int TwoComplement(int x)
        {
            // Rounds a non-negative count up to even: 5 gives 6, 4 stays 4. For negative odd x, x
            // % 2 is -1, so -3 gives -4.
            return x + x % 2;
        }
        /// <summary>
        /// Сравнить части двух массивов на равенство.
        /// Возвращает true массивы равны
        /// </summary>
        public static bool IsArrayEquals(byte[] a1, int offset1, byte[] a2, int offset2, int length)
        {
            try
            {
                // An offset plus length past either array throws, which is reported as "not
                // equal"; length 0 or below always returns true.
                for (int i = 0; i < length; i++)
                    if (a1[(offset1 + i)] != a2[(offset2 + i)])
                        return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Получить строку из массива строк по индексу, или строку c error если сбой доступа к массиву.
        /// </summary>
        /// <param name="strArray">Массив строк</param>
        /// <param name="index">индекс в справочнике</param>
        /// <param name="error">Сообщение об ошибке</param>
        /// <returns></returns>
        public static string GetStrFromArray(string[] strArray, int index, string error)
        {
            try
            {
            	// Out-of-range index returns error without an exception; a null array throws and
            	// also yields error.
            	return (index < 0 || index >= strArray.Length) ? error : strArray[index];
            }
            catch (Exception)
            {
                return error;
            }
        }
    }

}
