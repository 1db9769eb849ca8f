/*
 * Converts between hex-digit characters and 4-bit values, between a byte and its two-character hex
 * form, and between a byte value and packed BCD. TransmitProtocol uses the hex pair routines for
 * Modbus ASCII framing.
 */
namespace CommonNamespace
{
    internal class CodeConverter
    {
        /// <summary>
        /// Letters have high nibble 0x40 or 0x60, so adding 9 moves their low nibble to 10-15. For
        /// example, 'B' 0x42 becomes 0x4B and then masks to 0x0B, while the digit '7' 0x37 simply
        /// masks to 7.
        /// </summary>
        static public byte ascii_bin(byte par)
        {
            if ((par & 0xf0) == 0x40 || (par & 0xf0) == 0x60)
                par += 9;

            par &= 0x0f;
            return par;
        }

        /// <summary>
        /// Values above 9 come out as upper-case letters: 11 gives 2 | 0x40, which is 'B', and 5
        /// gives 0x35, which is '5'.
        /// </summary>
        static public byte bin_ascii(byte par)
        {
            if (par > 9)
            {
                par -= 9;
                par |= 0x40;
            }
            else
                par |= 0x30;

            return par;
        }


        static public void AsciiByteToBinByte(byte[] srcBuf, int srcOffset,
            byte[] destBuf, int destOffset)
        {
            int i = 0;
            byte[] temp = new byte[2];

            for (i = 0; i < 2; i++)
            {
                temp[i] = ascii_bin(srcBuf[srcOffset + i]);
            }
            // The first character is the high nibble, so "3F" gives 0x3F.
            destBuf[destOffset] = (byte)((temp[0] << 4) | temp[1]);
        }

        static public void BinByteToAsciiByte(byte[] srcBuf, int srcOffset,
            byte[] destBuf, int destOffset)
        {
            int i = 0;
            byte[] shift = { 4, 0 };

            for (i = 0; i < 2; i++)
                destBuf[destOffset + i] = bin_ascii((byte)((srcBuf[srcOffset] >> shift[i]) & 0x0F));
        }


        /// <summary>
        /// 45 becomes 0x45; only inputs from 0 to 99 give valid BCD.
        /// </summary>
        static public byte BinByteToBcdByte(byte Src)
        {
            byte dst = (byte)(((Src/10)<<4) | (Src%10));
            return (dst);
        }

        static public byte BcdByteToBinByte(byte Src)
        {
            byte dst = (byte)(((Src >> 4) * 10) + (Src & 0x0F));
            return (dst);
        }
    }
}
