/*
 * Checks plug-in registration, unregistration and text-to-bitmap conversion against the per-test
 * registry and BIOS state file. Registration goes through Register, which first clears the
 * plug-in's key and swaps ProgramFiles, so each check sees only what one call wrote.
 * Unregistration is checked on a seeded BIOS file, and the bitmap checks decode the returned bytes
 * as an image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace BIOSDomain.Tests
{
    public class PluginTests : TestHost
    {
        private const string BaseKey = @"SOFTWARE\NorteNor\DPPT\Plugins\System\AuthenticationDomains\BIOS";
        private static readonly string[] s_asInterfaces = {
            "{B1BE251A-C666-47bb-9611-A3B99D5AB386}", "{28B5AA19-9F29-4ab7-907A-8E80F5174632}",
            "{8955A428-2507-4b86-A9B9-E6911D8CEDBE}", "{F33E9E0C-2464-49c9-B4EC-E09E60BAFC00}" };

        /// <summary>
        /// Deleting the key tree first, with no error if it is absent, makes later reads show only
        /// this call's writes; the finally block restores ProgramFiles even when registration
        /// throws, so the swapped value never leaks into another test.
        /// </summary>
        private static void Register(string sProgramFiles)
        {
            Registry.LocalMachine.DeleteSubKeyTree(BaseKey, false);
            string sSaved = Environment.GetEnvironmentVariable("ProgramFiles");
            Environment.SetEnvironmentVariable("ProgramFiles", sProgramFiles);
            try
            {
                CPTPlugin.RegisterWithDPHost(typeof(CPTPlugin));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramFiles", sSaved);
            }
        }

        [Fact]
        public void RegisterWritesTheFourInterfacesWithTheDllPath()
        {
            // Each of the four interface subkeys must hold, as its default value, the DLL path
            // built under this ProgramFiles folder.
            Register(@"C:\Program Files");

            foreach (string sInterface in s_asInterfaces)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BaseKey + "\\" + sInterface))
                {
                    Assert.Equal(@"C:\Program Files\IXVEVO\Pre-Boot Security for IXVEVO ProtectTools\BIOSDomain.dll", key.GetValue(string.Empty));
                }
            }
        }

        [Fact]
        public void RegisterWithoutProgramFilesFailsAndWritesNothing()
        {
            // Register cleared the key before calling, so a missing base key afterwards shows the
            // failed registration wrote nothing.
            Assert.Throws<HpProtectTools.PTCommon.ChpqException>(() => Register(null));

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BaseKey))
            {
                Assert.Null(key);
            }
        }

        [Fact]
        public void UnregisterDeletesEveryBiosUserAndClearsTheSystemPolicy()
        {
            // Seeding two users and a system policy checks that every user is removed, not just
            // the first, and that the policy element goes too.
            SetBios("<SystemPolicy>0105</SystemPolicy>" + User("S-1-5-21-7-1001", "alice") + User("S-1-5-21-7-1002", "bob"));

            CPTPlugin.UnRegisterWithDPHost(typeof(CPTPlugin));

            Assert.Empty(Bios().SelectNodes("/BIOS/User"));
            Assert.Null(BiosValue("/BIOS/SystemPolicy"));
        }

        [Fact]
        public void TextBecomesAOneBitBitmapOfAtMost1024Bytes()
        {
            byte[] abyBitmap = CTextToBitmap.ConvertTextToBitmapArray("Hello POST panel");
            Assert.InRange(abyBitmap.Length, 62, 1024);
            using (Bitmap bitmap = new Bitmap(new MemoryStream(abyBitmap)))
            {
                Assert.Equal(PixelFormat.Format1bppIndexed, bitmap.PixelFormat);
                int iDark = 0;
                for (int y = 0; y < bitmap.Height; y++)
                    for (int x = 0; x < bitmap.Width; x++)
                        iDark += bitmap.GetPixel(x, y).GetBrightness() < 0.5 ? 1 : 0;
                // At least one dark and one light pixel means text was drawn and the image is
                // neither blank nor fully filled.
                Assert.InRange(iDark, 1, bitmap.Width * bitmap.Height - 1);
            }
        }

        [Fact]
        public void LongTextIsCutToFitAndEmptyTextGivesNoBitmap()
        {
            // Ten repeats make text too wide for the size limit; a result narrower than the
            // untrimmed rendering shows the text was cut to fit.
            string sLong = string.Concat(System.Linq.Enumerable.Repeat("The quick brown fox jumps over the lazy dog. ", 10));
            byte[] abyBitmap = CTextToBitmap.ConvertTextToBitmapArray(sLong);
            Assert.InRange(abyBitmap.Length, 62, 1024);
            using (Bitmap bitmap = new Bitmap(new MemoryStream(abyBitmap)))
            {
                Assert.True(bitmap.Width < CTextToBitmap.ConvertTextToBitmap(sLong).Width);
            }

            Assert.Null(CTextToBitmap.ConvertTextToBitmapArray(string.Empty));
        }
    }
}
