// STAND-IN for the Windows GDI calls of HpProtectTools.PTCommon (ChpqPlatformSDKFun, BITMAPINFO), which Mono doesn't have.
// Under Mono an HBITMAP is a libgdiplus bitmap pointer (what Bitmap.GetHbitmap returns and Image.FromHbitmap copies):
// CreateDIBSection makes a 1-bpp one with the two-colour palette of the BITMAPINFO, a DC is a handle that remembers
// the bitmap selected into it, and BitBlt copies each pixel to the nearest colour of the target's palette.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace HpProtectTools.PTCommon
{
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFO
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
        public byte blue0;
        public byte green0;
        public byte red0;
        public byte reserved0;
        public byte blue1;
        public byte green1;
        public byte red1;
        public byte reserved1;
    }

    public class ChpqPlatformSDKFun
    {
        private const int SRCCOPY = 0x00CC0020;
        private static readonly Dictionary<IntPtr, IntPtr> s_dictSelected = new Dictionary<IntPtr, IntPtr>();
        private static int s_iNextDC = 0;

        /// <summary>
        /// A 1-bpp DIB section: its pixels (rows of Stride bytes, top row first) and its two-colour palette.
        /// </summary>
        private class CDIBSection
        {
            public IntPtr pBits;
            public int iWidth;
            public int iHeight;
            public int iStride;
            public uint[] auiPalette;
        }

        private static readonly Dictionary<IntPtr, CDIBSection> s_dictSections = new Dictionary<IntPtr, CDIBSection>();

        #region libgdiplus

        [DllImport("gdiplus.dll")]
        private static extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, IntPtr scan0, out IntPtr bitmap);
        [DllImport("gdiplus.dll")]
        private static extern int GdipSetImagePalette(IntPtr image, IntPtr palette);
        [DllImport("gdiplus.dll")]
        private static extern int GdipBitmapGetPixel(IntPtr bitmap, int x, int y, out int argb);
        [DllImport("gdiplus.dll")]
        private static extern int GdipDisposeImage(IntPtr image);

        #endregion

        /// <summary>
        /// Unlike the Windows call, this one ignores hdc, usage, hSection, dwOffset and biBitCount,
        /// always builds a 1-bpp bitmap, and stores rows top row first even when biHeight is
        /// positive, where Windows lays out a bottom-up DIB.
        /// </summary>
        public static IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint usage, out IntPtr ppvBits, IntPtr hSection, uint dwOffset)
        {
            CDIBSection dib = new CDIBSection();
            dib.iWidth = bmi.biWidth;
            dib.iHeight = Math.Abs(bmi.biHeight);
            dib.iStride = ((dib.iWidth + 31) / 32) * 4;
            dib.pBits = Marshal.AllocHGlobal(dib.iStride * dib.iHeight);
            for (int i = 0; i < dib.iStride * dib.iHeight; i++)
                Marshal.WriteByte(dib.pBits, i, 0);
            dib.auiPalette = new uint[] {
                0xFF000000u | ((uint)bmi.red0 << 16) | ((uint)bmi.green0 << 8) | bmi.blue0,
                0xFF000000u | ((uint)bmi.red1 << 16) | ((uint)bmi.green1 << 8) | bmi.blue1 };

            IntPtr hBitmap;
            if (GdipCreateBitmapFromScan0(dib.iWidth, dib.iHeight, dib.iStride, (int)PixelFormat.Format1bppIndexed, dib.pBits, out hBitmap) != 0)
            {
                Marshal.FreeHGlobal(dib.pBits);
                ppvBits = IntPtr.Zero;
                return IntPtr.Zero;
            }

            IntPtr pPalette = Marshal.AllocHGlobal(16);
            try
            {
                Marshal.WriteInt32(pPalette, 0, 0);                        // Flags
                Marshal.WriteInt32(pPalette, 4, 2);                        // Count
                Marshal.WriteInt32(pPalette, 8, unchecked((int)dib.auiPalette[0]));
                Marshal.WriteInt32(pPalette, 12, unchecked((int)dib.auiPalette[1]));
                GdipSetImagePalette(hBitmap, pPalette);
            }
            finally
            {
                Marshal.FreeHGlobal(pPalette);
            }
            lock (s_dictSelected)
            {
                s_dictSections[hBitmap] = dib;
            }
            ppvBits = dib.pBits;
            return hBitmap;
        }

        /// <summary>
        /// Windows returns the device context of the window's client area, or of the screen for a
        /// null hWnd; here hWnd is ignored and a fresh handle with nothing selected into it is
        /// returned.
        /// </summary>
        public static IntPtr GetDC(IntPtr hWnd)
        {
            return CreateCompatibleDC(IntPtr.Zero);
        }

        public static IntPtr CreateCompatibleDC(IntPtr hdc)
        {
            lock (s_dictSelected)
            {
                IntPtr hNewDC = new IntPtr(++s_iNextDC);
                s_dictSelected[hNewDC] = IntPtr.Zero;
                return hNewDC;
            }
        }

        public static IntPtr SelectObject(IntPtr hdc, IntPtr hObject)
        {
            lock (s_dictSelected)
            {
                IntPtr hOld;
                s_dictSelected.TryGetValue(hdc, out hOld);
                s_dictSelected[hdc] = hObject;
                return hOld;
            }
        }

        /// <summary>
        /// SRCCOPY from the bitmap selected into hdcSrc to the 1-bpp bitmap selected into hdcDest.
        /// </summary>
        public static bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop)
        {
            IntPtr hDest, hSrc;
            CDIBSection dib;
            lock (s_dictSelected)
            {
                // Windows BitBlt accepts many raster operations, but this one fails on any except
                // SRCCOPY. It also fails when the destination is not a bitmap made by this
                // CreateDIBSection.
                if (dwRop != SRCCOPY || !s_dictSelected.TryGetValue(hdcDest, out hDest) || !s_dictSelected.TryGetValue(hdcSrc, out hSrc)
                    || !s_dictSections.TryGetValue(hDest, out dib))
                    return false;
            }

            for (int y = 0; y < nHeight; y++)
            {
                for (int x = 0; x < nWidth; x++)
                {
                    int xd = nXDest + x, yd = nYDest + y;
                    int argb;
                    if (xd < 0 || yd < 0 || xd >= dib.iWidth || yd >= dib.iHeight || GdipBitmapGetPixel(hSrc, nXSrc + x, nYSrc + y, out argb) != 0)
                        continue;
                    int iOffset = yd * dib.iStride + xd / 8;
                    byte byBits = Marshal.ReadByte(dib.pBits, iOffset);
                    byte byMask = (byte)(0x80 >> (xd % 8));
                    if (Distance((uint)argb, dib.auiPalette[1]) < Distance((uint)argb, dib.auiPalette[0]))
                        byBits |= byMask;
                    else
                        byBits &= (byte)~byMask;
                    Marshal.WriteByte(dib.pBits, iOffset, byBits);
                }
            }
            return true;
        }

        private static int Distance(uint uiArgb1, uint uiArgb2)
        {
            int iDistance = 0;
            for (int iShift = 0; iShift <= 16; iShift += 8)
            {
                int iDelta = (int)((uiArgb1 >> iShift) & 0xFF) - (int)((uiArgb2 >> iShift) & 0xFF);
                iDistance += iDelta * iDelta;
            }
            return iDistance;
        }

        public static bool DeleteDC(IntPtr hdc)
        {
            lock (s_dictSelected)
            {
                return s_dictSelected.Remove(hdc);
            }
        }

        public static int ReleaseDC(IntPtr hWnd, IntPtr hdc)
        {
            return DeleteDC(hdc) ? 1 : 0;
        }

        public static bool DeleteObject(IntPtr hObject)
        {
            CDIBSection dib;
            lock (s_dictSelected)
            {
                if (s_dictSections.TryGetValue(hObject, out dib))
                    s_dictSections.Remove(hObject);
            }
            bool bDeleted = GdipDisposeImage(hObject) == 0;
            if (dib != null)
                Marshal.FreeHGlobal(dib.pBits);
            return bDeleted;
        }
    }
}
