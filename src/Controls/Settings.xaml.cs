using CALDAVO.Config;
using System.Windows;
using System.Windows.Controls;

namespace CALDAVO.Controls
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        private IXSAVIOSettings settings = IXSAVIOSettings.Instance;

        public Settings()
        {
            InitializeComponent();
            txtDesktopPort.Text = settings.DesktopPort.ToString();
            txtAudioPort.Text = settings.AudioPort.ToString();
            txtPingTimeout.Text = settings.PingTimeout.ToString();
            txtJPGCompressionLevel.Text = settings.JPGCompressionLevel.ToString();
            btSave.Click += BtSave_Click;
        }

        /// <summary>
        /// Stores the values back into the shared settings and closes the window.
        /// </summary>
        private void BtSave_Click(object sender, RoutedEventArgs e)
        {
            settings.DesktopPort = Read(txtDesktopPort, settings.DesktopPort);
            settings.AudioPort = Read(txtAudioPort, settings.AudioPort);
            settings.PingTimeout = Read(txtPingTimeout, settings.PingTimeout);
            settings.JPGCompressionLevel = Read(txtJPGCompressionLevel, settings.JPGCompressionLevel);
            this.Close();
        }

        /// <summary>
        /// The box's whole number, or the current value when the box does not hold one.
        /// </summary>
        private static int Read(TextBox box, int current)
        {
            int value;
            return int.TryParse(box.Text, out value) ? value : current;
        }
    }
}
