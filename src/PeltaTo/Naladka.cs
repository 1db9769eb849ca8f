/*
 * Reads the two _adcinp floats from a device buffer. There is no write path, so this block is only
 * ever filled from a buffer.
 */
using System;
using CommonNamespace;
using System.Runtime.InteropServices;

namespace PeltaTo
{
    /// <summary>
    /// Наладочная информация: the ADC codes of the two current inputs, floats, 8 bytes from
    /// register 619.
    /// </summary>
    class Naladka
    {
        public float[] _adcinp = new float[2];  // код АЦП входов

        public Naladka()
        {
            Clear();
        }

        /// <summary>
        /// Follows the array length, 2 * 4 = 8 bytes. Unlike the other blocks, FromBuffer never
        /// compares its count with this value.
        /// </summary>
        public int Size { get { return _adcinp.Length * 4; } }

        public void Clear()
        {
            for (int i = 0; i < _adcinp.Length; i++) _adcinp[i] = 0;
        }

        public int FromBuffer(byte[] buffer, int offset, ILogger logger)
        {
            int idx = 0;
            try
            {
                for (int i = 0; i < _adcinp.Length; i++)
                {
                    // Element i comes from offset + 4 * i. A failed read ends the loop and leaves
                    // the later elements unchanged.
                    _adcinp[i] = BitConverter.ToSingle(buffer, offset + idx); idx += Marshal.SizeOf(_adcinp[i]);
                }
            }
            catch (Exception ex)
            {
                logger.AddMessage(ClassError.exception_error, 0, ex.Message);
            }
            return idx;
        }
    }
}
