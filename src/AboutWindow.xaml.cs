using System.Windows;
using System.Windows.Input;
using details = KNX_USB_Soft.Windows;

namespace KNX_USB_Soft
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Constuctor of class 'AboutWindow'
        /// </summary>
        public AboutWindow()
        {
            // InitializeComponent must run first so the XAML-declared click handler and elements
            // exist before the model is bound.
            InitializeComponent();
            //bind model
            DataContext = new details.AboutWindowModel(this);

        }

        /// <summary>
        /// A left-button release anywhere on the window closes it.
        /// </summary>
        void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
