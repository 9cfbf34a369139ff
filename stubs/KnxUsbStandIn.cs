// Stand-in for the KNX-USB bus logger, a USB HID device (hardware) that is not here. It is a HidSharp
// DeviceList holding one simulated device, whose stream answers the device's protocol from the
// stand-in's own log memory. Only the tests use it; the program looks in DeviceList.Local.
using System;
using System.Collections.Generic;
using System.IO;
using HidSharp;
using KNX_USB_Soft;

namespace Stubs
{
    public class KnxUsbStandIn : DeviceList
    {
        public const int MEMORY_SIZE = 8384512;
        private const int SECTOR_SIZE = 4096;
        private const int REPORT_LENGTH = 64;

        private readonly object sync = new object();
        private readonly byte[] memory = new byte[MEMORY_SIZE];
        private readonly StandInHidDevice device;
        private int log_end;
        private bool logging;
        private volatile bool plugged = true;

        public KnxUsbStandIn()
        {
            for (int i = 0; i < memory.Length; i++)
                memory[i] = 0xFF;
            device = new StandInHidDevice(this);
        }

        public override IEnumerable<HidSharp.Device> GetAllDevices()
        {
            return plugged ? new HidSharp.Device[] { device } : new HidSharp.Device[0];
        }

        public override bool AreDriversBeingInstalled { get { return false; } }

        public void Unplug() { plugged = false; }

        public void Plug() { plugged = true; }

        /// <summary>
        /// A telegram seen on the bus: while logging, appended to the log with the current time.
        /// </summary>
        public void BusTelegram(byte[] frame)
        {
            lock (sync)
            {
                if (!logging)
                    return;
                uint time = (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                byte[] record = new byte[5 + frame.Length];
                WriteBigEndian(record, 0, time, 4);
                record[4] = (byte)frame.Length;
                frame.CopyTo(record, 5);
                record.CopyTo(memory, log_end);
                log_end += record.Length;
            }
        }

        private static void WriteBigEndian(byte[] bytes, int index, uint value, int length)
        {
            for (int i = 0; i < length; i++)
                bytes[index + i] = (byte)(value >> (8 * (length - 1 - i)));
        }

        private static int ReadBigEndian(byte[] bytes, int index, int length)
        {
            int value = 0;
            for (int i = 0; i < length; i++)
                value = (value << 8) | bytes[index + i];
            return value;
        }

        private void CheckPlugged()
        {
            if (!plugged)
                throw new IOException("KNX-USB stand-in unplugged");
        }

        /// <summary>
        /// Answers one request payload of the device's protocol.
        /// </summary>
        private byte[] Answer(byte[] request)
        {
            lock (sync)
            {
                switch (request[0])
                {
                    case 0x01:
                        byte[] status = new byte[6];
                        status[0] = 0x01;
                        status[1] = (byte)(logging ? 1 : 0);
                        WriteBigEndian(status, 2, (uint)log_end, 4);
                        return status;
                    case 0x02:
                    case 0x03:
                        logging = request[0] == 0x02;
                        return new byte[] { request[0] };
                    case 0x04:
                        int offset = ReadBigEndian(request, 1, 4);
                        byte[] read = new byte[1 + request[5]];
                        read[0] = 0x04;
                        Array.Copy(memory, offset, read, 1, request[5]);
                        return read;
                    case 0x05:
                        int start = ReadBigEndian(request, 1, 2) * SECTOR_SIZE;
                        for (int i = start; i < start + SECTOR_SIZE; i++)
                            memory[i] = 0xFF;
                        if (start <= log_end)
                            log_end = start;
                        return new byte[] { 0x05 };
                    default:
                        throw new IOException("Unknown command " + request[0]);
                }
            }
        }

        private class StandInHidDevice : HidDevice
        {
            private readonly KnxUsbStandIn owner;

            public StandInHidDevice(KnxUsbStandIn owner) { this.owner = owner; }

            public override string GetProductName(GetStringFlags flags) { return "KNX-USB"; }
            public override string GetManufacturer(GetStringFlags flags) { return "KNX-USB stand-in"; }
            public override string GetSerialNumber(GetStringFlags flags) { return "SN-0001"; }
            public override int ReleaseNumberBcd { get { return 0x0102; } }
            public override int GetMaxInputReportLength() { return REPORT_LENGTH; }
            public override int GetMaxOutputReportLength() { return REPORT_LENGTH; }
            public override int GetMaxFeatureReportLength() { return 0; }
            public override string DevicePath { get { return "stand-in/knx-usb"; } }
            public override string GetFileSystemName() { return DevicePath; }
            public override int VendorID { get { return 0; } }
            public override int ProductID { get { return 0; } }

            protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
            {
                owner.CheckPlugged();
                return new StandInHidStream(this, owner);
            }
        }

        /// <summary>
        /// Takes the host's report, answers it in the next input report.
        /// </summary>
        private class StandInHidStream : HidStream
        {
            private readonly KnxUsbStandIn owner;
            private readonly TransportProtocol protocol = new TransportProtocol();
            private byte[] reply;

            public StandInHidStream(HidDevice device, KnxUsbStandIn owner) : base(device) { this.owner = owner; }

            /// <summary>
            /// ReadTimeout and WriteTimeout are stored and ignored in this stub. With no reply
            /// pending, Read throws TimeoutException at once, where a HidSharp stream waits up to
            /// ReadTimeout before throwing.
            /// </summary>
            public override int ReadTimeout { get; set; }
            public override int WriteTimeout { get; set; }
            /// <summary>
            /// Feature reports throw NotSupportedException in this stub, whereas a HidSharp stream
            /// exchanges them with the device.
            /// </summary>
            public override void GetFeature(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override void SetFeature(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

            public override void Write(byte[] buffer, int offset, int count)
            {
                owner.CheckPlugged();
                byte[] report = new byte[count];
                Array.Copy(buffer, offset, report, 0, count);
                reply = protocol.Pack(owner.Answer(protocol.Unpack(report)));
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                owner.CheckPlugged();
                if (reply == null)
                    throw new TimeoutException("No report from the KNX-USB stand-in");
                Array.Clear(buffer, offset, count);
                Array.Copy(reply, 0, buffer, offset, Math.Min(count, reply.Length));
                reply = null;
                return Math.Min(count, REPORT_LENGTH);
            }
        }
    }
}
