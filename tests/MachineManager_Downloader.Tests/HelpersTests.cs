/*
 * Checks that NumberToFilesize picks the unit by powers of 1024.
 */
using MachineManager.Helpers;
using System.Globalization;
using System.Threading;
using Xunit;

namespace MachineManager.Downloader.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void NumberToFilesizeStepsUpEvery1024()
        {
            // The format's decimal point follows the culture, so it is fixed here: 1536 / 1024
            // must give "1.5" rather than "1,5".
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            Assert.Equal("512 B", Format.NumberToFilesize(512L));
            Assert.Equal("1.5 KB", Format.NumberToFilesize(1536));
            Assert.Equal("2 MB", Format.NumberToFilesize(2.0 * 1024 * 1024));
            Assert.Equal("3 GB", Format.NumberToFilesize(3L * 1024 * 1024 * 1024));
        }
    }
}
