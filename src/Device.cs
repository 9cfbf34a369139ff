/*
 * Finds the KNX-USB bus logger among the HID devices of a DeviceList, polls its status on a fixed
 * cycle and carries out its commands. Those commands start and stop logging, erase the log
 * sectors, and read the log for export as semicolon-separated text or ETS XML. Every exchange goes
 * through Transact, which under transaction_lock packs one command into an output report with the
 * connection's TransportProtocol and checks that the reply echoes it. Poll, the commands and the
 * background erase and export all do their device work inside Try. On any exception Try closes the
 * stream and clears the status, so the next poll searches for the device again. Property changes
 * are announced only through Set, and the shown calls make them outside the lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using HidSharp;
using KNX_USB_Soft.Domain;

namespace KNX_USB_Soft
{
    /// <summary>
    /// KNX-USB bus logger reached over USB HID. The device is looked for and its status read every
    /// 500 ms; every change of a property below is announced by PropertyChanged.
    /// </summary>
    public class Device : INotifyPropertyChanged
    {
        public enum ExportFileType { CSV, ETS }

        /// <summary>
        /// Poll connects to the first HID device whose product name equals this string exactly; any
        /// other devices are ignored.
        /// </summary>
        private const string PRODUCT_NAME = "KNX-USB";
        private const int POLL_DELAY_MS = 500;
        // Commands of the device; the first byte of a reply echoes the command.
        private const byte CMD_STATUS = 0x01;
        private const byte CMD_START_LOGGING = 0x02;
        private const byte CMD_STOP_LOGGING = 0x03;
        private const byte CMD_READ = 0x04;
        private const byte CMD_ERASE_SECTOR = 0x05;
        /// <summary>
        /// A 64-byte report holds the 5-byte transport header and at most 59 payload bytes: the
        /// command echo and 58 bytes of log memory.
        /// </summary>
        private const int READ_CHUNK = 58;
        /// <summary>
        /// The erase unit: ClearMemory rounds the logged size up to whole sectors of this many
        /// bytes.
        /// </summary>
        private const int SECTOR_SIZE = 4096;
        private const string ETS_NAMESPACE = "http://knx.org/xml/telegrams/01";
        /// <summary>
        /// Record times in the log are seconds after this instant, so exported times are in UTC.
        /// </summary>
        private static readonly DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Logger
        private static readonly log4net.ILog Log =
                log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public event PropertyChangedEventHandler PropertyChanged;

        private readonly DeviceList usb;
        /// <summary>
        /// Runs Try(Poll) every POLL_DELAY_MS, starting from the constructor.
        /// </summary>
        private readonly ExecutionScheduler scheduler = new ExecutionScheduler();
        /// <summary>
        /// Held for one request and its reply. No event is raised while it is held: the window's
        /// handler waits on the Dispatcher, whose thread may be waiting for this lock.
        /// </summary>
        private readonly object transaction_lock = new object();
        /// <summary>
        /// hid, stream and protocol are set together under transaction_lock when a device is
        /// opened. Try nulls only stream, and a null stream is what Transact takes as not
        /// connected.
        /// </summary>
        private HidDevice hid;
        private HidStream stream;
        private TransportProtocol protocol;

        private bool is_connected;
        public bool IsConnected { get { return is_connected; } private set { Set(ref is_connected, value, "IsConnected"); } }

        /// <summary>
        /// Null while no device is connected; Try resets it to null after any failure.
        /// </summary>
        private bool? is_logging;
        public bool? IsLogging { get { return is_logging; } private set { Set(ref is_logging, value, "IsLogging"); } }

        private string manufacturer;
        public string Manufacturer { get { return manufacturer; } private set { Set(ref manufacturer, value, "Manufacturer"); } }

        private string sn;
        public string Sn { get { return sn; } private set { Set(ref sn, value, "Sn"); } }

        private int? version;
        public int? Version { get { return version; } private set { Set(ref version, value, "Version"); } }

        /// <summary>
        /// Bytes of log memory in use, as given by the last status reply; null while disconnected.
        /// </summary>
        private int? logged_data_size;
        public int? LoggedDataSize { get { return logged_data_size; } private set { Set(ref logged_data_size, value, "LoggedDataSize"); } }

        private bool is_exporting;
        public bool IsExporting { get { return is_exporting; } private set { Set(ref is_exporting, value, "IsExporting"); } }

        /// <summary>
        /// Bytes of the log read so far by an export, counting up to LoggedDataSize.
        /// </summary>
        private int log_data_size_read;
        public int LogDataSizeReadFromDevice { get { return log_data_size_read; } private set { Set(ref log_data_size_read, value, "LogDataSizeReadFromDevice"); } }

        private bool is_erasing;
        public bool IsEreasing { get { return is_erasing; } private set { Set(ref is_erasing, value, "IsEreasing"); } }

        /// <summary>
        /// Whole percent of the sectors erased, from 0 to 100; it is left where it stopped when an
        /// erase fails.
        /// </summary>
        private int? erasing_progress;
        public int? ErasingProgress { get { return erasing_progress; } private set { Set(ref erasing_progress, value, "ErasingProgress"); } }

        public Device() : this(DeviceList.Local) { }

        public Device(DeviceList usb)
        {
            this.usb = usb;
            // Polling starts here, so a device is found without any further call. While a device
            // is connected each cycle only refreshes the status, and a failing refresh
            // disconnects.
            scheduler.ScheduleCyclically(() => Try(Poll), POLL_DELAY_MS);
        }

        public void StartLogging()
        {
            // RefreshStatus right after the command updates IsLogging before this method returns,
            // instead of at the next poll.
            Try(() => { Transact(CMD_START_LOGGING); RefreshStatus(); });
        }

        public void StopLogging()
        {
            Try(() => { Transact(CMD_STOP_LOGGING); RefreshStatus(); });
        }

        /// <summary>
        /// Erases, in the background, the sectors that hold the log.
        /// </summary>
        public void ClearMemory()
        {
            // Both properties are set before the task starts, so a caller sees the erase under way
            // as soon as this method returns.
            IsEreasing = true;
            ErasingProgress = 0;
            // Ceiling division: 10200 logged bytes give (10200 + 4095) / 4096 = 3 sectors. A size
            // of 0, or null while disconnected, gives 0 sectors, so the loop is skipped.
            int sectors = ((LoggedDataSize ?? 0) + SECTOR_SIZE - 1) / SECTOR_SIZE;
            Task.Run(() =>
            {
                Try(() =>
                {
                    for (int sector = 0; sector < sectors; sector++)
                    {
                        // The sector number goes out as two bytes, high byte first: sector 258 is
                        // sent as 0x01, 0x02.
                        Transact(CMD_ERASE_SECTOR, (byte)(sector >> 8), (byte)sector);
                        // Integer percent after each sector: with 3 sectors it goes 33, 66, 100.
                        ErasingProgress = (sector + 1) * 100 / sectors;
                    }
                    // Reaches 100 even when there were no sectors. When the loop already ended at
                    // 100, Set raises no second event.
                    ErasingProgress = 100;
                    // Reads the new log size, so LoggedDataSize is updated before IsEreasing
                    // drops.
                    RefreshStatus();
                });
                // Outside Try, so the flag also drops after a failed erase.
                IsEreasing = false;
            });
        }

        /// <summary>
        /// Reads the log in the background and writes its telegrams to the file.
        /// </summary>
        public void ExportLog(string fileName, ExportFileType type)
        {
            IsExporting = true;
            LogDataSizeReadFromDevice = 0;
            Task.Run(() =>
            {
                byte[] log = null;
                // Only the device read runs inside Try. If the read fails, the connection is reset
                // and no file is opened at all. A failure while writing the file is only logged
                // and leaves the connection as it is.
                if (Try(() => log = ReadLog()))
                {
                    try
                    {
                        WriteLog(fileName, type, log);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Export to " + fileName + " failed", ex);
                    }
                }
                // Cleared whether the read or the write succeeded or failed.
                IsExporting = false;
            });
        }

        /// <summary>
        /// Raises PropertyChanged only for a real change, judged by the type's default equality,
        /// under which a null int? differs from any value. The event is raised on the calling
        /// thread, which for erases and exports is a Task.Run thread.
        /// </summary>
        private void Set<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Runs a device operation. Any error closes the stream and returns to the disconnected
        /// state; it is logged and does not escape.
        /// </summary>
        /// <returns>False when the operation failed</returns>
        private bool Try(Action operation)
        {
            try
            {
                operation();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("KNX-USB device error", ex);
                // Taking the lock waits for any exchange in progress before the stream is closed.
                // A later Transact then finds null and throws IOException.
                lock (transaction_lock)
                {
                    if (stream != null)
                        stream.Close();
                    stream = null;
                }
                // IsConnected false makes the next poll search for the device again; hid and
                // protocol stay set until then.
                IsConnected = false;
                IsLogging = null;
                Manufacturer = null;
                Sn = null;
                Version = null;
                LoggedDataSize = null;
                return false;
            }
        }

        private void Poll()
        {
            if (!IsConnected)
            {
                // The device is searched for only while disconnected, and the first one with the
                // matching product name is used.
                HidDevice found = usb.GetHidDevices().FirstOrDefault(d => d.GetProductName() == PRODUCT_NAME);
                if (found == null)
                    return;
                // The device is opened outside the lock; an exception here reaches Try with
                // nothing yet published.
                HidStream opened = found.Open();
                lock (transaction_lock)
                {
                    hid = found;
                    stream = opened;
                    protocol = new TransportProtocol();
                }
                Manufacturer = found.GetManufacturer();
                Sn = found.GetSerialNumber();
                // Kept as the raw BCD value: release 0x0102 is stored as 258, not converted to
                // decimal digits.
                Version = found.ReleaseNumberBcd;
                // IsConnected is announced before the first status reply, so LoggedDataSize may
                // still be null when it turns true.
                IsConnected = true;
            }
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            byte[] reply = Transact(CMD_STATUS);
            // In the status reply, byte 0 echoes the command and byte 1 is nonzero while logging.
            // Bytes 2 to 5 hold the logged size, big-endian: 00 00 28 A0 gives 10400.
            IsLogging = reply[1] != 0;
            LoggedDataSize = ReadInt32(reply, 2);
        }

        /// <summary>
        /// Sends one request and returns its reply, the command echo first.
        /// </summary>
        private byte[] Transact(params byte[] request)
        {
            lock (transaction_lock)
            {
                if (stream == null)
                    throw new IOException("KNX-USB device not connected");
                // The report has the device's output report length; the frame is copied to its
                // start and the rest stays zero. A frame longer than the report makes Array.Copy
                // throw, which Try handles as a failure.
                byte[] report = new byte[hid.GetMaxOutputReportLength()];
                byte[] frame = protocol.Pack(request);
                Array.Copy(frame, report, frame.Length);
                stream.Write(report);

                // Reads one input report. A reply that is empty or does not start with the command
                // byte is rejected.
                byte[] reply = protocol.Unpack(stream.Read());
                if (reply.Length == 0 || reply[0] != request[0])
                    throw new TransportProtocol.ProtocolErrorException(string.Format("Unexpected reply: {0}", Helpers.GetByteArrayHexString(reply)));
                return reply;
            }
        }

        private byte[] ReadLog()
        {
            RefreshStatus();
            // RefreshStatus has just set LoggedDataSize, so Value is present. A size of 0 gives an
            // empty log and no reads, and the file gets only the CSV header or an empty ETS root.
            byte[] log = new byte[LoggedDataSize.Value];
            for (int offset = 0; offset < log.Length; offset += READ_CHUNK)
            {
                int count = Math.Min(READ_CHUNK, log.Length - offset);
                // The offset goes out as four bytes big-endian, followed by the count, which is at
                // most READ_CHUNK. A 130-byte log is read as 58 bytes at 0, 58 at 58 and 14 at
                // 116.
                byte[] reply = Transact(CMD_READ, (byte)(offset >> 24), (byte)(offset >> 16), (byte)(offset >> 8), (byte)offset, (byte)count);
                // Skips the echo byte. A reply shorter than count + 1 bytes makes Array.Copy
                // throw, and Try disconnects.
                Array.Copy(reply, 1, log, offset, count);
                LogDataSizeReadFromDevice = offset + count;
            }
            return log;
        }

        private static int ReadInt32(byte[] bytes, int index)
        {
            // Big-endian: bytes 00 00 01 02 give 258. A first byte of 0x80 or more gives a
            // negative int, which Records casts to uint.
            return (bytes[index] << 24) | (bytes[index + 1] << 16) | (bytes[index + 2] << 8) | bytes[index + 3];
        }

        /// <summary>
        /// The log holds records one after another: time (4 bytes, seconds since 1970 UTC), length
        /// n (1 byte), then the n bytes of the frame.
        /// </summary>
        private static IEnumerable<(DateTime time, KNXFrame frame)> Records(byte[] log)
        {
            // Stops at the first record whose 5-byte header or frame would pass the end, so a
            // cut-off record at the end is dropped. A record with a 12-byte frame takes 17 bytes,
            // and the next record starts 17 bytes further on.
            for (int i = 0; i + 5 <= log.Length && i + 5 + log[i + 4] <= log.Length; i += 5 + log[i + 4])
            {
                byte[] raw = new byte[log[i + 4]];
                Array.Copy(log, i + 5, raw, 0, raw.Length);
                // The uint cast keeps times whose top bit is set positive.
                yield return (EPOCH.AddSeconds((uint)ReadInt32(log, i)), new KNXFrame(raw));
            }
        }

        private static void WriteLog(string fileName, ExportFileType type, byte[] log)
        {
            if (type == ExportFileType.CSV)
            {
                using (StreamWriter csv = new StreamWriter(fileName))
                {
                    csv.WriteLine("Time;Type;Flags;Priority;Source;Destination;Service;Data;Raw data");
                    foreach (var record in Records(log))
                    {
                        KNXFrame f = record.frame;
                        // The time is written in UTC to the second, with the invariant culture,
                        // and the KNXFrame fields follow in the header's order.
                        csv.WriteLine(string.Join(";", record.time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                            f.GetFrameType(), f.GetFlags(), f.GetPrio(), f.GetSourceAddress(), f.GetDestinationAddress(),
                            f.GetService(), f.GetData(), f.GetRawData()));
                    }
                }
            }
            else
            {
                using (XmlWriter ets = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
                {
                    ets.WriteStartElement("CommunicationLog", ETS_NAMESPACE);
                    foreach (var record in Records(log))
                    {
                        ets.WriteStartElement("Telegram", ETS_NAMESPACE);
                        // UTC mode writes the time with a trailing Z.
                        ets.WriteAttributeString("Timestamp", XmlConvert.ToString(record.time, XmlDateTimeSerializationMode.Utc));
                        ets.WriteAttributeString("Service", "L_Busmon.ind");
                        ets.WriteAttributeString("FrameFormat", "CommonEmi");
                        // cEMI L_Busmon.ind message code and no additional info, then the frame.
                        ets.WriteAttributeString("RawData", "2B00" + record.frame.GetRawData().Replace(" ", ""));
                        ets.WriteEndElement();
                    }
                    ets.WriteEndElement();
                }
            }
        }
    }
}
