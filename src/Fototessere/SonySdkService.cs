using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Fototessere;

/// <summary>
/// Wrapper C# di SonyCameraWrapper.dll (Camera Remote SDK di Sony).
///
/// Connessione USB:  ConnectAsync()
/// Connessione Ethernet:  ConfigureEthernet(ip, mac, user, pass) + ConnectAsync()
///
/// Gli eventi vengono sollevati sul Dispatcher UI passato al costruttore.
/// </summary>
public sealed class SonySdkService : IDisposable
{
    /// <summary>
    /// Every export below uses this one native library and the Cdecl convention; a mismatch
    /// corrupts the stack on return.
    /// </summary>
    private const string DLL = "SonyCameraWrapper.dll";

    /// <summary>
    /// Serializes every native call, because the poll, live view, shutter and reconnect paths run
    /// on different threads.
    /// </summary>
    private readonly object _sdkLock = new object();
    private readonly Dispatcher _ui;

    private string _saveFolder = "";
    private string _ip = "", _mac = "", _user = "", _pass = "";

    private volatile bool _connected;
    private volatile bool _init;

    private CancellationTokenSource? _cts;
    private Task? _connTask, _photoTask;

    private bool _isConnectedNonSupportato;
    private int _pingFalliti;

    /// <summary>Percorso JPEG locale della foto appena scattata (e salvata nella cartella `_saveFolder`).</summary>
    public event Action<string>? PhotoReady;
    /// <summary>Messaggio d'errore per l'utente.</summary>
    public event Action<string>? Errore;
    /// <summary>Emesso quando la Sony si collega.</summary>
    public event Action? CameraCollegata;

    public bool IsConnected => _connected;

    /// <summary>
    /// Logger iniettabile: messaggi del SonySdkService (connessione, live view, shutter, disconnect...)
    /// vengono inoltrati qui come stringhe. Se null i messaggi vengono scartati silenziosamente.
    /// </summary>
    internal static Action<string>? Logger;

    // -- DLL exports --

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] private static extern void Sony_Release();
    /// <summary>
    /// User and password go out as ANSI strings, while the save folder further down is marshalled
    /// as UTF-16.
    /// </summary>
    [DllImport(DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int Sony_ConnectAuto([MarshalAs(UnmanagedType.LPStr)] string user, [MarshalAs(UnmanagedType.LPStr)] string pass);
    [DllImport(DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int Sony_ConnectEthernet([MarshalAs(UnmanagedType.LPStr)] string ip, [MarshalAs(UnmanagedType.LPStr)] string mac, [MarshalAs(UnmanagedType.LPStr)] string user, [MarshalAs(UnmanagedType.LPStr)] string pass);
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] private static extern void Sony_Disconnect();
    /// <summary>
    /// Wide-string marshalling keeps non-ASCII folder names intact.
    /// </summary>
    [DllImport(DLL, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int Sony_SetSaveFolder([MarshalAs(UnmanagedType.LPWStr)] string folder);
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] private static extern int Sony_SetFileTypeJpeg();
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] private static extern int Sony_SetPriorityToPC();
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] private static extern int Sony_TriggerShutterNoWait();
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] private static extern int Sony_PollPhoto(IntPtr buf, int bufSize);
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] private static extern int Sony_IsConnected();

    // -- Live View --
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] private static extern int Sony_StartLiveView();
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] private static extern void Sony_StopLiveView();
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)] private static extern int Sony_GetLiveViewJpeg(IntPtr buf, int bufSize);

    /// <summary>Frame live view JPEG della fotocamera Sony.</summary>
    public event Action<byte[]>? LiveFrame;

    /// <summary>True se il live view e' attivo ADESSO (task in esecuzione).</summary>
    public bool IsLiveViewOn => _lvTask is { IsCompleted: false };
    /// <summary>
    /// The live-view token and task are replaced as a pair by StartLiveView and cleared as a pair
    /// by StopLiveView.
    /// </summary>
    private CancellationTokenSource? _lvCts;
    private Task? _lvTask;
    private const int LvBufferSize = 2_097_152;
    private bool _lvNonSupportato;
    /// <summary>
    /// Set by RiconnetteDaErrore when the feed was running, and consumed after the next successful
    /// connect to restart the feed.
    /// </summary>
    private volatile bool _lvRiparti;

    public string ModelName => "";

    public SonySdkService(Dispatcher ui) => _ui = ui;

    public void SetSaveFolder(string folder)
    {
        _saveFolder = folder;
        try { Directory.CreateDirectory(folder); } catch { }
    }

    public void ConfigureEthernet(string ip, string mac, string user, string pass)
    {
        _ip   = (ip  ?? "").Trim();
        _mac  = (mac ?? "").Trim();
        _user = (user ?? "").Trim();
        _pass = pass ?? "";
    }

    /// <summary>Fa il connect in background con tentativi ripetuti: USB se IP vuoto, Ethernet se IP configurato.</summary>
    public Task<bool> ConnectAsync()
    {
        // Each call cancels the previous token source before replacing it, so the loops of an
        // earlier connection (its poll loop included) stop and never outlive Riavvia or Dispose.
        try { _cts?.Cancel(); } catch { }
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var t = Task.Run(async () =>
        {
            int reconnectAttempt = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (DoConnect())
                    {
                        _connected = true;
                        // The poll loop gets this attempt's token, so cancelling _cts also stops
                        // polling.
                        StartPollLoop(ct);
                        if (_lvRiparti)
                        {
                            _lvRiparti = false;
                            StartLiveView();
                        }
                        _ui.BeginInvoke(() => CameraCollegata?.Invoke());
                        return true;
                    }
                }
                catch (DllNotFoundException) { OnErrore("DLL Sony non trovata."); return false; }
                catch (Exception ex)          { OnErrore("Errore connessione Sony: " + ex.Message); }

                // Backoff: primi 100 fallimenti ogni 3s (reattivo per primo avvio),
                // poi ogni 15s (niente spam nel log per camere disconnesse da ore).
                reconnectAttempt++;
                // With a 3000 ms delay below 100 attempts and 15000 ms after, the 100th retry
                // begins roughly 5 minutes in.
                try { await Task.Delay(reconnectAttempt < 100 ? 3000 : 15000, ct); }
                catch { /* foreground chiudendo */ break; }
            }
            return false;
        });
        _connTask = t;
        return t;
    }

    private bool DoConnect()
    {
        lock (_sdkLock)
        {
            // An empty IP selects auto (USB) discovery; a configured IP selects the Ethernet path
            // with the MAC and credentials.
            int rc = _ip.Length > 0
                ? Sony_ConnectEthernet(_ip, _mac, _user, _pass)
                : Sony_ConnectAuto(_user, _pass);
            // Only -1 leaves _init false; any other code marks the SDK as initialised, so Dispose
            // still calls Sony_Release.
            if (rc == -1) return false;       // DLL non caricata
            _init = true;
            if (rc != 0) return false;

            // These setup return codes are ignored, and the connection counts as successful once
            // the connect itself returns 0.
            Sony_SetPriorityToPC();
            Sony_SetFileTypeJpeg();
            if (!string.IsNullOrEmpty(_saveFolder))
                Sony_SetSaveFolder(_saveFolder);
            return true;
        }
    }

    /// <summary>
    /// Forza un riavvio della procedura di connessione dopo un errore (es. timeout rete).
    /// Libera le risorse, ferma il loop di polling e avvia una nuova connessione.
    /// </summary>
    public void Riavvia()
    {
        // Each wait is capped at 500 ms, so Riavvia may go on while the old tasks are still
        // winding down.
        try { _cts?.Cancel(); } catch {}
        try { _connTask?.Wait(500); } catch {}
        try { _photoTask?.Wait(500); } catch {}
        // Disconnect is sent only if the state still reads connected, so a reconnect already
        // started by RiconnetteDaErrore is not disconnected again.
        if (_connected)
        {
            try { lock (_sdkLock) { Sony_Disconnect(); } } catch {}
            _connected = false;
        }
        ConnectAsync();
    }

    /// <summary>
    /// ⚠ SINCRONO — NON chiamare da UI thread.
    /// </summary>
    public bool TriggerShutter()
    {
        // The shutter call returns at once; the saved file is reported later by the poll loop
        // through PhotoReady.
        if (!_connected) return false;
        int rc;
        lock (_sdkLock) { rc = Sony_TriggerShutterNoWait(); }
        // Any nonzero code is treated as a lost connection and starts a reconnect.
        if (rc != 0) RiconnetteDaErrore($"Sony_TriggerShutterNoWait → {rc}");
        return rc == 0;
    }

    /// <summary>Chiamato quando la Sony risulta disconnessa. Tenta la disconnessione
    /// forzata per liberare la periferica Sony interna, poi riconnette.</summary>
    private void RiconnetteDaErrore(string reason)
    {
        // Clearing _connected first makes repeated reports from the poll, ping and live-view paths
        // collapse into one reconnect.
        if (!_connected) return;
        _connected = false;
        // Must be read before the reconnect, because the live-view loop exits and IsLiveViewOn
        // turns false.
        _lvRiparti = IsLiveViewOn; // memorizza se serve riavviare il feed
        Logger?.Invoke($"Sony disconnessa: {reason}. Tentativo riconnessione…");
        try { lock (_sdkLock) { Sony_Disconnect(); } } catch {}  // libera la periferica
        OnErrore("Connessione Sony interrotta. Ricollegamento automatico in corso…");
        _ = ConnectAsync();
    }

    // -- Loop di polling delle foto --

    private void StartPollLoop(CancellationToken ct)
    {
        // The earlier loop's token was cancelled by ConnectAsync: it gets a moment to end, so it is
        // not kept in place of this one; a loop still alive after that prevents a second one.
        try { _photoTask?.Wait(500); } catch { }
        if (_photoTask is { IsCompleted: false }) return;
        _photoTask = Task.Run(() => PollLoop(ct));
    }

    private void PollLoop(CancellationToken ct)
    {
        const int BUF = 1024;
        var buf = Marshal.AllocHGlobal(BUF);
        try
        {
            int ticks = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    int rc;
                    lock (_sdkLock) { rc = Sony_PollPhoto(buf, BUF); }
                    if (rc > 0)
                    {
                        // rc is taken as the byte length of the ANSI path written into buf, which
                        // can hold at most 1024 bytes.
                        var path = Marshal.PtrToStringAnsi(buf, rc);
                        if (!string.IsNullOrEmpty(path))
                            _ui.BeginInvoke(() => PhotoReady?.Invoke(path));
                    }

                    // Controllo disconnessione: ogni 20 cicli (2s a 100ms), solo se DLL supporta.
                    ticks++;
                    // At about 100 ms per cycle this check runs roughly every 2 s; it stops for
                    // good once the export is found missing.
                    if (_connected && !_isConnectedNonSupportato && ticks % 20 == 0)
                    {
                        int conn;
                        lock (_sdkLock) { conn = Sony_IsConnected(); }
                        if (conn == 0)   // 0 = disconnessa
                            RiconnetteDaErrore($"Sony_IsConnected restituisce {conn}");
                    }

                    // Ping keepalive: rileva sconnessione di rete prima del
                    // prossimo scatto - evita lo stallo dello shutter. ~3s
                    // a 100ms/ciclo.
                    if (_connected && _ip.Length > 0 && ticks % 30 == 0)
                    {
                        bool pingOk = false;
                        try
                        {
                            using var pinger = new System.Net.NetworkInformation.Ping();
                            pingOk = pinger.Send(_ip, 1000).Status == System.Net.NetworkInformation.IPStatus.Success;
                        }
                        catch { /* errori di rete = disconnessione gestibile */ }
                        // Two failed pings in a row, about 6 s apart, are needed before a
                        // reconnect, so one lost packet is tolerated.
                        if (pingOk) _pingFalliti = 0;
                        else if (++_pingFalliti >= 2) { _pingFalliti = 0; RiconnetteDaErrore("ping verso la Sony fallito"); }
                    }
                }
                catch (EntryPointNotFoundException)
                {
                    // The ping and IsConnected exports are the only optional calls here, so a
                    // missing entry point disables the IsConnected check.
                    _isConnectedNonSupportato = true;
                    Logger?.Invoke("[SONY] Questa versione DLL non supporta Sony_IsConnected.");
                }
                catch { /* meglio non bloccare il poll su errori di rete */ }
                if (ct.IsCancellationRequested) return;
                // Waiting on the token makes cancellation end the loop at once rather than after
                // the delay.
                try { Task.Delay(100, ct).Wait(ct); }
                catch { return; }
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    // -- Live View --

    /// <summary>Avvia il live view. No-op se la camera non è collegata o già avviata.
    /// Se la DLL non supporta la feature (versione vecchia) -> no-op silenzioso.</summary>
    public void StartLiveView()
    {
        // A nonzero start code is only logged; the loop still starts and its stall recovery
        // retries the start.
        if (!_connected || IsLiveViewOn || _lvNonSupportato) return;
        try
        {
            int rc;
            lock (_sdkLock) { rc = Sony_StartLiveView(); }
            if (rc != 0) Logger?.Invoke($"[Sony] Sony_StartLiveView → {rc} (camera non pronta/occupata?)");
        }
        catch (EntryPointNotFoundException)
        {
            _lvNonSupportato = true;
            Logger?.Invoke("[Sony] Questa DLL non supporta il live view.");
            return;
        }

        _lvCts = new CancellationTokenSource();
        // The lambda reads _lvCts when it runs; StopLiveView nulls the field, so a loop starting
        // late could read null.
        _lvTask = Task.Run(() => LiveViewLoop(_lvCts!.Token));
        Logger?.Invoke("Sony: live view avviato.");
    }

    /// <summary>Ferma il live view (il background service deve farlo prima di uno scatto).</summary>
    public void StopLiveView()
    {
        // _lvTask is nulled after the wait even if the loop has not finished within 500 ms.
        if (_lvTask == null) return;
        try { _lvCts?.Cancel(); } catch { }
        try { _lvTask?.Wait(500); } catch { }
        _lvTask = null;
        _lvCts?.Dispose();
        _lvCts = null;
        try { lock (_sdkLock) { Sony_StopLiveView(); } } catch { }
        Logger?.Invoke("Sony: live view fermato (pronta per lo scatto).");
    }

    private void LiveViewLoop(CancellationToken ct)
    {
        // Buffer nativo per il JPEG del live view, liberato in `finally`.
        var buf = Marshal.AllocHGlobal(LvBufferSize);
        int noFrames = 0;
        // 15 cycles at 80 ms is about 1.2 s without frames; the budget then doubles to 30 and 60
        // cycles, about 2.4 s and 4.8 s.
        int stallTicksBudget = 15;      // cicli senza frame prima della recovery
        int recoveryAttempts = 0;        // a 3 si torna alla riconnessione

        try
        {
            while (!ct.IsCancellationRequested)
            {
                int delayMs = 80;
                try
                {
                    int len;
                    lock (_sdkLock) { len = Sony_GetLiveViewJpeg(buf, LvBufferSize); }
                    // A length above the buffer size is treated as no frame, so the copy never
                    // reads past the native allocation.
                    if (len > 0 && len <= LvBufferSize)
                    {
                        // Copia il JPEG fuori dal buffer nativo sullo heap gestito.
                        var jpeg = new byte[len];
                        // A fresh array for each frame lets the UI keep it after the native buffer
                        // is reused.
                        Marshal.Copy(buf, jpeg, 0, len);
                        noFrames = 0;
                        stallTicksBudget = 15;   // reset: non è più in stallo
                        recoveryAttempts = 0;    // reset: la live view è viva
                        _ui.BeginInvoke(() => LiveFrame?.Invoke(jpeg));
                    }
                    else if (++noFrames >= stallTicksBudget)
                    {
                        // ===== STALLO RILEVATO =====
                        // La sequenza di recovery:
                        //   1) Sony_StopLiveView
                        //   2) Sony_StartLiveView
                        // Al terzo stallo consecutivo si passa alla riconnessione.
                        if (++recoveryAttempts >= 3)
                        {
                            // Returning skips the rest of the loop; the finally block still frees
                            // the native buffer.
                            RiconnetteDaErrore("stallo (camera non risponde)");
                            return;
                        }

                        // The logged seconds use the normal 80 ms delay even if some cycles waited
                        // 250 ms after errors.
                        Logger?.Invoke($"Sony: stallo live view ({noFrames * delayMs / 1000.0:0.#}s silenzi), recovery #{recoveryAttempts}/3…");
                        // Soglia raddoppiata a ogni recovery, fino a 60 cicli.
                        stallTicksBudget = Math.Min(stallTicksBudget * 2, 60);
                        // Stop and start are done under one lock so no poll or shutter call runs
                        // between them.
                        lock (_sdkLock)
                        {
                            try { Sony_StopLiveView(); } catch { }
                            try { Sony_StartLiveView(); } catch { }
                        }
                        noFrames = 0;   // azzera solo il contatore silenzi, non recoveryAttempts
                    }
                }
                catch (Exception ex)
                {
                    Logger?.Invoke($"[SONY] LiveViewLoop exception: {ex.Message}");
                    // Pausa più lunga dopo un errore.
                    delayMs = 250;
                }
                try { Task.Delay(delayMs, ct).Wait(ct); }
                catch { return; }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    private void OnErrore(string msg) =>
        _ui.BeginInvoke(() => Errore?.Invoke(msg));

    public void Dispose()
    {
        try { StopLiveView(); } catch {}
        try { _cts?.Cancel(); } catch { }
        try { _connTask?.Wait(500); } catch { }
        try { _photoTask?.Wait(500); } catch { }
        // Disconnect comes before Release; Release runs only if a connect reached the SDK at least
        // once.
        if (_connected) { try { lock (_sdkLock) { Sony_Disconnect(); } } catch { } _connected = false; }
        if (_init)      { try { lock (_sdkLock) { Sony_Release(); } }    catch { } _init = false; }
        _cts?.Dispose();
    }
}
