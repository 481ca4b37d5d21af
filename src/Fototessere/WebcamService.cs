/*
 * Wraps one Windows video capture device. It lists video capture devices, skipping names that look
 * virtual, and opens the chosen one with a CPU-memory frame reader. It keeps the newest frame as a
 * BGRA byte array. Each arriving frame is copied under a lock; then, at most once every 85 ms, it
 * is encoded to a downscaled JPEG and raised on the UI dispatcher. A shutter call copies the
 * stored frame and writes a full-resolution JPEG to the save folder on a worker thread. Opening
 * and closing are serialized by a semaphore, and a capture failure marks the device lost so the UI
 * is told to refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Devices;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;

namespace Fototessere;

/// <summary>
/// AvviaAsync must run before StartLiveViewAsync can do anything, because starting returns false
/// while no device is selected.
/// </summary>
public sealed class WebcamService
{
    // Log diagnostico iniettabile (collegato a LogJs della finestra)
    public static Action<string>? Logger;

    // Nomi di driver di camere virtuali note (filtraggio "best effort").
    private static readonly string[] NomiVirtuali =
    {
        "obs", "virtual", "splitcam", "manycam", "snap camera", "snapcamera",
        "xsplit", "droidcam", "iriun", "camo", "streamlabs"
    };

    // true se il nome corrisponde a una camera virtuale conosciuta.
    public static bool IsVirtuale(string nome)
    {
        // Lowercasing once makes the match case-insensitive, and the check is a substring test, so
        // "My Virtual Cam" matches the "virtual" entry.
        string n = nome.ToLowerInvariant();
        foreach (string v in NomiVirtuali)
            if (n.Contains(v)) return true;
        return false;
    }

    /// <summary>
    /// Exceptions thrown by the logger are swallowed so that diagnostics can never break frame
    /// handling or capture setup.
    /// </summary>
    private static void Log(string msg) { try { Logger?.Invoke(msg); } catch { } }

    /// <summary>
    /// Every public event is raised through this dispatcher, because frame and save callbacks run
    /// on non-UI threads.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _ui;
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    // dispositivo scollegato fisicamente: la preview deve chiudere
    private volatile bool _deviceLost;

    /// <summary>
    /// Selected device; it stays null until AvviaAsync finds one and is only replaced by
    /// CambiaDispositivoAsync.
    /// </summary>
    private InfoWebcam? _dispositivo;
    /// <summary>
    /// Latest frame at 4 bytes per pixel, guarded by _frameLock together with _lastW and _lastH. It
    /// is reset to null on close, so a shutter press never uses pixels from a closed device.
    /// </summary>
    private byte[]? _lastBgra;
    private int _lastW, _lastH;
    private string _saveFolder = "";
    private readonly object _frameLock = new();
    /// <summary>
    /// Ensures a start and a stop never overlap. ChiudiCaptureAsync does not take it itself, so it
    /// must only be called while the semaphore is held.
    /// </summary>
    private readonly SemaphoreSlim _openCloseLock = new(1, 1);
    /// <summary>
    /// A 0/1 flag switched with Interlocked, so only one frame is processed at a time; frames
    /// arriving while it is 1 are dropped, not queued.
    /// </summary>
    private int _uiBusy;
    /// <summary>
    /// Starts at MinValue, so the first frame after start always produces a preview JPEG.
    /// </summary>
    private DateTime _ultimoInvio = DateTime.MinValue;

    // Formato video preferito ("WxH@fps") salvato nelle preferenze.
    // Vuoto = criterio default (fino a 1920 di larghezza e 30 fps, il più alto).
    // Viene applicato all'AVVIO della preview se la camera lo supporta.
    public string FormatoPreferito { get; set; } = "";

    /// <summary>
    /// LiveFrame carries preview JPEG bytes and PhotoReady carries the full path of the saved file.
    /// </summary>
    public event Action<byte[]>? LiveFrame;
    public event Action<string>? PhotoReady;
    // Stato della camera cambiato (selezione, cambio dispositivo o errore):
    // l'UI deve aggiornare la preview.
    public event Action? CameraCollegata;

    public WebcamService(System.Windows.Threading.Dispatcher ui)
    {
        _ui = ui;
    }

    /// <summary>
    /// True once a device is selected, even with the preview closed; both flags turn false after a
    /// Failed event until the next start.
    /// </summary>
    public bool IsConnected => _dispositivo != null && !_deviceLost;
    public bool IsLiveViewOn => _reader != null && !_deviceLost;
    public string ModelName => _dispositivo?.Nome ?? "";

    // id stabile (DeviceInformation.Id) per persistere la webcam scelta
    public string? DeviceId => _dispositivo?.Id;

    // ROTAZIONE PREVIEW (+ applicata allo scatto). Gradi orari: 0/90/180/270.
    public int Rotazione { get; set; }
    /// <summary>
    /// Any other value, including negatives or 360, means no rotation.
    /// </summary>
    private static BitmapRotation RotToBR(int g) => g switch
    {
        90 => BitmapRotation.Clockwise90Degrees,
        180 => BitmapRotation.Clockwise180Degrees,
        270 => BitmapRotation.Clockwise270Degrees,
        _ => BitmapRotation.None,
    };
    /// <summary>
    /// The folder is not checked here; SalvaScattoAsync creates it when it saves.
    /// </summary>
    public void SetSaveFolder(string folder) => _saveFolder = folder;
/// <summary>
/// Id is the value matched by AvviaAsync and CambiaDispositivoAsync; Nome is also scanned for a
/// substring in StartLiveViewAsync.
/// </summary>
public sealed record InfoWebcam(string Id, string Nome);

/// <summary>
/// Never throws: on an enumeration error it logs and returns what was collected so far, possibly an
/// empty list.
/// </summary>
public static async Task<List<InfoWebcam>> ListaAsync()
{
        var lista = new List<InfoWebcam>();
        try
        {
            var raccolta = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            foreach (var d in raccolta)
            {
                if (IsVirtuale(d.Name)) continue;
                lista.Add(new InfoWebcam(d.Id, d.Name));
            }
        }
        catch (Exception e) { Log("[webcam] lista "+e.Message); }
        return lista;
    }

    // FORMATI video della camera, deduplicati per "WxH@fps":
    //   · Fps<5 scartati (rumore)
    //   · dedup preferendo il sottotipo NV12 (latenza minore)
    //   · ordinati per altezza e fps decrescenti
    public sealed record FormatoWebcam(uint W, uint H, double Fps, string Sottotipo)
    {
        /// <summary>
        /// Fps is rounded, so 1280x720 at 29.97 becomes "1280x720@30". This string is the dedup key
        /// and the form expected in FormatoPreferito.
        /// </summary>
        public string Spec => $"{W}x{H}@{(int)Math.Round(Fps)}";
        public string Etichetta => $"{W}x{H}@{(int)Math.Round(Fps)} fps  {Sottotipo}";
    }

    /// <summary>
    /// Opens a temporary MediaCapture on the device only to read its formats, and disposes it in
    /// finally. If initialization fails, it logs and returns an empty list.
    /// </summary>
    public static async Task<List<FormatoWebcam>> ListaFormatiAsync(string deviceId)
    {
        var lista = new List<FormatoWebcam>();
        MediaCapture? cap = null;
        try
        {
            // init con gli STESSI settaggi dell'avvio preview (VideoCapture +
            // memoria CPU): i formati elencati sono quelli davvero disponibili.
            cap = new MediaCapture();
            await cap.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = deviceId,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
            });
            var src = cap.FrameSources.Values
                .FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color);
            if (src != null)
            {
                // Within each Spec group the NV12 entry wins, otherwise the first. For example,
                // two 1920x1080@30 entries in different subtypes collapse to the NV12 one.
                lista = src.SupportedFormats
                    .Select(frm => new FormatoWebcam(frm.VideoFormat.Width, frm.VideoFormat.Height,
                        CalcolaFps(frm), frm.Subtype))
                    .Where(f => f.Fps >= 5)
                    .GroupBy(f => f.Spec)
                    .Select(g => g.OrderBy(f =>
                        f.Sottotipo == MediaEncodingSubtypes.Nv12 ? 0 : 1).First())
                    .OrderByDescending(f => f.H)
                    .ThenByDescending(f => f.Fps)
                    .ToList();
            }
        }
        catch (Exception e) { Log("[fmt] lista "+e.Message); }
        finally
        {
            try { cap?.Dispose(); } catch { }
        }
        return lista;
    }

    // esposizione e contrasto come VALORE dedicato 0 = centro, positivo/negativo =
    // oltre i riferimenti di fabbrica (verso chiaro / verso scuro)
    public async Task AvviaAsync(string? deviceIdPreferito, int espoIniziale, int wbIniziale, int contrIniziale = 0)
    {
        // Out-of-range inputs are clamped to -50..50, and a negative white balance becomes 0,
        // meaning auto.
        _espo = Math.Clamp(espoIniziale, -50, 50);
        _contr = Math.Clamp(contrIniziale, -50, 50);
        _wbKelvin = Math.Max(0, wbIniziale);
        var lista = await ListaAsync();
        // Falls back to the first listed device when the preferred id is null or missing. With no
        // devices, nothing is selected and no event is raised. The preview is not opened here.
        _dispositivo = lista.Find(d => d.Id == deviceIdPreferito) ?? (lista.Count > 0 ? lista[0] : null);
        _deviceLost = false;
        if (_dispositivo != null) { Log("[webcam] dispositivo selezionato: " + _dispositivo.Nome); _ui.BeginInvoke(() => CameraCollegata?.Invoke()); }
    }

    public async Task CambiaDispositivoAsync(string deviceId)
    {
        // Remembered so the new device is reopened only if the old one was live.
        bool eraAttiva = IsLiveViewOn;
        await StopLiveViewAsync();
        var lista = await ListaAsync();
        // An id that is no longer listed keeps the current device.
        _dispositivo = lista.Find(d => d.Id == deviceId) ?? _dispositivo;
        _deviceLost = false;
        if (eraAttiva) await StartLiveViewAsync();
        _ui.BeginInvoke(() => CameraCollegata?.Invoke());
    }

    public void StartLiveView()
    {
        // Returns at once without awaiting; the outcome is visible only through IsLiveViewOn and
        // the log.
        StartLiveViewAsync();
    }

    public void StopLiveView()
    {
        // Blocks the caller for up to 3 seconds; if closing takes longer, the caller continues
        // while the close finishes in the background.
        try { Task.Run(StopLiveViewAsync).Wait(3000); } catch { }
    }

    private static double CalcolaFps(MediaFrameFormat frm)
    {
        // Frame rate is a fraction, so 30000/1001 gives 29.97. A zero denominator yields 0, which
        // the list drops (<5) but the default choice still accepts (<=31).
        return frm.FrameRate.Denominator > 0 ? (double)frm.FrameRate.Numerator / frm.FrameRate.Denominator : 0;
    }

    private bool IsPreferito(MediaFrameFormat f)
    {
        // Compares through Spec so the same rounding applies as when the saved string was built.
        return new FormatoWebcam(f.VideoFormat.Width, f.VideoFormat.Height, CalcolaFps(f), f.Subtype).Spec == FormatoPreferito;
    }

    public async Task<bool> StartLiveViewAsync()
    {
        // Returns early without a device and without touching the semaphore.
        if (_dispositivo == null) return false;
        await _openCloseLock.WaitAsync();
        try
        {
            // A healthy open reader makes the call idempotent; a lost device falls through and is
            // rebuilt from scratch.
            if (_reader != null && !_deviceLost) return true;
            // Tears down any reader or capture left from an earlier or lost session before
            // creating new ones.
            await ChiudiCaptureAsync();
            _deviceLost = false;

            _capture = new MediaCapture();
            // Subscribed before initialization so streaming errors set _deviceLost.
            _capture.Failed += OnCaptureFailed;

            await _capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = _dispositivo.Id,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu
            });

            var src = _capture.FrameSources.Values
                .FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color);
            // A device without a colour source is closed again, leaving IsLiveViewOn false.
            if (src == null) { Log("[webcam] nessuna sorgente colore"); await ChiudiCaptureAsync(); return false; }

            // FORMATO preferito impostato PRIMA di creare il reader;
            // vuoto o non supportato → default.
            Windows.Media.Capture.Frames.MediaFrameFormat? scelto =
                string.IsNullOrEmpty(FormatoPreferito) ? null :
                src.SupportedFormats
                    .Where(IsPreferito)
                    .OrderBy(f => f.Subtype == MediaEncodingSubtypes.Nv12 ? 0 : 1)
                    .FirstOrDefault();
            // Fallback when the preference is empty or unsupported: the tallest format up to 1920
            // wide and 31 fps (31 lets 30.x rates pass), then the highest fps, then NV12. If
            // nothing qualifies, scelto stays null and the device keeps its current format.
            scelto ??= src.SupportedFormats
                .Where(f => f.VideoFormat.Width <= 1920 && CalcolaFps(f) <= 31)   // "bello": fino a 1920x1080@30fps
                .OrderByDescending(f => f.VideoFormat.Height)
                .ThenByDescending(f => CalcolaFps(f))
                .ThenBy(f => f.Subtype == MediaEncodingSubtypes.Nv12 ? 0 : 1)   // NV12 → latenza minore
                .FirstOrDefault();
            if (scelto != null)
                await src.SetFormatAsync(scelto);

            // A name containing this substring makes WbAuto write a reference value instead of
            // enabling auto mode.
            _isObsbot = _dispositivo.Nome.Contains("obsbot", StringComparison.OrdinalIgnoreCase);
            // Needs the initialized capture, since every control comes from its
            // VideoDeviceController; stored values are pushed before the reader starts.
            ApplicaControlli();

            // The reader is asked for BGRA8, but OnFrameArrived still converts to premultiplied
            // BGRA.
            _reader = await _capture.CreateFrameReaderAsync(src, MediaEncodingSubtypes.Bgra8);
            _reader.FrameArrived += OnFrameArrived;
            await _reader.StartAsync();
            string fmt = scelto == null ? "" : $" fmt={scelto.VideoFormat.Width}x{scelto.VideoFormat.Height}";
            Log("[webcam] preview partita " + _dispositivo.Nome + fmt);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Every failure path closes the partial state, so _reader stays null.
            Log("[webcam] ACCESSO NEGATO"); await ChiudiCaptureAsync();
            return false;
        }
        catch (Exception e)
        {
            Log("[webcam] apertura FALLITA: " + e.Message); await ChiudiCaptureAsync();
            return false;
        }
        finally { _openCloseLock.Release(); }
    }

    /// <summary>
    /// Uses the same semaphore as start, so a stop waits for an in-progress start to finish.
    /// </summary>
    public async Task StopLiveViewAsync()
    {
        await _openCloseLock.WaitAsync();
        try { await ChiudiCaptureAsync(); }
        finally { _openCloseLock.Release(); }
    }

    /// <summary>
    /// Unsubscribes before stopping so no further frames are handled. Errors are swallowed so the
    /// fields are always nulled afterwards.
    /// </summary>
    private async Task ChiudiCaptureAsync()
    {
        try
        {
            if (_reader != null)
            {
                _reader.FrameArrived -= OnFrameArrived;
                await _reader.StopAsync();
                _reader.Dispose();
            }
        }
        catch { }
        _reader = null;
        try { _capture?.Dispose(); } catch { }
        _capture = null;
        // With the frame cleared, TriggerShutter returns false until a new frame arrives.
        lock (_frameLock) _lastBgra = null;
    }

    private void OnCaptureFailed(MediaCapture sender, MediaCaptureFailedEventArgs e)
    {
        // The flag is volatile because it is read from other threads. The capture is not closed
        // here; the next StartLiveViewAsync rebuilds it.
        _deviceLost = true;
        Log("[webcam] MediaCapture.Failed: " + e.Message);
        _ui.BeginInvoke(new Action(NotificaCameraCollegata));
    }

    private void NotificaCameraCollegata()
    {
        CameraCollegata?.Invoke();
    }

    /// <summary>
    /// The busy flag stays set through the JPEG encode, so frames arriving during the await are
    /// dropped. Exceptions are logged because an async void handler cannot pass them on.
    /// </summary>
    private async void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs e)
    {
        // Sets the flag to 1 only if it was 0; any other result means another frame is still in
        // progress.
        if (Interlocked.CompareExchange(ref _uiBusy, 1, 0) != 0) return;
        try
        {
            using var frame = sender.TryAcquireLatestFrame();
            var sb = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (sb == null) return;

            // Always premultiplied BGRA, the same layout SalvaScattoAsync uses to rebuild the
            // bitmap.
            using var converted = SoftwareBitmap.Convert(sb, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            lock (_frameLock)
            {
                // The buffer is reused while the size is unchanged and reallocated when the
                // resolution changes; 1920x1080 needs 8,294,400 bytes.
                int need = converted.PixelWidth * converted.PixelHeight * 4;
                if (_lastBgra == null || _lastBgra.Length != need) _lastBgra = new byte[need];
                converted.CopyToBuffer(_lastBgra.AsBuffer());
                _lastW = converted.PixelWidth;
                _lastH = converted.PixelHeight;
            }

            // Cap ~12fps: l'anteprima non pompa il rendering; lo scatto usa lastFrame a parte
            var now = DateTime.UtcNow;
            // An 85 ms gap allows at most about 11.7 previews per second. The stored frame was
            // already updated, so the shutter still gets the newest frame.
            if ((now - _ultimoInvio).TotalMilliseconds < 85) return;
            _ultimoInvio = now;

            // Preview frames are capped at 960 pixels wide and encoded at 0.78 quality with the
            // current rotation.
            byte[]? jpeg = await EncodeJpegAsync(converted, 960, 0.78, Rotazione);
            if (jpeg != null) _ui.BeginInvoke(() => LiveFrame?.Invoke(jpeg));
        }
        catch (Exception ex) { Log("[webcam] frame " + ex.Message); }
        finally { Interlocked.Exchange(ref _uiBusy, 0); }
    }

    public bool TriggerShutter()
    {
        // Refuses while there is no reader or the device is lost.
        if (!IsLiveViewOn) return false;
        byte[]? px; int w, h;
        lock (_frameLock)
        {
            // ToArray copies the pixels, so the frame handler can overwrite _lastBgra while the
            // save runs.
            px = _lastBgra?.ToArray(); w = _lastW; h = _lastH;
        }
        if (px == null || w == 0) return false;
        // Fire-and-forget: true means a save was started. Success arrives through PhotoReady;
        // failure is only logged.
        _ = Task.Run(() => SalvaScattoAsync(px, w, h));
        return true;
    }

    private async Task SalvaScattoAsync(byte[] px, int w, int h)
    {
        try
        {
            // copia dell'ultimo frame BGRA → nessuna riconversione
            using var sb = SoftwareBitmap.CreateCopyFromBuffer(px.AsBuffer(), BitmapPixelFormat.Bgra8, w, h, BitmapAlphaMode.Premultiplied);

            // maxW 0 disables scaling. Rotazione is read at save time, not when the shutter was
            // pressed.
            var jpeg = await EncodeJpegAsync(sb, 0, 0.92, Rotazione);   // risoluzione piena, qualità alta
            if (jpeg != null)
            {
                // Does nothing if the folder exists; it runs on every save so a deleted folder is
                // recreated.
                Directory.CreateDirectory(_saveFolder);
                // The name carries the milliseconds, so two shots in the same second keep their own
                // files.
                string path = Path.Combine(_saveFolder, "Scatto_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".jpg");
                await File.WriteAllBytesAsync(path, jpeg);
                Log("[webcam] scatto salvato: " + Path.GetFileName(path));
                _ui.BeginInvoke(() => PhotoReady?.Invoke(path));
            }
        }
        catch (Exception e) { Log("[webcam] scatto "+e.Message); }
    }

    /// <summary>
    /// Returns null on any encoder or stream failure, and every caller skips null.
    /// </summary>
    private static async Task<byte[]?> EncodeJpegAsync(SoftwareBitmap sb, int maxW, double qualita, int gradi = 0)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            // qualità JPEG impostata via BitmapPropertySet
            var proprieta = new BitmapPropertySet
            {
                { "ImageQuality", new BitmapTypedValue(qualita, Windows.Foundation.PropertyType.Single) }
            };
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream, proprieta);
            encoder.SetSoftwareBitmap(sb);
            encoder.BitmapTransform.Rotation = RotToBR(gradi);
            // Scales only images wider than maxW, keeping the aspect ratio: 1920x1080 with maxW
            // 960 gives 960x540.
            if (maxW > 0 && sb.PixelWidth > maxW)
            {
                encoder.BitmapTransform.ScaledWidth = (uint)maxW;
                encoder.BitmapTransform.ScaledHeight = (uint)Math.Round((double)sb.PixelHeight * maxW / sb.PixelWidth);
            }
            await encoder.FlushAsync();

            // Reads the whole encoded stream from position 0 into one array.
            var buf = new byte[stream.Size];
            await stream.GetInputStreamAt(0).ReadAsync(buf.AsBuffer(), (uint)stream.Size, InputStreamOptions.None);

            return buf;
        }
        catch { }
        return null;
    }

    // ------------------------------------------------------------------
    //  CONTROLLI HARDWARE sul VideoDeviceController di MediaCapture
    // ------------------------------------------------------------------
    private int _espo;                               // -50..+50 (0 = autoesposizione)
    private int _contr;                              // -50..+50 (0 = riferimento fabbrica)
    private int _wbKelvin;                           // 0 = auto, altrimenti Kelvin
    /// <summary>
    /// Filled from the device's own reading the first time a manual value is applied; WbAuto uses
    /// it when it cannot enable auto mode.
    /// </summary>
    private int _wbAutoRef;                          // WB letto in automatico (riferimento)
    private bool _isObsbot;                          // OBSBOT: WB auto reimpostato a valore, senza TrySetAuto

    public int Esposizione => _espo;
    public int Contrasto => _contr;
    public int WbKelvin => _wbKelvin;                // 0 = auto

    // disponibili solo dopo inizializzazione preview (diagnostica camera)
    public bool SupportaEsposizione
    {
        // False before the preview starts (no capture) and whenever the query throws.
        get { try { return _capture?.VideoDeviceController?.Brightness?.Capabilities?.Supported ?? false; } catch { return false; } }
    }
    public bool SupportaContrasto
    {
        get { try { return _capture?.VideoDeviceController?.Contrast?.Capabilities?.Supported ?? false; } catch { return false; } }
    }
    public bool SupportaWb
    {
        get { try { return _capture?.VideoDeviceController?.WhiteBalance?.Capabilities?.Supported ?? false; } catch { return false; } }
    }

    // ------------------------------------------------------------------

    private void ApplicaControlli()
    {
        try
        {
            var ctrl = _capture?.VideoDeviceController;
            // Without an open capture nothing is applied; the stored values wait for the next
            // start.
            if (ctrl == null) return;
            // esposizione di riferimento = automatica
            try { if (ctrl.Exposure?.Capabilities?.AutoModeSupported ?? false) ctrl.Exposure.TrySetAuto(true); } catch { }

            // valori manuali solo se diversi dal riferimento
            if (_espo != 0) ApplicaEsposizione();

            // Zero leaves the control at whatever the device currently holds.
            if (_contr != 0) ApplicaContrasto();

            // WB: Kelvin manuale se impostato, altrimenti automatico
            if (_wbKelvin > 0) ApplicaWbKelvin(_wbKelvin);
            else WbAuto(true);
        }
        catch (Exception e) { Log("[webcam] controlli "+e.Message); }
    }

    // ------------------------------------------------------------------
    //  ESPOSIZIONE/CONTRASTO: _espo/_contr = -50..+50, 0 = valore di default
    //  del controllo; +50 = massimo, -50 = minimo.
    // ------------------------------------------------------------------
    public void EspoDelta(int delta) { _espo = Math.Clamp(_espo + delta, -50, 50); ApplicaEsposizione(); }
    /// <summary>
    /// Applying 0 sets the brightness control back to its reported default.
    /// </summary>
    public void EspoReset() { _espo = 0; ApplicaEsposizione(); }
    public void EspoSet(int v) { _espo = Math.Clamp(v, -50, 50); ApplicaEsposizione(); }

    public void ContrSet(int v) { _contr = Math.Clamp(v, -50, 50); ApplicaContrasto(); }

    /// <summary>
    /// Zero or negative clears the stored Kelvin and switches to auto.
    /// </summary>
    public void WbSet(int kelvin)
    {
        if (kelvin <= 0) WbAuto(false);
        else { _wbKelvin = kelvin; ApplicaWbKelvin(kelvin); }
    }

    private void ApplicaEsposizione()
    {
        // The exposure value drives the Brightness control, not the Exposure control.
        ImpostaControllo(_capture?.VideoDeviceController?.Brightness, _espo);
    }

    public void ContrDelta(int delta) { _contr = Math.Clamp(_contr + delta, -50, 50); ApplicaContrasto(); }
    public void ContrReset() { _contr = 0; ApplicaContrasto(); }

    private void ApplicaContrasto()
    {
        ImpostaControllo(_capture?.VideoDeviceController?.Contrast, _contr);
    }

    /// <summary>
    /// Maps -50..+50 linearly onto the control's range around its default. With default 128, min 0
    /// and max 255, a value of 25 gives 128 + 0.5 × 127 = 191.5, and -50 gives 0. An unsupported or
    /// null control is ignored.
    /// </summary>
    private static void ImpostaControllo(MediaDeviceControl? ctrl, int val)
    {
        try
        {
            if (ctrl == null || !ctrl.Capabilities.Supported) return;
            double d = ctrl.Capabilities.Default, min = ctrl.Capabilities.Min, max = ctrl.Capabilities.Max;
            double v = val >= 0 ? d + (val / 50.0) * (max - d) : d + (val / 50.0) * (d - min);
            ctrl.TrySetValue(Math.Clamp(v, min, max));
        }
        catch { }
    }

    // WB in Kelvin a passo relativo; senza controllo WB il valore è solo
    // memorizzato (2000..10000). Partendo da auto si usa il valore letto.
    public void WbDelta(int deltaKelvin)
    {
        try
        {
            var wb = _capture?.VideoDeviceController?.WhiteBalance;
            // Without a white balance control, the value is only stored: starting from auto it
            // begins at 5000, so a +500 step gives 5500, clamped to 2000..10000.
            if (wb == null || !wb.Capabilities.Supported) { if (_wbKelvin <= 0) _wbKelvin = 5000; _wbKelvin = Math.Clamp(_wbKelvin + deltaKelvin, 2000, 10000); return; }
            int minK = (int)wb.Capabilities.Min, maxK = (int)wb.Capabilities.Max;
            // Starting from auto, the device's current reading becomes both the base and the
            // reference; without a reading, the middle of the device range is used.
            if (_wbKelvin <= 0)
            {
                double kAuto;
                if (wb.TryGetValue(out kAuto) && kAuto > 0)
                {
                    _wbAutoRef = (int)kAuto;
                    _wbKelvin = (int)kAuto;
                }
                else _wbKelvin = (minK + maxK) / 2;
            }
            // The step is clamped to the device range before it is applied.
            ApplicaWbKelvin(Math.Clamp(_wbKelvin + deltaKelvin, minK, maxK));
        }
        catch { }
    }

    // Imposta il WB manuale in Kelvin, salvando una sola volta il valore
    // automatico come riferimento.
    private void ApplicaWbKelvin(int kelvin)
    {
        try
        {
            var wb = _capture?.VideoDeviceController?.WhiteBalance;
            if (wb == null || !wb.Capabilities.Supported) return;
            double cur;
            // The reference is recorded only while it is still unset, so later manual values never
            // overwrite it.
            if (_wbAutoRef <= 0 && wb.TryGetValue(out cur) && cur > 0) _wbAutoRef = (int)cur;
            // Auto mode must be switched off, or the manual value would not stick.
            if (wb.Capabilities.AutoModeSupported) wb.TrySetAuto(false);
            // The stored value is the clamped one, so later steps start from what the device
            // accepted.
            _wbKelvin = (int)Math.Clamp(kelvin, wb.Capabilities.Min, wb.Capabilities.Max);
            wb.TrySetValue(_wbKelvin);
        }
        catch { }
    }

    public void WbAuto(bool applicaSoltanto = false)
    {
        if (!applicaSoltanto) _wbKelvin = 0;   // 0 = Auto; applicaSoltanto: non azzera il valore memorizzato
        try
        {
            var wb = _capture?.VideoDeviceController?.WhiteBalance;
            if (wb != null && wb.Capabilities.Supported)
            {
                // Auto mode is used when the device supports it and has no special name match;
                // otherwise auto is imitated by writing a fixed value.
                if (!_isObsbot && wb.Capabilities.AutoModeSupported) wb.TrySetAuto(true);
                else
                {
                    // Uses the saved auto reading, else the control's default, clamped to the
                    // device range.
                    double r = _wbAutoRef > 0 ? _wbAutoRef : wb.Capabilities.Default;
                    wb.TrySetValue(Math.Clamp(r, wb.Capabilities.Min, wb.Capabilities.Max));
                }
            }
        }
        catch { }
    }
}
