/*
 * Checks an FTP server for a newer build, downloads its zip into a temp folder, extracts it, and
 * hands the file replacement to a generated batch script that this process launches and does not
 * wait for. CheckForUpdateAsync reads a remote version.txt and compares it with GetCurrentVersion.
 * Its UpdateInfo is then passed to one of two apply methods: an interactive one that elevates and
 * relaunches the WinUI app, or a silent one that copies into a given root and restarts only the
 * service. FTP settings are loaded from IConnectionManager on each call. The check and interactive
 * paths report through ProgressChanged, while the silent path only logs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.IO.Compression;
using LORRIRIA.MukellefKontrol.Core.Constants;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using NLog;

namespace LORRIRIA.MukellefKontrol.Infrastructure.Update
{
    public class FtpUpdateService
    {
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private const string ServiceName = AppConstants.ServiceName;
        /// <summary>
        /// Image name that the scripts kill and poll for, and the executable the interactive script
        /// relaunches.
        /// </summary>
        private const string WinUIExeName = "LORRIRIA.MukellefKontrol.WinUI.exe";

        private readonly IConnectionManager _connectionManager;
        /// <summary>
        /// Base directory of the running process; the interactive script copies into it and starts
        /// the app from it.
        /// </summary>
        private readonly string _appDirectory;

        /// <summary>
        /// Raised synchronously from inside the operations, once per buffer during an interactive
        /// download, so a slow handler slows the download.
        /// </summary>
        public event EventHandler<string> ProgressChanged;

        public FtpUpdateService(IConnectionManager connectionManager)
        {
            _connectionManager = connectionManager;
            // Get the directory where the app is installed
            _appDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Returns the first version.txt in the list whose trimmed text parses as a Version; a file
        /// that exists but does not parse is skipped. If none qualifies, 1.0.0 is assumed, so any
        /// remote version above 1.0.0 counts as newer.
        /// </summary>
        public Version GetCurrentVersion()
        {
            // Try multiple paths for version.txt (app may run from root or subfolder)
            var searchPaths = new[]
            {
                Path.Combine(_appDirectory, "version.txt"),
                Path.Combine(_appDirectory, "..", "version.txt"),
                Path.Combine(_appDirectory, "..", "..", "..", "..", "version.txt"),
                Path.Combine(_appDirectory, "..", "..", "..", "..", "..", "version.txt"),
            };
            foreach (var p in searchPaths)
            {
                if (File.Exists(p) && Version.TryParse(File.ReadAllText(p).Trim(), out var ver))
                    return ver;
            }
            return new Version("1.0.0");
        }

        /// <summary>
        /// Returns null when no server is set, when the remote file has fewer than two non-empty
        /// lines, or on any error. Otherwise it returns an UpdateInfo whose IsUpdateAvailable is
        /// true only for a strictly greater remote version.
        /// </summary>
        public async Task<UpdateInfo> CheckForUpdateAsync()
        {
            ReportProgress("Güncelleme kontrol ediliyor...");

            var settings = _connectionManager.Load();
            if (string.IsNullOrWhiteSpace(settings.FtpServer))
            {
                ReportProgress("FTP sunucu bilgisi girilmemiş.");
                return null;
            }

            try
            {
                var versionUrl = $"ftp://{settings.FtpServer}{settings.FtpUpdatePath}version.txt";
                var request = CreateFtpRequest(versionUrl, WebRequestMethods.Ftp.DownloadFile, settings);

                using (var response = (FtpWebResponse)await request.GetResponseAsync())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    // Splitting on both CR and LF with empty entries removed accepts either line
                    // ending but also drops blank lines. Line one is read as the version, line two
                    // as the zip name, and the rest as release notes.
                    var lines = (await reader.ReadToEndAsync()).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                    if (lines.Length < 2)
                    {
                        ReportProgress("FTP'deki version.txt geçersiz format.");
                        return null;
                    }

                    // The Version constructor throws on text such as v2.1, which lands in the
                    // catch and returns null.
                    var remoteVersion = new Version(lines[0].Trim());
                    var fileName = lines[1].Trim();
                    var releaseNotes = lines.Length > 2 ? string.Join("\n", lines.Skip(2)) : "";

                    var currentVersion = GetCurrentVersion();
                    // Version comparison treats absent parts as lower. Example: with remote 1.2.0
                    // and local 1.2, the local Build is -1, so the remote version is greater and
                    // an update is reported.
                    var updateInfo = new UpdateInfo
                    {
                        CurrentVersion = currentVersion,
                        NewVersion = remoteVersion,
                        DownloadFileName = fileName,
                        ReleaseNotes = releaseNotes,
                        IsUpdateAvailable = remoteVersion > currentVersion
                    };

                    ReportProgress(updateInfo.IsUpdateAvailable
                        ? $"Yeni sürüm mevcut: {remoteVersion}"
                        : $"Güncel sürümü kullanıyorsunuz ({currentVersion}).");

                    return updateInfo;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Update check failed");
                ReportProgress("Güncelleme kontrol hatası: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Clears the temp folder, downloads and extracts the zip, then starts the interactive
        /// script elevated. True means only that the script was launched, because the copy happens
        /// after this returns. If the user declines the elevation prompt, Process.Start throws and
        /// the method returns false.
        /// </summary>
        public async Task<bool> DownloadAndApplyUpdateAsync(UpdateInfo updateInfo)
        {
            // The silent path uses the same folder, and it is deleted in full at the start of each
            // run.
            var tempPath = Path.Combine(Path.GetTempPath(), "EDevletKontrol_Update");
            var zipPath = Path.Combine(tempPath, updateInfo.DownloadFileName);

            try
            {
                // Clearing first matters because ZipFile.ExtractToDirectory throws if a file it
                // would write already exists.
                if (Directory.Exists(tempPath))
                    Directory.Delete(tempPath, true);
                Directory.CreateDirectory(tempPath);

                var settings = _connectionManager.Load();
                var downloadUrl = $"ftp://{settings.FtpServer}{settings.FtpUpdatePath}{updateInfo.DownloadFileName}";

                ReportProgress($"İndiriliyor: {updateInfo.DownloadFileName}");

                var request = CreateFtpRequest(downloadUrl, WebRequestMethods.Ftp.DownloadFile, settings);
                using (var response = (FtpWebResponse)await request.GetResponseAsync())
                using (var ftpStream = response.GetResponseStream())
                using (var fileStream = File.Create(zipPath))
                {
                    var buffer = new byte[8192];
                    int bytesRead;
                    long totalBytes = 0;

                    while ((bytesRead = await ftpStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        totalBytes += bytesRead;
                        // Reported after each read of up to 8192 bytes, in whole kilobytes. A
                        // 1,000,000-byte file raises at least 123 events, ending at 976 KB.
                        ReportProgress($"İndirildi: {totalBytes / 1024} KB");
                    }
                }

                ReportProgress("Dosyalar çıkarılıyor...");

                var extractPath = Path.Combine(tempPath, "extracted");
                ZipFile.ExtractToDirectory(zipPath, extractPath);

                ReportProgress("Güncelleme hazırlanıyor...");

                // Create batch file
                var batchPath = CreateUpdateBatch(extractPath);
                // Shell execution is what lets the runas verb request elevation; the window stays
                // visible so the script's steps are shown.
                var psi = new ProcessStartInfo
                {
                    FileName = batchPath,
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = false
                };
                Process.Start(psi);

                Logger.Info("Update batch launched for version {Version}", updateInfo.NewVersion);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Update download/apply failed");
                ReportProgress("Güncelleme hatası: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Service üzerinden çalışırken sessiz güncelleme.
        /// Service dosyaları kilitlemediği için tüm dosyaları kopyalayabilir.
        /// </summary>
        public async Task<bool> DownloadAndApplyUpdateSilentAsync(UpdateInfo updateInfo, string appRootDirectory)
        {
            // Same download and extract sequence, but without ProgressChanged events, only log
            // entries. The script runs hidden and without elevation, inheriting this process's
            // account, which needs rights to stop the service and to write into appRootDirectory.
            var tempPath = Path.Combine(Path.GetTempPath(), "EDevletKontrol_Update");
            var zipPath = Path.Combine(tempPath, updateInfo.DownloadFileName);

            try
            {
                if (Directory.Exists(tempPath))
                    Directory.Delete(tempPath, true);
                Directory.CreateDirectory(tempPath);

                var settings = _connectionManager.Load();
                var downloadUrl = $"ftp://{settings.FtpServer}{settings.FtpUpdatePath}{updateInfo.DownloadFileName}";

                Logger.Info("Sessiz güncelleme indiriliyor: {File}", updateInfo.DownloadFileName);

                var request = CreateFtpRequest(downloadUrl, WebRequestMethods.Ftp.DownloadFile, settings);
                using (var response = (FtpWebResponse)await request.GetResponseAsync())
                using (var ftpStream = response.GetResponseStream())
                using (var fileStream = File.Create(zipPath))
                {
                    var buffer = new byte[8192];
                    int bytesRead;
                    long totalBytes = 0;

                    while ((bytesRead = await ftpStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        totalBytes += bytesRead;
                    }
                                Logger.Info("İndirildi: {Size} KB", totalBytes / 1024);
                }

                var extractPath = Path.Combine(tempPath, "extracted");
                ZipFile.ExtractToDirectory(zipPath, extractPath);

                // Service sessiz mod: service'i durdur, dosya kopyala, service'i baslat
                var batchPath = CreateSilentUpdateBatch(extractPath, appRootDirectory);
                // Hidden and not elevated: the batch runs under the same account as this process.
                var psi = new ProcessStartInfo
                {
                    FileName = batchPath,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                Process.Start(psi);

                Logger.Info("Sessiz güncelleme batch başlatıldı: {Version}", updateInfo.NewVersion);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Sessiz güncelleme hatası");
                return false;
            }
        }

        /// <summary>
        /// Stops the service, kills any WinUI instance, then copies everything over the root and
        /// restarts the service. If xcopy reports an error, the script appends to update_error.log
        /// in the root, restarts the service anyway and exits with 1 without deleting itself. On
        /// success it deletes itself. The temp folder is left in place either way, and the WinUI
        /// app is not relaunched.
        /// </summary>
        private string CreateSilentUpdateBatch(string extractPath, string appRootDirectory)
        {
            var batchPath = Path.Combine(Path.GetTempPath(), "EDevletKontrol_SilentUpdate.bat");
            var script = $@"@echo off
REM Sessiz guncelleme — Windows Service tarafindan baslatildi

REM Servisi durdur
net stop {ServiceName} 2>nul
timeout /t 3 /nobreak >nul

REM WinUI aciksa kapat
taskkill /f /im {WinUIExeName} 2>nul
timeout /t 3 /nobreak >nul

REM Dosyalari kopyala (uygulama kok dizinine)
xcopy ""{extractPath}\*"" ""{appRootDirectory.TrimEnd('\\')}\\"" /E /Y /Q
if errorlevel 1 (
    echo HATA: Dosyalar kopyalanamadi! >> ""{Path.Combine(appRootDirectory, "update_error.log")}""
    net start {ServiceName} 2>nul
    exit /b 1
)

REM Servisi tekrar baslat
net start {ServiceName} 2>nul

REM Kendini sil
del ""%~f0""
";
            // Replaces any earlier script of the same name in the temp folder.
            File.WriteAllText(batchPath, script);
            return batchPath;
        }

        /// <summary>
        /// Succeeds if a directory listing of the configured update path opens with the stored
        /// credentials. A blank server or any exception gives false, with nothing logged.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            try
            {
                var settings = _connectionManager.Load();
                if (string.IsNullOrWhiteSpace(settings.FtpServer))
                    return false;

                var url = $"ftp://{settings.FtpServer}{settings.FtpUpdatePath}";
                var request = CreateFtpRequest(url, WebRequestMethods.Ftp.ListDirectory, settings);
                using (var response = (FtpWebResponse)await request.GetResponseAsync())
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>FTP bağlantısını geçici bilgilerle test eder (settings kaydetmeden).</summary>
        public async Task<bool> TestConnectionAsync(string server, string username, string password, string path)
        {
            // Same listing check with caller-supplied values and no saved settings. The request is
            // built inline rather than through CreateFtpRequest, so EnableSsl keeps its default.
            try
            {
                if (string.IsNullOrWhiteSpace(server)) return false;
                var url = $"ftp://{server}{path}";
                var request = (FtpWebRequest)WebRequest.Create(url);
                request.Method = WebRequestMethods.Ftp.ListDirectory;
                request.Credentials = new NetworkCredential(username, password);
                request.UseBinary = true;
                request.UsePassive = true;
                request.KeepAlive = false;

                using (var response = (FtpWebResponse)await request.GetResponseAsync())
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stops the service, kills the WinUI process, then polls tasklist every two seconds until
        /// the image name is gone before copying into _appDirectory, restarting the service and
        /// launching the app. On a copy error the script pauses and exits with 1, starting neither
        /// the service nor the app.
        /// </summary>
        private string CreateUpdateBatch(string extractPath)
        {
            var batchPath = Path.Combine(Path.GetTempPath(), "EDevletKontrol_Update.bat");
            var script = $@"@echo off
echo ============================================
echo    LORRIRIA Mukellef Kontrol Guncelleme
echo ============================================
echo.

REM Servisi durdur
echo [1/5] Servis durduruluyor...
net stop {ServiceName} 2>nul
timeout /t 2 /nobreak >nul

REM Uygulamayi kapat
echo [2/5] Uygulama kapatiliyor...
taskkill /f /im {WinUIExeName} 2>nul
echo Dosyalarin serbest kalmasi bekleniyor...
timeout /t 5 /nobreak >nul

:CHECK_CLOSED
tasklist /FI ""IMAGENAME eq {WinUIExeName}"" 2>NUL | find /I /N ""{WinUIExeName}"">NUL
if ""%ERRORLEVEL%""==""0"" (
    echo Uygulama hala kapaniyor, bekleniyor...
    timeout /t 2 /nobreak >nul
    goto CHECK_CLOSED
)

REM Dosyalari kopyala
echo [3/5] Dosyalar kopyalaniyor...
xcopy ""{extractPath}\*"" ""{_appDirectory}"" /E /Y /Q
if errorlevel 1 (
    echo HATA: Dosyalar kopyalanamadi!
    pause
    exit /b 1
)

REM Servisi baslat
echo [4/5] Servis baslatiliyor...
net start {ServiceName} 2>nul

REM Uygulamayi baslat
echo [5/5] Uygulama baslatiliyor...
start """" ""{Path.Combine(_appDirectory, WinUIExeName)}""

echo.
echo ============================================
echo    Guncelleme tamamlandi!
echo ============================================
timeout /t 3 /nobreak >nul

REM Kendini sil
del ""%~f0""
";
            File.WriteAllText(batchPath, script);
            return batchPath;
        }

        /// <summary>
        /// Binary mode, passive mode and no keep-alive, so each request opens and closes its own
        /// control connection.
        /// </summary>
        private static FtpWebRequest CreateFtpRequest(string url, string method, ConnectionSettings settings)
        {
            var request = (FtpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Credentials = new NetworkCredential(settings.FtpUsername, settings.FtpPassword);
            request.UseBinary = true;
            request.UsePassive = true;
            request.KeepAlive = false;
            request.EnableSsl = false;
            return request;
        }

        /// <summary>
        /// With no subscribers the null-conditional call does nothing.
        /// </summary>
        private void ReportProgress(string message)
        {
            ProgressChanged?.Invoke(this, message);
        }
    }
}
