/*
 * Decodes hand-built TP1 frames with KNXFrame and checks each text field it gives. The frames are
 * a standard and an extended group write, a frame carrying only a TPCI, a single acknowledgement
 * byte, and a frame with a wrong checksum. WithChecksum completes the valid frames, and
 * DeviceTests reuses GroupWrite and ExtendedGroupWrite as bus telegrams.
 */
using KNX_USB_Soft.Domain;
using Xunit;

namespace KNX_USB_Soft.Tests
{
    public class KNXFrameTests
    {
        /// <summary>
        /// Appends the TP1 checksum: the inverted XOR of every byte.
        /// </summary>
        internal static byte[] WithChecksum(params byte[] frame)
        {
            // Each byte is copied and folded into the XOR in one step: for bytes 0x12, 0x34 the
            // XOR is 0x26 and the appended checksum is 0xD9.
            byte[] raw = new byte[frame.Length + 1];
            byte crc = 0;
            for (int i = 0; i < frame.Length; i++)
                crc ^= raw[i] = frame[i];
            raw[frame.Length] = (byte)~crc;
            return raw;
        }

        // Repeated, normal priority, 1.1.5 to group 1/2/1, A_GroupValue_Write of 1 (short data).
        internal static readonly byte[] GroupWrite = WithChecksum(0x94, 0x11, 0x05, 0x0A, 0x01, 0xE1, 0x00, 0x81);
        // Extended, low priority, 1.2.3 to group 1/2/1, A_GroupValue_Write of 0C 1A (long data).
        internal static readonly byte[] ExtendedGroupWrite = WithChecksum(0x3C, 0xE0, 0x12, 0x03, 0x0A, 0x01, 0x03, 0x00, 0x80, 0x0C, 0x1A);

        [Fact]
        public void StandardGroupWriteIsDecoded()
        {
            KNXFrame frame = new KNXFrame(GroupWrite);

            Assert.Equal(KNXFrame.FrameType.Standard, frame.GetFrameType());
            Assert.Equal("R", frame.GetFlags());
            Assert.Equal("Normal", frame.GetPrio());
            Assert.Equal("1.1.5", frame.GetSourceAddress());
            Assert.Equal("1/2/1", frame.GetDestinationAddress());
            Assert.Equal("A_GroupValue_Write", frame.GetService());
            Assert.Equal("01", frame.GetData());
            // The last raw byte is the computed checksum, so the expectation takes it from the
            // array.
            Assert.Equal("94 11 05 0A 01 E1 00 81 " + GroupWrite[8].ToString("X2"), frame.GetRawData());
        }

        [Fact]
        public void ExtendedFrameIsDecoded()
        {
            KNXFrame frame = new KNXFrame(ExtendedGroupWrite);

            Assert.Equal(KNXFrame.FrameType.Extended, frame.GetFrameType());
            Assert.Equal("", frame.GetFlags());
            Assert.Equal("Low", frame.GetPrio());
            Assert.Equal("1.2.3", frame.GetSourceAddress());
            Assert.Equal("1/2/1", frame.GetDestinationAddress());
            Assert.Equal("A_GroupValue_Write", frame.GetService());
            Assert.Equal("0C 1A", frame.GetData());
        }

        [Fact]
        public void TpciOnlyFrameToIndividualAddressIsDecoded()
        {
            // System priority, 1.1.1 to 1.1.2, length 0, TPCI 0xC6: T_ACK with sequence number 1.
            KNXFrame frame = new KNXFrame(WithChecksum(0xB0, 0x11, 0x01, 0x11, 0x02, 0x60, 0xC6));

            Assert.Equal("System", frame.GetPrio());
            Assert.Equal("1.1.2", frame.GetDestinationAddress());
            Assert.Equal("T_ACK", frame.GetService());
            Assert.Equal("", frame.GetData());
        }

        [Fact]
        public void SingleByteAckHasNoFields()
        {
            // A single byte has no header, so the address and service fields are empty while the
            // raw data still shows the byte.
            KNXFrame frame = new KNXFrame(new byte[] { 0xCC });

            Assert.Equal(KNXFrame.FrameType.ACK, frame.GetFrameType());
            Assert.Equal("", frame.GetSourceAddress());
            Assert.Equal("", frame.GetService());
            Assert.Equal("CC", frame.GetRawData());
        }

        [Fact]
        public void BadChecksumGivesEmptyFields()
        {
            byte[] raw = (byte[])GroupWrite.Clone();
            // Flipping the lowest bit makes the checksum wrong and leaves the other bytes
            // unchanged.
            raw[raw.Length - 1] ^= 0x01;
            KNXFrame frame = new KNXFrame(raw);

            Assert.False(frame.IsCrcCorrect());
            // With a wrong checksum the frame is typed Erroneous and every decoded field comes out
            // empty.
            Assert.Equal(KNXFrame.FrameType.Erroneous, frame.GetFrameType());
            Assert.Equal("", frame.GetFlags());
            Assert.Equal("", frame.GetPrio());
            Assert.Equal("", frame.GetSourceAddress());
            Assert.Equal("", frame.GetDestinationAddress());
            Assert.Equal("", frame.GetService());
            Assert.Equal("", frame.GetData());
        }
    }
}
