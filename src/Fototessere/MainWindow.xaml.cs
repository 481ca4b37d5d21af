/*
 * Takes the string messages the WebView2 page posts and carries out each request: saving and
 * archiving photos, sending thumbnails, driving the Canon, Sony or webcam device, printing,
 * licensing, diagnostics and closing. Web_MessageRecibida compares each message with prefixes or
 * exact values from AppResources.Strings, and most matches are queued on the dispatcher with
 * BeginInvoke, so the work runs after the event handler returns. Photos arrive as data URIs. The
 * text after the first comma is base64-decoded, watermarked by ApplicaFiligrana while
 * FiligranaDemoAttiva holds, and written to monthly archive folders or to the customer's chosen
 * destination. NomeLibero picks a free name so existing files are not overwritten. Results go back
 * to the page as JSON through MostraMessaggio, and OnClosing asks the page to confirm before the
 * window really closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CrashReporting;
using Microsoft.Web.WebView2.Core;
using DataObject = System.Windows.DataObject;
using Clipboard = System.Windows.Clipboard;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

#pragma warning disable CS0618 // Tipi o membri obsoleti
#pragma warning disable CS8600, CS8601, CS8602, CS8603, CS8604 // nullabilità

namespace Fototessere;

public partial class MainWindow : Window
{
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", EntryPoint = "TerminateProcess")]
    private static extern bool TerminateProcess(nint hProcess, uint exitCode);

    // ---------------- bridge JS ↔ C# ------------------
    private void Web_MessageRecibida(object? sender, CoreWebView2WebMessageReceivedEventArgs ev)
    {
        string msg;
        // TryGetWebMessageAsString throws when the page posted something other than a plain
        // string, so such messages are dropped without any reply.
        try { msg = ev.TryGetWebMessageAsString(); } catch { return; }

        // Both save prefixes reach Salva with the first six characters removed. The cliente flag
        // is true only for the bG() prefix, and it adds the customer delivery step after
        // archiving.
        if (msg.StartsWith(AppResources.Strings.bf()) || msg.StartsWith(AppResources.Strings.bG())) { Salva(msg.Substring(6), msg.StartsWith(AppResources.Strings.bG())); return; }
        // Log lines are written at once on the calling thread, not queued, with seven leading
        // characters dropped.
        if (msg.StartsWith(AppResources.Strings.bg())) { LogJs(msg.Substring(7)); return; }

        // Exact-match commands carry no payload. Queuing them with BeginInvoke lets the message
        // event return before the handler runs.
        if (msg == AppResources.Strings.bH()) { Dispatcher.BeginInvoke((Action)EnsureTessereFolder); return; }
        if (msg == AppResources.Strings.bh()) { Dispatcher.BeginInvoke((Action)ChooseTessereDrive); return; }
        if (msg == AppResources.Strings.bI()) { Dispatcher.BeginInvoke((Action)OpenTessereFolder); return; }
        if (msg == AppResources.Strings.bi()) { Dispatcher.BeginInvoke((Action)ChooseFileFromDefault); return; }
        if (msg == AppResources.Strings.bJ()) { Dispatcher.BeginInvoke((Action)OpenDesktopFolder); return; }
        if (msg == AppResources.Strings.bj()) { Dispatcher.BeginInvoke((Action)OpenDesktopFolder); return; }
        if (msg == AppResources.Strings.bK()) { Dispatcher.BeginInvoke((Action)SendFolderInfo); return; }

        // Both values change the save folder. reset is true only when the message ends with bl(),
        // so one handler serves both the plain change and the reset.
        if (msg == AppResources.Strings.bk() || msg == AppResources.Strings.bL())
        { bool reset = msg.EndsWith(AppResources.Strings.bl());
            Dispatcher.BeginInvoke((Action)(() => ChangeSaveFolder(reset))); return; }

        // The index is parsed from the seventh character on. If it is not a number, the message is
        // not consumed here and falls through to the later checks.
        if (msg.StartsWith(AppResources.Strings.bM()) && int.TryParse(msg.AsSpan(6), out int ind))
        { Dispatcher.BeginInvoke((Action)(() => InviaScatto(ind))); return; }        // per indice
        if (msg.StartsWith(AppResources.Strings.bm()) && int.TryParse(msg.AsSpan(6), out int idp))
        { Dispatcher.BeginInvoke((Action)(() => InviaScattoGrande(idp))); return; }

        // Edit messages carry "slot:dataURI" after thirteen characters. If the slot part is empty
        // or not a number, nothing is done, and because of the else below no other check is tried
        // for this prefix.
        if (msg.StartsWith(AppResources.Strings.bN()))
        {
            // IndexOf finds the first colon, which ends the slot, so the data URI's own colon
            // stays in uri. Example: "2:data:image/jpeg;base64,AAA" gives sep 1, slot 2 and uri
            // "data:image/jpeg;base64,AAA". sep > 0 rejects an empty slot.
            string resto = msg.Substring(13);
            int sep = resto.IndexOf(':');
            if (sep > 0 && int.TryParse(resto.AsSpan(0, sep), out int slot))
            { string uri = resto[(sep + 1)..];
                Dispatcher.BeginInvoke((Action)(() => SalvaModifica(slot, uri))); return; }
        }
        else
        {
        if (msg == AppResources.Strings.bn()) { Dispatcher.BeginInvoke((Action)SendPrinterInfo); return; }
        if (msg.StartsWith(AppResources.Strings.bO()))
        { string nome = msg.Substring(AppResources.Strings.bO().Length);
            Dispatcher.BeginInvoke((Action)(() => MostraFile(nome))); return; }
        if (msg.StartsWith(AppResources.Strings.bo()))
        { string json = msg.Substring(AppResources.Strings.bo().Length);
            Dispatcher.BeginInvoke((Action)(() => PrintImageFromMessage(json))); return; }
        if (msg.StartsWith(AppResources.Strings.bP()))
        { string json = msg.Substring(AppResources.Strings.bP().Length);
            Dispatcher.BeginInvoke((Action)(() => LogJs(json))); return; }

        if (msg == AppResources.Strings.bp()) { Dispatcher.BeginInvoke((Action)Email_invia); return; }
        if (msg == AppResources.Strings.bQ()) { Dispatcher.BeginInvoke((Action)Email_indietro); return; }

        if (msg == AppResources.Strings.bq()) { Dispatcher.BeginInvoke((Action)Lascia_camera); return; }
        if (msg == AppResources.Strings.bR()) { Dispatcher.BeginInvoke((Action)Avanti_via); return; }
        if (msg.StartsWith(AppResources.Strings.br()))
        { string nome = msg.Substring(AppResources.Strings.br().Length);
            Dispatcher.BeginInvoke((Action)(() => Rigenera_scatto(nome))); return; }
        if (msg.StartsWith(AppResources.Strings.bS()))
        { string json = msg.Substring(AppResources.Strings.bS().Length);
            Dispatcher.BeginInvoke((Action)(() => DeleteSelectedFiles(json))); return; }

        if (msg == AppResources.Strings.bs()) { Dispatcher.BeginInvoke((Action)Scatto_avvia); return; }
        if (msg == AppResources.Strings.bT()) { Dispatcher.BeginInvoke((Action)Scatto_annulla); return; }
        if (msg == AppResources.Strings.bt()) { Dispatcher.BeginInvoke((Action)OnCameraCollegata); return; }
        if (msg.StartsWith(AppResources.Strings.bU())) { string spec = msg.Substring(AppResources.Strings.bU().Length);
            Dispatcher.BeginInvoke((Action)(() => ChangeWebcamFormat(spec))); return; }
        if (msg.StartsWith(AppResources.Strings.bu()))
        { string gradi = msg.Substring(AppResources.Strings.bu().Length);
            Dispatcher.BeginInvoke((Action)(() => Ruota_cam(gradi))); return; }
        if (msg.StartsWith(AppResources.Strings.bV()))
        { string json = msg.Substring(AppResources.Strings.bV().Length);
            Dispatcher.BeginInvoke((Action)(() => ConfiguraSony(json))); return; }
        if (msg.StartsWith(AppResources.Strings.bv()))
        { string id = msg.Substring(AppResources.Strings.bv().Length);
            Dispatcher.BeginInvoke((Action)(() => CambiaDispositivo(id))); return; }
        if (msg.StartsWith(AppResources.Strings.bW()))
        { string cmd = msg.Substring(AppResources.Strings.bW().Length);
            Dispatcher.BeginInvoke((Action)(() => Gestisci_camera(cmd))); return; }
        if (msg.StartsWith(AppResources.Strings.bw()))
        { string j = msg.Substring(AppResources.Strings.bw().Length);
            Dispatcher.BeginInvoke((Action)(() => Modifica_camera(j))); return; }
        if (msg.StartsWith(AppResources.Strings.bX()))
        { string json = msg.Substring(AppResources.Strings.bX().Length);
            Dispatcher.BeginInvoke((Action)(() => InviaDatiStudioAsync(json))); return; }
        if (msg == AppResources.Strings.bx()) { Dispatcher.BeginInvoke((Action)ApriUltimaCartella); return; }
        // A second log form, written at once with four characters dropped.
        if (msg.StartsWith(AppResources.Strings.bY())) { LogJs(msg.Substring(4)); return; }
        // Runs synchronously, so the page state is pushed before the message handler returns.
        if (msg == AppResources.Strings.by()) { SendStateToWeb(null, null, null); return; }
        // When the message also starts with bz(), the trimmed remainder is the user's text.
        // Otherwise the default h() text is sent. The send runs on the thread pool, and
        // InviaDiagnosi marshals only its final message back to the dispatcher.
        if (msg.StartsWith(AppResources.Strings.bZ()))
        { string messaggio = msg.StartsWith(AppResources.Strings.bz()) ? msg.Substring(AppResources.Strings.bz().Length).Trim()
                                          : AppResources.Strings.h();
            _ = Task.Run(() => InviaDiagnosi(messaggio));
            return; }

        if (msg == AppResources.Strings.CA()) { Dispatcher.BeginInvoke((Action)InitializeAsync); return; }
        if (msg.StartsWith(AppResources.Strings.Ca()))
        { string j = msg.Substring(AppResources.Strings.Ca().Length);
            Dispatcher.BeginInvoke((Action)(() => ContrinoStampaOnPreview(j))); return; }
        if (msg.StartsWith(AppResources.Strings.CB()))
        { string codiceSconto = msg.Substring(AppResources.Strings.CB().Length);
            Dispatcher.BeginInvoke((Action)(() => ActivateLicenseAsync(codiceSconto))); return; }
        if (msg.StartsWith(AppResources.Strings.Cb()))
        { string email = msg.Substring(AppResources.Strings.Cb().Length).Trim();
            Dispatcher.BeginInvoke((Action)(() => VerificaLicenzaAsync(email))); return; }
        if (msg.StartsWith(AppResources.Strings.CC()))
        { string j = msg.Substring(AppResources.Strings.CC().Length);
            Dispatcher.BeginInvoke((Action)(() => ContrinoStampaEsegui(j))); return; }
        // From here the checks form an if/else-if chain. Once one of these prefixes matches, no
        // later check runs, even when its inner condition fails. The code reaches Process.Start
        // only when it equals one of the two accepted values.
        if (msg.StartsWith(AppResources.Strings.Cc()))
        { string cod = msg.Substring(AppResources.Strings.Cc().Length).Trim();
            if (cod == AppResources.Strings.CD() || cod == AppResources.Strings.Cd())
            { try { Process.Start(new ProcessStartInfo(AppResources.Strings.CE() + cod + AppResources.Strings.Ce()) { UseShellExecute = true }); }
              catch (Exception ex) { LogJs(AppResources.Strings.CF() + ex.Message); } }
        }
        else if (msg == AppResources.Strings.Cf())
        { try { Process.Start(new ProcessStartInfo(AppResources.Strings.CG()) { UseShellExecute = true }); } catch { } }
        else if (msg.StartsWith(AppResources.Strings.Cg()))
        { string codice = msg.Substring(AppResources.Strings.Cg().Length).Trim();
            // The checkout URL is opened only for a listed code and only while a license key is
            // stored. The key is escaped with Uri.EscapeDataString before it is appended.
            // _rientroDaCheckout is set only after Process.Start succeeds, so OnActivated
            // refreshes when the user returns.
            if ((codice == AppResources.Strings.aW() || codice == AppResources.Strings.CH() || codice == AppResources.Strings.Ch() || codice == AppResources.Strings.CI() || codice == AppResources.Strings.Ci())
                && !string.IsNullOrEmpty(_chiaveLicenza))
            { string url = AppResources.Strings.CJ() + codice + AppResources.Strings.Cj() + Uri.EscapeDataString(_chiaveLicenza);
              try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    _rientroDaCheckout = true; }
              catch (Exception ex) { LogJs(AppResources.Strings.CK() + ex.Message); } }
        }
        else
        {
        // The flag is set before Close so that OnClosing lets the window close instead of asking
        // the page again.
        if (msg == AppResources.Strings.Ck()) { _chiusuraConfermata = true; Dispatcher.BeginInvoke((Action)Close); return; }
        if (msg.StartsWith(AppResources.Strings.CL()))
        { string j = msg.Substring(AppResources.Strings.CL().Length);
            Dispatcher.BeginInvoke((Action)(() => SalvaImpostazioniPagina(j))); return; }
        if (msg == AppResources.Strings.Cl()) { Dispatcher.BeginInvoke((Action)Miniature_svuota); return; }
        if (msg == AppResources.Strings.CM()) { Dispatcher.BeginInvoke((Action)ModalChiuso); }
        }
        }
    }

    // ---------------- gestori dei messaggi della pagina ------------------
    private void Salva(string json, bool cliente)
    {
        // Both steps run in one queued call, archive first. Each step catches its own errors, so a
        // failed or cancelled customer copy does not undo the archive copy.
        Dispatcher.BeginInvoke((Action)(() =>
        {
            ArchiviaFoto(json);
            if (cliente) UsaCartellaCliente(json);
        }));
    }

    // Salva la foto modificata dalla pagina accanto all'originale e la mostra.
    private void SalvaModifica(int slot, string uri)
    {
        try
        {
            // Out-of-range slots and URIs without a comma are ignored. While the original file
            // exists, NomeLibero returns a suffixed name, so the edit is written beside the
            // original rather than over it.
            if (slot < 0 || slot >= _scatti.Count) return;
            int idx = uri.IndexOf(','); if (idx < 0) return;
            string path = NomeLibero(_scatti[slot]);
            File.WriteAllBytes(path, Convert.FromBase64String(uri[(idx + 1)..]));
            // Reloading the folder with the new file name selects the edited copy in the page.
            LoadFolderPhotos(Path.GetDirectoryName(path)!, Path.GetFileName(path));
        }
        catch (Exception ex) { LogJs("Salvataggio modifica non riuscito: " + ex.Message); }
    }

    /// <summary>
    /// Only the file-name part of nome is used, so directory parts sent by the page are dropped.
    /// The file is looked up in the current folder, or in TessereFolder when none is set.
    /// </summary>
    private void MostraFile(string nome) =>
        ApriPercorso(Path.Combine(_cartellaCorrente ?? TessereFolder, Path.GetFileName(nome)));

    // Rigenera la miniatura di una foto e la rimanda alla pagina.
    private void Rigenera_scatto(string nome)
    {
        // Names are matched case-insensitively against the file names in _scatti. An unknown name
        // is ignored.
        int i = _scatti.FindIndex(p => string.Equals(Path.GetFileName(p), nome, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return;
        // The cached thumbnail file is removed first so InviaScatto does not send the old cached
        // copy. A missing file or a delete error is ignored.
        try { File.Delete(GetThumbnailCachePath(_scatti[i])); } catch { }
        InviaScatto(i);
    }

    // Scatta con la prima fotocamera collegata, fuori dal thread della UI; la Sony ferma
    // prima la live view.
    private void Scatto_avvia()
    {
        // Runs off the dispatcher so the UI is not held during the trigger calls. Only the first
        // connected device, checked in Canon, Sony, webcam order, fires. If none is connected, ok
        // stays true and no error is shown.
        _ = Task.Run(() =>
        {
            bool ok = true;
            if (_canon.IsConnected) ok = _canon.TriggerShutter();
            else if (_sony.IsConnected) { _sony.StopLiveView(); ok = _sony.TriggerShutter(); }
            else if (_webcam.IsConnected) ok = _webcam.TriggerShutter();
            // The result message and the live view update touch the WebView, so they are
            // marshalled back to the dispatcher.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (!ok) MostraMessaggio("Scatto non riuscito: controlla la fotocamera e la live view.", true);
                UpdateLiveViewState();
            }));
        });
    }

    private void Scatto_annulla() => AvviaLiveView();

    private void Lascia_camera() => FermaLiveView();

    private void Avanti_via() => RefreshView();

    private void ConfiguraSony(string json)
    {
        try
        {
            // Reads the ip, mac, user and pass fields, then restarts the Sony connection so the
            // new settings are used. Invalid JSON is logged and leaves the connection untouched.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            _sony.ConfigureEthernet(ReadJsonString("ip", root), ReadJsonString("mac", root), ReadJsonString("user", root), ReadJsonString("pass", root));
            _sony.Riavvia();
        }
        catch (Exception ex) { LogJs("Configurazione Sony non valida: " + ex.Message); }
    }

    /// <summary>
    /// ParseJsonAsync is started without being awaited, so this handler returns at once.
    /// </summary>
    private void ContrinoStampaOnPreview(string j) =>
        new DataHandler { json = j, Host = new ServiceCallbackHost { Owner = this } }.ParseJsonAsync();

    private async void ContrinoStampaEsegui(string j)
    {
        try
        {
            using var doc = JsonDocument.Parse(j);
            // Both values are read from the document before the await. Any parse or install error
            // is caught and logged, because an async void method has no caller to receive it.
            await ScaricaEInstallaLicenzaAsync(ReadJsonString(AppResources.Strings.Ev(), doc.RootElement), ReadJsonString(AppResources.Strings.Ex(), doc.RootElement));
        }
        catch (Exception ex) { LogJs("Richiesta licenza non valida: " + ex.Message); }
    }

    // Invia la diagnosi (log e messaggio) e mostra l'esito nella pagina.
    private async Task InviaDiagnosi(string messaggio)
    {
        // InvokeAsync brings the result back to the dispatcher whichever thread resumes after the
        // await, because MostraMessaggio posts to the WebView.
        bool ok = await CrashReporter.SendLogAsync(messaggio);
        await Dispatcher.InvokeAsync(() => MostraMessaggio(ok ? "Diagnosi inviata." : "Invio della diagnosi non riuscito.", !ok));
    }

    /// <summary>
    /// Started without awaiting; the page learns the outcome later through MostraMessaggio.
    /// </summary>
    private void Email_invia() => _ = InviaDiagnosi(AppResources.Strings.h());

    private void Email_indietro() => SendStateToWeb(null, null, null);

    private void Miniature_svuota()
    {
        try
        {
            // Only the files at the top level of the thumbnail folder are deleted. The first
            // failure stops the loop and is logged.
            if (!Directory.Exists(_cartellaMiniature)) return;
            foreach (var f in Directory.EnumerateFiles(_cartellaMiniature)) File.Delete(f);
        }
        catch (Exception ex) { LogJs("Svuotamento miniature non riuscito: " + ex.Message); }
    }

    /// <summary>
    /// Completes a pending license dialog with false. When no dialog is waiting, the null check
    /// makes this do nothing, and TrySetResult ignores a task that is already completed.
    /// </summary>
    private void ModalChiuso() => _dialogoLicenza?.TrySetResult(false);

    protected override void OnClosing(CancelEventArgs e)
    {
        // Until the page confirms, the close is cancelled and the page is asked to confirm. Its
        // confirmation message sets _chiusuraConfermata and calls Close again. If posting fails,
        // the window closes without asking, so it cannot stay stuck open.
        if (!_chiusuraConfermata && web?.CoreWebView2 != null)
        {
            e.Cancel = true;
            try
            {
                web.CoreWebView2.PostWebMessageAsJson(JsonHelper.ToJson(new (string, object)[]
                {
                    (AppResources.Strings.I(), AppResources.Strings.Cm())
                }));
            }
            catch
            {
                _chiusuraConfermata = true;
                Dispatcher.BeginInvoke((Action)Close);
            }
            return;
        }
        // Resources are released only on the close that actually goes through, not on the
        // cancelled first attempt.
        RilasciaRisorse();
        base.OnClosing(e);
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // The flag is cleared before the refresh, so only the first activation after a checkout
        // triggers it.
        if (!_rientroDaCheckout) return;
        _rientroDaCheckout = false;
        Dispatcher.BeginInvoke((Action)RefreshAsync);
    }

    // ------------------------------------------------------------
    // LOG
    // ------------------------------------------------------------
    private static void LogJs(string m)
    {
        try
        {
            string p = Path.Combine(StoragePaths.Impostazioni, AppResources.Strings.CN());
            // The lock serialises appends and the size check, whichever thread logs. Any I/O error
            // is swallowed, so logging never throws to its caller.
            lock (_logLock)
            {
                // rotazione: superata la dimensione massima riparte da capo
                if (File.Exists(p) && new FileInfo(p).Length > 1_000_000) File.Delete(p);
                // Each line is the current time in the Cn() format, the CO() separator, then the
                // message.
                File.AppendAllText(p, DateTime.Now.ToString(AppResources.Strings.Cn()) + AppResources.Strings.CO() + m + Environment.NewLine);
            }
        }
        catch { }
    }

    private static string CartellaArchivio => StoragePaths.Archive;

    // ------------------------------------------------------------
    // ARCHIVIO: una cartella per mese
    // ------------------------------------------------------------
    private void ArchiviaFoto(string dettaglio)
    {
        try
        {
            // The month folder is named with the Co() format. RiordinaArchivio uses the same
            // format to file loose photos and to compare folder names against its limit.
            string cartella = Path.Combine(CartellaArchivio, DateTime.Now.ToString(AppResources.Strings.Co()));
            using var doc = JsonDocument.Parse(dettaglio);
            var root = doc.RootElement;
            // A missing photo property makes GetProperty throw, and the error is logged. A missing
            // name falls back to the CP() default.
            string foto = root.GetProperty(AppResources.Strings.n()).GetString() ?? AppResources.Strings.h();
            string nome = root.TryGetProperty(AppResources.Strings.N(), out var nomeEl)
                ? nomeEl.GetString() ?? AppResources.Strings.CP()
                : AppResources.Strings.CP();

            // Photos whose data URI has no comma are not archived.
            int idx = foto.IndexOf(','); if (idx < 0) return;
            byte[] bytes = ApplicaFiligrana(Convert.FromBase64String(foto[(idx + 1)..]));
            Directory.CreateDirectory(cartella);
            // NomeSicuro removes invalid characters from the name and NomeLibero avoids
            // overwriting an earlier photo with the same name.
            File.WriteAllBytes(NomeLibero(Path.Combine(cartella, NomeSicuro(nome))), bytes);
        }
        catch (Exception ex) { LogJs("Archiviazione non riuscita: " + ex.Message); }
    }

    /// <summary>
    /// The watermark applies without an active license, with an expired trial, or while
    /// _richiedeRete is set.
    /// </summary>
    private bool FiligranaDemoAttiva => !_licenzaAttiva || (_isTrial && _trialScaduto) || _richiedeRete;

    /// <summary>
    /// Returns the input bytes unchanged when no watermark is needed, or when decoding or drawing
    /// fails. A marked image is always re-encoded as JPEG, whatever its input format.
    /// </summary>
    private byte[] ApplicaFiligrana(byte[] bytes)
    {
        if (!FiligranaDemoAttiva) return bytes;
        try
        {
            using var input = new MemoryStream(bytes);
            using var bmp = new Bitmap(input);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The font is sized from the longer side. Example: 1200×1600 gives lato 1600 and a
                // 100-pixel font.
                float lato = Math.Max(bmp.Width, bmp.Height);
                using var font = new Font(AppResources.Strings.Cp(), lato / 16f, System.Drawing.FontStyle.Bold, GraphicsUnit.Pixel);
                using var ombra = new SolidBrush(Color.FromArgb(60, 0, 0, 0));
                using var chiaro = new SolidBrush(Color.FromArgb(85, 255, 255, 255));
                // The drawing origin moves to the centre and is rotated −30°. The loops then cover
                // −lato to lato vertically and ±1.2·lato horizontally, which reaches past the
                // rotated corners. For 1200×1600 the half-diagonal is 1000, well inside 1600.
                g.TranslateTransform(bmp.Width / 2f, bmp.Height / 2f);
                g.RotateTransform(-30f);
                string testo = AppResources.Strings.G();
                SizeF misura = g.MeasureString(testo, font);
                for (float y = -lato; y < lato; y += misura.Height * 1.5f)
                {
                    for (float x = -lato * 1.2f; x < lato * 1.2f; x += misura.Width + misura.Height * 0.8f)
                    {
                        // The shadow is offset by lato/300 in both directions, about 5.3 pixels
                        // for lato 1600, and the light text is drawn over it.
                        g.DrawString(testo, font, ombra, x + lato / 300f, y + lato / 300f);
                        g.DrawString(testo, font, chiaro, x, y);
                    }
                }
            }
            using var output = new MemoryStream();
            bmp.Save(output, ImageFormat.Jpeg);
            return output.ToArray();
        }
        catch { return bytes; }
    }

    private void ApriUltimaCartella()
    {
        try
        {
            string archivio = CartellaArchivio;
            // Takes the subfolder whose name sorts last ordinally among those holding at least one
            // file directly inside it.
            string? ultima = !Directory.Exists(archivio) ? null
                : Directory.EnumerateDirectories(archivio)
                    .Where(d => !string.IsNullOrEmpty(Path.GetFileName(d)))
                    .OrderByDescending(d => d, StringComparer.Ordinal)
                    .FirstOrDefault(d => Directory.EnumerateFiles(d).Any());
            // A message box appears when no such folder exists or when LoadFolderPhotos reports it
            // could not load it.
            if (ultima == null || !LoadFolderPhotos(ultima, null))
                System.Windows.MessageBox.Show(AppResources.Strings.CQ(), AppResources.Strings.G(), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(AppResources.Strings.Cq() + ex.Message, AppResources.Strings.G(), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// First moves photos lying loose in the archive root into month folders chosen by last write
    /// time. Then moves month folders older than three months into the storico subfolder and
    /// reports which ones moved. Each failed move is skipped, and any other error ends the method
    /// silently.
    /// </summary>
    private void RiordinaArchivio()
    {
        try
        {
            string archivio = CartellaArchivio;
            if (!Directory.Exists(archivio)) return;

            foreach (string file in Directory.EnumerateFiles(archivio, AppResources.Strings.CR()))
            {
                string mese = Path.Combine(archivio, File.GetLastWriteTime(file).ToString(AppResources.Strings.Co()));
                Directory.CreateDirectory(mese);
                try { File.Move(file, NomeLibero(Path.Combine(mese, Path.GetFileName(file)))); } catch { }
            }

            // Example: on 15 May, AddMonths(−3) gives 15 February, so a month folder is moved only
            // when its name sorts before February's. February itself stays.
            string limite = DateTime.Now.AddMonths(-3).ToString(AppResources.Strings.Co());
            string storico = Path.Combine(archivio, AppResources.Strings.Cr());
            var spostate = new List<string>();
            foreach (string dir in Directory.EnumerateDirectories(archivio))
            {
                string nome = Path.GetFileName(dir);
                // Only seven-character names with '-' at index 4 are treated as month folders. The
                // folder currently shown is kept, and a folder is skipped when storico already
                // holds one with that name.
                if (nome.Length == 7 && nome[4] == '-' && string.CompareOrdinal(nome, limite) < 0
                    && !string.Equals(dir, _cartellaCorrente, StringComparison.OrdinalIgnoreCase)
                    && !Directory.Exists(Path.Combine(storico, nome)))
                {
                    Directory.CreateDirectory(storico);
                    try { Directory.Move(dir, Path.Combine(storico, nome)); spostate.Add(nome); } catch { }
                }
            }

            if (spostate.Count > 0)
                System.Windows.MessageBox.Show(AppResources.Strings.CS() + string.Join(AppResources.Strings.Cs(), spostate) + AppResources.Strings.CT(),
                    AppResources.Strings.G(), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch { }
    }

    /// <summary>
    /// Each character that Windows rejects in file names becomes '_'. For example, "a/b?" becomes
    /// "a_b_".
    /// </summary>
    private static string NomeSicuro(string n)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        return n;
    }

    /// <summary>
    /// Returns p itself when free. Otherwise it inserts the Ct() separator and a counter starting
    /// at 2 before the extension, counting up until a name is free. Example: with foto.jpg and the
    /// name using 2 both taken, the result uses 3.
    /// </summary>
    private static string NomeLibero(string p)
    {
        if (!File.Exists(p)) return p;
        string dir = Path.GetDirectoryName(p)!, baseName = Path.GetFileNameWithoutExtension(p), es = Path.GetExtension(p);
        int i = 2;
        while (File.Exists(Path.Combine(dir, $"{baseName}{AppResources.Strings.Ct()}{i}{es}"))) i++;
        return Path.Combine(dir, $"{baseName}{AppResources.Strings.Ct()}{i}{es}");
    }

    /// <summary>
    /// Prepares the watermarked photo at 300 DPI and delivers it according to tipo. The options are
    /// a removable drive, an image on the clipboard, a file-plus-image clipboard entry, or a save
    /// dialog, which is the default.
    /// </summary>
    private void UsaCartellaCliente(string dettaglio)
    {
        try
        {
            using var doc = JsonDocument.Parse(dettaglio);
            var root = doc.RootElement;
            var foto = root.GetProperty(AppResources.Strings.n()).GetString() ?? AppResources.Strings.h();

            var raw = root.TryGetProperty(AppResources.Strings.N(), out var nomeEl)
                ? nomeEl.GetString() ?? AppResources.Strings.CU()
                : AppResources.Strings.CU();
            var name = NomeSicuro(raw);

            var tipo = root.TryGetProperty(AppResources.Strings.Cu(), out var tpEl)
                ? tpEl.GetString() ?? AppResources.Strings.CV()
                : AppResources.Strings.CV();

            var idx = foto.IndexOf(','); if (idx < 0) return;
            var bytes = ApplicaFiligrana(Convert.FromBase64String(foto[(idx + 1)..]));
            // ImpostaDpi edits the bytes in place and does nothing unless they begin with a JFIF
            // header.
            ImpostaDpi(bytes, 300);

            if (tipo == AppResources.Strings.Cv())
            {
                // Only ready removable drives are listed. OrderBy on a bool puts drives without a
                // DCIM folder before those that have one.
                List<FolderSelector.FolderEntry> drives = DriveInfo.GetDrives()
                    .Where(d => d.IsReady && d.DriveType == DriveType.Removable)
                    .Select(d => new FolderSelector.FolderEntry(d.RootDirectory.FullName, d.VolumeLabel, 0, false))
                    .OrderBy(x => Directory.Exists(Path.Combine(x.Radice, "DCIM")))
                    .ToList();

                if (drives.Count == 0) { MostraMessaggio(AppResources.Strings.CX(), true); return; }

                // A single drive is used directly, and with several drives the user picks one. A
                // null result means the choice was cancelled, and nothing is written.
                string? radice = drives.Count == 1 ? drives[0].Radice : FolderSelector.ShowFolderDialog(this, drives, true);
                if (radice == null) return;

                string nomeFinale = NomeLibero(Path.Combine(radice, name));
                File.WriteAllBytes(nomeFinale, bytes);
                MostraMessaggio($"{AppResources.Strings.Cx()}{radice}{AppResources.Strings.CY()}{Path.GetFileName(nomeFinale)}{AppResources.Strings.Cy()}", false);
            }
            else if (tipo == AppResources.Strings.CW())
            {
                // The copy is queued on the dispatcher without awaiting. This branch shows no
                // confirmation message.
                _ = CopiaInClipboard(bytes);
            }
            else if (tipo == AppResources.Strings.Cw())
            {
                // The temporary file lets a paste insert a file, while the image on the same data
                // object serves paste targets that take images. Passing true to SetDataObject
                // keeps the clipboard data after the application exits.
                string tempFile = NomeLibero(Path.Combine(Path.GetTempPath(), name));
                File.WriteAllBytes(tempFile, bytes);
                var fc = new System.Collections.Specialized.StringCollection() { tempFile };
                var data = new DataObject();
                data.SetFileDropList(fc);
                // OnLoad makes EndInit read the whole stream, and Freeze makes the bitmap usable
                // from other threads.
                var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(bytes); bitmap.EndInit(); bitmap.Freeze();
                data.SetImage(bitmap);
                Clipboard.SetDataObject(data, true);
                MostraMessaggio(AppResources.Strings.CZ(), false);
            }
            else // Salva come...
            {
                // A cancelled dialog returns without writing anything. Errors from any branch
                // reach the catch and are shown in a message box.
                var sfd = new SaveFileDialog { FileName = name, Filter = AppResources.Strings.Cz() };
                if (sfd.ShowDialog() != true) return;
                File.WriteAllBytes(sfd.FileName, bytes);
                MostraMessaggio(AppResources.Strings.cA() + sfd.FileName, false);
            }
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(AppResources.Strings.ca() + ex.Message, AppResources.Strings.G(), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Posts a JSON message with the cB() type, the text and the error flag. It touches
    /// CoreWebView2, so callers on other threads go through the dispatcher, as Scatto_avvia and
    /// InviaDiagnosi do.
    /// </summary>
    private void MostraMessaggio(string txt, bool err) =>
        web.CoreWebView2.PostWebMessageAsJson(JsonHelper.ToJson(new (string, object)[]
        {
            (AppResources.Strings.I(), AppResources.Strings.cB()),
            (AppResources.Strings.cb(), txt),
            (AppResources.Strings.cC(), err)
        }));

    private async Task CopiaInClipboard(byte[] bytes)
    {
        await Dispatcher.InvokeAsync(() =>
        {
            // OnLoad reads the stream fully before the bitmap is frozen and placed on the
            // clipboard.
            var bmp = new BitmapImage(); bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = new MemoryStream(bytes); bmp.EndInit(); bmp.Freeze();
            Clipboard.SetImage(bmp);
        });
    }

    private static void ImpostaDpi(byte[] jpeg, ushort dpi)
    {
        // Proceeds only when an APP0 marker (FF E0) follows the start-of-image marker and the
        // identifier begins with "JF". Shorter arrays are left alone.
        if (jpeg.Length < 18 ||
            jpeg[2] != 0xFF || jpeg[3] != 0xE0 ||
            jpeg[6] != 0x4A || jpeg[7] != 0x46) return;
        jpeg[13] = 1; // unità = punti per pollice
        // Densities are big-endian. Example: 300 is 0x012C, written as 0x01 then 0x2C.
        jpeg[14] = (byte)(dpi >> 8); jpeg[15] = (byte)dpi;       // densità X
        jpeg[16] = (byte)(dpi >> 8); jpeg[17] = (byte)dpi;       // densità Y
    }

    private void ApriPercorso(string percorso)
    {
        try
        {
            // A blank path does nothing. Double quotes are removed from the path before it is
            // placed between cD() and B() in the argument string. Start errors are shown in a
            // message box.
            if (string.IsNullOrWhiteSpace(percorso)) return;
            Process.Start(new ProcessStartInfo
            {
                FileName = AppResources.Strings.cc(),
                Arguments = AppResources.Strings.cD() + percorso.Replace("\"", "") + AppResources.Strings.B(),
                UseShellExecute = false
            });
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(AppResources.Strings.cd() + ex.Message, AppResources.Strings.G(), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
