/*
 * Checks an installed application against a server-side hash list, downloads the files that are
 * missing or differ, and then starts the application. The constructor reads a restart counter from
 * the command line and calls Main, which fetches the list, parses and filters it with
 * ParseHashFile and IsInsideInstallFolder, compares local MD5 hashes and hands stale files to
 * getUpdate. getUpdate downloads each through DownloadFile and its timeout watchdog, verifies it,
 * and on failure relaunches the updater through RestartUpdater, which caps the number of
 * relaunches. All methods are static and reach the window's controls through the static window
 * field and its Dispatcher; StartApp launches the application at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Updater.Properties;

namespace Updater
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Folder name appended to the install root and also used as the window title.
        /// </summary>
        public static string appName;
        private static string exeName;
        /// <summary>
        /// Hash list address; IsInternetAvailable also fetches it as its connectivity probe.
        /// </summary>
        private static string hashURL;
        /// <summary>
        /// Install folder, set in the constructor before Main runs; the root for every local path
        /// and for the containment check.
        /// </summary>
        private static string path;
        /// <summary>
        /// Static handle to the single window so the static methods can reach its controls through
        /// its Dispatcher.
        /// </summary>
        private static MainWindow window = null!;
        /// <summary>
        /// Relaunches so far: read from --restart-attempt at startup and incremented by
        /// RestartUpdater before it passes the new value to the next process.
        /// </summary>
        private static int restartAttempts = 0;
        private static readonly int maxRestartAttempts = 3;
        /// <summary>
        /// Shared client used only for the hash list download in Main; the connectivity probe and
        /// each download attempt create their own clients.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Seconds without a received chunk before DownloadFileWithTimeout cancels an attempt; the
        /// countdown text appears after 3 of them.
        /// </summary>
        private static readonly int downloadTimeoutSeconds = 7;
        /// <summary>
        /// Total attempts per file, the first one included, not extra retries.
        /// </summary>
        private static readonly int maxDownloadRetries = 5;

        public MainWindow()
        {
            // The window stays hidden during the check; getUpdate is the only method here that
            // calls Show, so it appears only when files must be downloaded.
            Hide();

            window = this;

            appName = "ElneLia";
            exeName = "flutter_app_my_gym.exe";
            hashURL = "https://update.elnelia.example/hash.txt";
            path = @"C:\Program Files";
            
            path = System.IO.Path.Combine(path, appName);
            Title = appName;

            // Check if this is a restart attempt from command line
            string[] args = Environment.GetCommandLineArgs();
            // Looks for --restart-attempt followed by a number, so "--restart-attempt 2" sets
            // restartAttempts to 2; a non-numeric value leaves it at 0, and only the first
            // occurrence is read.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--restart-attempt" && i + 1 < args.Length)
                {
                    if (int.TryParse(args[i + 1], out int attempts))
                    {
                        restartAttempts = attempts;
                    }
                    break;
                }
            }

            // Main is not awaited: it runs until its first pending await and then continues on its
            // own, so InitializeComponent and the drag handler are set up while the connectivity
            // check is still in progress.
            Main();
            InitializeComponent();
            MouseLeftButtonDown += DragAnywhere;
        }

        /// <summary>
        /// Treats the server as reachable only if the hash list URL answers with a success status
        /// within 5 seconds; any exception, a timeout included, counts as offline.
        /// </summary>
        private static async Task<bool> IsInternetAvailable()
        {
            try
            {
                using (HttpClient testClient = new HttpClient())
                {
                    testClient.Timeout = TimeSpan.FromSeconds(5);
                    HttpResponseMessage response = await testClient.GetAsync(hashURL);
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

  
        
    /// <summary>
    /// Each non-empty line is "&lt;relative path&gt; &lt;hash&gt;", split at the first space only:
    /// "bin/app.dll ABC123" yields Path bin/app.dll and Hash abc123. A path therefore cannot
    /// contain a space, since the rest would become part of the hash. Lines with no space or an
    /// empty side are skipped, as are paths that resolve outside the install folder; null or blank
    /// input gives an empty list.
    /// </summary>
    private static List<AppFileInfo> ParseHashFile(string? hashFileContent)
    {
        var result = new List<AppFileInfo>();
        
        if (string.IsNullOrWhiteSpace(hashFileContent))
            return result;
        
        var lines = hashFileContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        
        foreach (var line in lines)
        {
            var parts = line.Split(new[] { ' ' }, 2);
            if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[0]) && !string.IsNullOrWhiteSpace(parts[1]))
            {
                // Use the relative path directly from hash.txt
                var relativePath = parts[0].Trim();
                if (!IsInsideInstallFolder(relativePath))
                    continue;
                
                result.Add(new AppFileInfo
                {
                    Path = relativePath,
                    Hash = parts[1].Trim().ToLowerInvariant()
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Rejects absolute paths, then resolves the path against the install folder and requires the
    /// result to start with that folder plus a separator. With base C:\X\App, "..\y.dll" resolves
    /// to C:\X\y.dll and is rejected; the trailing separator also stops C:\X\App2\z.dll from
    /// matching. Case is ignored, and any path GetFullPath cannot handle is rejected.
    /// </summary>
    private static bool IsInsideInstallFolder(string relativePath)
    {
        try
        {
            if (System.IO.Path.IsPathRooted(relativePath))
                return false;

            string basePath = System.IO.Path.GetFullPath(path);
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, relativePath));
            string separator = System.IO.Path.DirectorySeparatorChar.ToString();
            string basePrefix = basePath.EndsWith(separator) ? basePath : basePath + separator;
            return fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    
        /// <summary>
        /// Returns the file's MD5 as 32 lowercase hex digits without dashes, the same form
        /// ParseHashFile stores. A missing or unreadable file yields an empty string, which never
        /// equals a parsed hash, so callers treat it as a mismatch.
        /// </summary>
        private static string CalculateMD5Hash(string filePath)
        {
            if (!System.IO.File.Exists(filePath))
                return string.Empty;
            
            try
            {
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    byte[] hash = md5.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Retries DownloadFileWithTimeout only while it reports Failed, up to maxDownloadRetries
        /// attempts in total with a 1 second pause between them; Success and FileNotFound return at
        /// once. After the first failure the label reads "(pokus 2/5...)"; a fifth failure returns
        /// Failed without waiting.
        /// </summary>
        private static async Task<DownloadResult> DownloadFile(string relativeFilePath, string localFilePath)
        {
            string fileName = System.IO.Path.GetFileName(relativeFilePath);
            
            int retryCount = 0;
            while (retryCount < maxDownloadRetries)
            {
                var result = await DownloadFileWithTimeout(relativeFilePath, localFilePath, fileName, retryCount);
                
                if (result != DownloadResult.Failed)
                {
                    return result; // Success or FileNotFound - return immediately
                }
                
                // Only retry on timeout/network errors
                retryCount++;
                if (retryCount < maxDownloadRetries)
                {
                    // Update UI to show retry
                    await window.Dispatcher.InvokeAsync(() => 
                        window.currentFileText.Text = $"{fileName} (pokus {retryCount + 1}/{maxDownloadRetries}...)");
                    await Task.Delay(1000); // Wait 1s between retries
                }
            }
            
            return DownloadResult.Failed; // All retries exhausted
        }

        /// <summary>
        /// Performs one attempt. A background watchdog and the copy loop share lastProgressTime and
        /// downloadComplete: each written chunk resets the idle clock, and the watchdog cancels cts
        /// once no chunk has arrived for downloadTimeoutSeconds. Cancellations and other errors map
        /// to Failed, except an HTTP error whose message mentions 404 or Not Found, which maps to
        /// FileNotFound and is not retried.
        /// </summary>
        private static async Task<DownloadResult> DownloadFileWithTimeout(string relativeFilePath, string localFilePath, string fileName, int retryCount)
        {
            var cts = new CancellationTokenSource();
            DateTime lastProgressTime = DateTime.Now;
            bool downloadComplete = false;
            
            try
            {
                // Backslashes in the relative path become slashes so Windows-style entries form a
                // valid URL path.
                string serverFileURL = $"https://update.elnelia.example/app/{relativeFilePath.Replace("\\", "/")}";
                
                string? localDirectory = System.IO.Path.GetDirectoryName(localFilePath);
                // Creates missing subfolders so the FileStream below can create the file.
                if (!string.IsNullOrEmpty(localDirectory) && !System.IO.Directory.Exists(localDirectory))
                {
                    System.IO.Directory.CreateDirectory(localDirectory);
                }
                
                // Start countdown task
                _ = Task.Run(async () =>
                {
                    while (!downloadComplete && !cts.Token.IsCancellationRequested)
                    {
                        await Task.Delay(1000);
                        
                        // Checked again after the delay so a download that just finished is
                        // neither cancelled nor relabelled.
                        if (downloadComplete) break;
                        
                        var elapsed = (int)(DateTime.Now - lastProgressTime).TotalSeconds;
                        
                        // Timeout reached - cancel immediately
                        if (elapsed >= downloadTimeoutSeconds)
                        {
                            cts.Cancel();
                            break;
                        }
                        
                        // Update countdown after 3 seconds of no progress
                        if (elapsed >= 3)
                        {
                            var remainingSeconds = downloadTimeoutSeconds - elapsed;
                            await window.Dispatcher.InvokeAsync(() => 
                                window.currentFileText.Text = $"{fileName} ({remainingSeconds}s)");
                        }
                    }
                });
                
                using (HttpClient downloadClient = new HttpClient())
                {
                    // The five-minute client limit is a backstop; idle stalls are cut off sooner
                    // by the watchdog.
                    downloadClient.Timeout = TimeSpan.FromMinutes(5);
                    
                    // This request reads only headers, to check the status and take
                    // Content-Length; a missing length leaves totalBytes at 0, which keeps the
                    // progress bar at 0.
                    using (HttpResponseMessage headResponse = await downloadClient.GetAsync(serverFileURL, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                    {
                        headResponse.EnsureSuccessStatusCode();
                        long totalBytes = headResponse.Content.Headers.ContentLength ?? 0;
                        
                        string displayName = retryCount > 0 ? $"{fileName} (pokus {retryCount + 1}/{maxDownloadRetries})" : fileName;
                        
                        await window.Dispatcher.InvokeAsync(() =>
                        {
                            window.currentFileText.Text = displayName;
                            window.currentFileProgress.Value = 0;
                        });
                        
                        // Restarts the idle clock so the time spent on the first request does not
                        // count against the body download.
                        lastProgressTime = DateTime.Now;

                        // The body comes from a second request, also read as a stream, so the file
                        // is written chunk by chunk rather than buffered whole.
                        using (HttpResponseMessage response = await downloadClient.GetAsync(serverFileURL, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                        {
                            response.EnsureSuccessStatusCode();
                            
                            // FileMode.Create truncates any existing file, so a retry or an
                            // outdated local copy is written from the start.
                            using (var contentStream = await response.Content.ReadAsStreamAsync())
                            using (var fileStream = new System.IO.FileStream(localFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 8192, true))
                            {
                                byte[] buffer = new byte[8192];
                                int bytesRead;
                                long totalBytesRead = 0;

                                // Progress example: with Content-Length 100000 and 25000 bytes
                                // written, the bar shows 25. Each chunk also resets the label to
                                // the plain file name, replacing any countdown text.
                                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cts.Token)) != 0)
                                {
                                    cts.Token.ThrowIfCancellationRequested();
                                    
                                    await fileStream.WriteAsync(buffer, 0, bytesRead, cts.Token);
                                    totalBytesRead += bytesRead;
                                    lastProgressTime = DateTime.Now;
                                    
                                    double fileProgressPercentage = totalBytes > 0 ? ((double)totalBytesRead / totalBytes) * 100.0 : 0;
                                    
                                    await window.Dispatcher.InvokeAsync(() =>
                                    {
                                        window.currentFileText.Text = fileName;
                                        window.currentFileProgress.Value = fileProgressPercentage;
                                    });
                                }
                            }
                        }
                    }
                }

                // Stops the watchdog loop at its next check.
                downloadComplete = true;
                return DownloadResult.Success;
            }
            catch (OperationCanceledException)
            {
                // Covers both watchdog cancellation and the HttpClient timeout, whose
                // TaskCanceledException derives from OperationCanceledException.
                downloadComplete = true;
                return DownloadResult.Failed; // Tries again
            }
            catch (HttpRequestException ex)
            {
                // Signal countdown to stop
                downloadComplete = true;
                
                // A 404 is recognised from the exception text; FileNotFound tells getUpdate to
                // leave the local file as it is.
                if (ex.Message.Contains("404") || ex.Message.Contains("Not Found"))
                {
                    return DownloadResult.FileNotFound;
                }
                return DownloadResult.Failed;
            }
            catch (Exception)
            {
                // Signal countdown to stop
                downloadComplete = true;
                return DownloadResult.Failed;
            }
        }

        /// <summary>
        /// Fallback when the server cannot be used: starts the installed executable through
        /// StartApp if it exists, otherwise reports the failed connection and exits.
        /// </summary>
        private static void LaunchLocalVersion(string exePath)
        {
            if (System.IO.File.Exists(exePath))
            {
                StartApp();
            }
            else
            {
                MessageBox.Show("Připojení k serveru se nezdařilo.", "Chyba", 
                               MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Counts this failure and relaunches the updater with the new count, which the next
        /// process reads in its constructor. With maxRestartAttempts 3, a fresh run that fails
        /// passes 1, and the run started with 3 that fails reaches 4 and gives up, so at most three
        /// relaunches happen.
        /// </summary>
        private static void RestartUpdater(string errorMessage = "Chyba při aktualizaci souborů")
        {
            restartAttempts++;
            
            if (restartAttempts > maxRestartAttempts)
            {
                MessageBox.Show(errorMessage + ".\nPřekročen maximální počet pokusů o restart.\nZkuste spustit aplikaci znovu ručně.", 
                               "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
                return;
            }

            try
            {
                // Relaunches its own executable, wherever it was started from.
                string updaterPath = Process.GetCurrentProcess().MainModule!.FileName;
                Process.Start(new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = $"--restart-attempt {restartAttempts}",
                    UseShellExecute = true,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(updaterPath)
                });
                Thread.Sleep(1000);
                Application.Current.Shutdown();
            }
            catch (Exception)
            {
                MessageBox.Show(errorMessage + ".\nNepodařilo se restartovat aktualizátor.\nZkuste spustit aplikaci znovu ručně.", 
                               "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

                /// <summary>
                /// Decides between launching, updating and falling back. Offline means starting the
                /// local copy after a warning; an empty hash list, or one with no usable entries,
                /// shuts down without launching anything. Otherwise each listed file is queued if
                /// missing locally or, for non-HTML files, if its MD5 differs; HTML files are
                /// checked only for existence. Network exceptions fall back to the local copy, and
                /// any other exception just shuts down.
                /// </summary>
                private static async Task Main()
        {
            bool internetAvailable = await IsInternetAvailable();

            if (!internetAvailable)
            {
                string exePath = System.IO.Path.Combine(path, exeName);
                MessageBox.Show("Nepodařilo se připojit k serveru.\nSpustí se poslední dostupná verze aplikace.", 
                               "Chyba", MessageBoxButton.OK, MessageBoxImage.Warning);
                LaunchLocalVersion(exePath);
                return;
            }

            if (window != null)
            {
                await window.Dispatcher.InvokeAsync(() =>
                {
                    if (restartAttempts > 0)
                    {
                        window.statusText.Text = $"Restart #{restartAttempts} - Kontrola aktualizací...";
                        window.overallText.Text = "Opakovaný pokus o aktualizaci";
                    }
                    else
                    {
                        window.statusText.Text = "Kontrola aktualizací...";
                        window.overallText.Text = "Připojeno k serveru";
                    }
                });
            }

            try
            {
                // Fetched again with the shared client; the probe's response was only checked for
                // a success status.
                string hashFileContent = await client.GetStringAsync(hashURL);
                
                if (string.IsNullOrWhiteSpace(hashFileContent))
                {
                    Application.Current.Shutdown();
                    return;
                }

                List<AppFileInfo> serverFiles = ParseHashFile(hashFileContent);
                if (serverFiles.Count == 0)
                {
                    Application.Current.Shutdown();
                    return;
                }

                if (window != null)
                {
                    await window.Dispatcher.InvokeAsync(() =>
                    {
                        window.statusText.Text = "Kontrola souborů...";
                        window.overallText.Text = $"Ověřování {serverFiles.Count} souborů";
                    });
                }

                List<AppFileInfo> filesToUpdate = new List<AppFileInfo>();
                bool noUpdatesNeeded = true;

                foreach (AppFileInfo fileInfo in serverFiles)
                {
                    // Paths from ParseHashFile already passed IsInsideInstallFolder, so this stays
                    // within the install folder.
                    string localFilePath = System.IO.Path.Combine(path, fileInfo.Path);
                    string fileExtension = System.IO.Path.GetExtension(fileInfo.Path).ToLowerInvariant();
                    bool isHtmlFile = fileExtension == ".html" || fileExtension == ".htm";

                    if (!System.IO.File.Exists(localFilePath))
                    {
                        filesToUpdate.Add(fileInfo);
                        noUpdatesNeeded = false;
                        continue;
                    }
                    
                    if (!isHtmlFile)
                    {
                        string localFileHash = CalculateMD5Hash(localFilePath);
                        if (localFileHash != fileInfo.Hash)
                        {
                            filesToUpdate.Add(fileInfo);
                            noUpdatesNeeded = false;
                        }
                    }
                }
                
                if (noUpdatesNeeded)
                {
                    if (window != null)
                    {
                        await window.Dispatcher.InvokeAsync(() =>
                        {
                            window.statusText.Text = "Vše je aktuální, spouští se aplikace...";
                            window.overallText.Text = "Připraveno";
                            window.currentFileText.Text = "Žádné aktualizace";
                            window.overallProgress.Value = 100;
                            window.currentFileProgress.Value = 100;
                        });
                        // Keeps the ready status on screen for a second before StartApp.
                        await Task.Delay(1000);
                    }
                    
                    StartApp();
                }
                else
                {
                    if (window != null)
                    {
                        await window.Dispatcher.InvokeAsync(() =>
                        {
                            window.statusText.Text = $"Potřeba aktualizovat {filesToUpdate.Count} souborů...";
                        });
                    }
                    // getUpdate owns the outcome from here: it launches the application,
                    // relaunches the updater or shuts down.
                    await getUpdate(filesToUpdate);
                }
            }
            catch (Exception ex)
            {
                // TaskCanceledException here is the shared client's timeout on the hash list
                // request.
                if (ex is HttpRequestException || ex is TaskCanceledException || ex is System.Net.WebException)
                {
                    string exePath = System.IO.Path.Combine(path, exeName);
                    MessageBox.Show("Problém so sieťovým pripojením.\nSpustí sa posledná dostupná verzia aplikácie.", 
                                   "Upozornenie", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LaunchLocalVersion(exePath);
                }
                else
                {
                    Application.Current.Shutdown();
                }
            }
        }


        /// <summary>
        /// Downloads the queued files one at a time and verifies each non-HTML file against its
        /// expected hash. A Failed download or a hash mismatch hands over to RestartUpdater, which
        /// starts a fresh check with a higher counter; a file missing on the server leaves the
        /// local state as it is and still counts as done. The application is started only when the
        /// loop finishes.
        /// </summary>
        private static async Task getUpdate(List<AppFileInfo> filesToUpdate)
        {
            window.Show();
            
            if (restartAttempts > 0)
            {
                // On a relaunched run, waits two seconds before touching any files.
                await Task.Delay(2000);
            }

            try
            {
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                
                int totalFiles = filesToUpdate.Count;
                int currentFile = 0;

                await window.Dispatcher.InvokeAsync(() =>
                {
                    window.overallProgress.Value = 0;
                    window.overallText.Text = $"Celkový průběh (0/{totalFiles})";
                    window.statusText.Text = "Příprava aktualizace...";
                });

                foreach (AppFileInfo fileInfo in filesToUpdate)
                {
                    string localFilePath = System.IO.Path.Combine(path, fileInfo.Path);
                    
                    // Overall progress reflects files finished before this one: with 4 files, the
                    // third starts at 2/4, which is 50%.
                    double overallProgressPercentage = ((double)currentFile / totalFiles) * 100.0;
                    await window.Dispatcher.InvokeAsync(() =>
                    {
                        window.overallProgress.Value = overallProgressPercentage;
                        // The lambda reads currentFile during the awaited call, before the
                        // increment below, so the label matches the percentage.
                        window.overallText.Text = $"Celkový průběh ({currentFile}/{totalFiles})";
                        window.statusText.Text = $"Stahuje se {System.IO.Path.GetFileName(fileInfo.Path)}...";
                    });

                    var downloadResult = await DownloadFile(fileInfo.Path, localFilePath);
                    
                    if (downloadResult == DownloadResult.Failed)
                    {
                        await window.Dispatcher.InvokeAsync(() => window.statusText.Text = "Chyba při stahování! Restartuje se...");
                        await Task.Delay(1500);
                        RestartUpdater("Chyba při stahování souborů");
                        return;
                    }
                    else if (downloadResult == DownloadResult.FileNotFound)
                    {
                        await window.Dispatcher.InvokeAsync(() => window.statusText.Text = $"Soubor není na serveru - ponechává se stávající...");
                    }
                    else
                    {
                        // HTML files are accepted without a hash check, matching the
                        // existence-only check in Main.
                        string fileExtension = System.IO.Path.GetExtension(fileInfo.Path).ToLowerInvariant();
                        bool isHtmlFile = fileExtension == ".html" || fileExtension == ".htm";

                        if (!isHtmlFile)
                        {
                            await window.Dispatcher.InvokeAsync(() => window.statusText.Text = "Ověřování souboru...");
                            
                            string downloadedFileHash = CalculateMD5Hash(localFilePath);
                            if (downloadedFileHash != fileInfo.Hash)
                            {
                                await window.Dispatcher.InvokeAsync(() => window.statusText.Text = "Chyba ověřování! Restartuje se...");
                                await Task.Delay(1500);
                                RestartUpdater("Chyba při ověřování souborů");
                                return;
                            }
                        }
                    }

                    // Reached after Success or FileNotFound; failures return before this point.
                    currentFile++;
                    await window.Dispatcher.InvokeAsync(() => window.currentFileProgress.Value = 100);
                }

                // All files updated successfully
                await window.Dispatcher.InvokeAsync(() =>
                {
                    window.overallProgress.Value = 100;
                    window.overallText.Text = $"Dokončeno ({totalFiles}/{totalFiles})";
                    window.currentFileText.Text = "Hotovo!";
                    window.statusText.Text = "Spouští se aplikace...";
                });
                
                await Task.Delay(1500);
                StartApp();
            }
            catch (Exception ex)
            {
                // File access errors, disk errors, permissions issues
                if (ex is IOException || ex is UnauthorizedAccessException || 
                    ex is System.IO.DirectoryNotFoundException || ex.Message.Contains("file") ||
                    ex.Message.Contains("access") || ex.Message.Contains("directory"))
                {
                    // Errors classed as file problems, by type or by the words file, access or
                    // directory in the message, lead to a relaunch; all others end the updater
                    // without starting the application.
                    await window.Dispatcher.InvokeAsync(() => window.statusText.Text = "Chyba souborů! Restartuje se...");
                    await Task.Delay(1500);
                    RestartUpdater("Chyba při práci se soubory");
                }
                else
                {
                    await window.Dispatcher.InvokeAsync(() => window.statusText.Text = "Nastala neočekávaná chyba!");
                    Application.Current.Shutdown();
                }
            }
        }


        /// <summary>
        /// Finds running instances by process name, which is the executable name without its
        /// extension.
        /// </summary>
        private static Process[] GetRunningAppProcesses()
        {
            string processName = System.IO.Path.GetFileNameWithoutExtension(exeName);
            return Process.GetProcessesByName(processName);
        }

        /// <summary>
        /// Blocks until the modal dialog closes; its DialogResult is not used, only UserChoice is
        /// returned.
        /// </summary>
        private static AppRunningChoice ShowAppRunningDialog()
        {
            var dialog = new AppRunningDialog();
            dialog.ShowDialog();
            return dialog.UserChoice;
        }

        /// <summary>
        /// Kills each instance and waits up to 5 seconds for it to exit; any error is ignored so
        /// the remaining instances are still handled.
        /// </summary>
        private static void KillRunningAppProcesses()
        {
            var processes = GetRunningAppProcesses();
            foreach (var process in processes)
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// If the application is already running, the dialog decides: CloseAndRestart kills the
        /// instances and waits a second, RunAnother starts an extra instance, and Cancel exits
        /// without launching. In every other case this requests application shutdown and then
        /// starts the executable from the install folder.
        /// </summary>
        private static void StartApp()
        {
            var runningProcesses = GetRunningAppProcesses();
            if (runningProcesses.Length > 0)
            {
                var choice = ShowAppRunningDialog();
                
                switch (choice)
                {
                    case AppRunningChoice.CloseAndRestart:
                        KillRunningAppProcesses();
                        Thread.Sleep(1000);
                        break;
                    case AppRunningChoice.Cancel:
                        Application.Current.Shutdown();
                        return;
                }
            }
            
            Application.Current.Shutdown();
            Process.Start(path + "\\" + exeName);
        }

        /// <summary>
        /// Lets a left-button press anywhere on the window move it; DragMove needs the left button
        /// held, which this event ensures.
        /// </summary>
        private void DragAnywhere(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }
    }
}
