using System.Windows;

namespace KNX_USB_Soft
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // log4net takes its appenders from the log4net section of App.config.
            log4net.Config.XmlConfigurator.Configure();
            base.OnStartup(e);
        }
    }
}
