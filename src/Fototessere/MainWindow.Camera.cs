/*
 * Connects the window's camera devices to the page hosted in the WebView2 control. Webcam lists,
 * formats and live-view state go to the page as JSON messages, and webcam commands and settings
 * from the page are applied and saved. A captured photo is uploaded to a URL obtained from a
 * license-keyed server request, and a QR code of the resulting image URL is posted back to the
 * page. Shots in _scatti are sent to the page by index, either resized or as the whole file. A
 * helper polls a file until it holds a complete JPEG, and another sends a pending activation code
 * to the license server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CrashReporting;
using Fototessere.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using QRCoder;

namespace Fototessere;

public partial class MainWindow : Window
{
    private async void ListaFormatiWebcam()
    {
        // Formats are listed per device, so without a DeviceId the method returns without posting
        // anything.
        if (_webcam?.DeviceId == null) return;

        var lista = await WebcamService.ListaFormatiAsync(_webcam.DeviceId);
        try
        {
            // The null-conditional skips the post while CoreWebView2 is not yet initialized.
            // max_fps and hq_fps both carry the same Fps value, and selected tells the page which
            // format to mark.
            web.CoreWebView2?.PostWebMessageAsJson(JsonHelper.ToJson(new (string, object)[]
            {
                ("requestType", Base.webcamFormati),
                ("nomewebcam", _webcam.ModelName),
                ("formati", lista.ConvertAll(f => new Dictionary<string, object>
                {
                    { "size", f.Spec },
                    { "max_fps", f.Fps },
                    { "hq_fps", f.Fps }
                })),
                ("selected", _webcam.FormatoPreferito)
            })
            );
        }
        catch
        {
        }
    }

    private async void ListaWebcam()
    {
        if (_webcam == null) return;

        var lista = await WebcamService.ListaAsync();
        // Only an unconnected webcam with at least one device found is started, using the settings
        // that Modifica_camera saved.
        if (!_webcam.IsConnected && lista.Count > 0)
        {
            var cfg = CaricaConfig();

            // A missing or non-numeric setting leaves TryParse's 0, so a first start gets
            // exposure, white balance and contrast of 0.
            int.TryParse(cfg.GetValueOrDefault(Base.configEsposizione), out int esposizione);

            int.TryParse(cfg.GetValueOrDefault(Base.configWbKelvin), out int wbKelvin);
            int.TryParse(cfg.GetValueOrDefault(Base.configContrasto), out int contrasto);

            await _webcam.AvviaAsync(cfg.GetValueOrDefault(Base.configDeviceId), esposizione, wbKelvin, contrasto);
        }

        try
        {
            web.CoreWebView2?.PostWebMessageAsJson(JsonHelper.ToJson(new (string, object)[]
            {
                ("requestType", Base.webcamElenco),
                ("webcams", lista.ConvertAll(w => new Dictionary<string, object>
                {
                    { "id", w.Id },
                    { "name", w.Nome }
                })),
                ("selected", _webcam.DeviceId ?? "")
            })
            );
        }
        catch
        {
        }
    }

    private void SendWebcamInfo()
    {
        // Both are async void and run only up to their first await without waiting for each other,
        // so ListaFormatiWebcam checks DeviceId before ListaWebcam has necessarily started the
        // camera.
        ListaWebcam();
        ListaFormatiWebcam();
    }

    private void UpdateLiveViewState()
    {
        bool canon = _canon?.IsConnected == true, sony = _sony?.IsConnected == true, webcam = _webcam?.IsConnected == true;
        // Canon takes precedence over Sony, and Sony over the webcam. For example, with Canon and
        // the webcam both connected, Canon's name is sent.
        string nome = canon ? _canon!.ModelName : sony ? _sony!.ModelName : webcam ? _webcam!.ModelName : "";
        // This is true if any device has live view on, even one that is not the device named
        // above.
        bool liveView = _canon?.IsLiveViewOn == true || _sony?.IsLiveViewOn == true || _webcam?.IsLiveViewOn == true;
        PostaAllaPagina(JsonHelper.ToJson(("tipo", "camera"), ("nome", nome), ("collegata", canon || sony || webcam), ("liveView", liveView)));
    }

    private void Ruota_cam(string gradi)
    {
        // A non-numeric value is ignored and the rotation is kept.
        if (_webcam != null && int.TryParse(gradi, out int g)) _webcam.Rotazione = g;
    }

    // Comandi dei controlli della webcam inviati dalla pagina.
    private void Gestisci_camera(string cmd)
    {
        if (_webcam == null) return;
        // Exposure and contrast move in steps of 5 and white balance in steps of 200. Any other
        // command string does nothing.
        switch (cmd)
        {
            case "espo+": _webcam.EspoDelta(5); break;
            case "espo-": _webcam.EspoDelta(-5); break;
            case "espo0": _webcam.EspoReset(); break;
            case "contr+": _webcam.ContrDelta(5); break;
            case "contr-": _webcam.ContrDelta(-5); break;
            case "contr0": _webcam.ContrReset(); break;
            case "wb+": _webcam.WbDelta(200); break;
            case "wb-": _webcam.WbDelta(-200); break;
            case "wbauto": _webcam.WbAuto(); break;
        }
    }

    // Applica i valori della webcam e li salva per il prossimo avvio (ListaWebcam li rilegge).
    private void Modifica_camera(string j)
    {
        if (_webcam == null) return;
        try
        {
            using var doc = JsonDocument.Parse(j);
            var root = doc.RootElement;
            // Each property is optional. GetInt32 throws on a non-integer value, which skips the
            // later properties and the save and lands in the catch.
            if (root.TryGetProperty("esposizione", out var e)) _webcam.EspoSet(e.GetInt32());
            if (root.TryGetProperty("contrasto", out var c)) _webcam.ContrSet(c.GetInt32());
            if (root.TryGetProperty("wbKelvin", out var w)) _webcam.WbSet(w.GetInt32());
            // The values saved are read back from the webcam after the setters ran, so what is
            // stored is what the webcam object reports, not the raw request.
            AggiornaImpostazioni(cfg =>
            {
                cfg[Base.configDeviceId] = _webcam.DeviceId;
                cfg[Base.configEsposizione] = _webcam.Esposizione;
                cfg[Base.configWbKelvin] = _webcam.WbKelvin;
                cfg[Base.configContrasto] = _webcam.Contrasto;
            });
        }
        catch (Exception ex) { LogJs("Impostazioni webcam non salvate: " + ex.Message); }
    }

    private async Task ScattaFoto(byte[] bytes)
    {
        // Without a license key no upload is attempted, only a message is shown.
        if (string.IsNullOrEmpty(_chiaveLicenza))
        {
            MostraMessaggio(Base.nessunalicenzaprog, true);
            return;
        }
        try
        {
            // The 30-second timeout applies to the info request and to the upload separately.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var infoJson = await http.GetStringAsync(
                Base.serverUploadLicenza + Uri.EscapeDataString(_chiaveLicenza) + Base.serverUploadImmagine);

            using var doc = JsonDocument.Parse(infoJson);
            var root = doc.RootElement;

            // A missing property throws KeyNotFoundException and a null value throws explicitly.
            // Both are reported through the catch below.
            var uploadUrl = root.GetProperty(Base.uploadUrl).GetString()
                ?? throw new Exception(Base.uploadUrlNonValido);

            using var req = new HttpRequestMessage(HttpMethod.Put, uploadUrl);
            req.Content = new ByteArrayContent(bytes);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue(Base.immagineMimeType);

            // The signature header is optional. TryAddWithoutValidation adds it without the
            // header-format checks.
            if (root.TryGetProperty(Base.uploadHeaderFirma, out var firma) && !string.IsNullOrEmpty(firma.GetString()))
                req.Content.Headers.TryAddWithoutValidation(Base.uploadHeaderFirmaNome, firma.GetString()!);

            using var resp = await http.SendAsync(req);
            // A non-success status throws here, so the QR code is produced only after a successful
            // upload.
            resp.EnsureSuccessStatusCode();

            // The share URL is used when present and non-empty, otherwise the display URL, which
            // must then exist.
            var urlImmagine = root.TryGetProperty(Base.shareUrl, out var su) && !string.IsNullOrEmpty(su.GetString())
                ? su.GetString()!
                : root.GetProperty(Base.displayUrl).GetString()!;

            using var gen = new QRCodeGenerator();
            var qrData = new PngByteQRCode(gen.CreateQrCode(urlImmagine, QRCodeGenerator.ECCLevel.M));
            // The QR code uses ECC level M, and 12 is the pixel size of each module in the PNG.
            var png = qrData.GetGraphic(12);

            web.CoreWebView2!.PostWebMessageAsJson(JsonHelper.ToJson(new (string, object)[]
            {
                ("requestType", Base.immagineScattata),
                ("dati", Convert.ToBase64String(png))
            }));
        }
        catch (Exception ex)
        {
            MostraMessaggio(Base.erroreCondivisioneFoto + ex.Message, true);
        }
    }

    private async void InviaScattoGrande(int indice)
    {
        var lettore = new PhotoDataReader();
        // An out-of-range index returns silently without an error.
        if (indice < 0 || indice >= _scatti.Count) return;
        lettore.path = _scatti[indice];
        try
        {
            // The resize runs on the thread pool so the UI thread is not blocked. The post after
            // the await runs back on the calling context.
            var dati = await Task.Run(() => lettore.ComputeResized());
            web.CoreWebView2.PostWebMessageAsJson(JsonHelper.ToJson(new (string, object)[]
            {
                ("requestType", Base.singoloScattoBellezza),
                ("indice", indice),
                ("jpegBase64", dati)
            }));
        }
        catch (Exception ex)
        {
            // Unlike the other readers, this one reports failure in a blocking message box.
            MessageBox.Show(Base.erroreAperturaFoto + ex.Message, Base.immagineCattura, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void InviaScatto(int indice)
    {
        var lettore = new FileBase64Closure();
        if (indice < 0 || indice >= _scatti.Count) return;
        lettore.path = _scatti[indice];
        try
        {
            // The whole file is sent as base64, without resizing.
            var dati = await Task.Run(() => lettore.ComputeBase64());
            web.CoreWebView2.PostWebMessageAsJson(JsonHelper.ToJson(new (string, object)[]
            {
                ("requestType", "singoloScattoFile"),
                ("indice", indice),
                ("jpegBase64", dati)
            }));
        }
        catch (Exception ex)
        {
            MostraMessaggio("Foto non leggibile: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Polls the file every 150 ms, up to 120 times (about 18 s plus read time). It returns the
    /// bytes once the file is stable and holds a complete JPEG, or null if the file disappears or
    /// the polls run out.
    /// </summary>
    private static async Task<byte[]?> LeggiJpegStabileAsync(string path)
    {
        long ultimaLunghezza = -1;
        int stabili = 0;
        for (int tentativo = 0; tentativo < 120; tentativo++)
        {
            try
            {
                long lunghezza = new FileInfo(path).Length;
                // The length must repeat on consecutive polls. The first poll records it, the
                // second equal poll makes stabili 1 and the third makes it 2, so a read happens
                // after at least three matching polls, about 300 ms.
                if (lunghezza > 0 && lunghezza == ultimaLunghezza)
                {
                    if (++stabili >= 2)
                    {
                        byte[] contenuto;
                        // Sharing ReadWrite and Delete lets the file open while another process
                        // still holds it for writing.
                        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            // The buffer is sized from the length at open, which can differ from
                            // the polled length.
                            contenuto = new byte[fs.Length];
                            int offset = 0;
                            while (offset < contenuto.Length)
                            {
                                int letti = await fs.ReadAsync(contenuto.AsMemory(offset, contenuto.Length - offset));
                                if (letti <= 0) break;
                                offset += letti;
                            }
                            // A short read means the file shrank during the read. Polling restarts
                            // from scratch, and continue skips the bottom delay because this one
                            // replaces it.
                            if (offset != contenuto.Length)
                            {
                                stabili = 0;
                                ultimaLunghezza = -1;
                                await Task.Delay(150);
                                continue;
                            }
                        }

                        // The file must start with the JPEG start marker FF D8 and end with the
                        // end marker FF D9. Otherwise stabili resets while ultimaLunghezza is
                        // kept, so two more equal polls lead to another read.
                        if (contenuto.Length > 4 && contenuto[0] == 0xFF && contenuto[1] == 0xD8 &&
                            contenuto[contenuto.Length - 2] == 0xFF && contenuto[contenuto.Length - 1] == 0xD9)
                            return contenuto;

                        stabili = 0;
                    }
                }
                else
                {
                    stabili = 0;
                    ultimaLunghezza = lunghezza;
                }
            }
            catch (FileNotFoundException)
            {
                // A vanished file ends the wait at once.
                return null;
            }
            catch (IOException)
            {
                // An IOException, for example from a locked file, resets the stability count but
                // keeps the last length.
                stabili = 0;
            }

            await Task.Delay(150);
        }

        return null;
    }

    private async Task InvioCodiceLicenza(string machineIdTarget, string email)
    {
        // Nothing is sent without a pending code.
        if (string.IsNullOrEmpty(_codicePendente)) return;
        try
        {
            var values = new Dictionary<string, string>
            {
                [Base.accion] = Base.richiestaActivationPin,
                [Base.codice] = _codicePendente,
                [Base.maquinaServer] = GetMachineId(),
                [Base.maquinaLocale] = machineIdTarget,
                [Base.emailLocale] = email
            };
            using var content = new FormUrlEncodedContent(values);
            using var resp = await _licenzaHttp.PostAsync(Base.serverUpload, content);
            var json = await resp.Content.ReadAsStringAsync();
            var d = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
            // success must be a JSON boolean. Any other kind makes GetBoolean throw, which ends in
            // the generic error message.
            if (d != null && d.TryGetValue(Base.successo, out var ok) && ok.GetBoolean())
                await ActivateLicenseAsync(_codicePendente);
            else
            {
                // The server's message is shown when present and non-null, otherwise the generic
                // error.
                var msg = d != null && d.TryGetValue(Base.messaggio, out var m) ? m.GetString() ?? Base.errorePaginaRichiesta : Base.errorePaginaRichiesta;
                MostraMessaggio(msg, false);
            }
        }
        catch
        {
            // Network errors, a non-JSON reply and failures in ActivateLicenseAsync all end here
            // with the same generic message.
            MostraMessaggio(Base.errorePaginaRichiesta, false);
        }
    }
}
