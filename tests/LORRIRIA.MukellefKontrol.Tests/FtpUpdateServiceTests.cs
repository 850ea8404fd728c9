/*
 * Runs FtpUpdateService against the test FTP folder described above, building each service from
 * the test settings with the FTP password optionally replaced. The tests check four things: a
 * newer remote version is reported with its file name and notes; an equal local version.txt
 * suppresses the update; a wrong password fails the connection test; and the download step unpacks
 * the zip under the temp folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Infrastructure.Update;
using Xunit;

namespace LORRIRIA.MukellefKontrol.Tests
{
    // test.sh'in FTP klasöründe EDevletKontrol/version.txt (1.1.0, EDevletKontrol_1.1.0.zip, "Test sürümü")
    // ve içinde surum.txt olan zip durur.
    public class FtpUpdateServiceTests
    {
        private static FtpUpdateService Service(string password = TestHosts.FtpPassword)
        {
            var settings = TestHosts.Settings();
            settings.FtpPassword = password;
            return new FtpUpdateService(TestHosts.Store(settings));
        }

        [Fact]
        public async Task CheckForUpdateAsync_ReportsANewerRemoteVersion_NotAnEqualOne()
        {
            var service = Service();
            var info = await service.CheckForUpdateAsync();
            Assert.True(info.IsUpdateAvailable);
            Assert.Equal(new Version(1, 1, 0), info.NewVersion);
            Assert.Equal("EDevletKontrol_1.1.0.zip", info.DownloadFileName);
            Assert.Equal("Test sürümü", info.ReleaseNotes);

            // Yerel version.txt aynı sürümü söyleyince güncelleme yok.
            var local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt");
            // The file is written next to the test binaries and removed in finally, so a failed
            // assertion does not leave a local version behind for later runs.
            File.WriteAllText(local, "1.1.0");
            try { Assert.False((await service.CheckForUpdateAsync()).IsUpdateAvailable); }
            finally { File.Delete(local); }
        }

        [Fact]
        public async Task TestConnectionAsync_AcceptsTheAccount_RefusesAWrongPassword()
        {
            Assert.True(await Service().TestConnectionAsync());
            Assert.False(await Service("yanlis").TestConnectionAsync());
        }

        [Fact]
        public async Task DownloadAndApplyUpdateSilentAsync_DownloadsAndExtractsTheZip()
        {
            var service = Service();
            await service.DownloadAndApplyUpdateSilentAsync(await service.CheckForUpdateAsync(), Path.GetTempPath());

            // Ardından başlatılan .bat yalnızca Windows'ta çalışır; burada indirme ve açma denetlenir.
            var extracted = Path.Combine(Path.GetTempPath(), "EDevletKontrol_Update", "extracted", "surum.txt");
            // Trim removes any whitespace or line ending around the version text in surum.txt.
            Assert.Equal("1.1.0", File.ReadAllText(extracted).Trim());
        }
    }
}
