using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Configuration;

using HpProtectTools.PTLog;
using HpProtectTools.PTCommon;
using HpProtectTools.PTCommon.Xml;

using PTLog = HpProtectTools.PTLog;
using PTCommon = HpProtectTools.PTCommon;

using System.Runtime.Serialization.Formatters.Binary;

namespace BIOSDomain
{
    [Serializable()]
    public class CTextToBitmap
    {
        private static int SRCCOPY = 0x00CC0020; // RPN: S
        private static uint BI_RGB = 0;
        private static uint DIB_RGB_COLORS = 0;

        //Constants
        private const float fHorizontalDPI = 200f;
        private const float fVerticalDPI = 200f;
        private const int MAXBYTELENGTH = 1024;//limit of the out buffer available from EC

        /// <summary>
        /// Gets array of bytes from a bitmap.
        /// In DiagnosticsIni platform, the BITMAP payload must be less than or equal to 
        ///      1023 bytes per command. If exceeds, an error is generated during 
        ///      the command and it is stopped.
        ///
        /// Takes the entire text string and makes it a bitmap.
        /// Determines the serialized bytelength of the bitmap
        ///     
        /// If the bytelength exceeds 1023, we cut it off and redo
        /// The total bytes are theortically reduced proportionate to 
        /// the ratio characters / bytes.
        /// 
        /// For instance, if the bitmap takes n bytes, the string is cut to (1023/n) of its length
        /// 
        /// </summary>
        /// <param name="sText">Text to write in the space above the icons on the post panel in the AYC</param>
        /// <returns>Array of bytes that contain the bitmap less than or equal to 1023-bytes</returns>
        public static byte[] ConvertTextToBitmapArray(String sText)
        {
            PTLog.CPTLog log = PTLog.CPTLog.GetLog();
            System.Drawing.Bitmap bout = null;
            System.IO.MemoryStream m = null;
            byte[] bResult = null;
            double dRatio = 0.0;
            int quantityLost = 0;
            int startTextLength = 0;

            do
            {
                // A null or empty sText makes ConvertTextToBitmap return null. bout.Save below
                // then throws, the catch logs it, and the method returns null. The same happens
                // once trimming cuts the text to zero characters, so text that cannot fit in
                // MAXBYTELENGTH bytes at all yields null.
                bout = ConvertTextToBitmap(sText);

                try
                {
                    m = new System.IO.MemoryStream();
                    bout.Save(m, ImageFormat.Bmp);

                    bResult = m.ToArray();

                    if (m != null)
                        m.Close();
                }
                catch (Exception ex)
                {
                    bResult = null;
                    log.LogErrorMessage(typeof(CTextToBitmap).ToString(), "ConvertTextToBitmapArray", "Exception occurred " + ex.Message);
                    break;
                }
                finally
                {
                    if (bout != null)
                        bout.Dispose();
                }

                // The loop ends once the whole serialized BMP, file header included, is at most
                // MAXBYTELENGTH bytes.
                if ((bResult != null) && (bResult.Length > MAXBYTELENGTH))
                {
                    startTextLength = sText.Length;
                    // The text is cut in proportion to the overshoot. Example: 40 characters
                    // giving a 2047-byte BMP gives 1023 / 2047 ≈ 0.4998, so 19 characters are kept
                    // and the loop renders again. The BMP size does not shrink exactly in line
                    // with the text, so several passes may be needed.
                    dRatio = (MAXBYTELENGTH - 1) / ((double)bResult.Length);

                    quantityLost = (int)(dRatio * startTextLength);

                    sText = sText.Substring(0, quantityLost);
                    quantityLost = sText.Length;
                    //we can't have the same amount of string as before
                    if (quantityLost >= startTextLength)
                    {
                        sText = sText.Substring(0, sText.Length - 1);
                    }
                }

            } while (bResult.Length > MAXBYTELENGTH);

            return bResult;
        }



        /// <summary>
        /// Renders the text into a 1bpp bitmap
        /// </summary>
        /// <param name="sText">Text to write in the space above the icons on the post panel in the AYC</param>
        /// <returns>Returns Bitmap</returns>
        public static Bitmap ConvertTextToBitmap(string sText)
        {
            System.Drawing.Bitmap bmTransparent;
            bmTransparent = null;

            if (sText != null && sText.Length > 0)
            {
                System.Drawing.Bitmap bmDestination;
                System.Drawing.Bitmap bmSource;
                bmSource = null;
                bmDestination = null;


                bmSource = new System.Drawing.Bitmap(1, 1);
                // Resolution is set before Graphics.FromImage so MeasureString measures at 200
                // DPI. At that resolution an 8-point em is about 8 / 72 × 200 ≈ 22 pixels.
                bmSource.SetResolution(fHorizontalDPI, fVerticalDPI);


                Graphics graphicsBMSource;
                graphicsBMSource = System.Drawing.Graphics.FromImage(bmSource);

                System.Drawing.Font aFont = new Font("MS Sans Serif", 8);
                // ToSize truncates the measured SizeF to whole pixels.
                System.Drawing.Size theSize = graphicsBMSource.MeasureString(sText, aFont).ToSize();


                // The 1x1 source only serves as a template; its scaled content is wiped by the
                // Clear below.
                bmDestination = new System.Drawing.Bitmap(bmSource, theSize);
                bmDestination.SetResolution(fHorizontalDPI, fVerticalDPI);
                graphicsBMSource.Dispose();

                graphicsBMSource = System.Drawing.Graphics.FromImage(bmDestination);
                graphicsBMSource.Clear(System.Drawing.Color.White);
                graphicsBMSource.DrawString(sText, aFont, Brushes.Black, 3, 3);


                graphicsBMSource.Dispose();
                aFont.Dispose();


                //Rendering to Memory Bitmap doesn't allow HBITMAP sample
                //in HpqPlatformSDK.dll to pull the image from memory...
                //However this stream in memory gets around this.
                Bitmap tmpBM = null;
                MemoryStream m = null;
                try
                {
                    m = new MemoryStream();
                    bmDestination.Save(m, ImageFormat.Bmp);
                    tmpBM = new Bitmap(m);
                }
                catch
                {
                    tmpBM = null;
                }


                if (tmpBM != null)
                {
                    bmTransparent = CopyTo1bpp(tmpBM);
                }
                else
                {
                    // If reloading from the stream failed, the in-memory bitmap is converted
                    // directly instead.
                    bmTransparent = CopyTo1bpp(bmDestination);
                }

                // The stream is closed only after CopyTo1bpp has read tmpBM, because a Bitmap
                // loaded from a stream needs that stream for as long as it is used.
                if (m != null)
                    m.Close();

                if (bmSource != null)
                    bmSource.Dispose();
                if (bmDestination != null)
                    bmDestination.Dispose();
                if (tmpBM != null)
                    tmpBM.Dispose();
            }
            else
            {
                bmTransparent = null;
            }

            return bmTransparent;
        }

        /// <summary>
        /// Reads a color name from appSettings. A missing key or config makes AppSettingsReader
        /// throw, and the catch supplies the defaults: White for names starting with "fore", Black
        /// otherwise. A name Color.FromName does not recognise yields a color whose ARGB value is
        /// 0, not one of these defaults.
        /// </summary>
        private static System.Drawing.Color getAppSettingColor(string appSetting)
        {
            System.Drawing.Color color;
            color = new System.Drawing.Color();

            System.Configuration.AppSettingsReader ar = new AppSettingsReader();
            try
            {
                string sColorName = ar.GetValue(appSetting, typeof(String)).ToString();
                if (sColorName != null)
                    color = System.Drawing.Color.FromName(sColorName);
                else
                    if (appSetting.Trim().ToLowerInvariant().StartsWith("fore")) color = System.Drawing.Color.White; else color = System.Drawing.Color.Black;
            }
            catch (System.Exception e)
            {
                CPTLog log = CPTLog.GetLog();
                log.LogInformationMessage("BIOSDomain", "ConvertTextToBitmapArray", "App.config not found. Using defaults. Exception: " + e.Message + ".");
                if (appSetting.Trim().ToLowerInvariant().StartsWith("fore")) color = System.Drawing.Color.White; else color = System.Drawing.Color.Black;
            }
            return color;
        }

        
        /// <summary>
        /// Copies b into a 1 bit-per-pixel DIB section through GDI BitBlt and returns it as a new
        /// Bitmap that the caller owns. b itself is not disposed here.
        /// </summary>
        private static Bitmap CopyTo1bpp(Bitmap b)
        {
            Color backgroundColor = new System.Drawing.Color();
            Color foregroundColor = new System.Drawing.Color();

            backgroundColor = getAppSettingColor("backgroundColor");
            foregroundColor = getAppSettingColor("foregroundColor");

            int iWidth = b.Width;

            int iHeight = b.Height;

            // GetHbitmap creates a new GDI bitmap that must be freed with DeleteObject, which
            // happens at the end.
            IntPtr hBitmapSource = b.GetHbitmap();


            // Creating the BITMAPINFO Structure


            PTCommon.BITMAPINFO bmi = new PTCommon.BITMAPINFO();
            // 40 is the size of BITMAPINFOHEADER; a positive biHeight makes this a bottom-up DIB.
            bmi.biSize = 40;
            bmi.biWidth = iWidth;
            bmi.biHeight = iHeight;
            bmi.biPlanes = 1;
            bmi.biBitCount = 1;
            bmi.biCompression = BI_RGB;
            // Each row is rounded up to whole bytes: (w + 7) & ~7 is the next multiple of 8
            // pixels. Example: 50 × 20 pixels gives 56 × 20 / 8 = 140 bytes.
            bmi.biSizeImage = (uint)(((iWidth + 7) & ~0x7) * (iHeight) / 8); //image size
            bmi.biXPelsPerMeter = 1000000;
            bmi.biYPelsPerMeter = 1000000;
            // Two palette entries: index 0 takes the foreground color and index 1 the background
            // color.
            bmi.biClrUsed = 2;
            bmi.biClrImportant = 2;

            bmi.red0 = foregroundColor.R;
            bmi.green0 = foregroundColor.G;
            bmi.blue0 = foregroundColor.B;
            bmi.reserved0 = foregroundColor.A; //works only for 32bit pbm


            bmi.red1 = backgroundColor.R;
            bmi.green1 = backgroundColor.G;
            bmi.blue1 = backgroundColor.B;
            bmi.reserved1 = backgroundColor.A; //works only for 32bit pbm


            IntPtr hBitmapPrime;
            IntPtr pvBits;

            hBitmapPrime = PTCommon.ChpqPlatformSDKFun.CreateDIBSection(IntPtr.Zero, ref bmi, DIB_RGB_COLORS, out pvBits, IntPtr.Zero, 0);

            IntPtr dcScreen = PTCommon.ChpqPlatformSDKFun.GetDC(IntPtr.Zero);
            IntPtr dcMemory = PTCommon.ChpqPlatformSDKFun.CreateCompatibleDC(dcScreen);
            PTCommon.ChpqPlatformSDKFun.SelectObject(dcMemory, hBitmapSource);

            IntPtr dcMemory2 = PTCommon.ChpqPlatformSDKFun.CreateCompatibleDC(dcScreen);
            PTCommon.ChpqPlatformSDKFun.SelectObject(dcMemory2, hBitmapPrime);


            PTCommon.ChpqPlatformSDKFun.BitBlt(dcMemory2, 0, 0, iWidth, iHeight, dcMemory, 0, 0, SRCCOPY);

            Bitmap bResult = System.Drawing.Image.FromHbitmap(hBitmapPrime);

            // The DCs are deleted before DeleteObject so neither bitmap is still selected into a
            // DC when it is freed. FromHbitmap made its own copy above, so hBitmapPrime can be
            // released.
            PTCommon.ChpqPlatformSDKFun.DeleteDC(dcMemory);
            PTCommon.ChpqPlatformSDKFun.DeleteDC(dcMemory2);
            PTCommon.ChpqPlatformSDKFun.ReleaseDC(IntPtr.Zero, dcScreen);
            PTCommon.ChpqPlatformSDKFun.DeleteObject(hBitmapSource);
            PTCommon.ChpqPlatformSDKFun.DeleteObject(hBitmapPrime);


            return bResult;
        }


    }

}
