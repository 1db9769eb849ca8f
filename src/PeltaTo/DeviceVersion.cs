/*
 * Holds a device's 24-byte version block and moves it between byte buffers and objects. FromBuffer
 * fills the fields from a buffer at an offset, and ToBuffer writes them back in the same order.
 * Both return the number of bytes handled and log failures instead of throwing. CopyFrom
 * duplicates another block field by field, and two static helpers test flag bits of the model
 * word.
 */
using System;
using System.Runtime.InteropServices;
using CommonNamespace;

namespace PeltaTo
{
    /// <summary>
    /// Device version block as it is laid out in the device buffer: ten 16-bit fields and one
    /// 32-bit serial number, 24 bytes in all.
    /// </summary>
    internal class DeviceVersion
    {
        /// <summary>
        /// Codes run one after another from 5889, and SIZE_DEVICE_TYPES is one past IKARUSPLUS.
        /// </summary>
        public enum tDevices : int
		{
			R7			= 5889,
			TV7			= 5890,
			RTP			= 5891,
			HYDROTERM	= 5892,
	        IKARUSPLUS  = 5893,
            
            SIZE_DEVICE_TYPES = 5894,
		}

        public enum tServiceFields : int
        {
            Fuz = 0,
            Size = 1,
        };

        /// <summary>
        /// The fields are declared in buffer order. The eight ushorts sit at byte offsets 0 to 14
        /// in steps of 2, _SerialNumVar at 16, _Software at 20 and _ServiceFields at 22.
        /// </summary>
        public ushort _DeviceType;
        public ushort _HardwareVersion;
        public ushort _SoftwareVersion;
        public ushort _CrcPoMean;
        public ushort _CrcPoNoMean;
        public ushort _CrcTunes;
        public ushort _CrcKalibr;
        public ushort _Model;
        public uint _SerialNumVar;
        public ushort _Software;
        public ushort _ServiceFields;


        public DeviceVersion()
        {
            Clear();
        }

        /// <summary>
        /// Fixed at 24 bytes: ten ushorts (20) plus one uint (4); FromBuffer and ToBuffer check
        /// their byte count against this.
        /// </summary>
        public int Size
        {
            get
            {
                return (24);
            }
        }
        public void Clear()
        {
            _DeviceType = 0;
            _HardwareVersion = 0;
            _SoftwareVersion = 0;
            _CrcPoMean = 0;
            _CrcPoNoMean = 0;
            _CrcTunes = 0;
            _CrcKalibr = 0;
            _Model = 0;
            _SerialNumVar = 0;
            _Software = 0;
            _ServiceFields = 0;
        }

        /// <summary>
        /// Reads little-endian fields in declaration order; on a short buffer the fields read so
        /// far keep their new values and the error is only logged.
        /// </summary>
        public int FromBuffer(byte[] buffer, int offset, ILogger logger)
        {
            int nBytes = 0;

            // If the buffer is too short for a field, BitConverter throws and the catch only logs
            // it, so nBytes keeps the bytes read so far. For example, 18 bytes from offset yields
            // 16, because the uint at offset 16 needs four bytes.
            try
            {
                // Field order here must match ToBuffer and the device layout; reordering shifts
                // every later field.
                _DeviceType = BitConverter.ToUInt16(buffer, offset + nBytes); nBytes += Marshal.SizeOf(_DeviceType);
                _HardwareVersion = BitConverter.ToUInt16(buffer, offset + nBytes); nBytes += Marshal.SizeOf(_HardwareVersion);
                _SoftwareVersion = BitConverter.ToUInt16(buffer, offset + nBytes); nBytes += Marshal.SizeOf(_SoftwareVersion);
                _CrcPoMean = BitConverter.ToUInt16(buffer, offset + nBytes); nBytes += Marshal.SizeOf(_CrcPoMean);
                _CrcPoNoMean = BitConverter.ToUInt16(buffer, offset + nBytes); nBytes += Marshal.SizeOf(_CrcPoNoMean);
                _CrcTunes = BitConverter.ToUInt16(buffer, offset + nBytes); nBytes += Marshal.SizeOf(_CrcTunes);
                _CrcKalibr = BitConverter.ToUInt16(buffer, offset + nBytes); nBytes += Marshal.SizeOf(_CrcKalibr);
                _Model = BitConverter.ToUInt16(buffer, offset + nBytes); nBytes += Marshal.SizeOf(_Model);
                _SerialNumVar = BitConverter.ToUInt32(buffer, offset + nBytes); nBytes += Marshal.SizeOf(_SerialNumVar);
                _Software = BitConverter.ToUInt16(buffer, offset + nBytes); nBytes += Marshal.SizeOf(_Software);
                _ServiceFields = BitConverter.ToUInt16(buffer, offset + nBytes); nBytes += Marshal.SizeOf(_ServiceFields);
                // When no exception occurs, nBytes always reaches 24. This check therefore only
                // fires if the field list and Size disagree.
                if (nBytes != Size)
                    logger.AddMessage(
                        ClassError.exception_error, 0,
                        GetType().ToString() + " unexpected length");
            }
            catch (Exception ex)
            {
                logger.AddMessage(
                    ClassError.exception_error, 0, ex.Message);
            }
            // Failures are only logged, so callers can compare this count with Size to spot a
            // partial read.
            return nBytes;
        }


        /// <summary>
        /// Returns the byte count that the UInt16ToBuffer and UInt32ToBuffer calls add up, which is
        /// compared with Size.
        /// </summary>
        public int ToBuffer(byte[] buffer, int offset, ILogger logger)
        {
            int nBytes = 0;

            try
            {
                // Each Common helper advances nBytes through its ref argument, so the next field
                // lands at offset plus the bytes already written.
                Common.UInt16ToBuffer(_DeviceType, buffer, offset + nBytes, ref nBytes);
                Common.UInt16ToBuffer(_HardwareVersion, buffer, offset + nBytes, ref nBytes);
                Common.UInt16ToBuffer(_SoftwareVersion, buffer, offset + nBytes, ref nBytes);
                Common.UInt16ToBuffer(_CrcPoMean, buffer, offset + nBytes, ref nBytes);
                Common.UInt16ToBuffer(_CrcPoNoMean, buffer, offset + nBytes, ref nBytes);
                Common.UInt16ToBuffer(_CrcTunes, buffer, offset + nBytes, ref nBytes);
                Common.UInt16ToBuffer(_CrcKalibr, buffer, offset + nBytes, ref nBytes);
                Common.UInt16ToBuffer(_Model, buffer, offset + nBytes, ref nBytes);
                Common.UInt32ToBuffer(_SerialNumVar, buffer, offset + nBytes, ref nBytes);
                Common.UInt16ToBuffer(_Software, buffer, offset + nBytes, ref nBytes);
                Common.UInt16ToBuffer(_ServiceFields, buffer, offset + nBytes, ref nBytes);
                // As in FromBuffer, this logs only when the summed sizes of the written fields
                // differ from Size.
                if (nBytes != Size)
                    logger.AddMessage(
                        ClassError.exception_error, 0,
                        GetType().ToString() + " unexpected length");
            }
            catch (Exception ex)
            {
                logger.AddMessage(
                    ClassError.exception_error, 0, ex.Message);
            }
            return nBytes;
        }

        /// <summary>
        /// Every field is a value type, so the copy shares nothing with src. A null src throws here
        /// before any field changes.
        /// </summary>
        public void CopyFrom(DeviceVersion src)
        {
            this._DeviceType = src._DeviceType;
            this._HardwareVersion = src._HardwareVersion;
            this._SoftwareVersion = src._SoftwareVersion;
            this._CrcPoMean = src._CrcPoMean;
            this._CrcPoNoMean = src._CrcPoNoMean;
            this._CrcTunes = src._CrcTunes;
            this._CrcKalibr = src._CrcKalibr;
            this._Model = src._Model;
            this._SerialNumVar = src._SerialNumVar;
            this._Software = src._Software;
            this._ServiceFields = src._ServiceFields;
        }

        /// <summary>
        /// Bit 0 of _Model; returns 1 or 0.
        /// </summary>
        public static int DoesItHave_IOut(DeviceVersion version)
        {
            // For example, _Model 3 gives 1 here and 1 from DoesItHave_Archive, while _Model 2
            // gives 0 here and 1 there. The higher bits are ignored by both.
            return (version._Model & 1);
        }
        /// <summary>
        /// Bit 1 of _Model; returns 1 or 0.
        /// </summary>
        public static int DoesItHave_Archive(DeviceVersion version)
        {
            return ((version._Model >> 1) & 1);
        }
    }
}
