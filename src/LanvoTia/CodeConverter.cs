namespace LanvoTia
{
    class CodeConverter
    {
        //C "0" на 0 сдвигаю при вводе символа.
        //Значение сдвинутое, возвращаем, как есть,
        //значение в нормальном виде, возвращаем + или - 9
        public static byte ascii_bin(byte par)
        {
            // Letters 'A'-'F' and 'a'-'f' have high nibble 4 or 6; adding 9 makes the low nibble
            // their value, so 'B' 0x42 becomes 0x4B, then 11.
            if ((par & 0xF0) == 0x40 || (par & 0xF0) == 0x60) par = (byte)(par + 9);
            par &= 0x0F;
            return par;
        }

        //Из промежуток 0000 - 1111 переводим в число, включая симеота A - F
        public static byte bin_ascii(byte par)
        {
            // Values 10 to 15 map to 'A'-'F': 12 gives (12-9)|0x40 = 0x43, 'C'.
            if (par > 9) par = (byte)((par - 9) | 0x40);
            else par |= 0x30;
            return par;
        }
        /// <summary>
        /// Reads two hex characters, high digit first, into one byte: "3F" gives 0x3F.
        /// </summary>
        public static void AsciiByteToBinByte(byte[] srcBuf, int srcOffset, byte[] destBuf, int destOffset) {
            byte[] temp = new byte[2];
            for(int i = 0; i < 2; i++) temp[i] = ascii_bin(srcBuf[srcOffset + i]);
            destBuf[destOffset] = (byte)((temp[0] << 4) | (temp[1]));
        }
        /// <summary>
        /// Writes two uppercase hex characters, high nibble first: 0xA5 gives "A5".
        /// </summary>
        public static void BinByteToAsciiByte(byte[] srcBuf, int srcOffset, byte[] destBuf, int destOffset) {
            byte[] shift = { 4, 0 };
            for(int i = 0; i < 2; i++) destBuf[destOffset + i] = bin_ascii((byte)((srcBuf[srcOffset] >> shift[i]) & 0x0f));
        }
    }
}
