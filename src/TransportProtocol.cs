using System;

namespace KNX_USB_Soft
{
    /// <summary>
    /// KNX-USB transport protocol implementation
    /// </summary>
    class TransportProtocol
    {
        /// <summary>
        /// HID Report ID, transmitted as first octet in the HID data stream
        /// </summary>
        private const int HID_REPORT_ID = 0x01;
        /// <summary>
        /// HID transport protocol id, transmitted as second octet in the HID data
        /// stream (always 0)
        /// </summary>
        private const int PROTOCOL_ID = 0x00;
        /// <summary>
        /// Current frame counter transmitted as third octet
        /// </summary>
        private byte send_frame_cnt = 0;
        /// <summary>
        /// Buffer storing the last received frame counter
        /// </summary>
        private byte? recive_frame_cnt = null;
        /// <summary>
        /// Pack the given payload in a KNX-USB transport protocol frame 
        /// </summary>
        /// <param name="payload">Payload to be packed by transport protocol</param>
        /// <returns>Constructed transport protocol frame</returns>
        public byte[] Pack(byte[] payload)
        {
            //allocate byte array for the transport protocol header and the payload
            byte[] hid_data_frame = new byte [payload.Length + (1 + 1 + 1 + 2)];
            // The header is five octets: report id, protocol id, frame counter, then payload
            // length high and low.
            int i = 0;
            //HID report id
            hid_data_frame[i++] = HID_REPORT_ID;
            //HID protocol id 
            hid_data_frame[i++] = PROTOCOL_ID;
            //frame counter
            hid_data_frame[i++] = (byte)((send_frame_cnt++) & 0xFF);
            //HID data length high octet
            hid_data_frame[i++] = (byte)((payload.Length >> 8) & 0xFF);
            //HID data length low octet
            hid_data_frame[i++] = (byte)((payload.Length >> 0) & 0xFF);
            //payload 
            foreach (byte b in payload)
                hid_data_frame[i++] = b;
            return hid_data_frame;
        }

        /// <summary>
        /// Unpacks a given transport protocol frame 
        /// </summary>
        /// <param name="frame">Transport protocol frame to be incpacked</param>
        /// <returns>Unpacked transport protocol payload</returns>
        public byte[] Unpack(byte[] frame)
        {
            // A frame shorter than its header or declared length makes the array access throw
            // IndexOutOfRangeException.
            int i = 0;
            byte id = frame[i++];
            byte pid = frame[i++];
            //allow unpackging only KNX-USB transaport protocol frames
            if (id != HID_REPORT_ID || pid != PROTOCOL_ID)
                throw new UnsuportedProtocolException(string.Format("Unsuported frame: {0}", Helpers.GetByteArrayHexString(frame)));
            // The counter is stored before the check, also when it fails, so the next frame is
            // compared with this one and the link recovers after a dropped frame.
            byte frame_cnt = frame[i++];
            byte? last_frame_cnt = recive_frame_cnt;
            // The counter is stored even on the first frame, which is accepted without a check
            // because nothing came before it.
            recive_frame_cnt = frame_cnt;
            //check frame continuity
            if (last_frame_cnt.HasValue)
            {
                // The expected counter wraps from 255 to 0, e.g. after 0xFF the next frame must
                // carry 0x00.
                byte expected_cnt = (byte)(((last_frame_cnt + 1) & 0xFF));
                if (frame_cnt != expected_cnt)
                    throw new ProtocolErrorException(string.Format("Dropped HID frame: frame_cnt = {0} expected_cnt = {1} ", frame_cnt, expected_cnt));
            }

            //unpack payload
            byte[] payload = new byte [((frame[i++]) << 8) | (frame[i++])];
            for (int j = 0; j < payload.Length; j++)
                payload[j] = frame[i++];

            return payload;
        }

        /// <summary>
        /// Thrown when an unsupoorted KNX-USB transport protocol frame is received
        /// </summary>
        public class UnsuportedProtocolException : Exception
        {
            public UnsuportedProtocolException(string message) : base(message) { }
        }
        /// <summary>
        /// Thrown when a protocol error is encountered
        /// </summary>
        public class ProtocolErrorException : Exception
        {
            public ProtocolErrorException(string message) : base(message) { }
        }
    }
}
