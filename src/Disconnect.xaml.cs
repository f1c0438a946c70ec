using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace CALDAVO
{
    /// <summary>
    /// Interaction logic for Disconnect.xaml
    /// </summary>
    public partial class Disconnect : Window
    {
        /// <summary>
        /// Bar height in pixels when hovered (SHOWN) and when collapsed (HIDDEN).
        /// </summary>
        private const double SHOWN = 40, HIDDEN = 5;
        public MainWindow Main;
        private System.Windows.Media.Brush BACKGROUND = System.Windows.Media.Brushes.White;
        private System.Windows.Media.Brush BAR = System.Windows.Media.Brushes.SteelBlue;
        public Disconnect(MainWindow main)
        {
            InitializeComponent();
            this.Loaded += Disconnect_Loaded;
            this.lblDisconnect.MouseDown += LblDisconnect_MouseDown;
            this.lblDisconnect.MouseLeave += Leave;
            this.lblDisconnect.MouseMove += Hover;
            this.MouseLeave += Leave;
            this.MouseMove += Hover;
            Main = main;
        }

        /// <summary>
        /// Collapses to a thin coloured strip so the bar covers almost nothing at the top of the
        /// screen.
        /// </summary>
        void Leave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.Background = BAR;
            this.Height = Disconnect.HIDDEN;
            System.Windows.Media.BrushConverter converter = new System.Windows.Media.BrushConverter();
            lblDisconnect.Background = (System.Windows.Media.Brush)converter.ConvertFrom("#FF9D1F1F");


        }

        /// <summary>
        /// Expands to full height and shows the disconnect button image; handled on both the label
        /// and the window so moving between them keeps it open.
        /// </summary>
        void Hover(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.Background = BACKGROUND; 
            this.Height = Disconnect.SHOWN;
            ImageBrush imageBrush = new ImageBrush();
            imageBrush.ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resource/Image/disconnect-btn.png", UriKind.Absolute));
            lblDisconnect.Background = imageBrush;
        }

        /// <summary>
        /// The main window is shown before Disconnect is called, and this bar closes in every case,
        /// even with no main window attached.
        /// </summary>
        public void LblDisconnect_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (Main != null)
            {
                Main.Show();
                Main.Disconnect();
            }
            this.Close();
        }

        /// <summary>
        /// Centres the bar horizontally across the primary work area and pins it to the work area's
        /// top edge.
        /// </summary>
        private void Disconnect_Loaded(object sender, RoutedEventArgs e)
        {
            Rect workArea = SystemParameters.WorkArea;
            this.Left = workArea.Width / 2 - this.Width / 2;
            this.Top = workArea.Top;

            // This wait blocks the UI thread for 500 ms before the bar collapses to its hidden
            // height.
            Task.Run(() => Task.Delay(500).Wait()).Wait(); // Sleep a bit to let the Hide animation to finish (and to prevent mouse trigger as much as possible)
            this.Height = Disconnect.HIDDEN;
            this.Background = BAR;
            System.Windows.Media.BrushConverter converter = new System.Windows.Media.BrushConverter();
            lblDisconnect.Background = (System.Windows.Media.Brush)converter.ConvertFrom("#FF9D1F1F");

        }
    }
}
