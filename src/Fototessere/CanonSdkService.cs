/*
 * Drives a Canon camera through the EDSDK wrapper, with all SDK work on one background STA thread.
 * That thread initializes the SDK, registers a camera-added callback and then runs a WPF
 * dispatcher; Sdk(...) sends every later SDK call to it with a blocking Invoke. Connecting opens
 * the first camera in the list and registers the object and state handlers, and a created-file
 * event then leads Download to save the photo and post PhotoReady. Live view runs a separate
 * background loop that asks the SDK thread for one JPEG frame at a time and posts each frame as
 * LiveFrame. Events to the app are always posted to the UI dispatcher, never raised on the SDK
 * thread.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Fototessere
{
    /// <summary>
    /// Fotocamera Canon via EDSDK (wrapper "EDSDKLib") in-process.
    ///
    /// Tutte le chiamate EDSDK passano da un thread STA dedicato con un dispatcher proprio;
    /// gli eventi verso l'app vengono riportati sul dispatcher della UI.
    ///
    /// NOTE da pattern EDSDKLib:
    ///  · FileCreate: EdsFileCreateDisposition.CreateAlways · FileWrite: EdsAccess.ReadWrite
    /// </summary>
    public sealed class CanonSdkService : IDisposable
    {
        // Live View
        private volatile bool _evfRunning;
        /// <summary>
        /// Background loop started by StartLiveView and joined by StopLiveView; it only polls
        /// frames, so SDK calls stay on the pump thread.
        /// </summary>
        private Thread? _evfThread;

        // costanti (macro EDSDKLib non esportate)
        private const uint SaveTo_Both = 3;
        /// <summary>
        /// Property IDs and values written with EdsSetPropertyData as 4-byte uint values: SaveTo at
        /// connect, the Evf ones by StartLiveView and StopLiveView.
        /// </summary>
        private const uint PropID_SaveTo = 0x0000000B;
        private const uint PropID_Evf_OutputDevice = 0x00000500;
        private const uint PropID_Evf_AFMode = 0x0000050E;
        private const uint EvfOutputDevice_PC = 2;

        /// <summary>
        /// Every event goes out through BeginInvoke on this dispatcher, so subscribers run on the
        /// UI thread and the SDK thread never waits for them.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _ui;
        /// <summary>
        /// Set by PumpMain once SDK init has succeeded or failed; EnsurePump waits on it for at
        /// most 5 s.
        /// </summary>
        private readonly ManualResetEventSlim _ready = new(false);

        private Thread? _pump;                                    // STA con message pump, con Canon dentro
        /// <summary>
        /// Stays null when SDK init fails; Sdk then skips the action, or returns default from the
        /// Func overload.
        /// </summary>
        private System.Windows.Threading.Dispatcher? _sdk;
        /// <summary>
        /// Volatile because the live view thread and the UI thread read them while the SDK thread
        /// writes them.
        /// </summary>
        private volatile bool _init, _connected;

        // handler EDSDK (tenerli referenziati: niente GC)
        private EDSDKLib.EDSDK.EdsObjectEventHandler? _objHandler;
        private EDSDKLib.EDSDK.EdsStateEventHandler? _stateHandler;
        private EDSDKLib.EDSDK.EdsCameraAddedHandler? _addedHandler;

        /// <summary>
        /// Raised on the UI dispatcher, never on the SDK thread.
        /// </summary>
        public event Action<string>? PhotoReady;    // path del file scaricato
        public event Action<string>? Errore;
        public event Action? CameraCollegata;

        /// <summary>IntPtr opaco del corpo Canon. Zero se non connessa.</summary>
        private IntPtr _camera = IntPtr.Zero;
        /// <summary>
        /// Cleared by a shutdown event even though _camera is still held.
        /// </summary>
        public bool IsConnected => _connected;

        /// <summary>Nome modello (es. «Canon EOS 5D Mark II») — letto da device info all&apos;attach.</summary>
        public string ModelName { get; private set; } = "";

        /// <summary>
        /// Name and UTC time of the last accepted download, used by the 5 s duplicate filter in
        /// Download.
        /// </summary>
        private string _ultimoScatto = "";
        private DateTime _ultimoScattoQuando = DateTime.MinValue;

        /// <summary>
        /// Empty means Download falls back to the OS temp folder.
        /// </summary>
        private string _saveFolder = "";
        public void SetSaveFolder(string folder)
        {
            _saveFolder = folder;
            // A failed create is ignored here; Download tries to create the folder again before
            // each save.
            try { Directory.CreateDirectory(folder); } catch { }
        }

        public CanonSdkService(System.Windows.Threading.Dispatcher ui)
        {
            // No SDK work happens here; the pump thread starts lazily on the first Sdk call.
            _ui = ui;
        }

        // -------- pump STA --------

        private void EnsurePump()
        {
            // Only the first call starts the thread; later calls return at once without waiting on
            // _ready.
            if (_pump != null) return;
            _pump = new Thread(PumpMain) { IsBackground = true, Name = "Breakout.Sdk" };
            _pump.SetApartmentState(ApartmentState.STA);
            _pump.Start();
            // If the 5 s wait times out, _sdk can still be null and the pending Sdk call does
            // nothing.
            _ready.Wait(5000);
        }

        private void PumpMain()
        {
            try
            {
                var err = EDSDKLib.EDSDK.EdsInitializeSDK();
                // Setting _ready on failure spares EnsurePump the full 5 s wait; _sdk stays null.
                if (err != 0) { RaiseError("EdsInitializeSDK: errore di inizializzazione"); _ready.Set(); return; }
                _init = true;
                // Captured before _ready is set, so a caller released by the wait already sees the
                // dispatcher.
                _sdk = System.Windows.Threading.Dispatcher.CurrentDispatcher;

                _addedHandler = OnCameraAdded;
                EDSDKLib.EDSDK.EdsSetCameraAddedHandler(_addedHandler, IntPtr.Zero);

                _ready.Set();
                // Blocks, running Invoke work until Dispose calls InvokeShutdown; the finally then
                // terminates the SDK on this same thread.
                System.Windows.Threading.Dispatcher.Run();
            }
            catch (Exception ex) { RaiseError("Errore SDK: " + ex.Message); _ready.Set(); }
            finally
            {
                if (_init) { try { EDSDKLib.EDSDK.EdsTerminateSDK(); } catch { } _init = false; }
            }
        }

        private void Sdk(Action a)
        {
            EnsurePump();
            // Dispatcher.Invoke is synchronous and rethrows exceptions from the action to the
            // caller.
            _sdk?.Invoke(a);
        }

        private T? Sdk<T>(Func<T> f)
        {
            EnsurePump();
            // Yields false for bool and null for a frame when no dispatcher exists.
            return _sdk == null ? default : _sdk.Invoke(f);
        }

        private uint OnCameraAdded(IntPtr ctx)
        {
            // Camera collegata → connessione immediata
            try { if (!_connected) ConnectInternal(); } catch { }
            // Exceptions are swallowed so none reach the native caller; 0 is always returned.
            return 0;
        }

        /// <summary>Connetti la prima camera disponibile. Ritorna true se OK.</summary>
        public System.Threading.Tasks.Task<bool> ConnectAsync() => System.Threading.Tasks.Task.Run(() =>
        {
            // Task.Run keeps the blocking Invoke off the caller's thread; a missing native DLL
            // surfaces here as DllNotFoundException.
            try { return Sdk(ConnectInternal); }
            catch (DllNotFoundException) { RaiseError("DLL Canon non trovate. Copia EDSDK.dll e EdsImage.dll accanto all'eseguibile."); return false; }
            catch (Exception e) { RaiseError("Connessione: " + e.Message); return false; }
        });

        private bool ConnectInternal()
        {
            if (_connected) return true;
            // A camera left by a shutdown event or a failed session is released before a new one
            // is taken.
            DisconnectInternal();

            // Only index 0 is taken; the list is released in the finally whether a camera was
            // found or not.
            if (EDSDKLib.EDSDK.EdsGetCameraList(out var list) != 0 || list == IntPtr.Zero) return false;
            try
            {
                if (EDSDKLib.EDSDK.EdsGetChildCount(list, out var count) != 0 || count == 0) return false;
                if (EDSDKLib.EDSDK.EdsGetChildAtIndex(list, 0, out _camera) != 0 || _camera == IntPtr.Zero) return false;
            }
            finally { EDSDKLib.EDSDK.EdsRelease(list); }

            // info modello
            if (EDSDKLib.EDSDK.EdsGetDeviceInfo(_camera, out var info) == 0)
                ModelName = info.szDeviceDescription ?? "";

            // Delegates are stored in fields before being handed to native code, and handlers are
            // set before the session opens.
            _objHandler = OnObject; _stateHandler = OnState;
            EDSDKLib.EDSDK.EdsSetObjectEventHandler(_camera, EDSDKLib.EDSDK.ObjectEvent_All, _objHandler, IntPtr.Zero);
            EDSDKLib.EDSDK.EdsSetCameraStateEventHandler(_camera, EDSDKLib.EDSDK.StateEvent_All, _stateHandler, IntPtr.Zero);

            var err = EDSDKLib.EDSDK.EdsOpenSession(_camera);
            // On failure _camera stays set with _connected false; the next connect's
            // DisconnectInternal releases it.
            if (err != 0) { RaiseError("EdsOpenSession: apertura sessione fallita"); return false; }

            EDSDKLib.EDSDK.EdsSetPropertyData(_camera, PropID_SaveTo, 0, 4, SaveTo_Both);
            // capacità dichiarata all'host per il salvataggio dei file scaricati
            var cap = new EDSDKLib.EDSDK.EdsCapacity { NumberOfFreeClusters = int.MaxValue, BytesPerSector = 4096, Reset = 1 };
            EDSDKLib.EDSDK.EdsSetCapacity(_camera, cap);
            _connected = true;

            // Posted, not invoked, so ConnectInternal returns true before subscribers run.
            _ui.BeginInvoke(new Action(() => CameraCollegata?.Invoke()));
            return true;
        }

        public void Disconnect()
        {
            // Without this guard a disconnect would start the pump thread just to do nothing.
            if (!_init || _sdk == null) return;
            try { Sdk(DisconnectInternal); } catch { }
        }

        private void DisconnectInternal()
        {
            if (_camera != IntPtr.Zero)
            {
                // The session is closed only while marked connected; after a shutdown event only
                // the handle is released.
                if (_connected) try { EDSDKLib.EDSDK.EdsCloseSession(_camera); } catch { }
                try { EDSDKLib.EDSDK.EdsRelease(_camera); } catch { }
                _camera = IntPtr.Zero;
            }
            _connected = false;
        }

        // -------- callback EDSDK (thread interno) --------

        private uint OnObject(uint ev, IntPtr item, IntPtr ctx)
        {
            if (ev == EDSDKLib.EDSDK.ObjectEvent_DirItemCreated || ev == EDSDKLib.EDSDK.ObjectEvent_DirItemRequestTransfer)
            {
                // Download releases item in its own finally; other events release it at once.
                if (item != IntPtr.Zero) { try { Download(item); } catch { try { EDSDKLib.EDSDK.EdsRelease(item); } catch { } } return 0; }
            }
            if (item != IntPtr.Zero) { try { EDSDKLib.EDSDK.EdsRelease(item); } catch { } }
            return 0;
        }

        private void Download(IntPtr item)
        {
            IntPtr stream = IntPtr.Zero;
            try
            {
                // Returning early still runs the finally, which releases item.
                if (EDSDKLib.EDSDK.EdsGetDirectoryItemInfo(item, out var info) != 0) return;
                string name = info.szFileName ?? "";

                // 1. Skip thumbnail Canon:
                if (name.EndsWith(".THM", StringComparison.OrdinalIgnoreCase)
                 || name.EndsWith(".thm", StringComparison.OrdinalIgnoreCase))
                {
                    // Cancelling tells the camera the thumbnail transfer is not wanted.
                    try { EDSDKLib.EDSDK.EdsDownloadCancel(item); } catch { }
                    return;
                }

                // 2. Filtro per-name duplicate (stesso file entro 5 s):
                if (name == _ultimoScatto && (DateTime.UtcNow - _ultimoScattoQuando).TotalSeconds < 5.0)
                {
                    // Example: IMG_0001.JPG arriving again 3 s after it was accepted is cancelled;
                    // at 6 s it is downloaded again.
                    Logger?.Invoke("[Canon DUP] skip duplicate of " + name);
                    try { EDSDKLib.EDSDK.EdsDownloadCancel(item); } catch { }
                    return;
                }
                // Updated only for accepted files, so the 5 s window counts from the first
                // accepted copy.
                _ultimoScatto       = name;
                _ultimoScattoQuando = DateTime.UtcNow;

                // Fallback: se _saveFolder non settata, usa temp dell'OS.
                string saveDir = string.IsNullOrEmpty(_saveFolder)
                    ? Path.GetTempPath()
                    : _saveFolder;
                try { Directory.CreateDirectory(saveDir); } catch { }
                var path = Path.Combine(saveDir, name);
                if (File.Exists(path))
                {
                    var stem = Path.GetFileNameWithoutExtension(name);
                    var ext  = Path.GetExtension(name);
                    // Example: IMG_0001.JPG exists, so IMG_0001-2.JPG, -3 and so on are tried; if
                    // all up to -999 exist, -999 is used anyway.
                    for (int i = 2; i < 1000 && File.Exists(path); i++)
                        path = Path.Combine(saveDir, $"{stem}-{i}{ext}");
                }

                var err = EDSDKLib.EDSDK.EdsCreateFileStream(path,
                    EDSDKLib.EDSDK.EdsFileCreateDisposition.CreateAlways, EDSDKLib.EDSDK.EdsAccess.ReadWrite, out stream);
                // The download runs only when the stream was created; err then holds the first
                // failure.
                if (err == 0) err = EDSDKLib.EDSDK.EdsDownload(item, info.Size, stream);
                // On failure the transfer is cancelled and reported; neither DownloadComplete nor
                // PhotoReady happens, and the finally still frees stream and item.
                if (err != 0) { try { EDSDKLib.EDSDK.EdsDownloadCancel(item); } catch { } RaiseError("Download della foto non riuscito: " + name); return; }
                EDSDKLib.EDSDK.EdsDownloadComplete(item);

                Logger?.Invoke("[Canon OK] shot saved → " + name);
                // path is captured by the lambda, so the handler gets this file even after later
                // downloads.
                _ui.BeginInvoke(new Action(() => PhotoReady?.Invoke(path)));
            }
            finally
            {
                // The stream is released before the item; both happen on success, failure and
                // early return.
                if (stream != IntPtr.Zero) { try { EDSDKLib.EDSDK.EdsRelease(stream); } catch { } }
                try { EDSDKLib.EDSDK.EdsRelease(item); } catch { }
            }
        }

        private uint OnState(uint ev, uint param, IntPtr ctx)
        {
            if (ev == EDSDKLib.EDSDK.StateEvent_Shutdown)
            {
                // Only the flag is cleared here; the camera handle stays until Disconnect or the
                // next connect releases it.
                _connected = false;
                // Posted to the UI thread like every other error.
                RaiseError("Fotocamera spenta o scollegata.");
            }
            return 0;
        }

        /// <summary>Log diagnostico opzionale.</summary>
        internal static Action<string>? Logger;

        public bool TriggerShutter()
        {
            if (!_connected) return false;
            // Blocks the caller until the SDK thread has run all shutter attempts.
            return Sdk(TriggerInternal);
        }

        private bool TriggerInternal()
        {
            Logger?.Invoke($"[Canon] TriggerShutter: liveview={_evfRunning}");

            // Up to three attempts in order: full press, full press without AF, then TakePicture;
            // the first zero result wins.
            uint e = Press(EDSDKLib.EDSDK.EdsShutterButton.CameraCommand_ShutterButton_Completely);
            if (e == 0) { Logger?.Invoke("[Canon] shutter OK (Completely)"); return true; }
            Logger?.Invoke($"[Canon] Completely fail err=0x{e:X}, retry NonAF");

            e = Press(EDSDKLib.EDSDK.EdsShutterButton.CameraCommand_ShutterButton_Completely_NonAF);
            if (e == 0) { Logger?.Invoke("[Canon] shutter OK (Completely_NonAF)"); return true; }
            Logger?.Invoke($"[Canon] NonAF fail err=0x{e:X}, retry TakePicture");

            e = EDSDKLib.EDSDK.EdsSendCommand(_camera, EDSDKLib.EDSDK.CameraCommand_TakePicture, 0);
            if (e != 0) Logger?.Invoke($"[Canon] TakePicture fail err=0x{e:X} (liveview={_evfRunning})");
            else Logger?.Invoke("[Canon] TakePicture OK");
            return e == 0;
        }

        private uint Press(EDSDKLib.EDSDK.EdsShutterButton btn)
        {
            // Presses, then always sends 0 to release the button; only the press result is
            // returned.
            uint e = EDSDKLib.EDSDK.EdsSendCommand(_camera, EDSDKLib.EDSDK.CameraCommand_PressShutterButton, (int)btn);
            EDSDKLib.EDSDK.EdsSendCommand(_camera, EDSDKLib.EDSDK.CameraCommand_PressShutterButton, 0);
            return e;
        }

        // -------- Live View (EVF) --------

        public bool IsLiveViewOn => _evfRunning;

        /// <summary>Frame JPEG del live view.</summary>
        public event Action<byte[]>? LiveFrame;

        /// <summary>Avvia il live view su thread dedicato.</summary>
        public void StartLiveView()
        {
            // Ignored when no camera is connected or live view is already running.
            if (!_connected || _evfRunning) return;
            Sdk(() =>
            {
                uint prop;
                uint err;

                // 1) uscita del live view verso il PC
                prop = EvfOutputDevice_PC;
                EDSDKLib.EDSDK.EdsSetPropertyData(_camera, PropID_Evf_OutputDevice, 0, 4, prop);

                // 2) modalità AF del live view, con fallback
                prop = 2u;
                err = EDSDKLib.EDSDK.EdsSetPropertyData(_camera, PropID_Evf_AFMode, 0, 4, prop);
                // If AF mode 2 is refused, mode 1 is tried once and only logged; live view starts
                // either way.
                if (err != 0)
                {
                    uint mode = 1u;
                    uint err2 = EDSDKLib.EDSDK.EdsSetPropertyData(_camera, PropID_Evf_AFMode, 0, 4, mode);
                    Logger?.Invoke(err2 != 0 ? $"[EVF] set OutputDevice retry → 0x{err2:X}" : "[EVF] retry OK");
                }
                else { Logger?.Invoke("[EVF] ok output=PC"); }
            });
            // Set before the thread starts, otherwise EvfLoop would see false and exit at once.
            _evfRunning = true;
            _evfThread = new Thread(EvfLoop) { IsBackground = true, Name = "Evf.Loop" };
            _evfThread.Start();
            Logger?.Invoke("[EVF] thread started");
        }

        public void StopLiveView()
        {
            if (!_evfRunning) return;
            // Clearing the flag ends EvfLoop at its next check; the join waits at most 1.5 s, so a
            // capture in progress may still finish afterwards.
            _evfRunning = false;
            try { _evfThread?.Join(1500); } catch { }
            _evfThread = null;

            // Disattiva l'uscita del live view. Se la sessione è già persa, non serve.
            if (_connected && _init)
            {
                // Writes 0 to the output device property; any failure is ignored.
                try { Sdk(() => EDSDKLib.EDSDK.EdsSetPropertyData(_camera, PropID_Evf_OutputDevice, 0, 4, 0u)); }
                catch { }
            }
            Logger?.Invoke("[EVF] thread stopped");
        }

        private void EvfLoop()
        {
            while (_evfRunning)
            {
                byte[]? jpeg = null;
                // Each frame is one blocking Sdk call, so frame capture takes turns with shutter
                // and connect calls on the SDK thread.
                try { jpeg = Sdk(CaptureLiveFrame); }
                catch { /* hiccup singolo: avanti col prossimo frame */ }

                // jpeg is a fresh local each iteration, so every posted frame keeps its own array.
                if (jpeg is { Length: > 0 })
                    _ui.BeginInvoke(new Action(() => LiveFrame?.Invoke(jpeg)));

                // 80 ms after a non-null frame, 120 ms otherwise; capture time adds to this, so
                // the rate stays under 12.5 fps.
                Thread.Sleep(jpeg != null ? 80 : 120);   // target ~10-12 fps
            }
        }

        /// <summary>Cattura UN frame liveview in memoria (thread SDK/STA): EdsDownloadEvfImage → bytes.
        /// Niente scrittura su disco — frame diretto in RAM.</summary>
        private byte[]? CaptureLiveFrame()
        {
            if (!_connected) return null;
            IntPtr mem = IntPtr.Zero;
            IntPtr img = IntPtr.Zero;
            try
            {
                // Any failing step returns null; the finally releases whatever was created.
                if (EDSDKLib.EDSDK.EdsCreateMemoryStream(0, out mem) != 0) return null;
                if (EDSDKLib.EDSDK.EdsCreateEvfImageRef(mem, out img) != 0) return null;
                if (EDSDKLib.EDSDK.EdsDownloadEvfImage(_camera, img) != 0) return null;
                if (EDSDKLib.EDSDK.EdsGetLength(mem, out ulong len) != 0 || len == 0UL) return null;
                if (EDSDKLib.EDSDK.EdsGetPointer(mem, out IntPtr ptr) != 0 || ptr == IntPtr.Zero) return null;

                byte[] data = new byte[len];
                Marshal.Copy(ptr, data, 0, (int)len);   // copia PRIMA che il release liberi il buffer
                return data;
            }
            finally
            {
                // The image ref is released before the memory stream it was built on.
                if (img != IntPtr.Zero) { try { EDSDKLib.EDSDK.EdsRelease(img); } catch { } }
                if (mem != IntPtr.Zero) { try { EDSDKLib.EDSDK.EdsRelease(mem); } catch { } }
            }
        }

        private void RaiseError(string msg)
        {
            // Callable from any thread; the message is delivered later on the UI thread.
            _ui.BeginInvoke(new Action(() => Errore?.Invoke(msg)));
        }

        public void Dispose()
        {
            // Live view stops first because its loop uses Sdk; disconnect runs on the SDK thread
            // before the dispatcher shuts down and PumpMain terminates the SDK, waited on for up
            // to 2 s.
            try { StopLiveView(); } catch { }
            try { Disconnect(); } catch { }
            try { _sdk?.InvokeShutdown(); } catch { }
            try { _pump?.Join(2000); } catch { }
            _ready.Dispose();
        }
    }
}
