/*
 * Tests for TransportProtocol: Pack must write the report header and a per-call frame counter, and
 * Unpack must return the payload from a padded 64-byte report. Unpack must also track the incoming
 * counter, wrap it past 0xFF, report a gap once and reject another report id. Each test uses a
 * fresh instance, so counter state never carries over.
 */
using Xunit;

namespace KNX_USB_Soft.Tests
{
    public class TransportProtocolTests
    {
        /// <summary>
        /// Builds a 64-byte report with report id 0x01 at byte 0, the counter at byte 2, the
        /// payload length at byte 4 and the payload from byte 5, leaving all other bytes zero.
        /// </summary>
        private static byte[] Frame(byte counter, params byte[] payload)
        {
            byte[] frame = new byte[64];
            frame[0] = 0x01;
            frame[2] = counter;
            frame[4] = (byte)payload.Length;
            payload.CopyTo(frame, 5);
            return frame;
        }

        [Fact]
        public void PackWritesHeaderAndCountsFrames()
        {
            TransportProtocol protocol = new TransportProtocol();

            Assert.Equal(new byte[] { 0x01, 0x00, 0x00, 0x00, 0x02, 0xAA, 0xBB }, protocol.Pack(new byte[] { 0xAA, 0xBB }));
            // The second Pack on the same instance carries counter 1, so the first frame used 0
            // and each Pack adds one.
            Assert.Equal(0x01, protocol.Pack(new byte[] { 0xAA })[2]);
        }

        [Fact]
        public void UnpackReturnsPackedPayloadFromPaddedReport()
        {
            byte[] report = new byte[64];
            new TransportProtocol().Pack(new byte[] { 0x04, 0x10, 0x20 }).CopyTo(report, 0);

            Assert.Equal(new byte[] { 0x04, 0x10, 0x20 }, new TransportProtocol().Unpack(report));
        }

        [Fact]
        public void CounterWrapsFromFFTo00()
        {
            TransportProtocol protocol = new TransportProtocol();
            // After 0xFF the next expected counter is 0x00, because the byte wraps instead of
            // growing to 0x100.
            protocol.Unpack(Frame(0xFF, 0x01));

            Assert.Equal(new byte[] { 0x02 }, protocol.Unpack(Frame(0x00, 0x02)));
        }

        [Fact]
        public void DroppedFrameIsReportedOnceAndNextFrameAccepted()
        {
            TransportProtocol protocol = new TransportProtocol();
            protocol.Unpack(Frame(5));
            protocol.Unpack(Frame(6));

            // Counters 5 and 6 are in order, but 8 skips 7, so this Unpack throws and its message
            // names the value it expected.
            var error = Assert.Throws<TransportProtocol.ProtocolErrorException>(() => protocol.Unpack(Frame(8)));
            Assert.Contains("expected_cnt = 7", error.Message);
            // After the error, Unpack accepts 9 and then 10, so the dropped frame is reported only
            // once.
            Assert.Equal(new byte[] { 0x09 }, protocol.Unpack(Frame(9, 0x09)));
            Assert.Equal(new byte[] { 0x0A }, protocol.Unpack(Frame(10, 0x0A)));
        }

        [Fact]
        public void OtherReportIdIsUnsupported()
        {
            byte[] frame = Frame(0);
            frame[0] = 0x02;

            Assert.Throws<TransportProtocol.UnsuportedProtocolException>(() => new TransportProtocol().Unpack(frame));
        }
    }
}
