using CALDAVO.Config;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace CALDAVO
{
    /// <summary>
    /// Interaction logic for CamPreview.xaml
    /// </summary>
    public partial class CamPreview : Window
    {
        public CamPreview()
        {
            InitializeComponent();
        }

        public void SetSource(System.Drawing.Bitmap bmp)
        {
            BitmapImage bmpImage = BitmapToImageSource(bmp);

            //screen preview  
            this.img.Source = bmpImage;
        }

        private BitmapImage BitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            // The bitmap is written to an in-memory BMP and decoded by WPF, since a GDI+ Bitmap
            // cannot be used directly as an ImageSource.
            using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                memory.Position = 0;
                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                // OnLoad makes EndInit read the whole stream now, so the image stays valid after
                // the using block disposes the MemoryStream.
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                return bitmapimage;
            }
        }
    }
}
