/*
 * Builds NOP, go and stream-write frames on objects created without running their constructors, so
 * the packet methods must rely only on their arguments and the buffer.
 */
using System;
using System.Runtime.Serialization;
using Xunit;

namespace GalteTix.Tests
{
    /// <summary> Frames built through the packet methods of the first commit, worked out by hand
    /// </summary>
    public class FramingTests
    {
        /// <summary>
        /// Copies length + 1 bytes, the same count ProtocolTests passes to port.Write, so length
        /// acts as the index of the last frame byte.
        /// </summary>
        private static byte[] Sent(pkt_buffer pkt)
        {
            byte[] frame = new byte[pkt.length + 1];
            Array.Copy(pkt.buf, frame, frame.Length);
            return frame;
        }

        [Fact]
        public void PacketsCarryTheirCrcAndEscapeFlagAndEscapeBytes()
        {
            var DMSS = (DMSS_Process)FormatterServices.GetUninitializedObject(typeof(DMSS_Process));
            var pkt = new pkt_buffer(16);
            DMSS.NopCommandPacket(ref pkt);
            Assert.Equal(new byte[] { 0x7E, 0x06, 0x4E, 0x95, 0x7E }, Sent(pkt));

            // The same buffer is reused, so each packet method must rebuild the frame from the
            // start. The 0x7E inside the address is expected as 0x7D 0x5E.
            DMSS.GoCommandPacket_new(ref pkt, 0x207E0000);
            Assert.Equal(new byte[] { 0x7E, 0x05, 0x20, 0x7D, 0x5E, 0x00, 0x00, 0xB3, 0xF6, 0x7E }, Sent(pkt));

            var SDL = (StreamingDL_Process)FormatterServices.GetUninitializedObject(typeof(StreamingDL_Process));
            byte[] data = { 0x7D };
            SDL.StreamingDL_StreamWrite(0, ref data, 1, ref pkt);
            // Only the first eight bytes are compared. The data byte 0x7D must appear as 0x7D
            // 0x5D, and the bytes after it are left unchecked.
            Assert.Equal(new byte[] { 0x7E, 0x07, 0x00, 0x00, 0x00, 0x00, 0x7D, 0x5D }, new ArraySegment<byte>(Sent(pkt), 0, 8));
        }
    }
}
