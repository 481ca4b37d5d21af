/*
 * Runs the main window's startup and licence gate. On load it restores a DPAPI-protected licence
 * key, but treats the licence as active only if a saved, server-approved state decrypts and
 * matches the same key and machine; it then refreshes credits and starts the update and archive
 * checks. Licence data lives in instance fields that LeggiDatiLicenza fills from either a server
 * reply or the saved file, and SendStateToWeb sends a snapshot of them to the page. WebView setup
 * wires page messages, camera events, watchers, polling and a heartbeat, and every page message
 * goes through PostaAllaPagina so it runs on the UI thread. ShowLicenseDialogAsync and
 * SendStateToWeb share a TaskCompletionSource, which completes when a state with an active licence
 * is sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using CrashReporting;

namespace Fototessere
{
    public partial class MainWindow : Window
    {
        // Stato della licenza (ultimo esito del server, salvato in StatoLicenzaFile)
        private string? _chiaveLicenza;
        /// <summary>
        /// Set only when a saved state verifies or the server confirms an activation;
        /// SendStateToWeb reads it to decide whether to complete the pending licence dialog.
        /// </summary>
        private bool _licenzaAttiva;
        /// <summary>
        /// Holds the trimmed, upper-cased code from an activation whose error matched one specific
        /// value and came with extra data.
        /// </summary>
        private string? _codicePendente;
        private string _nomeStudio = "";
        private string _contattiStudio = "";
        /// <summary>
        /// Credit balance; it stays unchanged when a reply lacks the field or a refresh fails.
        /// </summary>
        private int _creditiTotali;
        private bool _isTrial;
        private bool _trialScaduto;
        /// <summary>
        /// These flags become true only when the JSON property is literally true; missing or
        /// non-boolean values read as false.
        /// </summary>
        private bool _richiedeRete;
        /// <summary>
        /// Replaced by each ShowLicenseDialogAsync call; SendStateToWeb completes it with true, and
        /// TrySetResult makes repeated completions harmless.
        /// </summary>
        private TaskCompletionSource<bool>? _dialogoLicenza;

        private bool _rientroDaCheckout;
        private bool _chiusuraConfermata;

        /// <summary>
        /// Created by StartHeartbeat and cancelled in RilasciaRisorse, which is the only shown way
        /// the heartbeat loop is stopped.
        /// </summary>
        private CancellationTokenSource? _heartbeatCts;
        private int _heartbeatFalliti;

        // =========================================================
        //  CICLO DI VITA
        // =========================================================
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Pending crash logs are sent first; the key is then attached to the reporter so later
            // reports carry it.
            CrashReporter.SendPendingLogs();
            InitializeTitleBar();
            ApplyTheme();
            _chiaveLicenza = LoadLicenseKey();
            CrashReporter.Licenza = _chiaveLicenza;
            // Only the first seven characters of the key go into the log, or fewer for a shorter
            // key: a 20-character key logs 7 characters, a 4-character key logs all 4.
            LogJs(AppResources.Strings.dz() + (string.IsNullOrEmpty(_chiaveLicenza) ? AppResources.Strings.EB()
                              : AppResources.Strings.EA() + _chiaveLicenza.Substring(0, Math.Min(7, _chiaveLicenza.Length)) + AppResources.Strings.Ea()));

            // === GESTIONE LICENZA — controllo iniziale obbligatorio ===
            if (string.IsNullOrEmpty(_chiaveLicenza))
            {
                // Nessuna licenza salvata
                bool ok = await ShowLicenseDialogAsync(AppResources.Strings.h(), true);
                // A dialog closed without activation still sends the page a state with
                // licenzaAttiva false. After a successful activation, ActivateLicenseAsync has
                // already sent the state and started background checks, so this path simply
                // returns.
                if (!ok) SendStateToWeb(null, null, null);
                return;
            }
            // A stored key alone is not enough: the licence is active only if the saved state
            // decrypts with this key and machine and matches both.
            if (VerifyLicense())
            {
                _licenzaAttiva = true;
                SendStateToWeb(null, null, null);
            }
            // Credits are refreshed and background checks started even when verification fails, as
            // long as a key exists.
            await RefreshCreditsAsync();
            StartBackgroundChecks();
        }

        private void InitializeTitleBar()
        {
            Title = AppResources.Strings.G() + " " + typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        }

        private void ApplyTheme()
        {
            Background = new SolidColorBrush(Color.FromRgb(0x13, 0x16, 0x1C));
        }

        private static void InitializeBridge()
        {
            // Sends the log output of all three camera services to LogJs; the method can be static
            // because it only sets these loggers.
            CanonSdkService.Logger = LogJs;
            SonySdkService.Logger = LogJs;
            WebcamService.Logger = LogJs;
        }

        private void StartCameraMonitor()
        {
            // All three sources share the same handlers, so photos, frames and connections are
            // handled alike whatever camera produced them; only Canon and Sony report errors here.
            _canon.PhotoReady += OnPhotoReady;
            _sony.PhotoReady += OnPhotoReady;
            _webcam.PhotoReady += OnPhotoReady;
            _canon.LiveFrame += OnLiveFrame;
            _sony.LiveFrame += OnLiveFrame;
            _webcam.LiveFrame += OnLiveFrame;
            _canon.Errore += msg => MostraMessaggio(msg, true);
            _sony.Errore += msg => MostraMessaggio(msg, true);
            _canon.CameraCollegata += OnCameraCollegata;
            _sony.CameraCollegata += OnCameraCollegata;
            _webcam.CameraCollegata += OnCameraCollegata;
        }

        private async void OnPhotoReady(string path)
        {
            // The photo goes on only when LeggiJpegStabileAsync returns bytes; a null result drops
            // it without any message.
            byte[]? bytes = await LeggiJpegStabileAsync(path);
            if (bytes != null) await ScattaFoto(bytes);
        }

        /// <summary>
        /// Each frame is base64-encoded into a liveview message, so the payload is about four
        /// thirds the size of the JPEG.
        /// </summary>
        private void OnLiveFrame(byte[] jpeg) =>
            PostaAllaPagina(JsonHelper.ToJson(("tipo", "liveview"), ("jpeg", Convert.ToBase64String(jpeg))));

        private void OnCameraCollegata()
        {
            SendWebcamInfo();
            UpdateLiveViewState();
        }

        private void StartCameraPolling()
        {
            // Connections start without being awaited; the discards mean their failures are not
            // observed here.
            _ = _canon.ConnectAsync();
            _ = _sony.ConnectAsync();
            ListaWebcam();
        }

        private void StartHeartbeat()
        {
            _heartbeatCts = new CancellationTokenSource();
            // The loop is not awaited and stops only through the token that RilasciaRisorse
            // cancels.
            _ = new HeartbeatLoopClosure { Owner = this, token = _heartbeatCts.Token }.RunAsync();
        }

        private void RilasciaRisorse()
        {
            // Cancel is wrapped so that an exception there cannot skip the disposals that follow.
            try { _heartbeatCts?.Cancel(); } catch { }
            _watcher?.Dispose();
            _watcherArchivio?.Dispose();
            StopAllLiveViews();
            _canon?.Dispose();
            _sony?.Dispose();
        }

        private void StartBackgroundChecks()
        {
            // Neither call is awaited; CheckForUpdates is async void and catches its own errors.
            CheckForUpdates();
            RiordinaArchivio();
        }

        private void ReportUpdateProgress(string fase, int perc, string versione)
        {
            // Progress can arrive from another thread, so the values are captured in a closure and
            // queued on the UI dispatcher.
            Dispatcher.BeginInvoke(new Action(new ProgressReportClosure { Owner = this, fase = fase, perc = perc, versione = versione }.Post));
        }

        // Invia un messaggio alla pagina dal thread della UI, da qualunque thread arrivi.
        private void PostaAllaPagina(string json)
        {
            // BeginInvoke queues the post without blocking the caller, and posts at the same
            // priority run on the UI thread in call order.
            Dispatcher.BeginInvoke(new Action(new WebMessageClosure { Owner = this, json = json }.Post));
        }

        // =========================================================
        //  LICENZA
        // =========================================================
        private static string ChiaveFile => Path.Combine(StoragePaths.Impostazioni, "licenza.dat");

        /// <summary>
        /// Kept apart from the key file because it is encrypted with different entropy that depends
        /// on the key and the machine.
        /// </summary>
        private static string StatoLicenzaFile => Path.Combine(StoragePaths.Impostazioni, "stato-licenza.dat");

        private static string? LoadLicenseKey()
        {
            try
            {
                if (!File.Exists(ChiaveFile)) return null;
                // Any failure, such as a corrupt file or one protected by another Windows user,
                // yields null and so leads to the mandatory licence dialog.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(ChiaveFile), _dpapiEntropy, DataProtectionScope.CurrentUser));
            }
            catch { return null; }
        }

        private static void SaveLicenseKey(string? chiave)
        {
            // Null or empty keys are ignored, so an existing key file is never overwritten with
            // nothing.
            if (string.IsNullOrEmpty(chiave)) return;
            try { File.WriteAllBytes(ChiaveFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(chiave), _dpapiEntropy, DataProtectionScope.CurrentUser)); }
            catch (Exception ex) { LogJs("Chiave non salvata: " + ex.Message); }
        }

        // Lo stato salvato si apre solo con la stessa chiave sulla stessa macchina.
        private byte[] EntropiaStato() => _dpapiEntropy.Concat(Encoding.UTF8.GetBytes(_chiaveLicenza + "|" + GetMachineId())).ToArray();

        // Legge i campi della licenza dalla risposta del server o dallo stato salvato.
        private void LeggiDatiLicenza(JsonElement dati)
        {
            // Studio name and contacts are replaced on every call; credits change only when
            // present and readable as a 32-bit integer.
            bool Vero(string nome) => dati.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.True;
            _nomeStudio = ReadJsonString(AppResources.Strings.aP(), dati);
            _contattiStudio = ReadJsonString(AppResources.Strings.ap(), dati);
            if (dati.TryGetProperty(AppResources.Strings.aN(), out var c) && c.TryGetInt32(out int crediti)) _creditiTotali = crediti;
            _isTrial = Vero("trial");
            _trialScaduto = Vero("trialScaduto");
            _richiedeRete = Vero("richiedeRete");
        }

        // Chiamata solo dopo un sì del server: la licenza è attiva e il suo stato si salva.
        private void ApplyLicenseData(Dictionary<string, JsonElement> data)
        {
            // The dictionary is turned back into a single JsonElement so that one reader serves
            // both server replies and the saved file.
            LeggiDatiLicenza(JsonSerializer.SerializeToElement(data));
            _licenzaAttiva = true;
            // The order matters: SaveLicenseState skips saving unless _licenzaAttiva is already
            // true.
            SaveLicenseState();
        }

        // Si salva solo lo stato di una licenza attiva: è il file che VerifyLicense accetta.
        private void SaveLicenseState()
        {
            if (!_licenzaAttiva) return;
            try
            {
                // The key and machine id are also stored inside the encrypted payload, so
                // VerifyLicense can compare them again after decrypting.
                string stato = JsonHelper.ToJson(
                    ("chiave", _chiaveLicenza),
                    ("macchina", GetMachineId()),
                    (AppResources.Strings.aP(), _nomeStudio),
                    (AppResources.Strings.ap(), _contattiStudio),
                    (AppResources.Strings.aN(), _creditiTotali),
                    ("trial", _isTrial),
                    ("trialScaduto", _trialScaduto),
                    ("richiedeRete", _richiedeRete));
                // The entropy includes the current key, so after _chiaveLicenza changes, older
                // state files no longer decrypt.
                File.WriteAllBytes(StatoLicenzaFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(stato), EntropiaStato(), DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) { LogJs("Stato licenza non salvato: " + ex.Message); }
        }

        // Vero solo se l'ultimo sì del server è stato salvato per questa chiave e questa macchina.
        private bool VerifyLicense()
        {
            try
            {
                if (string.IsNullOrEmpty(_chiaveLicenza) || !File.Exists(StatoLicenzaFile)) return false;
                // A different key or machine id gives different entropy, so Unprotect throws and
                // the catch returns false.
                byte[] stato = ProtectedData.Unprotect(File.ReadAllBytes(StatoLicenzaFile), EntropiaStato(), DataProtectionScope.CurrentUser);
                using var doc = JsonDocument.Parse(stato);
                if (ReadJsonString("chiave", doc.RootElement) != _chiaveLicenza || ReadJsonString("macchina", doc.RootElement) != GetMachineId())
                    return false;
                // Fields are loaded only after both the key and the machine id match.
                LeggiDatiLicenza(doc.RootElement);
                return true;
            }
            catch { return false; }
        }

        private void SendStateToWeb(string? errore, object? extra, string? operazione)
        {
            PostaAllaPagina(JsonHelper.ToJson(
                ("tipo", "stato"),
                ("chiave", _chiaveLicenza),
                ("licenzaAttiva", _licenzaAttiva),
                ("nomeStudio", _nomeStudio),
                ("contattiStudio", _contattiStudio),
                ("crediti", _creditiTotali),
                ("trial", _isTrial),
                ("trialScaduto", _trialScaduto),
                ("richiedeRete", _richiedeRete),
                ("machineId", GetMachineId()),
                ("errore", errore),
                ("extra", extra),
                ("operazione", operazione)));
            // Completing here lets a pending ShowLicenseDialogAsync finish whenever any path
            // reports an active licence.
            if (_licenzaAttiva) _dialogoLicenza?.TrySetResult(true);
        }

        // La pagina mostra la richiesta di licenza; si chiude con l'attivazione (true) o con ModalChiuso (false).
        private Task<bool> ShowLicenseDialogAsync(string errore, bool obbligatoria)
        {
            // Only the newest source can be completed by SendStateToWeb, because the field is
            // replaced here.
            _dialogoLicenza = new TaskCompletionSource<bool>();
            PostaAllaPagina(JsonHelper.ToJson(("tipo", "licenza"), ("errore", errore), ("obbligatoria", obbligatoria)));
            return _dialogoLicenza.Task;
        }

        private async Task InitializeWebViewAsync()
        {
            try
            {
                string userData = StoragePaths.Impostazioni;
                // The settings folder is used as WebView2 user data, so browser data sits next to
                // the licence files.
                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                await web.EnsureCoreWebView2Async(env);

                web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    AppResources.Strings.Eb(),
                    AppContext.BaseDirectory,
                    CoreWebView2HostResourceAccessKind.Allow);

                string settingsJs = AppResources.Strings.EC();
                // The default settings are used when the file is missing, unreadable or not valid
                // JSON; the parse result only validates and is not kept.
                try { if (File.Exists(SettingsPath)) settingsJs = File.ReadAllText(SettingsPath); } catch { }
                try { JsonDocument.Parse(settingsJs); }
                catch { settingsJs = AppResources.Strings.EC(); }
                // The settings JSON is placed between two fixed fragments and runs before page
                // scripts in every new document.
                string loaderJs = AppResources.Strings.Ec() + settingsJs + AppResources.Strings.ED();
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(loaderJs);

                // The handler is attached before navigation starts, so messages from the first
                // page load are received.
                web.CoreWebView2.WebMessageReceived += Web_MessageRecibida;

                // The file's last write time in ticks becomes part of the address, so a rewritten
                // file produces a different URL.
                long v = File.GetLastWriteTimeUtc(Path.Combine(AppContext.BaseDirectory, AppResources.Strings.Ed())).Ticks;
                web.CoreWebView2.Navigate(AppResources.Strings.EE() + v);

                // These services start only after navigation is requested; a failure earlier in
                // the try skips all of them and shows only a warning box.
                InitializeBridge();
                StartWatchers();
                StartCameraMonitor();
                StartCameraPolling();
                StartHeartbeat();
            }
            catch (Exception ex)
            {
                MessageBox.Show(AppResources.Strings.Ee() + ex.Message, AppResources.Strings.G(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Aggiorna i crediti dal server e li comunica alla WebView (solo se c'è una licenza)
        private async Task RefreshCreditsAsync()
        {
            if (string.IsNullOrEmpty(_chiaveLicenza)) return;
            try
            {
                using var body = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    [AppResources.Strings.du()] = AppResources.Strings.EF(),
                    [AppResources.Strings.al()] = _chiaveLicenza
                });
                // Network, parse and type errors are all swallowed; the balance changes only when
                // the reply has the credits field and GetInt32 succeeds.
                using var resp = await _licenzaHttp.PostAsync(AppResources.Strings.Ef(), body);
                string json = await resp.Content.ReadAsStringAsync();
                var obj = JsonDocument.Parse(json).RootElement;
                if (obj.TryGetProperty(AppResources.Strings.aN(), out var c))
                {
                    _creditiTotali = c.GetInt32();
                    SendStateToWeb(null, null, null); // aggiorna la WebView con il nuovo totale
                }
            }
            catch { /* offline o errore: il saldo resta quello precedente */ }
        }

        // === AGGIORNAMENTO — controllo all'avvio ===
        // Se la versione sul server è più alta di quella in esecuzione, passa i dati
        // (url, nuova, note, checksum) all'interfaccia. In caso di errori di rete
        // o parsing fallito, ignora silenziosamente e riprova al prossimo avvio.
        private async void CheckForUpdates()
        {
            var info = new UpdateInfo();
            info.Owner = this;
            try
            {
                // A missing assembly version counts as 0.0.0, so any readable remote version is
                // newer.
                Version myVersion = typeof(MainWindow).Assembly.GetName().Version ?? new(0, 0, 0);
                string body = await _licenzaHttp.GetStringAsync(AppResources.Strings.EG() + myVersion.ToString(3));
                var j = JsonDocument.Parse(body).RootElement;

                // Una risposta senza esito positivo va ignorata senza segnalare nulla all'utente.
                if (!j.TryGetProperty(AppResources.Strings.Eg(), out var suc) || !suc.GetBoolean()) return;

                // Each field falls back to the same default when it is absent or null.
                info.url      = j.TryGetProperty(AppResources.Strings.EH(), out var u)  ? (u.GetString()  ?? AppResources.Strings.h()) : AppResources.Strings.h();
                info.nuova    = j.TryGetProperty(AppResources.Strings.Eh(), out var v)  ? (v.GetString()  ?? AppResources.Strings.h()) : AppResources.Strings.h();
                info.note     = j.TryGetProperty(AppResources.Strings.EI(), out var nt) ? (nt.GetString() ?? AppResources.Strings.h()) : AppResources.Strings.h();
                info.checksum = j.TryGetProperty(AppResources.Strings.Ei(), out var cs) ? (cs.GetString() ?? AppResources.Strings.h()) : AppResources.Strings.h();

                if (info.url.StartsWith(AppResources.Strings.EJ()) &&
                    Version.TryParse(info.nuova, out var vNuova) &&              // versione remota leggibile
                    vNuova.CompareTo(myVersion) > 0)                             // ed effettivamente più recente
                {
                    // Start runs on the UI thread, using the UpdateInfo filled above.
                    await Dispatcher.BeginInvoke(new Action(info.Start));
                }
            }
            catch { /* offline o errore: riprova al prossimo avvio */ }
        }

        // Attende che il file sia scritto del tutto (apribile in esclusiva e non vuoto)
        private static async Task<bool> WaitForFileReadyAsync(string path)
        {
            // Up to 60 attempts spaced 150 ms apart, so about 9 seconds before giving up.
            for (int i = 0; i < 60; i++)
            {
                try
                {
                    // FileShare.None fails while the writer still holds the file open, and a file
                    // that is still empty also waits for another round.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                    if (fs.Length > 0L) return true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch { return false; }
                await Task.Delay(150);
            }
            return false;
        }

        // Attiva la licenza con il codice inserito: se il server conferma, la salva
        // e la rende attiva; altrimenti comunica l'errore all'interfaccia.
        private async Task ActivateLicenseAsync(string codice)
        {
            // The code is normalized, so " abc-1 " is sent and stored as "ABC-1".
            codice = codice.Trim().ToUpperInvariant();
            try
            {
                using var body = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    [AppResources.Strings.du()] = AppResources.Strings.aX(),
                    [AppResources.Strings.dV()] = codice,
                    [AppResources.Strings.dv()] = GetMachineId(),
                    [AppResources.Strings.dW()] = GetMachineName(),
                    [AppResources.Strings.dw()] = GetHardwareFingerprint(false)
                });
                using var resp = await _licenzaHttp.PostAsync(AppResources.Strings.dX(), body);
                var data = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(await resp.Content.ReadAsStringAsync());
                // Success needs the reply field to be boolean true; a non-boolean value throws,
                // and the catch reports the generic error.
                if (data != null && data.TryGetValue(AppResources.Strings.dx(), out var ok) && ok.GetBoolean())
                {
                    _chiaveLicenza = codice;
                    _licenzaAttiva = true;
                    // _chiaveLicenza must be set before this call, because the state file's
                    // entropy is built from the current key.
                    ApplyLicenseData(data);
                    SaveLicenseKey(codice);
                    SendStateToWeb(null, null, null);
                    StartBackgroundChecks();
                    return;
                }
                // When the reply has no error text, the same string used as the property name
                // becomes the error value.
                string errore = data != null && data.TryGetValue(AppResources.Strings.Bb(), out var err)
                    ? (err.GetString() ?? AppResources.Strings.Bb())
                    : AppResources.Strings.Bb();
                // Only one specific error that carries extra data keeps the code in
                // _codicePendente and passes the extra data to the page.
                if (errore == AppResources.Strings.dY() && data != null && data.TryGetValue(AppResources.Strings.dy(), out var extra))
                {
                    _codicePendente = codice;
                    SendStateToWeb(errore, extra, AppResources.Strings.aX());
                    return;
                }
                SendStateToWeb(errore, null, AppResources.Strings.aX());
            }
            catch
            {
                // Network failures and unreadable replies end here with a fixed error for the same
                // operation.
                SendStateToWeb(AppResources.Strings.dZ(), null, AppResources.Strings.aX());
            }
        }

        // Imposta il formato preferito della webcam e, se la live view è attiva, la riavvia.
        private async void ChangeWebcamFormat(string? spec)
        {
            if (_webcam == null) return;
            // One special value resets the preferred format to the default string; any other
            // value, including null, is stored as given.
            _webcam.FormatoPreferito = spec == AppResources.Strings.Ej() ? AppResources.Strings.h() : spec;
            // With live view off, the new format waits for the next start; with it on, live view
            // is restarted so the format applies, and then the page is updated.
            if (!_webcam.IsLiveViewOn) return;
            await _webcam.StopLiveViewAsync();
            await _webcam.StartLiveViewAsync();
            SendWebcamInfo();
            UpdateLiveViewState();
        }
    }
}
