/*
 * Window code-behind that turns a connection, logging, export and erase state into which of four
 * buttons are enabled and what two progress bars show. The constructor first applies the
 * disconnected state, then sets as data context a MainWindowModel built from the window itself and
 * a new Device. The internal methods let other code in the assembly update the buttons and
 * progress bars.
 */
using System.Windows;
using System.Windows.Controls;

namespace KNX_USB_Soft
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Runs after InitializeComponent so the named controls exist, and starts with every
            // button disabled and both bars at 0.
            DeviceStateChanged(false, false, false, false);
            this.DataContext = new MainWindowModel(this, new Device());
        }


        /// <summary>
        /// Met à jour l'état des controles
        /// </summary>
        /// <param name="connected">Etat de la connexion avec le device</param>
        /// <param name="logging">Etat du log</param>
        /// <param name="exporting">état de l'export</param>
        /// <param name="erasing">état de l'effacement</param>
        internal void DeviceStateChanged(bool connected, bool? logging, bool exporting, bool erasing)
        {
            if(connected)
            {
                // While exporting or erasing, every button is disabled and the bars are not reset,
                // so they keep their current progress.
                if(exporting || erasing)
                {

                    btn_start.IsEnabled = false;
                    btn_erase.IsEnabled = false;
                    btn_stop.IsEnabled = false;
                    btn_export.IsEnabled = false;

                }
                else
                {
                    // Any connected state that is neither exporting nor erasing resets both bars
                    // to 0.
                    pbExport.Value = 0;
                    pbErase.Value = 0;
                    // A null logging value counts as not logging. For example, connected with
                    // logging null enables start, erase and export, and disables stop.
                    if (logging.HasValue && logging.Value == true) 
                    {
                        btn_start.IsEnabled = false;
                        btn_stop.IsEnabled = true;
                        btn_export.IsEnabled = false;
                        btn_erase.IsEnabled = false;

                    }else
                    {
                        btn_start.IsEnabled = true;
                        btn_erase.IsEnabled = true;
                        btn_stop.IsEnabled = false;
                        btn_export.IsEnabled = true;
                    }
                }
            }
            else
            {
                btn_start.IsEnabled = false;
                btn_erase.IsEnabled = false;
                btn_stop.IsEnabled = false;
                btn_export.IsEnabled = false;
                pbExport.Value = 0;
                pbErase.Value = 0;
            }
        }


        internal void ExportProgress(int? val)
        {
            // A null value leaves the bar at its last position.
            if(val.HasValue)
                pbExport.Value = val.Value;
        }

        internal void EraseProgress(int? val)
        {
            if (val.HasValue)
                pbErase.Value = val.Value;
        }
    }
}
