/*
 * Holds small state objects that capture arguments together with a path back to the main window,
 * and whose one method replays a window call with those values later. Thumbnail work shares the
 * static _lavoriFoto counter: foreground requests raise it while they run, and the background
 * prewarm loop waits until it drops to zero before each file. Other classes do longer work for the
 * window. They print one bitmap fitted or sized to a page, download, verify and launch an update,
 * post progress messages to the web view, and run a license heartbeat with growing delays after
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CrashReporting;
using Strings = AppResources.Strings;

namespace Fototessere
{
    public partial class MainWindow : Window
    {
        private sealed partial class DataHandler
        {
            /// <summary>
            /// Reads two string properties from the root of the captured json and passes both to
            /// InvioCodiceLicenza, awaiting it. A missing property or a JSON null falls back to
            /// Strings.h(). A parse error, a non-string value (GetString throws
            /// InvalidOperationException) or a failure inside InvioCodiceLicenza ends silently in
            /// the empty catch. The caller gets no task and never sees the outcome.
            /// </summary>
            internal async void ParseJsonAsync()
            {
                try
                {
                    // The using block disposes the pooled JsonDocument buffers, so no JsonElement
                    // may be kept past this block.
                    using (JsonDocument document = JsonDocument.Parse(json))
                    {
                        JsonElement root = document.RootElement;
                        string firstValue;
                        if (!root.TryGetProperty(Strings.dn(), out JsonElement firstElement))
                        {
                            firstValue = Strings.h();
                        }
                        else
                        {
                            firstValue = firstElement.GetString() ?? Strings.h();
                        }

                        string secondValue;
                        if (!root.TryGetProperty(Strings.Ev(), out JsonElement secondElement))
                        {
                            secondValue = Strings.h();
                        }
                        else
                        {
                            secondValue = secondElement.GetString() ?? Strings.h();
                        }

                        // Both values are taken out as plain strings before this await, so they do
                        // not depend on the document.
                        await Host.Host.Owner.InvioCodiceLicenza(firstValue, secondValue);
                    }
                }
                catch
                {
                }
            }
        }

        private sealed partial class DataHandler
        {
            public string json;

            /// <summary>
            /// Must be set before ParseJsonAsync runs; a null Host throws inside the try and is
            /// swallowed like a parse error.
            /// </summary>
            public ServiceCallbackHost Host;
        }

        private sealed class ServiceCallbackHost
        {
            public MainWindow Owner;

            /// <summary>
            /// Returns the instance itself, so owner.Host.Owner in the classes below reaches the
            /// same window as owner.Owner.
            /// </summary>
            public ServiceCallbackHost Host => this;
        }

        /// <summary>
        /// Each class from here to SpecFilterClosure stores its arguments plus a
        /// ServiceCallbackHost. Its single parameterless method calls one window method with the
        /// stored values, so the window call can run later on another path.
        /// </summary>
        private sealed class JsonApplyClosure
        {
            public string json;

            public ServiceCallbackHost owner;

            internal void Apply()
            {
                owner.Host.Owner.SalvaImpostazioniPagina(json);
            }
        }

        private sealed class SlotUriClosure
        {
            public int slot;

            public string uri;

            public ServiceCallbackHost owner;

            /// <summary>
            /// Passes the stored slot index and uri, in that order, to SalvaModifica.
            /// </summary>
            internal void Assign()
            {
                owner.Host.Owner.SalvaModifica(slot, uri);
            }
        }

        private sealed class NameHandler
        {
            public string nome;

            public ServiceCallbackHost owner;

            internal void Select()
            {
                owner.Host.Owner.MostraFile(nome);
            }
        }

        private sealed class JsonLoadClosure
        {
            public string json;

            public ServiceCallbackHost owner;

            internal void Load()
            {
                owner.Host.Owner.PrintImageFromMessage(json);
            }
        }

        private sealed class JsonReloadClosure
        {
            public string json;

            public ServiceCallbackHost owner;

            /// <summary>
            /// Runs PrintImageFromMessage to completion first, then starts RefreshAsync; the
            /// refresh is not awaited here.
            /// </summary>
            internal void Reload()
            {
                owner.Host.Owner.PrintImageFromMessage(json);
                owner.Host.Owner.RefreshAsync();
            }
        }

        private sealed class NameRemoveClosure
        {
            public string nome;

            public ServiceCallbackHost owner;

            internal void Remove()
            {
                owner.Host.Owner.Rigenera_scatto(nome);
            }
        }

        private sealed class JsonInsertClosure
        {
            public string json;

            public ServiceCallbackHost owner;

            /// <summary>
            /// Despite the class name, the stored json goes to DeleteSelectedFiles.
            /// </summary>
            internal void Insert()
            {
                owner.Host.Owner.DeleteSelectedFiles(json);
            }
        }

        private sealed class SpecFilterClosure
        {
            public string spec;

            public ServiceCallbackHost owner;

            internal void Run()
            {
                owner.Host.Owner.ChangeWebcamFormat(spec);
            }
        }

        /// <summary>
        /// Print handler for a single bitmap. The caller fills the fields before printing and can
        /// read foglioGrande afterwards to learn which sizing branch ran.
        /// </summary>
        private sealed class PrintPageHandler
        {
            public Bitmap bmp;

            public double WidthMm;

            public double HeightMm;

            public double scala;

            public bool foglioGrande;

            /// <summary>
            /// Rotates the bitmap to the page's orientation, picks a destination rectangle and
            /// draws one page. PageBounds is in hundredths of an inch, so millimetre sizes are
            /// converted into that unit first.
            /// </summary>
            internal void OnPrintPage(object sender, PrintPageEventArgs e)
            {
                if (e.Graphics == null)
                {
                    return;
                }

                Rectangle page = e.PageBounds;
                // Rotation happens only when page and bitmap differ in orientation. A square side
                // counts as not landscape, so a square bitmap on a landscape page is rotated.
                // RotateFlip changes bmp itself, not a copy.
                bool rotate = !((page.Width > page.Height) == (bmp.Width > bmp.Height));
                if (rotate)
                {
                    bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
                }

                int targetWidth = 0;
                int targetHeight = 0;
                Rectangle dest;
                // Without both sizes given, targetWidth stays 0 and the page-filling branch below
                // is forced.
                if (WidthMm > 0.0 && HeightMm > 0.0)
                {
                    // Example: 35 mm / 25.4 * 100 = 137.8, rounded to 138 hundredths of an inch;
                    // 45 mm gives 177. Width and height swap when the bitmap was rotated.
                    double widthHundredths = WidthMm / 25.4 * 100.0;
                    double heightHundredths = HeightMm / 25.4 * 100.0;
                    targetWidth = (int)Math.Round(rotate ? heightHundredths : widthHundredths);
                    targetHeight = (int)Math.Round(rotate ? widthHundredths : heightHundredths);
                }

                // The target size is used only when the page is more than 12% larger in at least
                // one direction. Example: an 827x1169 page against a 138x177 target exceeds 154.6
                // in width, so the else branch prints at target size. A 150x190 page exceeds
                // neither 154.6 nor 198.2 and is filled instead.
                if (targetWidth == 0 || ((!(page.Width > targetWidth * 1.12)) && !(page.Height > targetHeight * 1.12)))
                {
                    // A scale within 0.001 of 1 is treated as exactly 1, so the image covers the
                    // whole page without rounding offsets.
                    if (Math.Abs(scala - 1.0) < 0.001)
                    {
                        dest = new Rectangle(0, 0, page.Width, page.Height);
                    }
                    else
                    {
                        int scaledWidth = (int)Math.Round(page.Width * scala);
                        int scaledHeight = (int)Math.Round(page.Height * scala);
                        // Centers the shrunken image. Example: a 400x600 page at scala 0.9 gives
                        // 360x540 placed at (20, 30).
                        dest = new Rectangle((page.Width - scaledWidth) / 2, (page.Height - scaledHeight) / 2, scaledWidth, scaledHeight);
                    }
                }
                else
                {
                    // Marks that the photo was printed at its physical size on a sheet larger than
                    // it. A scala above 1 can make the rectangle exceed the page, and the offsets
                    // then go negative.
                    foglioGrande = true;
                    int scaledWidth = (int)Math.Round(targetWidth * scala);
                    int scaledHeight = (int)Math.Round(targetHeight * scala);
                    dest = new Rectangle((page.Width - scaledWidth) / 2, (page.Height - scaledHeight) / 2, scaledWidth, scaledHeight);
                }

                e.Graphics.DrawImage(bmp, dest);
                // The job always ends after this one page.
                e.HasMorePages = false;
            }
        }

        private sealed class FileBase64Closure
        {
            public string path;

            internal string ComputeBase64()
            {
                // Raising the shared counter makes PrewarmState pause while this foreground
                // thumbnail is built. The finally block lowers it even when thumbnail creation
                // throws; without that, the prewarm loop would wait until cancelled.
                Interlocked.Increment(ref _lavoriFoto);
                try
                {
                    // The Base64 text of the thumbnail bytes is prefixed with the string from
                    // Strings.x().
                    return Strings.x() + Convert.ToBase64String(MainWindow.GetOrCreateThumbnail(path));
                }
                finally
                {
                    Interlocked.Decrement(ref _lavoriFoto);
                }
            }
        }

        private sealed class PhotoDataReader
        {
            public string path;

            internal string ComputeResized()
            {
                // Uses the same counter guard as ComputeBase64, so a large resize also holds back
                // the background prewarm.
                Interlocked.Increment(ref _lavoriFoto);
                try
                {
                    return MainWindow.GetThumbnailBase64(path, 2560, 92);
                }
                finally
                {
                    Interlocked.Decrement(ref _lavoriFoto);
                }
            }
        }

        private sealed class DriveSearchState
        {
            public string sistema;

            /// <summary>
            /// Accepts drives that are ready, not network-mapped, and whose root differs from
            /// sistema without regard to case. Because RootDirectory.FullName has the form "C:\",
            /// sistema must use that same form, trailing separator included, to exclude the drive.
            /// </summary>
            internal bool Matches(DriveInfo drive)
            {
                return drive.IsReady && drive.DriveType != DriveType.Network && !string.Equals(drive.RootDirectory.FullName, sistema, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ExtensionFilter
        {
            public string[] Extensions;

            public Func<FileInfo, bool> Filter;

            /// <summary>
            /// FileInfo.Extension keeps the leading dot and is lowercased here, so Extensions must
            /// hold entries like ".jpg". Contains is an exact match; an entry written as ".JPG"
            /// never matches.
            /// </summary>
            internal bool Matches(FileInfo file)
            {
                return ((ReadOnlySpan<string>)Extensions).Contains(file.Extension.ToLowerInvariant());
            }
        }

        private sealed class FileNameFilter
        {
            public string nomeScelto;

            /// <summary>
            /// The two path overloads compare only the last path segment. Example: "D:\foto\A.JPG"
            /// matches nomeScelto "a.jpg" because the comparison ignores case.
            /// </summary>
            internal bool MatchesFileName(string path)
            {
                return string.Equals(Path.GetFileName(path), nomeScelto, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesFileNameOf(string path)
            {
                return string.Equals(Path.GetFileName(path), nomeScelto, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesName(FileInfo file)
            {
                return string.Equals(file.Name, nomeScelto, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ExtensionFilterState
        {
            public string[] estensioni;

            /// <summary>
            /// Same rule as ExtensionFilter.Matches: entries must be lowercase and include the dot.
            /// </summary>
            internal bool Matches(FileInfo file)
            {
                return ((ReadOnlySpan<string>)estensioni).Contains(file.Extension.ToLowerInvariant());
            }
        }

        private sealed class PrewarmState
        {
            public List<string> paths;

            public CancellationTokenSource CancellationSource;

            /// <summary>
            /// Runs on its own thread at lowest priority. It first prunes the thumbnail cache, then
            /// builds thumbnails for the listed paths one by one, yielding to foreground thumbnail
            /// work.
            /// </summary>
            internal void Run()
            {
                Thread.CurrentThread.Priority = ThreadPriority.Lowest;
                try
                {
                    // Deletes cache files last written more than 60 days ago. Any I/O error stops
                    // the pruning pass but not the prewarm that follows.
                    if (Directory.Exists(_cartellaMiniature))
                    {
                        foreach (string file in Directory.EnumerateFiles(_cartellaMiniature))
                        {
                            if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-60.0))
                            {
                                File.Delete(file);
                            }
                        }
                    }
                }
                catch
                {
                }

                foreach (string path in paths)
                {
                    // Waits in 120 ms steps while any ComputeBase64 or ComputeResized call is
                    // running, checking for cancellation on each step.
                    while (Volatile.Read(ref _lavoriFoto) > 0)
                    {
                        if (CancellationSource.IsCancellationRequested)
                        {
                            return;
                        }

                        Thread.Sleep(120);
                    }

                    // Cancellation is also checked before each file, so a stop request takes
                    // effect between thumbnails, never in the middle of one.
                    if (CancellationSource.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        // Only the side effect of filling the cache matters here. A file that
                        // fails is skipped and the loop goes on to the next path.
                        MainWindow.GetOrCreateThumbnail(path);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private sealed class WatchPathTask
        {
            public string path;

            public MainWindow Owner;

            public Action Callback;

            /// <summary>
            /// Waits until the file at path is ready. When it is, ApplyWatch runs on the UI thread
            /// via the window's Dispatcher, and the delegate is cached in Callback so repeated use
            /// reuses it.
            /// </summary>
            internal async Task RunAsync()
            {
                try
                {
                    try
                    {
                        if (await MainWindow.WaitForFileReadyAsync(path))
                        {
                            await Owner.Dispatcher.InvokeAsync(Callback ?? (Callback = ApplyWatch));
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindow.LogJs(Strings.eZ() + ex.Message);
                    }
                }
                finally
                {
                    // Runs in every case (ready, not ready or failed), so the path leaves
                    // _watchInCorso and a later change to the same file can start a new watch.
                    Owner._watchInCorso.TryRemove(path, out byte _);
                }
            }

            internal void ApplyWatch()
            {
                Owner.ProcessWatchedFile(path);
            }
        }

        private sealed class ProgressReportClosure
        {
            public MainWindow Owner;

            public string fase;

            public int perc;

            public string versione;

            internal void Post()
            {
                try
                {
                    // No message is posted until the web view core exists. The payload is one JSON
                    // object: a fixed first pair from Strings, then the phase, the percent and the
                    // version. Posting errors are ignored.
                    Owner.web.CoreWebView2?.PostWebMessageAsJson(JsonHelper.ToJson(new (string, object)[]
                    {
                        (Strings.I(), Strings.dT()),
                        (Strings.dt(), fase),
                        (Strings.dU(), perc),
                        (Strings.BB(), versione)
                    }));
                }
                catch
                {
                }
            }
        }

        private sealed class UpdateInfo
        {
            public MainWindow Owner;

            public string nuova;

            public string note;

            public string url;

            public string checksum;

            /// <summary>
            /// After a Yes answer, streams the installer from url into a temp file, reporting
            /// progress. It then checks the SHA-256 against checksum, runs the file if it matches
            /// and otherwise opens url in the shell. Either way the application then shuts down.
            /// </summary>
            internal async void Start()
            {
                if (MessageBox.Show(Strings.ez() + nuova + Strings.FA() + (string.IsNullOrEmpty(note) ? Strings.h() : (Strings.Fa() + note + Strings.FB())) + Strings.Fb(), Strings.FC(), MessageBoxButton.YesNo, MessageBoxImage.Asterisk) != MessageBoxResult.Yes)
                {
                    return;
                }

                string tempPath = Path.Combine(Path.GetTempPath(), Strings.Fc() + nuova + Strings.FD());
                bool downloaded = false;
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        client.Timeout = TimeSpan.FromMinutes(10.0);
                        using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                        {
                            response.EnsureSuccessStatusCode();
                            // A missing Content-Length gives 0 here, which turns every progress
                            // value below into -1.
                            long totalBytes = response.Content.Headers.ContentLength.GetValueOrDefault();
                            using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                            {
                                using (FileStream fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                                {
                                    byte[] buffer = new byte[81920];
                                    long bytesWritten = 0L;
                                    int lastPercent = -1;
                                    int chunkLength;
                                    while ((chunkLength = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                    {
                                        await fileStream.WriteAsync(buffer, 0, chunkLength);
                                        bytesWritten += chunkLength;
                                        // Progress is reported only when the whole percent
                                        // changes. Example: 24,576,000 of 50,000,000 bytes gives
                                        // 49. Without a known length, -1 is sent once.
                                        int percent = totalBytes > 0L ? (int)(bytesWritten * 100L / totalBytes) : -1;
                                        if (percent != lastPercent)
                                        {
                                            lastPercent = percent;
                                            Owner.ReportUpdateProgress(Strings.Fd(), percent, nuova);
                                        }
                                    }
                                }
                            }

                            // Set only after both streams are closed, so the hash below reads a
                            // complete, flushed file.
                            downloaded = true;
                            // Size is logged in whole MiB, truncated by integer division.
                            MainWindow.LogJs(Strings.FE() + new FileInfo(tempPath).Length / 1048576L + Strings.Fe() + tempPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MainWindow.LogJs(Strings.FF() + ex.Message);
                    // Any download failure, including a partial file, leaves downloaded false. The
                    // partial file is then removed in the fallback branch below.
                    Owner.ReportUpdateProgress(Strings.Bb(), 0, nuova);
                }

                bool verified = false;
                // A blank checksum skips hashing and leaves verified false, so the file is
                // discarded and url is opened instead.
                if (downloaded && !string.IsNullOrWhiteSpace(checksum))
                {
                    Owner.ReportUpdateProgress(Strings.EZ(), 100, nuova);
                    try
                    {
                        using (SHA256 sha = SHA256.Create())
                        {
                            using (FileStream stream = File.OpenRead(tempPath))
                            {
                                // ToHexString gives uppercase hex; the comparison ignores case and
                                // trims the expected value, so a lowercase or space-padded
                                // checksum still matches.
                                string hash = Convert.ToHexString(sha.ComputeHash(stream));
                                verified = string.Equals(hash, checksum.Trim(), StringComparison.OrdinalIgnoreCase);
                                if (!verified)
                                {
                                    MainWindow.LogJs(Strings.Ff() + checksum + Strings.FG() + hash);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindow.LogJs(Strings.Fg() + ex.Message);
                        verified = false;
                    }
                }

                Owner.ReportUpdateProgress((downloaded && verified) ? Strings.FH() : Strings.Bb(), 100, nuova);
                try
                {
                    if (downloaded && verified)
                    {
                        // The installer starts through the shell with the arguments from
                        // Strings.Fh().
                        Process.Start(new ProcessStartInfo(tempPath)
                        {
                            UseShellExecute = true,
                            Arguments = Strings.Fh()
                        });
                    }
                    else
                    {
                        try
                        {
                            File.Delete(tempPath);
                        }
                        catch
                        {
                        }

                        Process.Start(new ProcessStartInfo(url)
                        {
                            UseShellExecute = true
                        });
                    }

                    // The flag is set before Shutdown is called. If Process.Start throws, neither
                    // line runs: the catch logs the error and the application stays open.
                    Owner._chiusuraConfermata = true;
                    Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    MainWindow.LogJs(Strings.FI() + ex.Message);
                }
            }
        }

        private sealed class WebMessageClosure
        {
            public MainWindow Owner;

            public string json;

            internal void Post()
            {
                try
                {
                    // Sends the captured JSON unchanged; nothing is sent while the web view core
                    // is null, and posting errors are dropped.
                    Owner.web.CoreWebView2?.PostWebMessageAsJson(json);
                }
                catch
                {
                }
            }
        }

        private sealed class HeartbeatLoopClosure
        {
            public MainWindow Owner;

            public CancellationToken token;

            /// <summary>
            /// Repeats a license check and a credit refresh until the token is cancelled. The wait
            /// between rounds grows with consecutive failures: 0–2 failures wait 60 s, 3–5 wait 120
            /// s, 6–9 wait 300 s and 10 or more wait 900 s.
            /// </summary>
            internal async Task RunAsync()
            {
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        int failures = Owner._heartbeatFalliti;
                        int delaySeconds;
                        if (failures < 6)
                        {
                            delaySeconds = failures < 3 ? 60 : 120;
                        }
                        else if (failures < 10)
                        {
                            delaySeconds = 300;
                        }
                        else
                        {
                            delaySeconds = 900;
                        }

                        // Cancellation during the delay throws OperationCanceledException, which
                        // the outer catch ends quietly. ConfigureAwait(false) means the rest of
                        // the loop, including updates to _heartbeatFalliti, runs on pool threads
                        // rather than the UI thread.
                        await Task.Delay(TimeSpan.FromSeconds(delaySeconds), token).ConfigureAwait(continueOnCapturedContext: false);
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        try
                        {
                            // Both calls must succeed for the failure count to reset. An exception
                            // from either one adds one failure and lengthens the next wait.
                            await Owner.ControllaLicenzaAttivaAsync().ConfigureAwait(continueOnCapturedContext: false);
                            await Owner.RefreshCreditsAsync().ConfigureAwait(continueOnCapturedContext: false);
                            Owner._heartbeatFalliti = 0;
                        }
                        catch
                        {
                            Owner._heartbeatFalliti++;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch
                {
                }
            }
        }
    }
}
