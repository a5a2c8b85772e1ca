/*
 * Runs as an updater that decides which version list to read from a beta marker file, a "/latest"
 * or "-latest" switch or a held Ctrl key, and from the CPU architecture. It fetches that version,
 * downloads the matching zip into the install folder unless update.zip is already there, and
 * compares the archive's SHA-256 with a published hash. When they match it waits for the BravoLia
 * process to exit, ends the connector process, and extracts the archive on a foreground worker
 * thread that reports progress to the window, then relaunches bravolia.exe and exits with code 0.
 * On a mismatch it deletes the archive and tries the download and check up to two more times.
 * Failure paths go through Quit, which closes the window and shuts the application down on the
 * dispatcher, by default with exit code 1.
 */
using System.Windows;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System;
using System.Windows.Input;
using System.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace LantaVio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resolved once when the field initializes, before the constructor body runs; the archive,
        /// the temporary download, the beta marker, the log and the executables are all located
        /// relative to it.
        /// </summary>
        private string _installDir = ResolveInstallDir();

        /// <summary>
        /// Tries three sources in turn and returns the first non-empty one: the app base directory,
        /// then the folder of the main module, then the current directory.
        /// </summary>
        private static string ResolveInstallDir()
        {
            string baseDir = AppContext.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDir))
                return baseDir;

            string? procDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? "");
            if (!string.IsNullOrEmpty(procDir))
                return procDir;

            return Environment.CurrentDirectory;
        }

        /// <summary>
        /// Set at the start of WaitAndUpdate, so it is null before that; Unpack's worker thread
        /// deletes this file after extraction.
        /// </summary>
        private string? _archiveFullPath;
        private bool _isBeta = false;
        /// <summary>
        /// Makes StartBravoLia launch at most once per run, because both the success path and the
        /// error path of the extraction call it.
        /// </summary>
        private bool bravoLiaStarted = false;

        public MainWindow()
        {
            InitializeComponent();
            // WaitAndUpdate is async void, so the constructor returns at its first await and the
            // window can show while the network checks run.
            WaitAndUpdate();
        }

        private async void WaitAndUpdate()
        {
            _archiveFullPath = Path.Combine(_installDir, "update.zip");

            // Selects the "ahead" version list; it is set by either command-line spelling,
            // compared without regard to case, or by a held Ctrl key.
            bool alwaysAhead = false;

            if (Environment.GetCommandLineArgs()
                .Any(x => x.Equals("/latest", StringComparison.OrdinalIgnoreCase) ||
                          x.Equals("-latest", StringComparison.OrdinalIgnoreCase)))
                alwaysAhead = true;

            // The modifier state is read only at this moment, so Ctrl must be held while the
            // window is being constructed.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                alwaysAhead = true;

            // The beta marker wins over alwaysAhead because the chain below tests _isBeta first;
            // with the marker present and "/latest" given, the beta list is used.
            _isBeta = File.Exists(Path.Combine(_installDir, "BetaInformation.txt"));

            // Only Arm64 gets a suffix, and the same suffix goes into the version list, zip and
            // hash names; on Arm64 with version 1.2.3 the archive is BravoLia1.2.3-arm64.zip.
            string archSuffix = RuntimeInformation.OSArchitecture ==
                                Architecture.Arm64
                                ? "-arm64"
                                : string.Empty;

            string versionFile = $"https://downloads.example/version{archSuffix}.txt";
            if (_isBeta) versionFile = $"https://downloads.example/versionbeta{archSuffix}.txt";
            else if (alwaysAhead) versionFile = $"https://downloads.example/versionahead{archSuffix}.txt";

            // Comes back empty on any network or parse failure; in the network case
            // GetLatestVersionNumber has already queued its own error box.
            string ver = await GetLatestVersionNumber(versionFile);

            if (string.IsNullOrEmpty(ver))
            {
                Dispatcher?.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show("Unable to check for updates. Check your internet connection");
                }));
                Quit();
                return;
            }

            // An existing update.zip is reused without downloading; it still has to pass the hash
            // check below before it is extracted.
            if (!File.Exists(_archiveFullPath))
            {
                WaitingMessage.Text = "Downloading update...";
                WaitingDP.Visibility = Visibility.Visible;
                bool downloaded = await DownloadUpdate(ver, archSuffix);
                if (!downloaded)
                {
                    Quit();
                    return;
                }
            }
            else
            {
                WaitingMessage.Text = "Verifying update...";
                RemoveMarkOfWeb(_archiveFullPath!);
            }

            // Returns an empty string after queuing its own error message when the hash file
            // cannot be fetched.
            string hash = await GetHashFromWeb(ver, archSuffix);
            if (!string.IsNullOrEmpty(hash))
            {
                bool downloadSuccess = true;
                string checkSum = null;
                bool hashMatches = false;

                try
                {
                    checkSum = GetChecksum(_archiveFullPath!);
                    // Keeps only hex digits and then the first 64 of them, which is one SHA-256
                    // digest; text such as "<64 hex digits>  BravoLia1.2.3.zip" still yields the
                    // digest because it comes first.
                    string cleanHash = new string(hash.Where(c => Uri.IsHexDigit(c)).ToArray());

                    if (cleanHash.Length >= 64)
                    {
                        hash = cleanHash.Substring(0, 64);
                        // Compared without regard to case because GetChecksum produces uppercase
                        // hex while the published hash may be lowercase.
                        hashMatches = hash.Equals(checkSum, System.StringComparison.OrdinalIgnoreCase);
                    }
                    else
                    {
                        // Fewer than 64 hex digits cannot be a SHA-256 digest, so this counts as a
                        // failed verification and leads to the re-download branch.
                        downloadSuccess = false;
                    }
                }
                catch (Exception ex)
                {
                    Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(ex.Message);
                    }));
                    downloadSuccess = false;
                }

                bool bypassVerification = false;

                if ((downloadSuccess && hashMatches) || bypassVerification)
                {
                    WaitingMessage.Text = "Please close BravoLia to continue...";

                    // Polls on a pool thread so the window keeps repainting the countdown; it
                    // yields false after about 30 seconds if the process is still running.
                    bool bravoLiaClosed = await Task.Run(() => WaitForBravoLiaToClose());
                    if (!bravoLiaClosed)
                    {
                        Quit();
                        return;
                    }

                    WaitingDP.Visibility = Visibility.Hidden;
                    pbHolder.Visibility = Visibility.Visible;
                    // The connector is only looked for when its executable sits in the install
                    // folder.
                    if (File.Exists(Path.Combine(_installDir, "bravoliaconnector.exe")))
                    {
                        TerminateConnectorProcess();
                    }

                    // Returns as soon as the worker thread starts; that thread then restarts
                    // BravoLia and ends the application itself.
                    Unpack(_installDir, _archiveFullPath);
                }
                else
                {
                    try
                    {
                        // The stale or mismatched archive must go first; if it cannot be removed
                        // the update stops here with an explanation instead of downloading again.
                        File.Delete(_archiveFullPath!);
                    }
                    catch (Exception ex)
                    {
                        Dispatcher?.BeginInvoke(new Action(() =>
                        {
                            MessageBox.Show($"Couldn't delete the old update file. Make sure that BravoLia folder is writeable and that is it not in a system folder\r\n\r\n{ex.Message}");
                        }));
                        Quit();
                        return;
                    }

                    // Two attempts; a failed download, empty hash, short hash, mismatch or thrown
                    // exception each lead to a 750 ms pause and the next attempt.
                    int attempts = 0;
                    while (attempts < 2)
                    {
                        attempts++;

                        WaitingMessage.Text = "Downloading update...";
                        bool downloaded = await DownloadUpdate(ver, archSuffix);
                        if (downloaded)
                        {
                            WaitingMessage.Text = "Verifying update...";
                            hash = await GetHashFromWeb(ver, archSuffix);
                            if (!string.IsNullOrEmpty(hash))
                            {
                                try
                                {
                                    checkSum = GetChecksum(_archiveFullPath!);
                                    string cleanHash = new string(hash.Where(c => Uri.IsHexDigit(c)).ToArray());
                                    if (cleanHash.Length >= 64)
                                    {
                                        hash = cleanHash.Substring(0, 64);
                                        if (hash.Equals(checkSum, System.StringComparison.OrdinalIgnoreCase))
                                        {
                                            WaitingMessage.Text = "Waiting for BravoLia to close...";
                                            bool bravoLiaClosed = await Task.Run(() => WaitForBravoLiaToClose());
                                            if (!bravoLiaClosed)
                                            {
                                                Quit();
                                                return;
                                            }

                                            WaitingDP.Visibility = Visibility.Hidden;
                                            pbHolder.Visibility = Visibility.Visible;
                                            if (File.Exists(Path.Combine(_installDir, "bravoliaconnector.exe")))
                                            {
                                                TerminateConnectorProcess();
                                            }

                                            Unpack(_installDir, _archiveFullPath);
                                            return;
                                        }
                                    }
                                }
                                catch (Exception) { }
                            }
                        }

                        // Reached only when the attempt did not verify, since a match returns from
                        // inside the loop.
                        await Task.Delay(750);
                    }

                    // Both attempts are used up, so the user sees this message and the application
                    // exits with code 1.
                    Quit("Update verification failed after multiple attempts.");
                    return;
                }
            }
        }

        /// <summary>
        /// Runs op up to the given number of times, retrying only on IOException and
        /// UnauthorizedAccessException; the filters stop matching on the last attempt, so that
        /// exception propagates. With attempts 5 and delayMs 250 there are at most four 250 ms
        /// sleeps before the fifth failure is thrown. The sleeps block the calling thread.
        /// </summary>
        private static void RetryIo(Action op, int attempts, int delayMs)
        {
            int i = 0;
            while (true)
            {
                try { op(); break; }
                catch (IOException) when (i < attempts - 1) { Thread.Sleep(delayMs); i++; }
                catch (UnauthorizedAccessException) when (i < attempts - 1) { Thread.Sleep(delayMs); i++; }
            }
        }

        /// <summary>
        /// Polls once a second for processes named "BravoLia" and returns true as soon as none are
        /// found, at once if none run. The countdown text is computed before waitedMs grows: the
        /// first poll shows 30s, the thirtieth shows 1s, and then waitedMs reaches 30000 and it
        /// returns false. The text goes through Dispatcher.Invoke because this runs off the UI
        /// thread. The null start forces the first check.
        /// </summary>
        private async Task<bool> WaitForBravoLiaToClose()
        {
            Process[] proc = null!;
            int waitedMs = 0;

            while (proc == null || proc.Length > 0)
            {
                proc = Process.GetProcessesByName("BravoLia");
                if (proc.Length > 0)
                {
                    await Task.Delay(1000);

                    int remainingSec = Math.Max(0, (30000 - waitedMs) / 1000);
                    string text = $"Close BravoLia ☰→Exit to continue... (Canceling in {remainingSec}s)";
                    Dispatcher?.Invoke(() => WaitingMessage.Text = text);

                    waitedMs += 1000;
                    if (waitedMs >= 30000)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Polls every 250 ms for a process named "Taskmaster", asking the first one found to close
        /// its main window and then releasing that Process object; it gives up with false after 120
        /// polls, about 30 seconds.
        /// </summary>
        private async Task<bool> WaitForTaskmasterToClose()
        {
            Process[] proc = null;
            int waitedMs = 0;

            while (proc == null || proc.Length > 0)
            {
                proc = Process.GetProcessesByName("Taskmaster");
                if (proc.Length > 0)
                {
                    int remainingSec = Math.Max(0, (30000 - waitedMs) / 1000);
                    string text = $"Waiting for Taskmaster to close... (cancels update in {remainingSec}s)";
                    Dispatcher?.Invoke(() => WaitingMessage.Text = text);

                    try { proc[0]?.CloseMainWindow(); } catch { }
                    try { proc[0]?.Close(); } catch { }

                    await Task.Delay(250);
                    waitedMs += 250;

                    if (waitedMs >= 30000) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The archive's existence is checked on the calling thread so a missing file is reported
        /// through the outer catch. Extraction runs on a thread with IsBackground false so the
        /// process keeps running until extraction finishes.
        /// </summary>
        private void Unpack(string dir, string archiveFullPath)
        {
            try
            {

                if (!File.Exists(archiveFullPath))
                {
                    throw new FileNotFoundException("Update archive not found.", archiveFullPath);
                }

                // Run on a separate thread
                Thread t = new(() =>
                {
                    try
                    {
                        using (var fs = new FileStream(archiveFullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                        {
                            // File names listed here are left in place; with an empty array no
                            // file is skipped.
                            string[] noOverwrite = Array.Empty<string>();
                            // These names match this program's own assembly, which is in use while
                            // it runs, so they are written beside the originals with a "-new"
                            // suffix; LantaVio.exe is extracted as LantaVio.exe-new.
                            string[] specialHandling = { "LantaVio.dll", "LantaVio.exe" };

                            // The count includes directory entries, which also advance the
                            // progress.
                            int total = zip.Entries.Count;
                            int processed = 0;

                            foreach (ZipArchiveEntry entry in zip.Entries)
                            {
                                // Directory entries have empty Name
                                if (string.IsNullOrEmpty(entry.Name))
                                {
                                    // Zip paths use forward slashes, so they are converted before
                                    // being joined to the install folder.
                                    string dirPath = Path.Combine(dir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                                    if (!Directory.Exists(dirPath))
                                        Directory.CreateDirectory(dirPath);

                                    processed++;
                                    UpdateProgress(processed, total);
                                    continue;
                                }

                                // Skip files we don't want to overwrite
                                if (noOverwrite.Any(x => string.Equals(Path.GetFileName(entry.FullName), x, StringComparison.OrdinalIgnoreCase)))
                                {
                                    processed++;
                                    UpdateProgress(processed, total);
                                    continue;
                                }

                                // Map zip path to destination path, convert forward slashes
                                string rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar);

                                // Basic guard against zip-slip (entries escaping target dir)
                                if (rel.Contains(".." + Path.DirectorySeparatorChar))
                                {
                                    // Skip suspicious entries
                                    continue;
                                }

                                // Path.Combine joins the relative entry path to the install
                                // folder; the suffix check below uses only the file name part.
                                string destinationPath = Path.Combine(dir, rel);
                                if (specialHandling.Any(t => string.Equals(Path.GetFileName(destinationPath), t, StringComparison.OrdinalIgnoreCase)))
                                {
                                    destinationPath += "-new";
                                }

                                // Ensure parent directory exists
                                string parentDir = Path.GetDirectoryName(destinationPath)!;
                                // Entries in nested folders may arrive without a separate
                                // directory entry, so the parent folder is created on demand.
                                if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                                    Directory.CreateDirectory(parentDir);

                                // Extract (overwrite)
                                using (var s = entry.Open())
                                using (var outFs = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    // FileMode.Create above truncates any existing file, so the
                                    // old content is fully replaced.
                                    s.CopyTo(outFs);
                                }

                                // Clears the downloaded-file zone marker from each extracted file.
                                RemoveMarkOfWeb(destinationPath);

                                processed++;
                                UpdateProgress(processed, total);
                            }
                        }

                        try
                        {
                            // A failed delete is ignored; the files are already in place.
                            File.Delete(_archiveFullPath);
                        }
                        catch { }

                        // Exit code 0 marks a completed update; every other Quit call uses the
                        // default 1.
                        StartBravoLia();
                        Quit("", 0);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Overwrites any previous log with the message followed by the stack
                            // trace.
                            File.WriteAllText(Path.Combine(_installDir, "UpdateLog.txt"),
                                ex.Message + ex.StackTrace);
                            try
                            {
                                File.Delete(_archiveFullPath);
                            }
                            catch { }
                        }
                        catch { }

                        Dispatcher?.BeginInvoke(new Action(() =>
                        {
                            string msg = "Program failed to update and it may not run.\r\n\r\n";
                            // Both strings are forms of the Windows sharing-violation error,
                            // meaning another process held a file open while it was being
                            // replaced.
                            if (ex.Message.Contains("0x80070020") || ex.Message.Contains("ERROR_SHARING_VIOLATION"))
                            {
                                msg += "Another program is blocking access to BravoLia files. Make sure you don't " +
                                       "have OneDrive, DropBox or other cloud software trying to synchronize the BravoLia " +
                                       "folder. Security software scanning files when BravoLia is updating may also temporarily " +
                                       "block access and cause the updater to fail replacing old files.\r\n\r\n" +
                                       "Once the blocking program is closed, you can run LantaVio.exe directly from " +
                                       "program folder to retry the update.";
                            }
                            else
                            {
                                msg += "Try again or manually download the latest version from " +
                                       "downloads.example and extract it in this folder.\r\n\r\n" +
                                       "The complete error message is:\r\n" + ex.Message +
                                       "\r\nPlease send error (UpdateLog.txt) to support@downloads.example";
                            }
                            MessageBox.Show(msg);
                            // BravoLia is launched even after a failed update.
                            StartBravoLia();
                            Quit();
                        }));
                    }
                })
                { IsBackground = false };
                // The worker uses _archiveFullPath and _installDir directly rather than the
                // parameters when deleting and logging.
                t.Start();
            }
            catch (Exception ex)
            {
                // Catches the missing-archive case and any failure to create or start the thread.
                Dispatcher?.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(ex.Message);
                }));
                Quit();
            }
        }

        private void UpdateProgress(int processed, int total)
        {
            // For example, 3 of 12 entries gives 25.0; an empty archive gives 0 instead of
            // dividing by zero.
            double percent = total == 0 ? 0 : (processed * 100.0) / total;
            // Marshal to UI thread
            Dispatcher?.BeginInvoke(new Action(() =>
            {
                // Posted at Background priority so progress updates do not hold back input and
                // rendering on the UI thread.
                pb.Value = percent;
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void StartBravoLia()
        {
            // The flag is set before the launch attempt, so a failed launch is also not retried.
            if (bravoLiaStarted)
            {
                return;
            }

            bravoLiaStarted = true;
            try
            {
                // When the executable is missing nothing is started and no message is shown.
                string exePath = Path.Combine(_installDir, "bravolia.exe");
                if (File.Exists(exePath))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(exePath)
                    {
                        UseShellExecute = true
                    };
                    // Start BravoLia without waiting for it to exit.
                    Process.Start(startInfo);
                }
            }
            catch (Exception ex)
            {
                Dispatcher?.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show("Couldn't automatically start BravoLia.\r\n" + ex.Message + "\r\nRun it manually.");
                }));
            }
        }

        /// <summary>
        /// Deletes the "Zone.Identifier" alternate data stream, which Windows uses to mark files as
        /// downloaded. A missing stream, missing path, I/O or permission error is ignored, so
        /// calling this on an unmarked file does nothing.
        /// </summary>
        private static void RemoveMarkOfWeb(string filePath)
        {
            try
            {
                File.Delete(filePath + ":Zone.Identifier");
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException) 
            { 
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Streams the response body into update-temp.zip and only then replaces update.zip by
        /// delete and move, so update.zip never holds a partial body. Any failure, including a
        /// non-success status raised by EnsureSuccessStatusCode, shows the message through a
        /// blocking Invoke and returns false.
        /// </summary>
        private async Task<bool> DownloadUpdate(string ver, string archSuffix)
        {
            // For version 1.2.3 on x64 this is BravoLia1.2.3.zip.
            string fileName = $"BravoLia{ver}{archSuffix}.zip";
            string url = $"https://downloads.example/{fileName}";

            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    // This timeout covers the request up to the response headers; the body is then
                    // streamed to disk, however long that takes.
                    httpClient.Timeout = TimeSpan.FromSeconds(30);

                    // Stream to a temporary file first
                    using (HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();

                        string updateTempFile = Path.Combine(_installDir, "update-temp.zip");

                        if (File.Exists(updateTempFile))
                        {
                            // A leftover temp file from an earlier run is removed, retrying
                            // briefly in case another process still holds it.
                            RetryIo(() => File.Delete(updateTempFile), attempts: 5, delayMs: 250);
                        }
                        using (FileStream fs = new FileStream(updateTempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await response.Content.CopyToAsync(fs);
                        }

                        string updateFile = Path.Combine(_installDir, "update.zip");

                        if (File.Exists(updateFile))
                        {
                            RetryIo(() => File.Delete(updateFile), attempts: 5, delayMs: 250);
                        }

                        // The move is retried in the same way because the new file may be briefly
                        // locked.
                        RetryIo(() => File.Move(updateTempFile, updateFile), attempts: 5, delayMs: 250);
                        RemoveMarkOfWeb(updateFile);

                    }
                }
            }
            catch (Exception ex)
            {
                Dispatcher?.Invoke(new Action(() =>
                {
                    MessageBox.Show(ex.Message);
                }));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fetches the hash file for the same version and suffix and returns its text with trailing
        /// CR and LF removed. Being static, it reports errors through the application's dispatcher;
        /// after ConfigureAwait(false) the code may not be on the UI thread, so the message box is
        /// posted with BeginInvoke.
        /// </summary>
        internal static async Task<string> GetHashFromWeb(string ver, string archSuffix)
        {
            try
            {
                string fileName = $"BravoLia{ver}{archSuffix}.sha256";
                var url = new Uri("https://downloads.example/" + fileName);

                string sha256;
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(15);
                    sha256 = await httpClient
                        .GetStringAsync(url)
                        .ConfigureAwait(false);
                }

                // Clean up any trailing newlines
                return sha256.TrimEnd('\r', '\n');
            }
            catch (Exception ex)
            {
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(ex.Message);
                }));
            }

            return string.Empty;
        }

        /// <summary>
        /// Forces https, downloads the version text and round-trips it through Version, so "1.02.3"
        /// becomes "1.2.3". Text that does not parse as a version returns empty without any
        /// message; network errors show a message and also return empty.
        /// </summary>
        internal static async Task<string> GetLatestVersionNumber(string versionFile)
        {
            try
            {
                versionFile = versionFile.Replace("http://", "https://");
                var url = new Uri(versionFile);

                string version;
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(15);
                    version = await httpClient
                        .GetStringAsync(url)
                        .ConfigureAwait(false);
                }


                if (!Version.TryParse(version, out var v))
                    return string.Empty;

                return v.ToString();
            }
            catch (Exception ex)
            {
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(ex.Message);
                }));
            }
            return string.Empty;
        }

        /// <summary>
        /// Cancelling exits with the default failure code 1.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Quit();
        }

        /// <summary>
        /// Matches process names without regard to case. Each one is asked to close its main window
        /// and is killed only when that request cannot be sent, then given up to 2 seconds to exit.
        /// Errors for a single process are ignored; false comes back only when listing processes
        /// fails.
        /// </summary>
        private bool TerminateConnectorProcess()
        {
            try
            {
                foreach (var pr in Process.GetProcesses()
                             .Where(pr => pr.ProcessName.ToLower() == "bravoliaconnector"))
                {
                    try
                    {
                        if (!pr.CloseMainWindow())
                        {
                            pr.Kill();
                        }

                        pr.WaitForExit(2000);
                    }
                    catch { }
                }
                return true;
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>
        /// Returns the digest as 64 uppercase hex characters with no separators: bytes 0xAB, 0x01
        /// become "AB-01" and then "AB01".
        /// </summary>
        public static string GetChecksum(string filename)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                using (FileStream fileStream = File.OpenRead(filename))
                {
                    byte[] hashBytes = sha256.ComputeHash(fileStream);
                    return BitConverter.ToString(hashBytes).Replace("-", "");
                }
            }
        }

        /// <summary>
        /// Posts to the dispatcher so worker threads can call it. It shows the optional message,
        /// closes the window and shuts down with the given code; each step's exceptions are
        /// swallowed so the shutdown is still attempted.
        /// </summary>
        private void Quit(string userMsg = "", int exitCode = 1)
        {
            Dispatcher?.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(userMsg))
                    {
                        MessageBox.Show(userMsg);
                    }
                }
                catch { }

                try { Close(); } catch { }

                try { Application.Current.Shutdown(exitCode); } catch { }
            }));
        }
    }
}
