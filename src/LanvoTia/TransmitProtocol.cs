/*
 * Frames a caller's request for the chosen protocol, sends it through a TransmitChanelWorker, and
 * then polls until a whole valid reply frame arrives or the timeout passes. Transaction drives the
 * exchange: PrepareBuffer builds the frame in the private _buf, and each read appends to _buf
 * before AnalizeBuffer strips a reflected copy of the request and calls the parser for the
 * protocol. Each parser copies the unframed reply into the caller's read buffer and length.
 * _transactionId links Modbus TCP sending and parsing, and the RTU parser reads the request still
 * held in _buf.
 */
using System;
using CommonNamespace;
using System.Threading;
using Device_TV7_Internal;
using Device_PC_Internal;

namespace LanvoTia
{
    internal class TransmitProtocol
    {
        const byte MARKER_PPP_START = 0x7e;
        const byte MARKER_PPP_END = 0x7f;
        const byte MARKER_PPP_ESC = 0x7d;
        const byte MARKER_PPP_LESS = 0x20;
        const byte MARKER_PPP_REPLACE = 0x7d;
        const byte MARKER_PPP_MASK = 0x20;
        const byte MARKER_ASCII_START = 0x3a;
        const byte MARKER_ASCII_END1 = 13;
        const byte MARKER_ASCII_END2 = 10;

        /// <summary>
        /// Only the first byte is used; it holds the Modbus ASCII checksum so that
        /// BinByteToAsciiByte can turn it into two hex characters.
        /// </summary>
        byte[] _fixBuffer = new byte[2];
        Buffers _buf;
        /// <summary>
        /// This is incremented before every Modbus TCP frame, wrapping from 65535 to 0, and a reply
        /// is accepted only when it carries the same value.
        /// </summary>
        public ushort _transactionId = 0;
        TransmitChanelWorker _tcw = null;
        /// <summary>
        /// When this is true, Modbus RTU replies must also have the length that the request's
        /// function code implies; when false, a matching CRC is enough.
        /// </summary>
        bool _ctrlRtuLogic = true;

        //////////
        // TransmitProtocol
        public TransmitProtocol(TransmitChanelWorker tcw)
        {
            _buf = new Buffers();
            _tcw = tcw;
        }
        //////////
        // Transaction
        public TypeError Transaction(Buffers bufPar, int msTimeout,
            ConnectionParams.ProtoType protoType, ref string strLastError)
        {
            // Returns no_error only after a parser accepts a frame, and otherwise returns
            // timeout_error, the worker's error, or commerror_error when an exception occurs. On
            // success the payload is in bufPar._rBuffer and its length is in bufPar._rLength.
            int nBytesRead = 0;
            TypeError ret = TypeError.no_error;
            DateTime dtbegin = DateTime.Now;
            TimeSpan dt;
            bool flTrasactionIsDone = false;


            // Clearing the receive count makes sure that bytes left from an earlier exchange are
            // not parsed together with this reply.
            _buf._rLength = 0;

            try
            {
                //////////
                // PrepareBuffer
                if ((ret = PrepareBuffer(protoType, bufPar, ref strLastError)) != TypeError.no_error)
                    return ret;

                //////////
                // WriteData
                if ((ret = _tcw.WriteData(_buf._wBuffer, _buf._wLength))
                    != TypeError.no_error)
                    return ret;

                // The timeout starts counting after the write, so the time spent sending does not
                // use up the reply window.
                dtbegin = DateTime.Now;
                while (true)
                {
                    dt = DateTime.Now - dtbegin;
                    if (dt.TotalMilliseconds >= (double)msTimeout)
                    {
                        ret = TypeError.timeout_error;
                        break;
                    }

                    //////////
                    // ReadData
                    switch (ret = _tcw.ReadData(_buf._rBuffer, _buf._rLength, ref nBytesRead, msTimeout))
                    {
                        case TypeError.no_error:
                            // ReadData wrote at offset _rLength, so the new bytes are appended and
                            // the whole gathered buffer is parsed again. Any result other than
                            // no_error, such as a frame that is still incomplete, leaves the flag
                            // clear, and polling goes on until the deadline.
                            _buf._rLength += nBytesRead;

                            //////////
                            // AnalizeBuffer
                            if ((ret = AnalizeBuffer(protoType, bufPar._rBuffer, ref bufPar._rLength, ref strLastError))
                                    == TypeError.no_error)
                                flTrasactionIsDone = true;
                            break;
                        // A read that gets no data is not fatal; Sleep(0) yields the thread and
                        // the loop checks the deadline again.
                        case TypeError.timeout_error:
                            Thread.Sleep(0);
                            continue;

                        // Communication errors and unknown results end the transaction straight
                        // away with the worker's error text.
                        case TypeError.commerror_error:
                            strLastError = _tcw.GetStrLastError();
                            return ret;

                        default:
                            strLastError = _tcw.GetStrLastError();
                            return ret;
                    }

                    if (flTrasactionIsDone)
                        break;

                    Thread.Sleep(0);
                }
            }
            catch (Exception ex)
            {
                // Any exception in framing, I/O or parsing is reported and turned into
                // commerror_error.
                ExceptionEx.Informer(ex.Message);
                strLastError = ex.Message;
                ret = TypeError.commerror_error;
                return ret;
            }
            return ret;
        }
        //////////
        // PrepareBuffer
        TypeError PrepareBuffer(ConnectionParams.ProtoType protoType, Buffers bufPar, ref string strLastError)
        {
            // Builds the bytes to send in _buf from bufPar according to protocolType, and returns
            // logicerror_error for an unknown protocol or an exception such as an out-of-range
            // copy.
            int i;
            ushort ushCrc = 0;
            ushort len = 0;
            TypeError ret = TypeError.no_error;

            _buf._wLength = 0;
            try
            {
                switch (protoType)
                {
                    // Free and plain RTU frames are sent as given, so for RTU the caller's buffer
                    // must already end with its CRC.
                    case ConnectionParams.ProtoType._free:
                        Array.Copy(bufPar._wBuffer, 0, _buf._wBuffer, 0, bufPar._wLength);
                        _buf._wLength = bufPar._wLength;
                        break;

                    case ConnectionParams.ProtoType._modbusrtu:
                        Array.Copy(bufPar._wBuffer, 0, _buf._wBuffer, 0, bufPar._wLength);
                        _buf._wLength = bufPar._wLength;
                        break;

                    // The caller's last two bytes are replaced by Crc16PC computed over the bytes
                    // before them, low byte first; a caller length of 8 sends 6 data bytes plus 2
                    // CRC bytes.
                    case ConnectionParams.ProtoType._modbusrtupc:
                        Array.Copy(bufPar._wBuffer, 0, _buf._wBuffer, 0, bufPar._wLength - 2);
                        _buf._wLength = bufPar._wLength - 2;
                        ushCrc = CheckSumm.Crc16PC(bufPar._wBuffer, bufPar._wLength - 2);
                        _buf._wBuffer[_buf._wLength] = (byte)ushCrc; _buf._wLength++;
                        _buf._wBuffer[_buf._wLength] = (byte)(ushCrc >> 8); _buf._wLength++;
                        break;

                    // The frame is built as ':', then each data byte except the caller's last two
                    // as two hex characters, then the low byte of Crc as two characters, then CR
                    // LF. A caller length of 8 gives 1 + 12 + 2 + 2 = 17 bytes.
                    case ConnectionParams.ProtoType._modbusascii:
                        ushCrc = CheckSumm.Crc(bufPar._wBuffer, bufPar._wLength - 2);
                        _fixBuffer[0] = (byte)ushCrc;

                        _buf._wBuffer[_buf._wLength] = 0x3a; _buf._wLength++;
                        for (i = 0; i < (bufPar._wLength - 2); i++)
                        {
                            CodeConverter.BinByteToAsciiByte(bufPar._wBuffer, i, _buf._wBuffer, _buf._wLength);
                            _buf._wLength += 2;
                        }
                        CodeConverter.BinByteToAsciiByte(_fixBuffer, 0, _buf._wBuffer, _buf._wLength);
                        _buf._wLength += 2;

                        _buf._wBuffer[_buf._wLength] = 13; _buf._wLength++;
                        _buf._wBuffer[_buf._wLength] = 10; _buf._wLength++;
                        break;

                    // The frame is a six-byte header followed by the caller's bytes without their
                    // last two. The header holds the new transaction id in big-endian order, two
                    // zero bytes, and the data length in big-endian order. For a caller length of
                    // 8, the length field is 6 and the frame is 12 bytes long.
                    case ConnectionParams.ProtoType._modbustcp:
                        _transactionId++;
                        len = (ushort)(bufPar._wLength - 2);
                        _buf._wBuffer[_buf._wLength] = (byte)(_transactionId >> 8); _buf._wLength++;
                        _buf._wBuffer[_buf._wLength] = (byte)(_transactionId); _buf._wLength++;
                        _buf._wBuffer[_buf._wLength] = 0; _buf._wLength++;
                        _buf._wBuffer[_buf._wLength] = 0; _buf._wLength++;
                        _buf._wBuffer[_buf._wLength] = (byte)(len >> 8); _buf._wLength++;
                        _buf._wBuffer[_buf._wLength] = (byte)(len); _buf._wLength++;
                        Array.Copy(bufPar._wBuffer, 0, _buf._wBuffer, _buf._wLength, len);
                        _buf._wLength += len;
                        break;

                    // The frame is 0x7E, then the whole caller buffer, then 0x7F. Any byte equal
                    // to 0x7E, 0x7F or 0x7D, or below 0x20, is sent as 0x7D followed by the byte
                    // XOR 0x20, so 0x7E becomes 0x7D 0x5E and 0x05 becomes 0x7D 0x25. No checksum
                    // is added here, although the reply is checked for one.
                    case ConnectionParams.ProtoType._ppp:
                        _buf._wBuffer[_buf._wLength] = 0x7e; _buf._wLength++;
                        for (i = 0; i < bufPar._wLength; i++)
                        {
                            if (bufPar._wBuffer[i] == 0x7e || bufPar._wBuffer[i] == 0x7f
                                || bufPar._wBuffer[i] == 0x7d || bufPar._wBuffer[i] < 0x20)
                            {
                                _buf._wBuffer[_buf._wLength] = 0x7d; _buf._wLength++;
                                _buf._wBuffer[_buf._wLength] = (byte)(bufPar._wBuffer[i] ^ 0x20); _buf._wLength++;
                            }
                            else
                            {
                                _buf._wBuffer[_buf._wLength] = bufPar._wBuffer[i]; _buf._wLength++;
                            }
                        }
                        _buf._wBuffer[_buf._wLength] = 0x7f; _buf._wLength++;
                        break;

                    default:
                        strLastError = "Неизвестный протокол!";
                        ret = TypeError.logicerror_error;
                        break;
                }
            }
            catch (Exception ex)
            {
                ExceptionEx.Informer(ex.Message);
                strLastError = ex.Message;
                ret = TypeError.logicerror_error;
            }
            return ret;
        }
        //////////
        // AnalizeBuffer
        TypeError AnalizeBuffer(ConnectionParams.ProtoType protoType,
            byte[] buffer, ref int nBytesRead, ref string strLastError)
        {
            // The default result is timeout_error, so an incomplete frame simply means Transaction
            // keeps reading.
            TypeError ret = TypeError.timeout_error;

            try
            {
                //////////
                // Prepare
                if (_buf._rLength >= _buf._wLength)
                {
                    if (Common.IsArrayEquals(_buf._wBuffer, 0, _buf._rBuffer, 0, _buf._wLength))
                    {
                        _buf._rLength -= _buf._wLength;
                        Array.Copy(_buf._rBuffer, _buf._wLength, _buf._rBuffer, 0, _buf._rLength);
                    }
                    if (_buf._rLength == 0)
                        return TypeError.timeout_error;
                }

                // Each parser reads from _buf and writes the payload into the caller's buffer and
                // count.
                switch (protoType)
                {
                    //////////
                    case ConnectionParams.ProtoType._free:
                        ret = AnalizeBuffer_Free(buffer, ref nBytesRead, ref strLastError);
                        break;
                    case ConnectionParams.ProtoType._modbusrtu:
                        ret = AnalizeBuffer_ModbusRTU(false, buffer, ref nBytesRead, ref strLastError);
                        break;
                    case ConnectionParams.ProtoType._modbusrtupc:
                        ret = AnalizeBuffer_ModbusRTU(true, buffer, ref nBytesRead, ref strLastError);
                        break;
                    case ConnectionParams.ProtoType._modbusascii:
                        ret = AnalizeBuffer_ModbusASCII(buffer, ref nBytesRead, ref strLastError);
                        break;
                    case ConnectionParams.ProtoType._modbustcp:
                        ret = AnalizeBuffer_ModbusTCP(buffer, ref nBytesRead, ref strLastError);
                        break;
                    case ConnectionParams.ProtoType._ppp:
                        ret = AnalizeBuffer_PPP(buffer, ref nBytesRead, ref strLastError);
                        break;
                    default:
                        strLastError = "Неизвестный протокол!";
                        ret = TypeError.logicerror_error;
                        break;
                }
            }
            catch (Exception ex)
            {
                ExceptionEx.Informer(ex.Message);
                strLastError = ex.Message;
                ret = TypeError.logicerror_error;
            }
            return ret;
        }
        //////////
        TypeError AnalizeBuffer_Free(byte[] buffer,
            ref int nBytesRead, ref string strLastError)
        {
            // Any bytes received count as a complete reply, and they are copied unchanged.
            TypeError ret = TypeError.no_error;

            Array.Copy(_buf._rBuffer, 0, buffer, 0, _buf._rLength);
            nBytesRead = _buf._rLength;
            return ret;
        }
        /// <summary>
        /// Five bytes is the shortest frame checked: address, function, one data byte and a
        /// two-byte CRC.
        /// </summary>
        TypeError AnalizeBuffer_ModbusRTU(bool nonstandart, byte[] buffer,
            ref int nBytesRead, ref string strLastError)
        {
            bool complete = false;
            ushort crc = 0;
            ushort crcRead = 0;
            ushort len = 0;
            TypeError ret = TypeError.timeout_error;

            if (_buf._rLength < 5)
                return ret;

            // The last two bytes are read with BitConverter in host byte order, which is low byte
            // first on little-endian machines. If they do not match, the frame may still be
            // incomplete, so reading goes on.
            crc = nonstandart ? CheckSumm.Crc16PC(_buf._rBuffer, _buf._rLength - 2) : CheckSumm.Crc16(_buf._rBuffer, _buf._rLength - 2);
            crcRead = BitConverter.ToUInt16(_buf._rBuffer, _buf._rLength - 2);

            if (crc != crcRead)
                return ret;

            if (_ctrlRtuLogic == false)
            {
                ret = TypeError.no_error;
                Array.Copy(_buf._rBuffer, 0, buffer, 0, _buf._rLength);
                nBytesRead = _buf._rLength;
            }
            else
            {
                // The expected reply size comes from the function code of the request still held
                // in _wBuffer.
                switch (_buf._wBuffer[1])
                {
                    //////////
                    case ModbusProtocol.FUNCTION_03:
                    // A reply with bit 0x80 set in its function byte is complete as soon as its
                    // CRC matches. Otherwise the count in request bytes 4-5 gives count*2 + 5
                    // bytes, so a count of 10 expects 25 bytes.
                    case ModbusProtocol.FUNCTION_04:
                        if ((_buf._rBuffer[1] & 0x80) > 0)
                            complete = true;
                        else
                        {
                            len = (ushort)((_buf._wBuffer[4] << 8) + _buf._wBuffer[5]);
                            if (_buf._rLength == len * 2 + 5)
                                complete = true;
                        }
                        break;

                    //////////
                    case ModbusProtocol.FUNCTION_10:
                        // An error reply (bit 0x80) is complete at once; otherwise only an 8-byte
                        // reply is accepted.
                        if ((_buf._rBuffer[1] & 0x80) > 0)
                            complete = true;
                        else if (_buf._rLength == 8)
                            complete = true;
                        break;

                    //////////
                    case ModbusProtocol.FUNCTION_48:
                        // Request bytes 12-13 must equal reply bytes 4-5 before the reply is
                        // looked at further. The count in request bytes 4-5 then gives 8 bytes
                        // when it is zero and count*2 + 8 otherwise, so a count of 3 expects 14
                        // bytes.
                        if (_buf._wBuffer[12] != _buf._rBuffer[4] || _buf._wBuffer[13] != _buf._rBuffer[5])
                            break;
                        if ((_buf._rBuffer[1] & 0x80) > 0)
                            complete = true;
                        else
                        {
                            len = (ushort)((_buf._wBuffer[4] << 8) + _buf._wBuffer[5]);

                            if (len == 0)
                            {
                                if (_buf._rLength == 8)
                                    complete = true;
                            }
                            else
                            {
                                if (_buf._rLength == (len * 2) + 8)
                                    complete = true;
                            }
                        }
                        break;
                    //////////
                    default:
                        // For any other function code a matching CRC is enough.
                        complete = true;
                        break;
                }

                if (complete)
                {
                    ret = TypeError.no_error;
                    Array.Copy(_buf._rBuffer, 0, buffer, 0, _buf._rLength);
                    nBytesRead = _buf._rLength;
                }
            }
            return ret;
        }
        //////////
        TypeError AnalizeBuffer_ModbusASCII(byte[] buffer,
            ref int nBytesRead, ref string strLastError)
        {
            // Scans for the last ':' and then for CR followed by LF; the frame is accepted only if
            // the scan ends in state 3.
            int state = 0;
            int i = 0;
            int idxStart = -1;
            int idxEnd = -1;
            int numBytes = 0;
            ushort crc = 0;
            ushort crcRead = 0;
            TypeError ret = TypeError.timeout_error;

            if (_buf._rLength < 5)
                return ret;

            // Each ':' starts a new frame and resets the state, so a later ':' takes the place of
            // an earlier one. A CR counts only in state 1, and an LF only right after that CR,
            // while other bytes leave the state as it is. For example, ":0103AB\r\n" ends with
            // idxStart 0 and idxEnd 8.
            for (i = 0; i < _buf._rLength; i++)
            {
                switch (_buf._rBuffer[i])
                {
                    case 0x0d:
                        if (state != 1)
                            break;
                        state = 2;
                        break;

                    case 0x0a:
                        if (state == 2)
                        {
                            state = 3;
                            idxEnd = i;
                        }
                        break;

                    case 0x3a:
                        state = 1;
                        idxStart = i;
                        break;
                }
            }
            if (state == 3)
            {
                if (idxStart != -1 && idxEnd != -1 && idxEnd > idxStart)
                {
                    // The hex character count leaves out ':' and CR; in the example 8 - 0 - 2 = 6
                    // characters decode into the three bytes 0x01, 0x03 and 0xAB.
                    numBytes = idxEnd - idxStart - 2;
                    nBytesRead = 0;
                    for (i = 0; i < numBytes; i += 2)
                    {
                        CodeConverter.AsciiByteToBinByte(_buf._rBuffer, idxStart + 1 + i, buffer, nBytesRead);
                        nBytesRead += 1;
                    }
                    // The decoded bytes are already in the caller's buffer. Crc over all bytes but
                    // the last is compared with that last byte, so the reported length includes
                    // the checksum byte.
                    crc = CheckSumm.Crc(buffer, nBytesRead - 1);
                    crcRead = (ushort)buffer[nBytesRead - 1];
                    if (crc == crcRead)
                        ret = TypeError.no_error;
                }
            }
            return ret;
        }
        //////////
        TypeError AnalizeBuffer_ModbusTCP(byte[] buffer,
            ref int nBytesRead, ref string strLastError)
        {
            ushort len;
            ushort transactionIdRead;
            TypeError ret = TypeError.timeout_error;

            // Six bytes are needed before the header's length field can be read.
            if (_buf._rLength < 6)
                return ret;

            // Both header fields are big-endian. The protocol field in bytes 2-3 is not checked.
            transactionIdRead = (ushort)((_buf._rBuffer[0] << 8) + _buf._rBuffer[1]);
            len = (ushort)((_buf._rBuffer[4] << 8) + _buf._rBuffer[5]);
            // The reply is complete once len bytes follow the header and the id matches the latest
            // request. A reply with an older id keeps the loop waiting. For len 5 the reply needs
            // 11 bytes, and only the 5 after the header are copied.
            if (_buf._rLength >= 6 + len && transactionIdRead == _transactionId)
            {
                ret = TypeError.no_error;
                Array.Copy(_buf._rBuffer, 6, buffer, 0, len);
                nBytesRead = len;
            }
            return ret;
        }
        //////////
        TypeError AnalizeBuffer_PPP(byte[] buffer,
            ref int nBytesRead, ref string strLastError)
        {
            int state = 0;
            int i = 0;
            int idxStart = -1;
            int idxEnd = -1;
            int numBytes = 0;
            ushort crc = 0;
            ushort crcRead = 0;

            TypeError ret = TypeError.timeout_error;

            // A frame needs at least four bytes: two markers and some content.
            if (_buf._rLength <= 3)
                return ret;

            // Each 0x7E resets to a new start, and a 0x7F after it marks the end. A 0x7E that
            // comes after an end starts over, so a frame must be closed by the last end marker in
            // the buffer.
            for (i = 0; i < _buf._rLength; i++)
            {
                switch (_buf._rBuffer[i])
                {
                    case 0x7e:
                        state = 1;
                        idxStart = i;
                        break;

                    case 0x7f:
                        if (state == 1)
                        {
                            state = 2;
                            idxEnd = i;
                        }
                        break;
                }
            }
            if (state == 2)
            {
                if (idxStart != -1 && idxEnd != -1 && idxEnd > idxStart)
                {
                    // Counts the raw bytes between the markers, including the escape bytes.
                    numBytes = idxEnd - idxStart - 1;
                    nBytesRead = 0;
                    for (i = 0; i < numBytes; i++)
                    {
                        // 0x7D means the next raw byte XOR 0x20 is the real value, so 0x7D 0x5E
                        // decodes to 0x7E. The index is advanced past the escaped byte.
                        if (_buf._rBuffer[idxStart + 1 + i] == 0x7d)
                        {
                            buffer[nBytesRead] = (byte)(_buf._rBuffer[idxStart + 1 + i + 1] ^ (byte)0x20);
                            nBytesRead += 1;
                            i++;
                        }
                        else
                        {
                            buffer[nBytesRead] = _buf._rBuffer[idxStart + 1 + i];
                            nBytesRead += 1;
                        }
                    }

                    // The last two decoded bytes must equal Crc16 over the bytes before them. They
                    // stay in the caller's buffer and in nBytesRead.
                    crc = CheckSumm.Crc16(buffer, nBytesRead - 2);
                    crcRead = BitConverter.ToUInt16(buffer, nBytesRead - 2);
                    if (crc == crcRead)
                        ret = TypeError.no_error;
                }
            }

            return ret;
        }
    }
}
