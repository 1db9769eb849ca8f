/*
 * Holds one float setting and moves it to and from a byte buffer at a given offset, returning how
 * many bytes were handled. Read and write errors are logged rather than thrown, so a caller that
 * chains several blocks sees a short count instead of an exception.
 */
using System;
using CommonNamespace;
using System.Runtime.InteropServices;

namespace PeltaTo
{
    /// <summary>
    /// Settings of one current (pressure) input: the maximum allowed pressure, a float, 4 bytes
    /// (registers 79 and 81).
    /// </summary>
    class IInput
    {
        public float _pmax;     // максимально-допустимое давление

        public IInput()
        {
            Clear();
        }

        public int Size { get { return 4; } }

        public void Clear()
        {
            _pmax = 0;
        }

        /// <summary>
        /// Reads 4 bytes in machine byte order, so with offset 10 it takes bytes 10 to 13 and
        /// returns 4. If fewer than 4 bytes remain, the read throws, the error is logged, 0 is
        /// returned and _pmax keeps its old value.
        /// </summary>
        public int FromBuffer(byte[] buffer, int offset, ILogger logger)
        {
            int idx = 0;
            try
            {
                _pmax = BitConverter.ToSingle(buffer, offset + idx); idx += Marshal.SizeOf(_pmax);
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
                Common.FloatToBuffer(_pmax, buffer, offset + idx, ref idx);
                if (idx != Size)
                    logger.AddMessage(ClassError.exception_error, 0, GetType().ToString() + " unexpected length");
            }
            catch (Exception ex)
            {
                logger.AddMessage(ClassError.exception_error, 0, ex.Message);
            }
            return idx;
        }

        public void CopyFrom(IInput src)
        {
            _pmax = src._pmax;
        }
    }
}
