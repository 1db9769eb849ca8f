/*
 * Holds one 8-byte record: a 32-bit serial number and two 16-bit values. FromBuffer reads them
 * with BitConverter from consecutive bytes at an offset, ToBuffer writes them back in the same
 * order, and both return the number of bytes handled and log errors instead of throwing.
 */
namespace PeltaTo
{
    internal class Manufacture
    {
        public uint _SerialNum = 0;
        public ushort _IOut = 0;
        public ushort _Archive = 0;

        public Manufacture()
        {
            Clear();
        }

        public int Size
        {
            // 4 bytes of serial number plus 2 and 2 for the two 16-bit fields.
            get { return 8; }
        }

        public void Clear()
        {
            _SerialNum = 0;
            _IOut = 0;
            _Archive = 0;
        }

        /// <summary>
        /// Reads the serial number from offset..offset+3, _IOut from offset+4..5 and _Archive from
        /// offset+6..7, in the machine's byte order. If the buffer ends early the exception is
        /// logged and the count read so far is returned, e.g. 4 when only the serial number fits.
        /// Fields already read keep their new values.
        /// </summary>
        public int FromBuffer(byte[] buffer, int offset, CommonNamespace.ILogger logger)
        {
            int nBytes = 0;
            try
            {
                _SerialNum = System.BitConverter.ToUInt32(buffer, offset + nBytes);
                // The size of the value type, 4 here, moves the read position past the field.
                nBytes += System.Runtime.InteropServices.Marshal.SizeOf(_SerialNum);

                _IOut = System.BitConverter.ToUInt16(buffer, offset + nBytes);
                nBytes += System.Runtime.InteropServices.Marshal.SizeOf(_IOut);

                _Archive = System.BitConverter.ToUInt16(buffer, offset + nBytes);
                nBytes += System.Runtime.InteropServices.Marshal.SizeOf(_Archive);

                // Logs a mismatch between the bytes read and Size.
                if (nBytes != Size)
                    logger.AddMessage(CommonNamespace.ClassError.exception_error, 0, GetType().ToString() + " unexpected length");
            }
            catch (System.Exception exc)
            {
                logger.AddMessage(CommonNamespace.ClassError.exception_error, 0, exc.Message);
            }
            return nBytes;
        }

        /// <summary>
        /// Each helper advances nBytes by ref, so the next field is written right after the
        /// previous one. The return value is the number of bytes written, which is 8 on success.
        /// </summary>
        public int ToBuffer(byte[] buffer, int offset, CommonNamespace.ILogger logger)
        {
            int nBytes = 0;
            try
            {
                CommonNamespace.Common.UInt32ToBuffer(_SerialNum, buffer, offset + nBytes, ref nBytes);
                CommonNamespace.Common.UInt16ToBuffer(_IOut, buffer, offset + nBytes, ref nBytes);
                CommonNamespace.Common.UInt16ToBuffer(_Archive, buffer, offset + nBytes, ref nBytes);

                if (nBytes != Size)
                    logger.AddMessage(CommonNamespace.ClassError.exception_error, 0, GetType().ToString() + " unexpected length");
            }
            catch (System.Exception exc)
            {
                logger.AddMessage(CommonNamespace.ClassError.exception_error, 0, exc.Message);
            }
            return nBytes;
        }

        /// <summary>
        /// Copies all three fields; src must not be null.
        /// </summary>
        public void CopyFrom(Manufacture src)
        {
            _SerialNum = src._SerialNum;
            _IOut = src._IOut;
            _Archive = src._Archive;
        }
    }
}
