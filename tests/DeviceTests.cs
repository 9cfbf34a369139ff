/*
 * Drives Device against a KnxUsbStandIn inside the test process. WaitFor polls a condition because
 * Device connects, erases and exports on other threads. Connected waits for both the connection
 * and the first status reply. WithTelegrams puts frames on the bus between StartLogging and
 * StopLogging so that they are recorded. The tests cover identity and status after connecting and
 * their reset on unplug, and that only telegrams seen while logging are kept. They also cover the
 * CSV and ETS exports, an export that writes no file when the device is absent, and erase
 * progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Stubs;
using Xunit;

namespace KNX_USB_Soft.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// The condition is checked before each 20 ms sleep, so one already met returns at once;
        /// after 20 seconds Assert.True fails the test.
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            DateTime limit = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < limit, "Condition not met in time");
                Thread.Sleep(20);
            }
        }

        private static Device Connected(KnxUsbStandIn usb)
        {
            Device device = new Device(usb);
            // LoggedDataSize is awaited too, because Poll announces IsConnected before the first
            // status reply.
            WaitFor(() => device.IsConnected && device.LoggedDataSize.HasValue);
            return device;
        }

        private static Device WithTelegrams(KnxUsbStandIn usb, params byte[][] telegrams)
        {
            Device device = Connected(usb);
            // StartLogging and StopLogging each refresh the status before returning, so the
            // telegrams between them are recorded and counted in LoggedDataSize when this helper
            // returns.
            device.StartLogging();
            foreach (byte[] telegram in telegrams)
                usb.BusTelegram(telegram);
            device.StopLogging();
            return device;
        }

        [Fact]
        public void ConnectsAndDisconnectsWhenUnplugged()
        {
            KnxUsbStandIn usb = new KnxUsbStandIn();
            Device device = Connected(usb);

            Assert.Equal("KNX-USB stand-in", device.Manufacturer);
            Assert.Equal("SN-0001", device.Sn);
            Assert.Equal(0x0102, device.Version);
            // A new KnxUsbStandIn starts with an empty log.
            Assert.Equal(0, device.LoggedDataSize);
            Assert.False(device.IsLogging);

            usb.Unplug();
            // The next poll's status request fails on the unplugged device, and Try clears the
            // status properties.
            WaitFor(() => !device.IsConnected);
            Assert.Null(device.IsLogging);
            Assert.Null(device.Manufacturer);
            Assert.Null(device.Sn);
            Assert.Null(device.Version);
            Assert.Null(device.LoggedDataSize);

            usb.Plug();
            WaitFor(() => device.IsConnected && device.LoggedDataSize == 0);
        }

        [Fact]
        public void KeepsOnlyTelegramsSeenWhileLogging()
        {
            KnxUsbStandIn usb = new KnxUsbStandIn();
            Device device = Connected(usb);

            // Sent before logging starts, so it is not recorded.
            usb.BusTelegram(KNXFrameTests.GroupWrite);
            device.StartLogging();
            Assert.True(device.IsLogging);
            usb.BusTelegram(KNXFrameTests.ExtendedGroupWrite);
            device.StopLogging();
            Assert.False(device.IsLogging);
            // Sent after logging stopped, so it is not recorded either.
            usb.BusTelegram(KNXFrameTests.GroupWrite);

            // This pair refreshes the status once more after the last telegram, so the size shows
            // whether that telegram was added.
            device.StartLogging();
            device.StopLogging();
            // Only the extended frame is kept: 5 header bytes plus its 12 bytes, 17 in all.
            Assert.Equal(5 + KNXFrameTests.ExtendedGroupWrite.Length, device.LoggedDataSize);
        }

        [Fact]
        public void ExportsDecodedTelegramsToCsv()
        {
            KnxUsbStandIn usb = new KnxUsbStandIn();
            Device device = WithTelegrams(usb, KNXFrameTests.GroupWrite, KNXFrameTests.ExtendedGroupWrite);
            string file = Path.GetTempFileName();

            device.ExportLog(file, Device.ExportFileType.CSV);
            // ExportLog sets the flag before returning, so it is seen before the task ends.
            Assert.True(device.IsExporting);
            WaitFor(() => !device.IsExporting);

            Assert.Equal(device.LoggedDataSize, device.LogDataSizeReadFromDevice);
            string[] lines = File.ReadAllLines(file);
            // One header line plus one line per telegram.
            Assert.Equal(3, lines.Length);
            string[] fields = lines[1].Split(';');
            DateTime time = DateTime.ParseExact(fields[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // The CSV time is UTC, so it is compared with UtcNow; the telegram was logged moments
            // before.
            Assert.InRange(DateTime.UtcNow - time, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.Equal(new[] { "Standard", "R", "Normal", "1.1.5", "1/2/1", "A_GroupValue_Write", "01" }, fields.Skip(1).Take(7));
            Assert.Equal(new KNX_USB_Soft.Domain.KNXFrame(KNXFrameTests.GroupWrite).GetRawData(), fields[8]);
            // The extended frame has no flags, so its field is empty.
            Assert.Equal(new[] { "Extended", "", "Low", "1.2.3", "1/2/1", "A_GroupValue_Write", "0C 1A" }, lines[2].Split(';').Skip(1).Take(7));
        }

        [Fact]
        public void ExportsTelegramsToEtsFile()
        {
            KnxUsbStandIn usb = new KnxUsbStandIn();
            Device device = WithTelegrams(usb, KNXFrameTests.GroupWrite, KNXFrameTests.ExtendedGroupWrite);
            string file = Path.GetTempFileName();

            device.ExportLog(file, Device.ExportFileType.ETS);
            WaitFor(() => !device.IsExporting);

            XNamespace ets = "http://knx.org/xml/telegrams/01";
            XElement root = XDocument.Load(file).Root;
            Assert.Equal(ets + "CommunicationLog", root.Name);
            XElement[] telegrams = root.Elements(ets + "Telegram").ToArray();
            Assert.Equal(2, telegrams.Length);
            // The expected hex is BitConverter's output with its dashes removed, standing behind
            // the 2B00 prefix.
            Assert.Equal("2B00" + BitConverter.ToString(KNXFrameTests.GroupWrite).Replace("-", ""), (string)telegrams[0].Attribute("RawData"));
            Assert.Equal("2B00" + BitConverter.ToString(KNXFrameTests.ExtendedGroupWrite).Replace("-", ""), (string)telegrams[1].Attribute("RawData"));
            Assert.Equal("L_Busmon.ind", (string)telegrams[0].Attribute("Service"));
            Assert.Matches("^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}Z$", (string)telegrams[0].Attribute("Timestamp"));
        }

        [Fact]
        public void ExportWithoutDeviceEndsAndWritesNoFile()
        {
            KnxUsbStandIn usb = new KnxUsbStandIn();
            // Unplugged before the Device exists, so it never connects. The export's first
            // Transact throws, Try returns false and WriteLog is never reached. A Guid name is
            // used because GetTempFileName would create the file.
            usb.Unplug();
            Device device = new Device(usb);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");

            device.ExportLog(file, Device.ExportFileType.CSV);
            WaitFor(() => !device.IsExporting);

            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ErasesTheSectorsHoldingTheLog()
        {
            KnxUsbStandIn usb = new KnxUsbStandIn();
            // About 10 kB of log: three sectors.
            Device device = WithTelegrams(usb, Enumerable.Repeat(KNXFrameTests.ExtendedGroupWrite, 600).ToArray());
            // 600 records of 17 bytes make 10200 bytes, which round up to 3 sectors.
            Assert.True(device.LoggedDataSize > 2 * 4096);
            List<int?> progress = new List<int?>();
            bool erasing_seen = false;
            // The handler runs on the erase task's thread, hence the lock around the list.
            device.PropertyChanged += (s, e) =>
            {
                lock (progress)
                {
                    erasing_seen |= device.IsEreasing;
                    if (e.PropertyName == "ErasingProgress")
                        progress.Add(device.ErasingProgress);
                }
            };

            device.ClearMemory();
            WaitFor(() => !device.IsEreasing);

            lock (progress)
            {
                Assert.True(erasing_seen);
                // The 0 comes from ClearMemory itself, then 1 × 100 / 3 = 33, 2 × 100 / 3 = 66 and
                // 3 × 100 / 3 = 100. The final set to 100 raises nothing.
                Assert.Equal(new int?[] { 0, 33, 66, 100 }, progress);
            }
            // ClearMemory refreshes the status before IsEreasing drops, and erasing sector 0
            // empties the log, so the size is already 0.
            Assert.Equal(0, device.LoggedDataSize);
        }
    }
}
