// Stand-in for the maker's ProtocolHelper library: the checksum that src/ calls.
namespace ProtocolHelper.CRC
{
    /// <summary>
    /// CRC-CCITT, polynomial 0x1021, start 0xFFFF: the MSP430 bootloader's checksum.
    /// </summary>
    public static class CrcCcitt16
    {
        public static ushort CalcCRC16(byte[] data)
        {
            return CalcCRC16(data, 0, data.Length);
        }

        public static ushort CalcCRC16(byte[] data, int offset, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + length; i++)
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
