/*
 * Holds a pair of float settings and serializes them back to back, first _gmin and then _gmax. It
 * uses the same offset-plus-count contract as the other settings blocks, and errors are logged
 * rather than thrown.
 */
using System;
using CommonNamespace;
using System.Runtime.InteropServices;

namespace PeltaTo
{
    /// <summary>
    /// Settings of the current output: the flow that gives its minimum and its maximum, two floats,
    /// 8 bytes (registers 83 and 85).
    /// </summary>
    class IOutput
    {
        public float _gmin;     // минимальный расход потока на выходе
        public float _gmax;     // максимальный расход потока на выходе

        public IOutput()
        {
            Clear();
        }

        public int Size { get { return 8; } }

        public void Clear()
        {
            _gmin = 0;
            _gmax = 0;
        }

        /// <summary>
        /// The second float starts at offset + 4. If only 4 to 7 bytes remain, _gmin is updated,
        /// the second read fails, _gmax keeps its old value and 4 is returned, so the count shows
        /// the read was partial.
        /// </summary>
        public int FromBuffer(byte[] buffer, int offset, ILogger logger)
        {
            int idx = 0;
            try
            {
                _gmin = BitConverter.ToSingle(buffer, offset + idx); idx += Marshal.SizeOf(_gmin);
                _gmax = BitConverter.ToSingle(buffer, offset + idx); idx += Marshal.SizeOf(_gmax);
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
                // idx is passed by ref so that the Size check below sees how far the two writes
                // advanced it. The write order here must match the order FromBuffer reads in.
                Common.FloatToBuffer(_gmin, buffer, offset + idx, ref idx);
                Common.FloatToBuffer(_gmax, buffer, offset + idx, ref idx);
                if (idx != Size)
                    logger.AddMessage(ClassError.exception_error, 0, GetType().ToString() + " unexpected length");
            }
            catch (Exception ex)
            {
                logger.AddMessage(ClassError.exception_error, 0, ex.Message);
            }
            return idx;
        }

        public void CopyFrom(IOutput src)
        {
            _gmin = src._gmin;
            _gmax = src._gmax;
        }
    }
}
