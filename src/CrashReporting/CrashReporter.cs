using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace CrashReporting
{
    /// <summary>
    /// Cattura le eccezioni non gestite, le salva in un file pending e le invia al server dei crash.
    ///
    /// BEST-EFFORT totale: rete/salvataggio falliti → silenzio, l'app si comporta come prima.
    /// </summary>
    internal static class CrashReporter
    {
        /// <summary>Licenza attiva, inclusa in ogni report.</summary>
        internal static string? Licenza;

        private const string Url = "https://crash-reports.example/crash-log.php";

        /// <summary>
        /// Set by the first report; later non-fatal reports are dropped, but fatal ones still
        /// overwrite the pending file.
        /// </summary>
        private static bool _inviato;

        private static string PendingFile => Path.Combine(StoragePaths.Impostazioni, "crash-pending.json");

        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>Aggancia i tre punti di raccolta delle eccezioni non gestite.</summary>
        internal static void RegisterGlobalHandlers(System.Windows.Application app)
        {
            app.DispatcherUnhandledException +=
                (_, e) =>
                {
                    // Marked fatal, so it is only written to disk and sent on the next start by
                    // SendPendingLogs.
                    WriteCrashLog(e.Exception, "QA.UnhandledException", true);
                    try
                    {
                        System.Windows.MessageBox.Show("Si è verificato un errore imprevisto:\n\n" + e.Exception.Message + "\n\nIl report è stato salvato.",
                            "Errore", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                    catch { }
                };
            AppDomain.CurrentDomain.UnhandledException +=
                (_, e) => { if (e.ExceptionObject is Exception ex) WriteCrashLog(ex, "AppDomain.UnhandledException", e.IsTerminating); };
            TaskScheduler.UnobservedTaskException +=
                (_, e) => { WriteCrashLog(e.Exception, "TaskScheduler.UnobservedTaskException", false); e.SetObserved(); };
        }

        /// <summary>Salva il report e, se non fatale, prova a spedirlo subito.</summary>
        internal static void WriteCrashLog(Exception ex, string dove, bool fatale)
        {
            // Un solo report per sessione, salvo gli errori fatali (spediti al riavvio da SendPendingLogs).
            if (_inviato && !fatale) return;
            _inviato = true;
            try
            {
                var ultime = "";
                try
                {
                    var log = Path.Combine(StoragePaths.Impostazioni, "activity.log");
                    // Keeps the last 20000 characters: a 50000-character log is cut from position
                    // 30000.
                    if (File.Exists(log)) { var t = File.ReadAllText(log); ultime = t.Length <= 20000 ? t : t.Substring(t.Length - 20000); }
                }
                catch { }

                var payload = JsonHelper.ToJson(new (string, object?)[]
                {
                    ("timestamp", DateTime.UtcNow.ToString("O")),
                    ("dove", dove),
                    ("fatale", fatale),
                    ("tipo", ex.GetType().FullName),
                    ("messaggio", ex.Message),
                    ("stackTrace", ex.ToString()),
                    ("log", ultime),
                    ("version", typeof(CrashReporter).Assembly.GetName().Version?.ToString(3) ?? ""),
                    ("os", Environment.OSVersion.VersionString),
                    ("machine", Environment.MachineName),
                    ("Licenza", Licenza ?? "")
                });

                Directory.CreateDirectory(Path.GetDirectoryName(PendingFile)!);
                // Only one pending report exists; each new report replaces the previous one.
                File.WriteAllText(PendingFile, payload);
                // Not awaited; on a 2xx InviaPending deletes the file if it still holds this report.
                if (!fatale) _ = InviaPending(payload);
            }
            catch { }
        }

        /// <summary>Invia subito un report manuale con le ultime righe del log.
        /// Ritorna true se il server risponde 2xx.</summary>
        internal static async Task<bool> SendLogAsync(string messaggio = "")
        {
            try
            {
                var ultime = "";
                try
                {
                    var log = Path.Combine(StoragePaths.Impostazioni, "activity.log");
                    // Manual reports carry twice as much log, the last 40000 characters.
                    if (File.Exists(log)) { var t = File.ReadAllText(log); ultime = t.Length <= 40000 ? t : t.Substring(t.Length - 40000); }
                }
                catch { }

                var payload = JsonHelper.ToJson(new (string, object?)[]
                {
                    ("timestamp", DateTime.UtcNow.ToString("O")),
                    ("dove", "manuale"),
                    ("fatale", false),
                    ("tipo", "Manual"),
                    ("messaggio", string.IsNullOrWhiteSpace(messaggio) ? "Diagnosi manuale" : (messaggio.Length > 2000 ? messaggio.Substring(0, 2000) : messaggio)),
                    ("stackTrace", ""),
                    ("log", ultime),
                    ("version", typeof(CrashReporter).Assembly.GetName().Version?.ToString(3) ?? ""),
                    ("os", Environment.OSVersion.VersionString),
                    ("machine", Environment.MachineName),
                    ("Licenza", Licenza ?? "")
                });

                using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
                using (var response = await _http.PostAsync(Url, content).ConfigureAwait(false))
                    return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>Riprova il crash rimasto in sospeso da una sessione precedente, da chiamare all'avvio.
        /// Il file viene cancellato solo dopo il 2xx.</summary>
        internal static void SendPendingLogs()
        {
            try
            {
                if (!File.Exists(PendingFile)) return;
                // Startup waits at most 4 s; a slower POST keeps going in the background and can
                // still delete the file, unless a newer report has replaced it.
                InviaPending(File.ReadAllText(PendingFile)).Wait(TimeSpan.FromSeconds(4));
            }
            catch { }
        }

        /// <summary>
        /// POST JSON, timeout breve, nessun retry, nessun buffer.
        /// </summary>
        private static async Task InviaPending(string payload)
        {
            try
            {
                using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
                using (var response = await _http.PostAsync(Url, content).ConfigureAwait(false))
                    if (response.IsSuccessStatusCode)
                        try { if (File.ReadAllText(PendingFile) == payload) File.Delete(PendingFile); } catch { }   // 2xx → via, se nel frattempo non è stato sostituito; se salta, alla prossima riprova
            }
            catch { }                                                 // nessun retry
        }
    }
}
