namespace GalteTix
{
    /// <summary>
    /// Running CRC-16 of the HDLC framing: reflected polynomial 0x8408 with seed 0xFFFF. The CRC
    /// sent after a payload is the complemented register, low byte first; run over a payload and
    /// its CRC, the register ends at CRC_16_L_OK_NEG (0xF0B8).
    /// </summary>
    public class crc_16
    {
        public const ushort CRC_16_L_SEED = 0xFFFF;
        public const ushort CRC_16_L_POLYNOMIAL = 0x8408;

        private ushort crc = CRC_16_L_SEED;

        public void crc_16_L_SEED()
        {
            crc = CRC_16_L_SEED;
        }

        public void CRC_16_L_STEP(byte data)
        {
            crc ^= data;
            for (int i = 0; i < 8; i++)
            {
                crc = (ushort)(((crc & 0x0001) != 0) ? ((crc >> 1) ^ CRC_16_L_POLYNOMIAL) : (crc >> 1));
            }
        }

        /// <summary> The running register
        /// </summary>
        public ushort get_crc_2()
        {
            return crc;
        }

        /// <summary> The CRC as it is sent: the complemented register
        /// </summary>
        public ushort get_crc()
        {
            return (ushort)(~crc);
        }
    }
}
