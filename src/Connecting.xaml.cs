using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace CALDAVO
{
    /// <summary>
    /// Interaction logic for Connecting.xaml
    /// </summary>
    public partial class Connecting : Window
    {
        /// <summary>
        /// Set together with the label text by SetMessage; subMessage is only stored, never
        /// displayed here.
        /// </summary>
        public string message { get; set; }
        public string subMessage { get; set; }

        public Connecting()
        {
            InitializeComponent();
            this.Closing += Connecting_Closing;
        }

        public void SetMessage(String message)
        {
            lblUpdate.Content = message;
            this.message = message;
        }

        public void SetSubMessage(String subMessage)
        {
            this.subMessage = subMessage;
        }

        /// <summary>
        /// Blocks the UI thread for 500 ms on every close, so closing this window always takes at
        /// least half a second.
        /// </summary>
        private void Connecting_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Sleep such that the user doesn't see this window again after scanning is complete (before it has a chance to show)
            Task.Run(() => Task.Delay(500).Wait()).Wait();
        }
    }
}
