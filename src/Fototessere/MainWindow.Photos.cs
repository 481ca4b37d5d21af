/*
 * Hosts a WebView2 page and acts as its native side: it finds photo folders on disk or on
 * removable drives, sends the page JSON messages listing the photo names, prints images the page
 * sends back, deletes photos to the Recycle Bin and keeps a JSON settings file. LoadFolderPhotos
 * is the hub. It sets _cartellaCorrente and _scatti, which deletion, refresh and the file watchers
 * read later. It also starts a background thread that pre-builds thumbnails, which are cached on
 * disk under keys derived from the path, size and write time. Methods that post messages use
 * web.CoreWebView2, so they assume the WebView2 control has finished initialising. The same file
 * also builds a hashed machine fingerprint from registry values and the MAC address.
 */
using CrashReporting;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Fototessere
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Each of the three camera services is built with the window's Dispatcher. Each gets
        /// TessereFolder as its save folder in the constructor and again whenever ChangeSaveFolder
        /// changes it.
        /// </summary>
        private CanonSdkService _canon;
        /// <summary>
        /// Holds the same full paths, in the same order, as the names last posted to the page in a
        /// "scatti" message, so a page index maps to an entry here.
        /// </summary>
        private readonly List<string> _scatti = new();
        /// <summary>
        /// Written only by LoadFolderPhotos, and only after it found at least one image. Deletion
        /// and folder refresh work on this folder, and it is null until the first successful load.
        /// </summary>
        private string _cartellaCorrente;

        /// <summary>
        /// Number of retries after an IOException in ReadFileWithRetry; with a 100 ms pause each, a
        /// file may stay locked for about two seconds.
        /// </summary>
        private const int TentativiLetturaMax = 20;

        private SonySdkService _sony;
        private WebcamService _webcam;

        // Worker di pre-calcolo miniature: ogni nuova cartella annulla il worker precedente.
        private CancellationTokenSource _prewarmCts;

        private string TessereFolder { get; set; }

        /// <summary>
        /// Extensions accepted by AvviaNewTessere, compared after lower-casing, so "FOTO.JPG"
        /// qualifies.
        /// </summary>
        private static readonly string[] _watchEstensioni = { ".jpg", ".jpeg", ".png" };

        /// <summary>
        /// Shared by every window instance because it is static; a request that takes longer than
        /// 15 seconds is cancelled by HttpClient.
        /// </summary>
        private static readonly HttpClient _licenzaHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private static readonly byte[] _dpapiEntropy = Encoding.UTF8.GetBytes("DPAPI_ENTROPY_PLACEHOLDER");

        /// <summary>
        /// Static, so all reads and writes of the settings file in the process take turns;
        /// CaricaConfig and AggiornaImpostazioni both lock it.
        /// </summary>
        private static readonly object _settingsLock = new object();

        private static readonly object _logLock = new object();

        /// <summary>
        /// Thumbnail cache directory under the user's local application data; GetOrCreateThumbnail
        /// creates it on first write.
        /// </summary>
        private static readonly string _cartellaMiniature =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Tabaccheria",
                "miniature");

        private WebView2 web;
        private bool _contentLoaded;

        // Lavori foto richiesti dall'utente in corso: il pre-calcolo miniature attende.
        private static int _lavoriFoto;
        /// <summary>
        /// Used as a concurrent set of paths whose new-file handling is already under way; the byte
        /// value carries nothing.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _watchInCorso = new();
        /// <summary>
        /// Watches TessereFolder only (not its subfolders); AvviaWatcher disposes and replaces it
        /// whenever the save folder changes.
        /// </summary>
        private FileSystemWatcher? _watcher;
        /// <summary>
        /// Recursive watcher on CartellaArchivio, created by StartWatchers and reacting only to
        /// renames and deletions.
        /// </summary>
        private FileSystemWatcher? _watcherArchivio;

        /// <summary>
        /// InitializeComponent must run first because the services and the WebView2 start-up below
        /// rely on the web field existing.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The settings value wins only when it is a non-empty string; a missing key, a missing
            // file or an empty string all fall back to StoragePaths.Photos.
            TessereFolder = CaricaConfig().GetValueOrDefault("cartellaSalvataggio") is { Length: > 0 } cartella ? cartella : StoragePaths.Photos;
            _canon = new CanonSdkService(Dispatcher);
            _sony = new SonySdkService(Dispatcher);
            _webcam = new WebcamService(Dispatcher);
            _canon.SetSaveFolder(TessereFolder);
            _sony.SetSaveFolder(TessereFolder);
            _webcam.SetSaveFolder(TessereFolder);
            Loaded += Window_Loaded;
            // Started without awaiting, so the constructor returns before the page is ready;
            // exceptions from this task are not observed here.
            _ = InitializeWebViewAsync();
        }

        /// <summary>
        /// The _contentLoaded guard makes repeated calls do nothing, so the single WebView2
        /// instance set as the window content is never replaced.
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            web = new WebView2();

            Content = web;
        }

        /// <summary>
        /// Lists local and connected print queues and posts them to the page as "info-stampante";
        /// "indice" carries the default queue's full name, not a number.
        /// </summary>
        private void SendPrinterInfo()
        {
            var stampanti = new List<string>();
            var driver = new Dictionary<string, string>();
            var predefinita = "";

            try
            {
                var server = new System.Printing.LocalPrintServer();
                try
                {
                    // A failure reading the default queue leaves predefinita empty but still lets
                    // the queue enumeration run.
                    predefinita = server.DefaultPrintQueue?.FullName ?? "";
                }
                catch { }

                // If enumeration itself throws, the message is still posted with whatever queues
                // were collected before the failure.
                foreach (var q in server.GetPrintQueues(new[]
                {
                    System.Printing.EnumeratedPrintQueueTypes.Local,
                    System.Printing.EnumeratedPrintQueueTypes.Connections
                }))
                {
                    stampanti.Add(q.FullName);

                    try
                    {
                        // A queue whose driver cannot be read is still listed in stampanti but has
                        // no entry in the driver map.
                        driver[q.FullName] = q.QueueDriver?.Name ?? "";
                    }
                    catch { }
                }
            }
            catch { }

            // The page receives names keyed by queue FullName, matching the strings in
            // stampantiInstallate.
            web.CoreWebView2.PostWebMessageAsJson(
                JsonHelper.ToJson(
                    new (string, object)[]
                    {
                        ("tipo", "info-stampante"),
                        ("stampantiInstallate", stampanti),
                        ("nomiStampantiTessere", driver),
                        ("indice", predefinita)
                    }
                )
            );
        }

        /// <summary>
        /// Handles a print request from the page: a JSON object whose "image" is a data URI, with
        /// optional "scala", "stampante", "wmm" and "hmm". Success is reported back as "stampa-ok";
        /// any exception shows a warning box instead.
        /// </summary>
        private void PrintImageFromMessage(string elementJson)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(elementJson);

                var root = doc.RootElement;

                var image = root.GetProperty("image").GetString() ?? "";
                // Missing options default to scale 1.0 and sizes 0, which sends PrintBitmap down
                // its full-size branch.
                var scala = root.TryGetProperty("scala", out var scalaElem) ? scalaElem.GetDouble() : 1.0;
                var stampante = root.TryGetProperty("stampante", out var printerElem)
                    ? (printerElem.GetString() ?? "")
                    : "";
                var wmm = root.TryGetProperty("wmm", out var wmmElem) ? wmmElem.GetDouble() : 0;
                var hmm = root.TryGetProperty("hmm", out var hmmElem) ? hmmElem.GetDouble() : 0;

                // Only the text after the first comma is decoded, so "data:image/png;base64,AAAA"
                // yields "AAAA"; input without a comma is dropped without any message.
                var idx = image.IndexOf(',');

                if (idx < 0)
                    return;

                // The decoded bytes go through ApplicaFiligrana before being loaded, so the
                // printed bitmap is built from its result rather than from the page's bytes.
                using var ms =
                    new MemoryStream(
                        ApplicaFiligrana(
                            Convert.FromBase64String(
                                image[(idx + 1)..])));

                using var source =
                    new System.Drawing.Bitmap(ms);

                // Fallback nome vero stampante se vuoto/non valido
                var printers =
                    System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToList();

                // An empty name or one not in InstalledPrinters (exact, case-sensitive
                // List.Contains) is replaced by the system default printer; if reading that
                // throws, the original name is kept.
                if (string.IsNullOrEmpty(stampante) || !printers.Contains(stampante))
                {
                    try
                    {
                        stampante =
                            new System.Drawing.Printing.PrinterSettings().PrinterName;
                    }
                    catch { }
                }

                // The returned flag tells the page whether the large-format layout was used.
                var isGrande =
                    PrintBitmap(source, stampante, scala, wmm, hmm);

                web.CoreWebView2.PostWebMessageAsJson(
                    JsonHelper.ToJson(
                        new (string, object)[]
                        {
                            ("tipo", "stampa-ok"),
                            ("stampante", stampante),
                            ("grandeFormato", isGrande)
                        }
                    )
                );
            }
            catch (Exception ex)
            {
                // Shown for every failure on the way, including invalid base64, an unreadable
                // image or a printing error.
                System.Windows.MessageBox.Show(
                    "Stampa non riuscita: " + ex.Message,
                    "Tabaccheria",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Prints the bitmap on one page with zero margins and returns whether the large layout was
        /// chosen. PrintPage runs during pd.Print(), which is why isGrande is already set when it
        /// is returned.
        /// </summary>
        private static bool PrintBitmap(System.Drawing.Bitmap bmp, string printerName, double scala, double wmm, double hmm)
        {
            bool isGrande = false;

            using var pd =
                new System.Drawing.Printing.PrintDocument();

            if (!string.IsNullOrEmpty(printerName))
            {
                pd.PrinterSettings.PrinterName =
                    printerName;
            }

            pd.DefaultPageSettings.Margins =
                new System.Drawing.Printing.Margins(0, 0, 0, 0);

            // Graphics units are millimetres inside this handler, so every size passed to
            // DrawImage below is in mm.
            pd.PrintPage +=
                (_, e) =>
                {
                    var g =
                        e.Graphics
                        ??
                        throw new InvalidOperationException();

                    g.PageUnit =
                        System.Drawing.GraphicsUnit.Millimeter;

                    const double marginMm = 5;

                    double inMillimetri;

                    // A scale strictly between 0 and 1 fits the photo to the page; 0, negatives, 1
                    // and above print at the bitmap's own size.
                    if (scala > 0 && scala < 1)
                    {
                        g.TranslateTransform(
                            e.PageBounds.Left,
                            e.PageBounds.Top
                        );

                        // About 11.811, the pixels per millimetre at 300 dpi; page bounds are
                        // divided by it before the 5 mm margins are subtracted.
                        inMillimetri =
                            300.0 / 25.4;

                        double scalaFinale;

                        bool usaMaggiore;

                        double offsetX;
                        double offsetY;

                        // Picks the dimension that fills the page. Example: wmm 35, hmm 45, scala
                        // 0.5 gives 35 ≥ 22.5, so width drives it; a PageBounds.Width of 827 gives
                        // 827/11.811 ≈ 70.0, minus 10 is 60.0, divided by 35 gives scalaFinale ≈
                        // 1.714 and offsetX 2.5.
                        if (wmm >= hmm * scala)
                        {
                            scalaFinale =
                                ((e.PageBounds.Width / inMillimetri) - 2 * marginMm) / wmm;

                            usaMaggiore = true;

                            offsetX =
                                marginMm * (1 - scala);

                            offsetY =
                                (((e.PageBounds.Height / inMillimetri)
                                - 2 * marginMm
                                - (hmm * scala))
                                / 2.0)
                                +
                                marginMm * (1 - scala);
                        }
                        else
                        {
                            scalaFinale =
                                ((e.PageBounds.Height / inMillimetri) - 2 * marginMm) / hmm;

                            usaMaggiore = false;

                            offsetX =
                                (((e.PageBounds.Width / inMillimetri)
                                - 2 * marginMm
                                - (wmm * scala))
                                / 2.0)
                                +
                                marginMm * (1 - scala);

                            offsetY =
                                marginMm * (1 - scala);
                        }

                        // Position and size are both multiplied by scalaFinale, so the offsets
                        // computed above in mm are scaled together with the image.
                        g.DrawImage(
                            bmp,
                            (float)(scalaFinale * offsetX),
                            (float)(scalaFinale * offsetY),
                            (float)(scalaFinale * bmp.Width * scala),
                            (float)(scalaFinale * bmp.Height * scala)
                        );

                        isGrande =
                            usaMaggiore;
                    }
                    else
                    {
                        // About 0.0847 mm per pixel, the size of one pixel at 300 dpi.
                        inMillimetri =
                            25.4 / 300.0;

                        // Resolutions that are a multiple of 100 (300, 200, and also 0) are drawn
                        // as 300 dpi: 413 px wide becomes about 35 mm. Others such as 96 or 72 use
                        // the bitmap's own resolution.
                        if (Convert.ToInt32(
                                (decimal)bmp.HorizontalResolution)
                            % 100
                            == 0)
                        {
                            g.DrawImage(
                                bmp,
                                0,
                                0,
                                (float)(bmp.Width * inMillimetri),
                                (float)(bmp.Height * inMillimetri)
                            );
                        }
                        else
                        {
                            g.DrawImage(bmp, 0, 0);
                        }

                        // Large means wider than 100 mm at 300 dpi: 1800 px gives about 152 mm and
                        // true, 413 px gives about 35 mm and false.
                        isGrande =
                            (bmp.Width * inMillimetri > 100d);
                    }
                };

            pd.Print();

            return isGrande;
        }

        /// <summary>
        /// Makes sure the save folder exists and shows its photos. If it has none, the user is
        /// asked to pick a file there; every error is swallowed.
        /// </summary>
        private void EnsureTessereFolder()
        {
            try
            {
                Directory.CreateDirectory(TessereFolder);

                if (LoadFolderPhotos(TessereFolder, null))
                    return;

                PickFile(TessereFolder);
            }
            catch { }
        }

        #region utilita fotoCentro
        /// <summary>
        /// Finds a removable or photo-bearing drive other than the system drive, opens its newest
        /// photo folder, and otherwise asks for a file on that drive. A cancelled chooser returns
        /// silently; having no drive at all shows a message.
        /// </summary>
        private void ChooseTessereDrive()
        {
            try
            {
                // Root of the drive holding the system folder, used only to exclude that drive; if
                // it cannot be resolved, "C:\" is assumed.
                var sistema =
                    Path.GetPathRoot(
                        Environment.GetFolderPath(Environment.SpecialFolder.System))
                    ?? @"C:\";

                // The first ToList materialises ready, non-system drives before IsTessereDrive is
                // called, because that check reads the disk.
                var chiavette =
                    DriveInfo.GetDrives()
                        .Where(d =>
                            d.IsReady &&
                            !string.Equals(
                                d.RootDirectory.FullName,
                                sistema,
                                StringComparison.OrdinalIgnoreCase))
                        .ToList()
                        .Where(d =>
                            d.DriveType == DriveType.Removable ||
                            IsTessereDrive(d))
                        .ToList();

                string? root;

                // With zero candidates root stays null and the "no drive" message follows; with
                // exactly one, that drive is used without asking.
                if (chiavette.Count <= 1)
                {
                    root = chiavette.FirstOrDefault()?.RootDirectory.FullName;
                }
                else
                {
                    // Size uses integer division by 1 GiB, so 64,000,000,000 bytes is shown as 59
                    // GB.
                    var volumi =
                        chiavette
                            .Select(d =>
                                new FolderSelector.FolderEntry(
                                    d.RootDirectory.FullName,
                                    $"{d.Name} {d.VolumeLabel} ({d.TotalSize / (1024 * 1024 * 1024)} GB)",
                                    FolderSelector.CountPhotosInTree(d.RootDirectory.FullName),
                                    Directory.Exists(Path.Combine(d.RootDirectory.FullName, "DCIM"))))
                            .ToList();

                    // Keeps volumes that have photos in their tree or a DCIM folder.
                    var conFoto =
                        volumi
                            .Where(v => v.Foto > 0 || v.HaDcim)
                            .ToList();

                    if (conFoto.Count > 1)
                    {
                        // Only when more than one volume qualifies is the user asked; DCIM drives
                        // come first, then those with more photos.
                        root =
                            FolderSelector.ShowFolderDialog(
                                this,
                                conFoto
                                    .OrderByDescending(v => v.HaDcim)
                                    .ThenByDescending(v => v.Foto)
                                    .ToList(),
                                false);
                    }
                    else
                    {
                        // With one or no qualifying volume, the first qualifying one is used,
                        // falling back to the first candidate even if it has no photos.
                        root =
                            conFoto.FirstOrDefault()?.Radice
                            ?? volumi.FirstOrDefault()?.Radice;
                    }

                    // Here null means the chooser was cancelled, so nothing is shown.
                    if (root == null)
                        return;
                }

                if (root == null)
                {
                    System.Windows.MessageBox.Show(
                        "Nessuna chiavetta o disco USB scrivibile trovato.",
                        "Tabaccheria",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);

                    return;
                }

                // If no photo folder is found, or loading it fails, the user gets a file picker
                // opened at the drive root.
                var folder =
                    FindTessereRoot(root);

                if (folder != null && LoadFolderPhotos(folder, null))
                    return;

                PickFile(root);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Treats a drive as a photo card when it has a DCIM folder or any image files in the
        /// places FindTessereRoot checks. Any error counts as "no".
        /// </summary>
        private static bool IsTessereDrive(DriveInfo drive)
        {
            try
            {
                // Drives reporting size 0 or at least 549755813888 bytes (512 GiB) are rejected
                // before the disk is searched.
                if (drive.TotalSize <= 0L || drive.TotalSize >= 549755813888L)
                    return false;

                var root = drive.RootDirectory.FullName;

                return Directory.Exists(Path.Combine(root, "DCIM"))
                    || FindTessereRoot(root) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Searches up to 300 folders under DCIM, at any depth and in enumeration order, and
        /// returns the one holding the most recently written image. If none qualifies, it returns
        /// the drive root when that has images directly in it, otherwise null.
        /// </summary>
        private static string? FindTessereRoot(string root)
        {
            var cartelle = new List<string>();

            try
            {
                var dcim = Path.Combine(root, "DCIM");

                if (Directory.Exists(dcim))
                {
                    // A failure while enumerating keeps the folders already added.
                    cartelle.AddRange(
                        Directory
                            .EnumerateDirectories(dcim, "*", SearchOption.AllDirectories)
                            .Take(300));
                }
            }
            catch
            {
            }

            return FindNewestFolder(cartelle)
                ?? FindNewestFolder(new[] { root });
        }

        /// <summary>
        /// Compares only images directly inside each folder, not in subfolders, and returns the
        /// folder whose newest jpg/jpeg/png has the latest LastWriteTimeUtc.
        /// </summary>
        private static string? FindNewestFolder(IEnumerable<string> cartelle)
        {
            var estensioni = new[] { ".jpg", ".jpeg", ".png" };

            string? migliore = null;
            var dataMigliore = DateTime.MinValue;

            foreach (var cartella in cartelle)
            {
                try
                {
                    var ultima =
                        new DirectoryInfo(cartella)
                            .EnumerateFiles()
                            .Where(f => estensioni.Contains(f.Extension.ToLowerInvariant()))
                            .Select(f => f.LastWriteTimeUtc)
                            .DefaultIfEmpty(DateTime.MinValue)
                            .Max();

                    // Strict comparison keeps the earlier folder on a tie; folders that cannot be
                    // read are skipped.
                    if (ultima > dataMigliore)
                    {
                        dataMigliore = ultima;
                        migliore = cartella;
                    }
                }
                catch
                {
                }
            }

            // A folder list with no images at all gives null rather than the first folder.
            if (dataMigliore == DateTime.MinValue)
                return null;

            return migliore;
        }

        private void OpenTessereFolder()
        {
            // Only opens the file picker at this fixed folder; it does not load that folder's
            // photos first.
            PickFile(@"C:\Fototessere");
        }

        private void ChooseFileFromDefault()
        {
            PickFile(null);
        }

        /// <summary>
        /// Lets the user pick one image and then loads its whole folder with that file selected. A
        /// cancelled dialog changes nothing; an exception shows a warning.
        /// </summary>
        private void PickFile(string? cartellaIniziale = null)
        {
            try
            {
                var dialog =
                    new OpenFileDialog
                    {
                        Title =
                            "Scegli una fototessera",
                        Filter =
                            "Immagini (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
                        InitialDirectory =
                            cartellaIniziale ?? TessereFolder
                    };

                if (dialog.ShowDialog() != true)
                    return;

                var cartella =
                    Path.GetDirectoryName(dialog.FileName);

                // A false result can follow a warning already shown by LoadFolderPhotos' own
                // catch, in which case this second message also appears.
                if (cartella != null
                    && !LoadFolderPhotos(cartella, Path.GetFileName(dialog.FileName)))
                {
                    System.Windows.MessageBox.Show(
                        "Nessuna fototessera trovata nella cartella scelta.",
                        "Tabaccheria",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Apertura quarto di controllo non riuscita: " + ex.Message,
                    "Tabaccheria",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        private void OpenDesktopFolder()
        {
            if (!LoadFolderPhotos(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                null))
            {
                System.Windows.MessageBox.Show(
                    "Nessuna fototessera trovata sul Desktop.",
                    "Tabaccheria",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Tells the page the current save folder; it must run after TessereFolder changes so the
        /// page shows the new path.
        /// </summary>
        private void SendFolderInfo()
        {
            web.CoreWebView2.PostWebMessageAsJson(
                JsonHelper.ToJson(
                    new (string, object)[]
                    {
                        ("tipo", "cartella-tessere"),
                        ("cartella", TessereFolder)
                    }
                )
            );
        }

        /// <summary>
        /// Pre-calcolo miniature in background; annulla il pre-calcolo precedente.
        /// </summary>
        private void StartPrewarm(List<string> paths)
        {
            // Cancelling only signals the old worker; it is not waited for, so for a short time
            // two workers may run.
            _prewarmCts?.Cancel();

            var cts = new CancellationTokenSource();

            _prewarmCts = cts;

            // Thread proprio: PrewarmState abbassa la priorità del thread che lo esegue. Ha una
            // copia della lista, che il chiamante può ancora modificare.
            new Thread(new PrewarmState { paths = new List<string>(paths), CancellationSource = cts }.Run) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Adds the first 16 lower-case hex digits (8 bytes) of SHA-256 over the trimmed,
        /// lower-cased UTF-8 value. Blank values are skipped, and a repeated piece is not added
        /// twice.
        /// </summary>
        private static void AddHashPiece(
            string?   valore,
            ref List<string> pezzi)
        {
            if (string.IsNullOrWhiteSpace(valore))
                return;

            string pezzo =
                Convert
                    .ToHexString(
                        SHA256.HashData(
                            Encoding.UTF8.GetBytes(
                                valore.Trim().ToLowerInvariant()
                            )
                        )
                    )
                    .Substring(0, 16)
                    .ToLowerInvariant();

            // Because duplicates are dropped, two sources with equal values give a shorter
            // fingerprint with one piece fewer.
            if (!pezzi.Contains(pezzo))
                pezzi.Add(pezzo);
        }

        private static string ReadJsonString(
            string nome,
            System.Text.Json.JsonElement elemento)
        {
            if (!elemento.TryGetProperty(nome, out var valore))
                return "";

            return valore.GetString() ?? "";
        }

        /// <summary>
        /// Reads a value under HKEY_LOCAL_MACHINE; a missing key, a non-string value or any
        /// exception gives null.
        /// </summary>
        private static string? LeggiRegistro(string chiave, string valore)
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(chiave);
                // The "as string" cast turns DWORD or binary values into null instead of throwing.
                return k?.GetValue(valore) as string;
            }
            catch
            {
                return null;
            }
        }

        private static string? LeggiMachineGuid() => LeggiRegistro(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");

        /// <summary>
        /// A single 16-hex-digit piece from MachineGuid, or an empty string when the value cannot
        /// be read.
        /// </summary>
        private static string GetMachineId()
        {
            var pezzi = new List<string>();
            AddHashPiece(LeggiMachineGuid(), ref pezzi);
            return string.Join("", pezzi);
        }

        private static string GetMachineName() => Environment.MachineName;

        /// <summary>
        /// Joins up to four pieces with "-" in a fixed order: MachineGuid, the Ez() entry, the ea()
        /// entry and, on request, the MAC. Changing that order or the hashing changes every
        /// fingerprint. Four pieces give 67 characters.
        /// </summary>
        private static string GetHardwareFingerprint(bool conMac)
        {
            var pezzi = new List<string>();
            AddHashPiece(LeggiMachineGuid(), ref pezzi);
            var sistema = GetSystemInfo();
            // Missing registry values become "" in GetSystemInfo and are then skipped by
            // AddHashPiece.
            AddHashPiece(sistema.GetValueOrDefault(AppResources.Strings.Ez()), ref pezzi);
            AddHashPiece(sistema.GetValueOrDefault(AppResources.Strings.ea()), ref pezzi);
            if (conMac)
                AddHashPiece(GetMacAddress(), ref pezzi);
            return string.Join("-", pezzi);
        }

        // MAC della prima interfaccia attiva che non sia loopback.
        private static string GetMacAddress()
        {
            try
            {
                // Takes the first adapter in enumeration order that is up and not loopback, so a
                // different adapter coming up first changes the result. PhysicalAddress.ToString
                // gives hex digits without separators.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    ?.GetPhysicalAddress().ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        // Scheda madre (BIOS) e processore, letti dal registro.
        private static Dictionary<string, string> GetSystemInfo() => new()
        {
            [AppResources.Strings.Ez()] = LeggiRegistro(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct") ?? "",
            [AppResources.Strings.ea()] = LeggiRegistro(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") ?? ""
        };

        // ---------------- impostazioni ------------------
        private static string SettingsPath => Path.Combine(StoragePaths.Impostazioni, "impostazioni.json");

        /// <summary>
        /// Returns every top-level property as text: string values unchanged, other kinds as raw
        /// JSON, so 3 becomes "3" and true becomes "true". A missing or unreadable file gives an
        /// empty dictionary.
        /// </summary>
        private static Dictionary<string, string> CaricaConfig()
        {
            var cfg = new Dictionary<string, string>();
            try
            {
                lock (_settingsLock)
                {
                    if (!File.Exists(SettingsPath))
                        return cfg;
                    using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(SettingsPath));
                    // Nested objects and arrays are stored as their JSON text and are not
                    // flattened.
                    foreach (var p in doc.RootElement.EnumerateObject())
                        cfg[p.Name] = p.Value.ValueKind == System.Text.Json.JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText();
                }
            }
            catch
            {
            }
            return cfg;
        }

        // Modifica le impostazioni salvate; un file illeggibile riparte da un oggetto vuoto.
        private static void AggiornaImpostazioni(Action<System.Text.Json.Nodes.JsonObject> modifica)
        {
            // The read, change and write happen under one lock, so two concurrent updates cannot
            // lose each other's keys within this process.
            lock (_settingsLock)
            {
                System.Text.Json.Nodes.JsonObject cfg;
                // A missing file, invalid JSON or a root that is not an object all start from an
                // empty object, and the old content is then overwritten.
                try { cfg = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(SettingsPath)) as System.Text.Json.Nodes.JsonObject ?? new(); }
                catch { cfg = new(); }
                modifica(cfg);
                // Write errors are not caught here; WriteAllText does not create
                // StoragePaths.Impostazioni if it is missing.
                File.WriteAllText(SettingsPath, cfg.ToJsonString());
            }
        }

        /// <summary>
        /// Stores or clears "cartellaSalvataggio" and updates TessereFolder. An empty value is
        /// treated like predefinita, which removes the key and reverts to StoragePaths.Photos,
        /// matching what the constructor reads at start-up.
        /// </summary>
        private void ImpostaCartellaSalvataggio(string json, bool predefinita)
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            string cartella = predefinita ? "" : ReadJsonString("cartellaSalvataggio", doc.RootElement);
            AggiornaImpostazioni(cfg =>
            {
                if (cartella.Length == 0) cfg.Remove("cartellaSalvataggio");
                else cfg["cartellaSalvataggio"] = cartella;
            });
            // Only the field changes here; services, watcher and page are updated by the caller,
            // ChangeSaveFolder.
            TessereFolder = cartella.Length == 0 ? StoragePaths.Photos : cartella;
        }

        // Salva le impostazioni della pagina; un testo che non è un oggetto JSON viene scartato.
        private void SalvaImpostazioniPagina(string j)
        {
            try
            {
                // Non-object JSON such as an array or a number is ignored; invalid JSON throws and
                // is logged below.
                if (System.Text.Json.Nodes.JsonNode.Parse(j) is not System.Text.Json.Nodes.JsonObject nuove)
                    return;
                // Top-level keys are merged, so keys the page does not send are kept. DeepClone is
                // needed because a JsonNode can have only one parent, and the originals still
                // belong to nuove.
                AggiornaImpostazioni(cfg =>
                {
                    foreach (var (k, v) in nuove)
                        cfg[k] = v?.DeepClone();
                });
            }
            catch (Exception ex)
            {
                LogJs("Impostazioni non salvate: " + ex.Message);
            }
        }

        #region OpenFolder
        /// <summary>
        /// Sets the save folder to the default or to a folder the user picks. It then creates it,
        /// passes it to all three camera services, restarts the watcher and informs the page, in
        /// that order.
        /// </summary>
        private void ChangeSaveFolder(bool predefinita)
        {
            try
            {
                if (predefinita)
                {
                    ImpostaCartellaSalvataggio(
                        JsonHelper.ToJson(
                            new (string, object)[]
                            {
                                ("tipo", "impostazioni")
                            }),
                        true);
                }
                else
                {
                    var openFolderDialog =
                        new OpenFolderDialog
                        {
                            Title =
                                "Scegli dove salvare le Fototessere",
                            InitialDirectory =
                                TessereFolder
                        };

                    // A cancelled dialog returns before anything is saved or changed.
                    if (openFolderDialog.ShowDialog() != true)
                        return;

                    ImpostaCartellaSalvataggio(
                        JsonHelper.ToJson(
                            new (string, object)[]
                            {
                                ("tipo", "impostazioni"),
                                ("cartellaSalvataggio", openFolderDialog.FolderName)
                            }),
                        false);
                }

                // Created after saving, so a folder that cannot be created shows the warning below
                // while the setting is already stored.
                System.IO.Directory.CreateDirectory(TessereFolder);

                _canon?.SetSaveFolder(TessereFolder);
                _sony?.SetSaveFolder(TessereFolder);
                _webcam?.SetSaveFolder(TessereFolder);

                // Restarted so the watcher follows the new folder; the archive watcher is left as
                // it is.
                AvviaWatcher();
                SendFolderInfo();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Scelta cartella non riuscita: " + ex.Message,
                    "Tabaccheria",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Receives a JSON array of names, moves the matching images in the current folder to the
        /// Recycle Bin, logs the count and reloads. If nothing is left, the page is sent an empty
        /// list.
        /// </summary>
        private void DeleteSelectedFiles(string elementJson)
        {
            try
            {
                var paths =
                    System.Text.Json.JsonSerializer
                        .Deserialize<List<string>>(elementJson)
                    ??
                    new List<string>();

                if (paths.Count == 0)
                    return;

                string cartella =
                    _cartellaCorrente;

                if (string.IsNullOrEmpty(cartella))
                    cartella = TessereFolder;

                var estensioni =
                    new[] { ".jpg", ".jpeg", ".png" };

                int eliminati = 0;

                foreach (var pRaw in paths)
                {
                    // Only the file-name part is kept, so an entry like "..\x.jpg" or
                    // "C:\other\x.jpg" is looked up as x.jpg in the current folder.
                    var nome =
                        Path.GetFileName(
                            pRaw ?? ""
                        );

                    var p =
                        Path.Combine(
                            cartella,
                            nome
                        );

                    var ext =
                        Path.GetExtension(p)
                            .ToLowerInvariant();

                    if (!estensioni.Contains(ext))
                        continue;

                    var dirOriginale =
                        Path.GetDirectoryName(p);

                    // Files are skipped unless their directory string equals the full path of the
                    // folder exactly.
                    if (dirOriginale
                        !=
                        Path.GetFullPath(cartella))
                    {
                        continue;
                    }

                    if (!File.Exists(p))
                        continue;

                    try
                    {
                        // OnlyErrorDialogs means Windows may still show an error dialog; a failure
                        // for one file is logged and the loop moves on.
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                            p,
                            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);

                        eliminati++;
                    }
                    catch (Exception delEx)
                    {
                        LogJs(
                            "Eliminazione tesserino fallita " +
                            Path.GetFileName(p) +
                            ": " +
                            delEx.Message);
                    }
                }

                // Logged as "deleted of requested", where the request count includes names skipped
                // by the filters above.
                LogJs(
                    "Eliminazione scatti: " +
                    eliminati +
                    " su " +
                    paths.Count
                );

                // LoadFolderPhotos returns false for an emptied folder without posting, so the
                // empty "scatti" message is sent here instead.
                if (!LoadFolderPhotos(
                        cartella,
                        null
                    ))
                {
                    web.CoreWebView2
                        ?.PostWebMessageAsJson(
                            JsonHelper.ToJson(
                                new (string, object)[]
                                {
                                    ("tipo", "scatti"),
                                    ("indice", 0),
                                    ("possibileRoll", false),
                                    ("scatti", new List<string>())
                                }
                            )
                        );
                }
            }
            catch (Exception ex)
            {
                LogJs(
                    "EliminaTessere_ errore: " +
                    ex.Message
                );
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Lists the folder's images newest first by creation time, keeps at most 150, and posts
        /// their names with a selected index. On success it stores the folder and paths and starts
        /// thumbnail pre-building. It returns false with no state change for a folder without
        /// images, and false after a warning on error.
        /// </summary>
        private bool LoadFolderPhotos(
            string percorso,
            string? nomeScelto)
        {
            try
            {
                var estensioni =
                    new[] { ".jpg", ".jpeg", ".png" };

                // Only files directly in the folder are listed, and extensions are matched after
                // lower-casing.
                var tessere =
                    new DirectoryInfo(percorso)
                        .EnumerateFiles()
                        .Where(f => estensioni.Contains(f.Extension.ToLowerInvariant()))
                        .OrderByDescending(f => f.CreationTimeUtc)
                        .ToList();

                var tessereCapped =
                    tessere
                        .Take(150)
                        .Select(f => f.FullName)
                        .ToList();

                // True when more than 150 images exist; with 200 files the page gets 150 names and
                // possibileRoll true.
                bool possibileRoll =
                    tessere.Count > tessereCapped.Count;

                bool sessioneVuota =
                    tessereCapped.Count == 0;

                // Returning before the assignments keeps the previous folder and list when the new
                // folder has no images.
                if (sessioneVuota)
                    return false;

                // Salva la cartella corrente per l'eliminazione
                _cartellaCorrente = percorso;

                _scatti.Clear();
                _scatti.AddRange(tessereCapped);

                // The worker gets a copy taken now, so a chosen file inserted below is not
                // pre-built.
                StartPrewarm(tessereCapped);

                // FindIndex returns -1 for an unknown name, which Math.Max turns into 0.
                var indice =
                    nomeScelto == null
                        ? 0
                        : Math.Max(
                            0,
                            tessereCapped.FindIndex(
                                p =>
                                    string.Equals(
                                        Path.GetFileName(p),
                                        nomeScelto,
                                        StringComparison.OrdinalIgnoreCase
                                    )
                            )
                        );

                // Se la foto scelta non e' nella lista
                // limitata, la aggiungo in testa e la seleziono.
                if (nomeScelto != null)
                {
                    bool inLista =
                        tessereCapped.Any(
                            p =>
                                string.Equals(
                                    Path.GetFileName(p),
                                    nomeScelto,
                                    StringComparison.OrdinalIgnoreCase
                                )
                        );

                    if (!inLista)
                    {
                        var foto =
                            tessere
                                .FirstOrDefault(
                                    f =>
                                        string.Equals(
                                            f.Name,
                                            nomeScelto,
                                            StringComparison.OrdinalIgnoreCase
                                        )
                                );

                        if (foto != null)
                        {
                            tessereCapped.Insert(
                                0,
                                foto.FullName
                            );

                            // The page indexes this list, so _scatti gets the same entry.
                            _scatti.Insert(0, foto.FullName);

                            indice = 0;
                        }
                    }
                }

                // Only names are sent; the page refers back to photos by index or name, and the
                // full paths stay in _scatti.
                var nomi =
                    tessereCapped
                        .Select(Path.GetFileName)
                        .ToList();

                web.CoreWebView2.PostWebMessageAsJson(
                    JsonHelper.ToJson(
                        new (string, object)[]
                        {
                            ("tipo", "scatti"),
                            ("indice", indice),
                            ("possibileRoll", possibileRoll),
                            ("scatti", nomi)
                        }
                    )
                );

                // Focus and activation bring the window forward, which matters when a load is
                // triggered by a watcher.
                web.Focus();

                Activate();

                return true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Apertura quarto di controllo non riuscita: " + ex.Message,
                    "Tabaccheria",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);

                return false;
            }
        }

        // Carica i byte di una foto con retry tollerante per i file ancora
        // in scrittura.
        private static byte[] ReadFileWithRetry(string path)
        {
            // Retries only IOException (FileNotFoundException included), up to 21 reads with 100
            // ms between them. After that, or on any other exception, the error reaches the
            // caller.
            int tentativi = 0;

            while (true)
            {
                try
                {
                    return File.ReadAllBytes(path);
                }
                catch (IOException) when (tentativi < TentativiLetturaMax)
                {
                    Thread.Sleep(100);
                }

                // The counter rises only after a caught failure, so the when-filter lets the 21st
                // IOException propagate.
                tentativi++;
            }
        }

        // Rotazione richiesta dalla camera (tag EXIF Orientation): 0/90/180/270.
        private static int ReadExifOrientation(byte[] bytes)
        {
            try
            {
                var decoder = BitmapDecoder.Create(
                    new MemoryStream(bytes),
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.None);

                // Tag 274 in the JPEG APP1 IFD is the EXIF Orientation tag; images without it,
                // including ones whose metadata cannot be queried, give 0.
                if (decoder.Frames.Count > 0
                    && decoder.Frames[0].Metadata is BitmapMetadata meta
                    && meta.ContainsQuery("/app1/ifd/{ushort=274}"))
                {
                    var val = meta.GetQuery("/app1/ifd/{ushort=274}");

                    if (val != null)
                    {
                        // Only the plain rotations are mapped; mirrored values (2, 4, 5, 7) and 1
                        // all give 0.
                        return Convert.ToUInt16(val) switch
                        {
                            6 => 90,
                            3 => 180,
                            8 => 270,
                            _ => 0
                        };
                    }
                }
            }
            catch
            {
            }

            return 0;
        }

        // Data URI JPEG della miniatura: decodifica a sizePx, ruota secondo il tag
        // orientamento camera, encode JPEG a qualita' jpegQuality.
        private static string GetThumbnailBase64(string path, int sizePx, int jpegQuality)
        {
            return
                "data:image/jpeg;base64," +
                Convert.ToBase64String(
                    CreateThumbnailJpeg(
                        path,
                        sizePx,
                        jpegQuality));
        }

        private static byte[] CreateThumbnailJpeg(
            string path,
            int sizePx,
            int jpegQuality)
        {
            // The file is read once, and the same bytes feed both decoding and the orientation
            // lookup.
            var filebytes =
                ReadFileWithRetry(path);

            var image = new BitmapImage();

            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Only width is constrained, so a 4000×6000 portrait decoded at 640 comes out 640×960;
            // the check below scales it down further.
            image.DecodePixelWidth = sizePx;
            image.StreamSource = new MemoryStream(filebytes);
            image.EndInit();
            image.Freeze();

            BitmapSource bitmap =
                image;

            int maxDim =
                Math.Max(image.PixelWidth, image.PixelHeight);

            // Brings the longer side down to sizePx: 640/960 ≈ 0.667 turns 640×960 into about
            // 427×640.
            if (maxDim > sizePx)
            {
                double scale =
                    (double)sizePx / maxDim;

                var scaled =
                    new TransformedBitmap(
                        image,
                        new ScaleTransform(scale, scale)
                    );

                scaled.Freeze();

                bitmap = scaled;
            }

            // Rotation is applied after scaling, so a 90° turn swaps the final width and height.
            int rotation =
                ReadExifOrientation(filebytes);

            if (rotation != 0)
            {
                var rotated =
                    new TransformedBitmap(
                        bitmap,
                        new RotateTransform(rotation)
                    );

                rotated.Freeze();

                bitmap = rotated;
            }

            // Every intermediate bitmap is frozen, which lets this run on the pre-building thread
            // as well as the UI thread.
            var encoder = new JpegBitmapEncoder
            {
                QualityLevel =
                    jpegQuality
            };

            encoder.Frames.Add(
                BitmapFrame.Create(bitmap)
            );

            using var encoded =
                new MemoryStream();

            encoder.Save(encoded);

            return encoded.ToArray();
        }

        private static string GetThumbnailCachePath(string path)
        {
            // FileInfo.Length throws for a missing file; GetOrCreateThumbnail catches that and
            // tries without the cache.
            var info = new FileInfo(path);

            // Any change to the file's size or write time gives a new key, so an edited photo gets
            // a fresh thumbnail; old cache files are left in place.
            var chiave =
                path.ToLowerInvariant() + "|" +
                info.Length.ToString() + "|" +
                info.LastWriteTimeUtc.Ticks.ToString();

            // ToHexString returns upper-case hex, so cache names are 32 upper-case characters plus
            // ".jpg".
            var hash =
                Convert.ToHexString(
                    MD5.HashData(
                        Encoding.UTF8.GetBytes(chiave)));

            return Path.Combine(_cartellaMiniature, hash + ".jpg");
        }

        private static byte[] GetOrCreateThumbnail(string path)
        {
            try
            {
                var cachePath = GetThumbnailCachePath(path);

                // A cache hit returns stored bytes without decoding the photo.
                if (File.Exists(cachePath))
                    return File.ReadAllBytes(cachePath);

                var bytes = CreateThumbnailJpeg(path, 640, 78);

                Directory.CreateDirectory(_cartellaMiniature);

                File.WriteAllBytes(cachePath, bytes);

                return bytes;
            }
            catch
            {
                // Any failure, including a failed cache write after the thumbnail was built,
                // causes a second build without caching; an exception here reaches the caller.
                return CreateThumbnailJpeg(path, 640, 78);
            }
        }

        #region Webcam service
        /// <summary>
        /// Each service is stopped in its own try, so one failure does not keep the others running.
        /// </summary>
        private void StopAllLiveViews()
        {
            try { _canon?.StopLiveView(); } catch { }
            try { _sony?.StopLiveView(); } catch { }
            try { _webcam?.StopLiveView(); } catch { }
        }
        #endregion
        #region FileWatcher
        /// <summary>
        /// The folder argument is ignored; both handlers reload _cartellaCorrente.
        /// </summary>
        private void OnTessereFolderChanged(string percorso)
        {
            RefreshView();
        }

        private void OnFolderSelected(string percorso)
        {
            RefreshView();
        }

        /// <summary>
        /// Creations and renames go to new-file handling, which opens the file's folder with it
        /// selected.
        /// </summary>
        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            AvviaNewTessere(e.FullPath);
        }

        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            AvviaNewTessere(e.FullPath);
        }

        private void OnFolderChanged(object sender, FileSystemEventArgs e)
        {
            HandleFolderChange(e.FullPath);
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            HandleFolderChange(e.FullPath);
        }

        private void OnWatchedFileRenamed(object sender, RenamedEventArgs e)
        {
            HandleFolderChange(e.FullPath);
        }

        /// <summary>
        /// Replaces the watcher on TessereFolder; if creation fails, _watcher stays null and only a
        /// log line is written.
        /// </summary>
        private void AvviaWatcher()
        {
            _watcher?.Dispose();
            _watcher = null;
            try
            {
                // Changes and deletions only trigger a refresh of the current folder, while
                // creations and renames trigger new-file handling.
                var w = new FileSystemWatcher(TessereFolder);
                w.Created += OnFileCreated;
                w.Renamed += OnFileRenamed;
                w.Changed += OnFileChanged;
                w.Deleted += OnFolderChanged;
                w.EnableRaisingEvents = true;
                _watcher = w;
            }
            catch (Exception ex)
            {
                LogJs("Controllo cartella non avviato: " + ex.Message);
            }
        }

        /// <summary>
        /// The archive watcher covers subfolders and reports renames and deletions only; its
        /// creation failing does not stop the save-folder watcher.
        /// </summary>
        private void StartWatchers()
        {
            AvviaWatcher();
            try
            {
                var w = new FileSystemWatcher(CartellaArchivio) { IncludeSubdirectories = true };
                w.Renamed += OnWatchedFileRenamed;
                w.Deleted += OnFolderChanged;
                w.EnableRaisingEvents = true;
                _watcherArchivio = w;
            }
            catch (Exception ex)
            {
                LogJs("Controllo archivio non avviato: " + ex.Message);
            }
        }

        // Una foto nuova viene aperta una sola volta, quando il file è completo.
        private void AvviaNewTessere(string path)
        {
            // Temporary files and other types are ignored before any task starts.
            if (!_watchEstensioni.Contains(Path.GetExtension(path).ToLowerInvariant()))
                return;
            // While a path is in _watchInCorso, further events for it (a Created followed by
            // Changed or Renamed, for example) start no new task.
            if (!_watchInCorso.TryAdd(path, 0))
                return;
            // The task runs without being awaited; WatchPathTask receives this window as its
            // Owner.
            _ = new WatchPathTask { path = path, Owner = this }.RunAsync();
        }

        private void ProcessWatchedFile(string path)
        {
            // Switches the view to the new file's folder with that file selected, so a photo saved
            // in the watched folder replaces whatever folder was shown.
            LoadFolderPhotos(Path.GetDirectoryName(path)!, Path.GetFileName(path));
        }

        // Chiamato dai watcher fuori dal thread della UI.
        private void HandleFolderChange(string path)
        {
            // The field is read once into a local because this runs on a watcher thread while the
            // UI thread may change it.
            string? corrente = _cartellaCorrente;
            // Matching paths queue a refresh on the UI thread without waiting; other changes are
            // ignored.
            if (!string.IsNullOrEmpty(corrente) && path.StartsWith(corrente, StringComparison.OrdinalIgnoreCase))
                Dispatcher.BeginInvoke((Action)RefreshView);
        }

        private void RefreshView()
        {
            // Does nothing before the first successful load.
            if (!string.IsNullOrEmpty(_cartellaCorrente))
                LoadFolderPhotos(_cartellaCorrente, null);
        }

        /// <summary>
        /// Reloads the current folder and resends the save folder and SendStateToWeb's state, all
        /// with null arguments for the latter.
        /// </summary>
        private void RefreshAll()
        {
            RefreshView();
            SendFolderInfo();
            SendStateToWeb(null, null, null);
        }
        #endregion
    }
}
