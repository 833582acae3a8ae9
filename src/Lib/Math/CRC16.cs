namespace MelviRix.Lib.Math
{
    /// <summary>
    /// CRC-16/CCITT-FALSE (polynomial 0x1021, initial value 0xFFFF, no reflection, no final XOR).
    /// A block's header CRC covers its header bytes 0..21, which leaves out headerCrc at 22..23;
    /// its body CRC covers the bytes between the 24-byte header and the 8-byte footer.
    /// </summary>
    public static class CRC16
    {
        public static ushort Calculate(byte[] data, int length)
        {
            return Calculate(data, 0, length);
        }

        public static ushort CalHeaderCrcWithBlockBytes(byte[] block)
        {
            return Calculate(block, 0, 22);
        }

        public static ushort CalBodyCrcWithBlockBytes(byte[] block)
        {
            return Calculate(block, 24, block.Length - 24 - 8);
        }

        private static ushort Calculate(byte[] data, int start, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = start; i < start + length; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
