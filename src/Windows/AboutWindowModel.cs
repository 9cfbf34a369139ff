/*
 * Backs the About dialog. It shows the version, built from the executing assembly's version and
 * its `AssemblyDateAttribute`, and provides a command that opens the license text and closes the
 * dialog.
 */
using System;
using System.Windows.Input;
using System.Windows;
using System.Reflection;
using System.ComponentModel;

namespace KNX_USB_Soft.Windows
{
    internal class AboutWindowModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private AboutWindow window;
        public ICommand LicenseCommand { get; set; }

        /// <summary>
        /// The command only uses `window` when executed, so assigning `window` after creating the
        /// command is harmless.
        /// </summary>
        public AboutWindowModel(AboutWindow win)
        {
            this.CreateLicenseCommand();

            window = win;
        }
        public string Version
        {
            get
            {
                Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // The attribute must be present. Its `Date` string must hold at least eight
                // characters, read as a four-character year, two-character month and two-character
                // day; otherwise the casts or `Substring` calls throw.
                string date = ((AssemblyDateAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyDateAttribute))).Date;
                string date_year = date.Substring(0, 4);
                string date_month = date.Substring(4, 2);
                string date_day = date.Substring(6, 2);

                return String.Format("Version: {0}.{1}.{2} {3}-{4}-{5}", ver.Major, ver.Minor, ver.Build, date_year, date_month, date_day);
            }
        }
        private void CreateLicenseCommand()
        {
            this.LicenseCommand = new GUIControlCommand(o =>
            {
                try
                {
                    // Passes `Resources\license.txt`, next to the entry assembly, to the shell,
                    // which opens it with the program associated with .txt files.
                    System.Diagnostics.Process.Start(
                                    System.IO.Path.Combine(
                                        System.IO.Path.GetDirectoryName(
                                            System.Reflection.Assembly.GetEntryAssembly().Location),
                                        "Resources", "license.txt"));
                }
                catch (Exception)
                {
                    ; // Do nothing
                }
                // Runs whether or not opening the file succeeded, because any exception above is
                // swallowed.
                window.Close();
            });
        }
        
    }
}
