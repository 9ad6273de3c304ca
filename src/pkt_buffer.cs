using System;

namespace GalteTix
{
    /// <summary>
    /// Builds one HDLC frame: buf[0] is the opening 0x7E, the payload and its CRC-16 follow with
    /// every 0x7E/0x7D escaped as 0x7D, byte^0x20, and buf[length] is the closing 0x7E, so a frame
    /// is sent as buf from index 0 for length + 1 bytes.
    /// </summary>
    public class pkt_buffer
    {
        public const byte ASYNC_HDLC_FLAG = 0x7E;
        public const byte ASYNC_HDLC_ESC = 0x7D;
        public const byte ASYNC_HDLC_ESC_MASK = 0x20;

        public byte[] buf;
        public int length = 0;
        private crc_16 crc = new crc_16();

        public pkt_buffer(int size)
        {
            buf = new byte[size];
        }

        public void start_building_packet()
        {
            length = 0;
            buf[0] = ASYNC_HDLC_FLAG;
            crc.crc_16_L_SEED();
        }

        public void add_byte_to_packet(byte data)
        {
            crc.CRC_16_L_STEP(data);
            add_escaped_byte(data);
        }

        public void finish_building_packet()
        {
            ushort CRC = crc.get_crc();
            add_escaped_byte((byte)(CRC & 0xFF));
            add_escaped_byte((byte)(CRC >> 8));
            put_byte(ASYNC_HDLC_FLAG);
        }

        private void add_escaped_byte(byte data)
        {
            if (data == ASYNC_HDLC_FLAG || data == ASYNC_HDLC_ESC)
            {
                put_byte(ASYNC_HDLC_ESC);
                data ^= ASYNC_HDLC_ESC_MASK;
            }
            put_byte(data);
        }

        /// <summary> A frame that escapes more bytes than the capacity allowed for grows the buffer
        /// </summary>
        private void put_byte(byte data)
        {
            if (length + 1 >= buf.Length)
            {
                Array.Resize(ref buf, buf.Length * 2);
            }
            buf[++length] = data;
        }
    }
}
