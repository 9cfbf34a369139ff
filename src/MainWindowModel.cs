/*
 * Mirrors the state of a KNX-USB `Device` into bindable properties and commands for the main
 * window. Every device `PropertyChanged` event goes to `KNXUSBPropertyChanged`, which copies all
 * device values into this model's setters. Each setter acts only when its value changes. The
 * setters either raise this model's own `PropertyChanged` for bindings or call the window directly
 * on its UI thread to refresh the controls, report progress and show completion messages. The
 * commands pass user actions to the device: start or stop logging, export to a chosen file, erase
 * after confirmation, and open the About dialog.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using System.Reflection;
using System.ComponentModel;
using Microsoft.Win32;

namespace KNX_USB_Soft
{
    internal class MainWindowModel: INotifyPropertyChanged
    {
        private const string MSG_TITLE_BEFORE_ERASE_MEMORY = "Erase memory";
        private const string MSG_CONTENT_BEFORE_ERASE_MEMORY = "Data stored in the device will be erased.";
        private const string MSG_TITLE_EXPORT_END = "Export to file";
        private const string MSG_CONTENT_EXPORT_END = "Export completed.";
        private const string MSG_TITLE_ERASE_END = "Erase memory";
        private const string MSG_CONTENT_ERASE_END = "Erase completed.";

        // Logger
        private static readonly log4net.ILog Log =
                log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Only `OnPropertyChanged` raises this event, and only the `Manufacturer`, `Sn`,
        /// `Version`, `IsConnected`, `IsLogging` and `LogMemoryUsagePercent` setters call it.
        /// Export and erase state and progress go to the window directly instead.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Both fields are set once in the constructor. The setters below use `window`, so it must
        /// not be null before the device raises its first event.
        /// </summary>
        private Device knxusb;
        private MainWindow window;

        public ICommand StartLoggingCommand { get; set; }
        public ICommand StopLoggingCommand { get; set; }
        public ICommand ExportCommand { get; set; }
        public ICommand EraseCommand { get; set; }
        public ICommand AboutCommand { get; set; }
        /// <summary>
        /// Uses the executing assembly's name, so renaming the assembly changes the window title.
        /// </summary>
        public string WindowTitle
        {
            get
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            }
        }
        
        // Device detail

        private string manufacturer;
        public string Manufacturer
        {
            get
            {
                return this.manufacturer;
            }
            set
            {
                // This equality check is why a device event that changes nothing leads to no
                // notification.
                if (value != this.manufacturer)
                {
                    this.manufacturer = value;
                    this.OnPropertyChanged("Manufacturer");
                    
                }
            }
        }

        private string  sn;
        public string Sn 
        {
            get
            {
                return this.sn;
            }
            set
            {
                if (value != this.sn)
                {
                    this.sn = value;
                    this.OnPropertyChanged("Sn");
                }
            }
        }

        private string version;
        public string Version 
        {
            get
            {
                return this.version;
            }
            set
            {
                if (value != this.version)
                {
                    this.version = value;
                    this.OnPropertyChanged("Version");
                }
            }
        }

        // Device connection status

        private bool is_connected;
        public bool IsConnected
        {
            get
            {
                return this.is_connected;
            }
            set
            {
                if (value != this.is_connected)
                {
                    this.is_connected = value;
                    this.OnPropertyChanged("IsConnected");
                    // `Dispatcher.Invoke` runs synchronously on the window's thread, so a device
                    // event from another thread waits here until the window has applied all four
                    // flags.
                    this.window.Dispatcher.Invoke(() =>
                    {
                        this.window.DeviceStateChanged(this.is_connected, this.is_logging, this.is_exporting, this.is_erasing);
                    });
                }
            }
        }

        // Logging status

        private bool? is_logging;
        /// <summary>
        /// Nullable, so the window receives three states: true, false, or null when the device
        /// reports no logging state.
        /// </summary>
        public bool? IsLogging
        {
            get
            {
                return this.is_logging;
            }
            set
            {
                if (value != this.is_logging)
                {
                    this.is_logging = value;
                    this.OnPropertyChanged("IsLogging");
                    this.window.Dispatcher.Invoke(() =>
                    {
                        this.window.DeviceStateChanged(this.is_connected, this.is_logging, this.is_exporting, this.is_erasing);
                    });
                }
            }
        }

        private string log_memory_usage_percent;
        public string LogMemoryUsagePercent
        {
            get
            {
                return this.log_memory_usage_percent;
            }
            set
            {
                if (value != this.log_memory_usage_percent)
                {
                    this.log_memory_usage_percent = value;
                    this.OnPropertyChanged("LogMemoryUsagePercent");
                }
            }
        }

        // Export progress
        private int? log_read_memory_percent;
        public int? LogDataSizeReadPercent
        {
            get
            {
                return this.log_read_memory_percent;
            }
            set
            {
                if (value != this.log_read_memory_percent)
                {
                    this.log_read_memory_percent = value;

                    // The new value is always stored, but the window hears about it only while
                    // `IsExporting` is true. Because `IsExporting` is assigned earlier in the
                    // device handler, the update that ends an export is not passed on as progress.
                    if (this.IsExporting)
                    {
                        this.window.Dispatcher.Invoke(() =>
                        {
                            this.window.ExportProgress(this.log_read_memory_percent);
                        });
                    }
                    
                }
            }
        }

        private bool is_exporting;
        /// <summary>
        /// Raises no `PropertyChanged`. The field starts false, so the "Export completed." box
        /// appears only on a true-to-false change. Because the box is shown inside `Invoke`, the
        /// thread that set the property waits until the user dismisses it.
        /// </summary>
        public bool IsExporting
        {
            get 
            {
                return this.is_exporting;
            }
            set
            {
                if (value != this.is_exporting)
                {
                    this.is_exporting = value;

                    this.window.Dispatcher.Invoke(() =>
                    {
                        this.window.DeviceStateChanged(this.is_connected, this.is_logging, this.is_exporting, this.is_erasing);

                        if (!this.is_exporting)
                        {
                            MessageBox.Show(MSG_CONTENT_EXPORT_END, MSG_TITLE_EXPORT_END, MessageBoxButton.OK);
                        }
                    });
                }
            }
        }
        
        private bool is_erasing;
        /// <summary>
        /// Works the same way as `IsExporting`, with an "Erase completed." box when erasing goes
        /// from true to false.
        /// </summary>
        public bool IsErasing
        {
            get
            {
                return this.is_erasing;
            }
            set
            {
                if (value != this.is_erasing)
                {
                    this.is_erasing = value;

                    this.window.Dispatcher.Invoke(() =>
                    {
                        this.window.DeviceStateChanged(this.is_connected, this.is_logging, this.is_exporting, this.is_erasing);

                        if (!this.is_erasing)
                        {
                            MessageBox.Show(MSG_CONTENT_ERASE_END, MSG_TITLE_ERASE_END, MessageBoxButton.OK);
                        }
                    });
                }
            }
        }

        private int? erasing_progress;
        public int? ErasingProgress
        {
            get
            {
                return this.erasing_progress;
            }
            set
            {
                if (value != this.erasing_progress)
                {
                    this.erasing_progress = value;

                    // This is checked against the flag that the handler has just updated, so
                    // progress reaches the window only while the device still reports that it is
                    // erasing.
                    if (this.IsErasing)
                    {
                        this.window.Dispatcher.Invoke(() =>
                        {
                            this.window.EraseProgress(this.erasing_progress);
                        });
                    }
                }

            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// `PropertyChanged` is subscribed before the commands exist. The commands only call into
        /// the device when executed, so this order has no effect on them.
        /// </summary>
        public MainWindowModel(MainWindow wdw, Device dev)
        {
            this.window = wdw;
            this.knxusb = dev;
            this.knxusb.PropertyChanged += KNXUSBPropertyChanged;

            this.CreateStartLoggingCommand();
            this.CreateStopLoggingCommand();
            this.CreateExportCommand();
            this.CreateClearCommand();
            this.CreateAboutCommand();
        }

        private void CreateAboutCommand()
        {
            this.AboutCommand = new GUIControlCommand(o =>
            {
                Log.Info("AboutCommand");

                AboutWindow winAbout = new AboutWindow();
                winAbout.Owner = this.window;
                winAbout.ShowDialog();
            });
        }

        private void CreateClearCommand()
        {
            this.EraseCommand = new GUIControlCommand(o =>
            {
                Log.Info("ClearCommand");


                // Confirmation from user.
                MessageBoxResult result =
                    MessageBox.Show(MSG_CONTENT_BEFORE_ERASE_MEMORY, MSG_TITLE_BEFORE_ERASE_MEMORY, MessageBoxButton.OKCancel);

                // Cancel, or closing the box, gives a result other than OK and leaves the device
                // memory untouched.
                if (result == MessageBoxResult.OK)
                {
                    this.knxusb.ClearMemory();
                }
            });
        }

        private void CreateExportCommand()
        {
            this.ExportCommand = new GUIControlCommand(o =>
            {
                // Browse file           
                SaveFileDialog sfd = new SaveFileDialog();
                // The filter order fixes the meaning of `FilterIndex` below: 1 is CSV and 2 is ETS
                // XML.
                sfd.Filter = "CSV file (*.csv)|*.csv|ETS file (*.xml)|*.xml";
                // `ShowDialog` returns a nullable bool, and a cancelled dialog exports nothing.
                if (sfd.ShowDialog() == true)
                {
                    // `FilterIndex` is 1-based and reflects the filter type the user picked, not
                    // the extension typed into the file name.
                    switch (sfd.FilterIndex)
                    {
                        case 1:
                            Log.Info("ExportCommand: CSV");
                            this.knxusb.ExportLog(sfd.FileName, Device.ExportFileType.CSV);
                            break;

                        case 2:
                            Log.Info("ExportCommand: ETS");
                            this.knxusb.ExportLog(sfd.FileName, Device.ExportFileType.ETS);
                            break;
                    }
                }
            });
        }

        private void CreateStopLoggingCommand()
        {
            this.StopLoggingCommand = new GUIControlCommand(o =>
            {
                Log.Info("StopLoggingCommand");
                this.knxusb.StopLogging();
            });
        }

        private void CreateStartLoggingCommand()
        {
            this.StartLoggingCommand = new GUIControlCommand(o =>
            {
                Log.Info("StartLoggingCommand");
                this.knxusb.StartLogging();
            });
        }

        /// <summary>
        /// Ignores which property changed and refreshes everything. The unchanged-value checks in
        /// the setters keep this from flooding the window.
        /// </summary>
        private void KNXUSBPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.IsConnected = this.knxusb.IsConnected;
            this.IsLogging = this.knxusb.IsLogging;
            
            this.Manufacturer = this.knxusb.Manufacturer;
            this.Sn = this.knxusb.Sn;

            // Assigned before the progress values so that the progress setters see the current
            // exporting and erasing flags.
            this.IsExporting = this.knxusb.IsExporting;
            this.IsErasing = this.knxusb.IsEreasing;

            this.ErasingProgress = this.knxusb.ErasingProgress;

            // The high byte is the major number and the low byte the minor number. For example,
            // `0x0102` gives "KNX-USB v1.2". A null device version clears the text.
            this.Version = this.knxusb.Version != null ? 
                String.Format("KNX-USB v{0}.{1}", (this.knxusb.Version >> 8) & 0xFF, (this.knxusb.Version >> 0) & 0xFF) : null;

            double pct;
            if (this.knxusb.LoggedDataSize != null)
            {
                // The result is a percentage of 8384512. For example, a `LoggedDataSize` of
                // 4192256 gives 50.0 and displays as "50.00 % memory used".
                pct = (double)this.knxusb.LoggedDataSize * 100 / 8384512; // Percentage
                this.LogMemoryUsagePercent = String.Format("{0:N2} % memory used", pct);
            }
            else
            {
                this.LogMemoryUsagePercent = "";
            }
                       
            // A null size compares as false here, as does zero, so both cases report 0 and avoid
            // dividing by zero.
            if (this.knxusb.LoggedDataSize > 0)
                {
                // The result is assigned to an `int?`, so the division truncates. For example,
                // 1500 read of 4000 gives 150000 / 4000 = 37.
                this.LogDataSizeReadPercent = this.knxusb.LogDataSizeReadFromDevice * 100 / this.knxusb.LoggedDataSize;
                }
                else
                {
                    this.LogDataSizeReadPercent = 0;
                }
        }
    }
}
