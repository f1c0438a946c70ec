using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CALDAVO
{
    public class Desktop
    {
        private Bitmap CurrentDesktop;

        protected Bitmap _newDesktop;
        protected Bitmap _oldDesktop;
        public Bitmap desktopSection;
        public Rectangle desktopArea = System.Drawing.Rectangle.Empty;

        private static Rectangle ALL_SCREEN_BOUNDS, PRIMARY_BOUNDS, ScreenBounds;

        public Desktop(Boolean allScreens)
        {
            Setup(allScreens);
        }

        private void Setup(Boolean allScreens)
        {
            SetBounds();
            SetScreen(allScreens);
        }

        private void SetBounds()
        {
            // Union of all monitor bounds; on layouts with monitors left of or above the primary,
            // Left or Top is negative.
            Rectangle[] screenRectangles = Screen.AllScreens.Select(s => s.Bounds).ToArray();
            ALL_SCREEN_BOUNDS = Rectangle.FromLTRB(screenRectangles.Min(b => b.Left),
                                                  screenRectangles.Min(b => b.Top),
                                                  screenRectangles.Max(b => b.Right),
                                                  screenRectangles.Max(b => b.Bottom));
            PRIMARY_BOUNDS = Screen.PrimaryScreen.Bounds;
        }
        /// <summary>
        /// ScreenBounds is static, so the most recently built Desktop decides the offset for all
        /// instances.
        /// </summary>
        private void SetScreen(Boolean allScreens)
        {
            if (allScreens)
            {
                ScreenBounds = ALL_SCREEN_BOUNDS;
            }
            else
            {
                ScreenBounds = PRIMARY_BOUNDS;
            }
        }


        /// <summary>
        /// An empty area yields no section; a full-size area reuses the current bitmap without
        /// copying, otherwise only that rectangle is cloned.
        /// </summary>
        public void SetUpdateImage()
        {
            if (desktopArea == Rectangle.Empty)
            {
                this.desktopSection = null;
                return;
            }
            if (desktopArea.Width == CurrentDesktop.Width && desktopArea.Height == CurrentDesktop.Height)
            {
                this.desktopSection = CurrentDesktop;
                return;
            }
            this.desktopSection = CurrentDesktop.Clone(desktopArea, CurrentDesktop.PixelFormat);
        }
        #region Mouse
        const Int32 CURSOR_SHOWING = 0x00000001;
        const int DI_NORMAL = 0x0003;
        [DllImport("user32.dll")]
        static extern bool GetCursorInfo(out CURSORINFO pci);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool DrawIconEx(IntPtr hdc, int xLeft, int yTop, IntPtr hIcon, int cxWidth, int cyHeight, int istepIfAniCur, IntPtr hbrFlickerFreeDraw, int diFlags);

        private struct CURSORINFO
        {
            public Int32 cbSize;        // Specifies the size, in bytes, of the structure. 
            public Int32 flags;         // Specifies the cursor state. This parameter can be one of the following values:
            //    0             The cursor is hidden.
            //    CURSOR_SHOWING    The cursor is showing.
            public IntPtr hCursor;          // Handle to the cursor. 
            public POINTAPI ptScreenPos;        // A POINTAPI structure that receives the screen coordinates of the cursor. 
        }

        private struct POINTAPI
        {
            public int x;
            public int y;
        }

        CURSORINFO pci;
        /// <summary>
        /// Draws the current cursor onto the bitmap at its position relative to the captured
        /// bounds; nothing is drawn when the cursor is hidden.
        /// </summary>
        public void DrawMouseOverDesktopBitmap(Bitmap desktopBitmap, bool resize)
        {
            using (var graphics = Graphics.FromImage(desktopBitmap))
            {
                // cbSize must be filled before the call, as the API uses it to recognise the
                // structure layout.
                pci.cbSize = Marshal.SizeOf(typeof(CURSORINFO));
                if (GetCursorInfo(out pci))
                {
                    // Exact comparison: any flag bits beyond CURSOR_SHOWING make this false and
                    // the cursor is skipped.
                    if (pci.flags == CURSOR_SHOWING)
                    {
                        WIN32_API.ICONINFO icInfo;
                        WIN32_API.GetIconInfo(pci.hCursor, out icInfo);
                        IntPtr hicon = WIN32_API.CopyIcon(pci.hCursor);
                        using (var bmpMask = Bitmap.FromHbitmap(icInfo.hbmMask))
                        {
                            IntPtr hdc = graphics.GetHdc();
                            int cursorX;
                            int cursorY;
                            if (resize)
                            {
                                // With resize the frame is taken to be half size, so a cursor at
                                // screen x 1000 with bounds X 200 lands at 500 - 100 = 400.
                                cursorX = (pci.ptScreenPos.x / 2 - ScreenBounds.X / 2);
                                cursorY = (pci.ptScreenPos.y / 2 - ScreenBounds.Y / 2);
                            }
                            else
                            {
                                cursorX = (pci.ptScreenPos.x - ScreenBounds.X);
                                cursorY = (pci.ptScreenPos.y - ScreenBounds.Y);
                            }
                            // A mask twice as tall as wide with no colour bitmap is a monochrome
                            // cursor; the standard arrow is drawn in its place.
                            if (bmpMask.Height == bmpMask.Width * 2 && icInfo.hbmColor == IntPtr.Zero) //Workaround IXSAVIO-154
                            {
                                IntPtr hArrow = WIN32_API.LoadCursor(IntPtr.Zero, WIN32_API.IDC_ARROW);
                                DrawIconEx(hdc, cursorX, cursorY, hArrow, 0, 0, 0, IntPtr.Zero, DI_NORMAL);
                                WIN32_API.DestroyIcon(hArrow);
                                WIN32_API.DeleteObject(hArrow);
                            }
                            else
                            {
                                DrawIconEx(hdc, cursorX - icInfo.xHotspot, cursorY - icInfo.yHotspot, pci.hCursor, 0, 0, 0, IntPtr.Zero, DI_NORMAL);
                            }
                           
                            // The HDC must be released before the Graphics object is used again or
                            // disposed.
                            graphics.ReleaseHdc();
                            WIN32_API.DestroyIcon(hdc);
                            WIN32_API.DeleteObject(hdc);
                        }
                        WIN32_API.DestroyIcon(hicon);
                        WIN32_API.DeleteObject(hicon);
                        // GetIconInfo creates copies of the mask and colour bitmaps, which the
                        // caller must delete.
                        WIN32_API.DeleteObject(icInfo.hbmMask);
                        WIN32_API.DeleteObject(icInfo.hbmColor);
                        WIN32_API.DestroyIcon(pci.hCursor);
                        WIN32_API.DeleteObject(pci.hCursor);
                    }
                }
            }


        }
        #endregion

        public class WIN32_API
        {
            /// <summary>
            /// Raster operation for a plain copy in BitBlt; the same value as
            /// TernaryRasterOperations.SRCCOPY.
            /// </summary>
            public const int SRCCOPY = 0x00CC0020;
            public const int SM_CXSCREEN = 0;
            public const int SM_CYSCREEN = 1;

            [DllImport("gdi32.dll")]
            public static extern IntPtr DeleteDC(IntPtr hDc);
            [DllImport("gdi32.dll")]
            public static extern IntPtr DeleteObject(IntPtr hDc);

            [DllImport("gdi32.dll")]
            public static extern bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int wDest, int hDest, IntPtr hdcSource, int xSrc, int ySrc, int RasterOp);

            [DllImport("gdi32.dll")]
            public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);

            [DllImport("gdi32.dll")]
            public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

            [DllImport("gdi32.dll")]
            public static extern IntPtr SelectObject(IntPtr hdc, IntPtr bmp);

            [DllImport("user32.dll", EntryPoint = "GetDesktopWindow")]
            public static extern IntPtr GetDesktopWindow();

            [DllImport("user32.dll", EntryPoint = "GetDC")]
            public static extern IntPtr GetDC(IntPtr ptr);

            [DllImport("user32.dll")]
            public static extern int GetSystemMetrics(int nIndex);

            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            public static extern bool DestroyIcon(IntPtr handle);

            [DllImport("user32.dll")]
            public static extern IntPtr GetWindowDC(IntPtr ptr);

            [DllImport("user32.dll")]
            public static extern IntPtr ReleaseDC(IntPtr hWnd, IntPtr hDc);

            [DllImport("user32.dll")]
            public static extern IntPtr CopyIcon(IntPtr hIcon);

            [DllImport("user32.dll")]
            public static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

            [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern IntPtr LoadImage(IntPtr hinst, string lpszName, uint uType,
               int cxDesired, int cyDesired, uint fuLoad);

            /// <summary>
            /// System arrow cursor identifier, passed to LoadCursor with a null instance to get the
            /// shared system cursor.
            /// </summary>
            public static readonly int IDC_ARROW = 32512;

            [DllImport("user32.dll")]
            public static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

            public static readonly uint LR_VGACOLOR = 0x0010;

            public static readonly uint SPI_SETCURSORS = 0x0057;
            public static readonly uint SPIF_UPDATEINIFILE = 0x0001;
            public static readonly uint SPIF_SENDCHANGE = 0x0002;

            [DllImport("user32.dll")]
            public static extern bool SystemParametersInfo(UInt32 uiAction,
                      UInt32 uiParam, UInt32 pvParam, UInt32 fWinIni);

            /// <summary>
            /// Sequential layout matches the native ICONINFO so GetIconInfo can fill it directly.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct ICONINFO
            {
                public bool fIcon;         // Specifies whether this structure defines an icon or a cursor. A value of TRUE specifies 
                public Int32 xHotspot;     // Specifies the x-coordinate of a cursor's hot spot. If this structure defines an icon, the hot 
                public Int32 yHotspot;     // Specifies the y-coordinate of the cursor's hot spot. If this structure defines an icon, the hot 
                public IntPtr hbmMask;     // (HBITMAP) Specifies the icon bitmask bitmap. If this structure defines a black and white icon, 
                public IntPtr hbmColor;    // (HBITMAP) Specifies the icon color bitmap. This member can be optional if this 
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct SIZE
            {
                public int cx;
                public int cy;
            }

            public enum TernaryRasterOperations : uint
            {
                /// <summary>dest = source</summary>
                SRCCOPY = 0x00CC0020,
                /// <summary>dest = source OR dest</summary>
                SRCPAINT = 0x00EE0086,
                /// <summary>dest = source AND dest</summary>
                SRCAND = 0x008800C6,
                /// <summary>dest = source XOR dest</summary>
                SRCINVERT = 0x00660046,
                /// <summary>dest = source AND (NOT dest)</summary>
                SRCERASE = 0x00440328,
                /// <summary>dest = (NOT source)</summary>
                NOTSRCCOPY = 0x00330008,
                /// <summary>dest = (NOT src) AND (NOT dest)</summary>
                NOTSRCERASE = 0x001100A6,
                /// <summary>dest = (source AND pattern)</summary>
                MERGECOPY = 0x00C000CA,
                /// <summary>dest = (NOT source) OR dest</summary>
                MERGEPAINT = 0x00BB0226,
                /// <summary>dest = pattern</summary>
                PATCOPY = 0x00F00021,
                /// <summary>dest = DPSnoo</summary>
                PATPAINT = 0x00FB0A09,
                /// <summary>dest = pattern XOR dest</summary>
                PATINVERT = 0x005A0049,
                /// <summary>dest = (NOT dest)</summary>
                DSTINVERT = 0x00550009,
                /// <summary>dest = BLACK</summary>
                BLACKNESS = 0x00000042,
                /// <summary>dest = WHITE</summary>
                WHITENESS = 0x00FF0062,
                /// <summary>
                /// Capture window as seen on screen.  This includes layered windows 
                /// such as WPF windows with AllowsTransparency="true"
                /// </summary>
                CAPTUREBLT = 0x40000000
            }
        }
    }
}
