/*
 * Process-wide singleton that takes raw 640x480 24-bit frames, turns each one upside down by
 * rotating it 180 degrees and saves it as a numbered BMP in a fixed test folder on the C drive.
 * HookIntoVirtualDevice wraps the bytes in a bitmap through CreateBitmap24bppRgb, then writes the
 * first frame without a number and later frames numbered by a running counter.
 */
using System;

namespace CALDAVO.Video
{
    public sealed class Hooker
    {
        private static volatile Hooker instance;
        private static object syncRoot = new Object();

        int incrementor = 0;
        bool firstImage = true;

        private Hooker()
        {
        }

        public static Hooker Instance
        {
            get
            {
                // Double-checked locking: the volatile field makes the unlocked first check see a
                // fully built instance, and the lock makes sure only one instance is ever created.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new Hooker();
                    }
                }

                return instance;
            }
        }

        public void HookIntoVirtualDevice(byte[] data)
        {
            System.Drawing.Bitmap image = CreateBitmap24bppRgb(data, 640, 480);
            image.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);
            // The counter is bumped before saving, so the first frame is saved without a number
            // and the second is saved as number 2.
            incrementor++;
            if (firstImage)
            {
                if (!System.IO.Directory.Exists(@"C:\TestFootage"))
                {
                    System.IO.Directory.CreateDirectory(@"C:\TestFootage");
                }
                firstImage = false;
                image.Save(@"C:\TestFootage\look-ma.bmp");
            }
            else
            {
                image.Save($"C:\\TestFootage\\look-ma{incrementor}.bmp");
            }
            image.Dispose();
        }


        private System.Drawing.Bitmap CreateBitmap24bppRgb(byte[] data, int width, int height)
        {
            System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
            // Rows are padded to a multiple of 4 bytes: 640 * 3 = 1920 is already aligned, but
            // width 641 would give (1923 + 3) / 4 * 4 = 1924; data must hold at least stride times
            // height bytes, 921,600 for 640x480.
            var bitmap = new System.Drawing.Bitmap(width, height, (width * 3 + 3) / 4 * 4, System.Drawing.Imaging.PixelFormat.Format24bppRgb, System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(data, 0));
            // The clone is kept and the wrapping bitmap is disposed before the pin on data is
            // released.
            var finalBmp = (System.Drawing.Bitmap)bitmap.Clone();
            bitmap.Dispose();
            handle.Free();
            return finalBmp;
        }
    }
}
