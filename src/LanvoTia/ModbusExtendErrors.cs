using System;
using System.Collections.Generic;
using System.Linq;

namespace LanvoTia
{
    /// <summary>
    /// Codes and messages are kept in two parallel lists, so the same index refers to one error.
    /// </summary>
    class ModbusExtendErrors
    {
        List<byte> _code = new List<byte>(); // код ошибки
        List<string> _str = new List<string>();  // сообщение об ошибке
        public ModbusExtendErrors()
        {

        }

        /// <summary>
        /// кол-во
        /// </summary>
        public int Count
        {
            get
            {
                return _code.Count;
            }
        }
        /// <summary>
        /// получить код ошибки
        /// </summary>
        public byte GetCode(int index)
        {
            // Indexes 0 to Count-1 return a stored code. Any other index gives 0xFF.
            if (index >= 0 && index < _code.Count)
                return _code[index];
            else
                return 0xFF;
        }
        /// <summary>
        /// получить сообщение об ошибке
        /// </summary>
        public string GetStr(int index)
        {
            // Same index range as GetCode. Outside it an empty string is returned.
            if (index >= 0 && index < _str.Count)
                return _str[index];
            else
                return "";
        }
        /// <summary>
        /// добавить ошибку
        /// </summary>
        public void Add(byte code, string str)
        {
            // Both lists are appended together to keep their indexes aligned.
            _code.Add(code);
            _str.Add(str);
        }
     }
 }
