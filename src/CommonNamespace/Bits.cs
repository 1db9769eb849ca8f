namespace CommonNamespace
{
    internal class Bits
    {
        /// <summary>
        /// true when bit number bit (0 is the lowest) of val is set.
        /// </summary>
        public static bool GET_BIT(uint val, int bit)
        {
            return ((val >> bit) & 1) != 0;
        }
    }
}
