using CALDAVO.Config;
using CALDAVO.Controls;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Drawing;
using System.IO;
using System.ComponentModel;

namespace CALDAVO
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Whether the shared sound is also written to a file beside the program
        /// </summary>
        private const bool SAVE_TO_DISK = false;
        /// <summary>
        /// The network manager, manages discovery of servers on the local network
        /// </summary>
        private NetworkManager Manager;

        /// <summary>
        /// To alert the user of when things are happening
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon;

        /// <summary>
        /// The disconnect
        /// </summary>
        public Disconnect disconnect;

        /// <summary>
        /// The settings
        /// </summary>
        public IXSAVIOSettings settings = IXSAVIOSettings.Instance;
        private Connecting notification = new Connecting();

        /// <summary>
        /// The client
        /// </summary>
        UDPClient client;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow" /> class.
        /// </summary>
        public MainWindow()
        {
            // InitializeComponent has to run first, because btConnect, btClose and txtPIN only
            // exist once it has built the XAML tree.
            InitializeComponent();
            // The same DesktopPort setting is later passed to UDPClient.ConnectTo, so scanning and
            // the control connection share one port.
            Manager = new NetworkManager(settings.DesktopPort);
            Manager.OnScanned += Manager_OnScanned;
            btConnect.Click += BtConnect_Click;
            btClose.Click += delegate { this.Close(); };
            this.Loaded += MainWindow_Loaded;
            txtPIN.KeyDown += TxtPIN_KeyDown;
            // The scan runs inside the constructor, before the window is shown, and the
            // constructor only continues once Manager.ScanNetwork returns.
            ScanNetwork();
            string iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "C.ico");
            notifyIcon = new System.Windows.Forms.NotifyIcon() { Icon = new System.Drawing.Icon(iconPath), Visible = true };
            // FindResource throws if "NotifierContextMenu" is not defined in the window's
            // resources.
            notifyIcon.Click += delegate (object sender, EventArgs args)
            {
                ((System.Windows.Controls.ContextMenu)this.FindResource("NotifierContextMenu")).IsOpen = true;
            };
        }

        private void Manager_OnScanned(object sender, ScanUpdateArgs e)
        {
            // Progress text reads, for example, "Scanned 40/ found 2".
            notification.SetSubMessage($"Scanned {e.scanned}/ found {e.found}");
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Enabling the button waits for Loaded, so a click cannot start Connect before the
            // window exists.
            btConnect.IsEnabled = true;
        }

        private void TxtPIN_KeyDown(object sender, KeyEventArgs e)
        {
            // Return in the PIN box behaves exactly like clicking Connect.
            if (e.Key == Key.Return)
            {
                Connect();
            }
        }

        /// <summary>
        /// Scans the network.
        /// </summary>
        private void ScanNetwork()
        {
            // The notification is only visible for as long as the synchronous Manager.ScanNetwork
            // call takes.
            notification.SetMessage("Scanning Network");
            notification.Show();
            Manager.ScanNetwork();
            notification.Hide();
        }
        private void ScanNetwork_Click(object sender, RoutedEventArgs e)
        {
            ScanNetwork();
        }
        /// <summary>
        /// Connects to the server instance if possible.
        /// If not, handle any errors and display these to the client.
        /// </summary>
        private void Connect()
        {
            notification.SetMessage("Connecting");
            notification.SetSubMessage("Please wait...");
            notification.Show();
            // The preset PIN survives only when Text is null; an empty box replaces it with "" and
            // fails the check below.
            string pin = "1066";
            if (txtPIN.Text != null)
            {
                pin = txtPIN.Text;
            }

            if (pin == null || pin == "")
            {
                notification.Hide();
                System.Windows.Forms.MessageBox.Show("Unable to connect as no PIN provided");

                return;
            }

            // With no addresses found, a rescan runs before returning, so the next attempt has a
            // fresh list.
            if (Manager.ServerAddressList.Count == 0)
            {
                notification.Hide();
                System.Windows.Forms.MessageBox.Show("Unable to connect as we could not find any Server's. Please try again, if the problem persists you may re-scan the network or contact Admin");
                ScanNetwork();
                // Pause thread so user sees message
                Task.Run(() =>
                {
                    Task.Delay(1000).Wait();
                }).Wait();
                return;
            }

            // The window is hidden before the server test, and every failure path below shows it
            // again.
            this.Hide();

            // Result blocks this thread until the test ends; "404" is the value meaning no server
            // accepted the PIN, and Setup rejects it too.
            string serverAddress = Manager.TestConnection(pin).Result;
            if (serverAddress != "404")
            {
                client = UDPClient.ConnectTo(serverAddress, settings.DesktopPort, this);
                if (client.Setup(serverAddress))
                {
                    client.Listen();
                    client.SetupAudio(serverAddress, settings.AudioPort, SAVE_TO_DISK);
                    // Listen is already running before these go out, so replies such as
                    // "StartSend" or "quit" reach the loop.
                    client.Send("Permission");
                    client.Send("Starting");
                    // The listen loop calls this field's handler when the server sends "quit".
                    disconnect = new Disconnect(this);
                    disconnect.Show();
                    // The PIN is cleared only on success, so after a failure it stays for a retry.
                    txtPIN.Text = "";
                }
                else
                {
                    client = null;
                    System.Windows.MessageBox.Show("Unable to connect to a server, Please ensure your pin is correct and that the server is turned on and running");
                    this.Show();
                }
            }
            else
            {
                System.Windows.MessageBox.Show("Unable to connect to a server, Please ensure your pin is correct and that the server is turned on and running");

                this.Show();
            }
            notification.Hide();
        }

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        public void Disconnect()
        {
            // The client is cleared after disconnecting, so a second call does nothing.
            if (client != null)
            {
                client.Disconnect();
                client = null;
            }
        }

        /// <summary>
        /// Handles the Loaded event of the Grid control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            this.MouseDown += delegate (object s, MouseButtonEventArgs args)
            {
                if (args.ChangedButton == MouseButton.Left)
                    this.DragMove();
            };
        }


        /// <summary>
        /// Handles the Click event of the BtConnect control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void BtConnect_Click(object sender, RoutedEventArgs e)
        {
            Connect();
        }

        /// <summary>
        /// Handles the Click event of the BtDisconnect control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        public void BtDisconnect_Click(object sender, RoutedEventArgs e)
        {
            this.Disconnect();
        }

        /// <summary>
        /// Handles the Click event of the BtQuit control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void BtQuit_Click(object sender, RoutedEventArgs e)
        {
            // Shutdown ends the whole application, not only this window.
            System.Windows.Application.Current.Shutdown();
        }

        private void Settings(object sender, RoutedEventArgs e)
        {
            // Each click opens a new settings window, and earlier ones stay open.
            Settings settingsWindow = new Settings();
            settingsWindow.Show();
        }

        /// <summary>
        /// Handles the Closing event of the window.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.ComponentModel.CancelEventArgs"/> instance containing the event data.</param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Disconnect comes first, so "End|Session" is sent while the socket is still open.
            this.Disconnect();
            // The tray icon is hidden and disposed before shutdown, otherwise it can stay in the
            // notification area.
            notifyIcon.Icon = null;
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            System.Windows.Application.Current.Shutdown();
        }
    }
}
