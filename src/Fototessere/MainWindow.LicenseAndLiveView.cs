/*
 * Talks to a license server and switches camera live view on and off. Each license method posts a
 * URL-encoded form to the same endpoint through _licenzaHttp, reads the JSON reply as a dictionary
 * of JsonElement values, and branches on one boolean field in it. Results go to the web UI through
 * SendStateToWeb. The methods share _chiaveLicenza, _licenzaAttiva, _nomeStudio and
 * _contattiStudio. InviaDatiStudioAsync and ControllaLicenzaAttivaAsync send nothing until a key
 * is stored, and ScaricaEInstallaLicenzaAsync is the method here that stores one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Drawing;
using System.Printing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;

using Application = System.Windows.Application;
using Color       = System.Windows.Media.Color;
using Image       = System.Windows.Controls.Image;
using Path        = System.IO.Path;

namespace Fototessere
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only when the reply's boolean field is true. silenzioso hides the messages
        /// on the rejection and failure paths but not on the success path. Any exception is caught
        /// and gives false, including network errors, bad JSON, or GetBoolean on a value that is
        /// not a boolean.
        /// </summary>
        private async Task<bool> VerificaLicenzaAsync(string email, bool silenzioso = false)
        {
            try
            {
                // The form sends a fixed resource value, this machine's identity from
                // GetMachineId, GetMachineName and GetHardwareFingerprint(false), and the email.
                using var dati = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    [AppResources.Strings.du()]        = AppResources.Strings.EV(),
                    [AppResources.Strings.dv()]                   = GetMachineId(),
                    [AppResources.Strings.dW()]                  = GetMachineName(),
                    [AppResources.Strings.dw()]                    = GetHardwareFingerprint(false),
                    [AppResources.Strings.Ev()]                  = email,
                });

                using var response = await _licenzaHttp.PostAsync(AppResources.Strings.dX(), dati);  
                var json      = await response.Content.ReadAsStringAsync();
                // A literal JSON null body gives a null risultato, which takes the rejection
                // branch. A body that is not an object throws and ends in the catch.
                var risultato = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);

                if (risultato != null && risultato.TryGetValue(AppResources.Strings.dx(), out var trovata) && trovata.GetBoolean())
                {
                    // A non-empty key string in the reply is handed to ActivateLicenseAsync.
                    // Without one, the UI only gets a message. Both branches return true.
                    if (risultato.TryGetValue(AppResources.Strings.al(), out var keyEl) && !string.IsNullOrEmpty(keyEl.GetString()))
                        await ActivateLicenseAsync(keyEl.GetString()!);
                    else
                        SendStateToWeb(AppResources.Strings.EW(), null, AppResources.Strings.Ew());
                    return true;
                    
                }
                else
                {
                    // The message comes from the reply field stored under that same resource key.
                    // If the field is missing or JSON null, the resource string itself is shown.
                    if (!silenzioso) { string msg = (risultato != null && risultato.TryGetValue(AppResources.Strings.Bb(), out var mEl)) ? mEl.GetString() ?? AppResources.Strings.Bb() : AppResources.Strings.Bb(); SendStateToWeb(msg, null, AppResources.Strings.Ew()); }
                    return false;
                }
            }
            catch
            {
                // Only exceptions reach here. The generic message is skipped when silenzioso is
                // set.
                if (!silenzioso)
                    SendStateToWeb(AppResources.Strings.dZ(), null, AppResources.Strings.Ew());
                return false;
            }
        }

        // ── Download e installazione automatica chiave di licenza ──────────────
        private async Task ScaricaEInstallaLicenzaAsync(string email, string nomeCliente)
        {
            // Asks for a key for this machine, email and customer name. The method returns no
            // value, so its outcome shows only through the license fields, the saved key and the
            // UI. Rejections and exceptions each send a message carrying the same resource tag.
            try
            {
                using var dati = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    [AppResources.Strings.du()]        = AppResources.Strings.EX(),
                    [AppResources.Strings.dv()]                   = GetMachineId(),
                    [AppResources.Strings.dW()]                  = GetMachineName(),
                    [AppResources.Strings.dw()]                    = GetHardwareFingerprint(false),
                    [AppResources.Strings.Ev()]                  = email,
                    [AppResources.Strings.Ex()]                = nomeCliente,
                });

                using var response = await _licenzaHttp.PostAsync(AppResources.Strings.dX(), dati);  
                var json      = await response.Content.ReadAsStringAsync();
                var risultato = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);

                // Success needs the boolean true and the key field to be present. A JSON null key
                // gives a null _chiaveLicenza, which is stored as it is. A non-string key throws
                // into the catch.
                if (risultato != null &&
                    risultato.TryGetValue(AppResources.Strings.dx(), out var okEl) && okEl.GetBoolean() &&
                    risultato.TryGetValue(AppResources.Strings.al(), out var keyEl))
                {
                    _chiaveLicenza  = keyEl.GetString();
                    _licenzaAttiva    = true;
                    // The key and the active flag are set before the data is applied and saved.
                    // Background checks start last, after the key has been written by
                    // SaveLicenseKey.
                    ApplyLicenseData(risultato);
                    SaveLicenseKey(_chiaveLicenza);
                    SendStateToWeb(null, null, null);
                    StartBackgroundChecks();
                }
                else
                {
                    string msg = (risultato != null && risultato.TryGetValue(AppResources.Strings.Bb(), out var mEl)) ? mEl.GetString() ?? AppResources.Strings.Bb() : AppResources.Strings.Bb();
                    SendStateToWeb(msg, null, AppResources.Strings.EY());
                    
                }
            }
            catch { SendStateToWeb(AppResources.Strings.dZ(), null, AppResources.Strings.EY()); }
        }

        // ── Invia dati studio al server ───────────────────────────────────────
        private async void InviaDatiStudioAsync(string json)
        {
            // Nothing is sent without a stored key. The method is async void, so callers cannot
            // await it, and every failure after this point stays inside the catch.
            if (string.IsNullOrEmpty(_chiaveLicenza)) return;
            try
            {
                using var doc = JsonDocument.Parse(json);
                // nomeS falls back to h() when the property is missing or null. ctS keeps the
                // current _contattiStudio when its property is missing, but becomes h() when the
                // property is present and null.
                string nomeS  = doc.RootElement.TryGetProperty(AppResources.Strings.aP(), out var nEl) ? nEl.GetString() ?? AppResources.Strings.h() : AppResources.Strings.h();
                string ctS    = doc.RootElement.TryGetProperty(AppResources.Strings.ap(), out var cEl) ? cEl.GetString() ?? AppResources.Strings.h() : _contattiStudio;

                var dati = new Dictionary<string, string>
                {
                    [AppResources.Strings.du()]          = AppResources.Strings.Ey(),
                    [AppResources.Strings.dV()]        = _chiaveLicenza!,
                    [AppResources.Strings.dv()]                     = GetMachineId(),
                    [AppResources.Strings.BF()] = nomeS,
                    [AppResources.Strings.Bf()]      = ctS,
                };
                // The MAC address is added only when GetMacAddress returns a non-empty string.
                var mac = GetMacAddress();
                if (!string.IsNullOrEmpty(mac)) dati[AppResources.Strings.BI()] = mac;

                using var contenuto = new FormUrlEncodedContent(dati);
                using var response = await _licenzaHttp.PostAsync(AppResources.Strings.dX(), contenuto);  
                var risp = await response.Content.ReadAsStringAsync();
                var r    = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(risp);
                // The local studio fields are changed and persisted only after the server
                // confirms. On rejection or any exception they keep their previous values.
                if (r != null && r.TryGetValue(AppResources.Strings.dx(), out var okEl) && okEl.GetBoolean())
                {
                    _nomeStudio     = nomeS;
                    _contattiStudio = ctS;

                    SaveLicenseState();
                    SendStateToWeb(null, null, null);
                }
            }
            catch { /* Fallimento silenzioso — i dati restano validi in locale */ }
        }

        // ── Controllo dello stato della licenza sul server ────────────────────
        private async Task ControllaLicenzaAttivaAsync()
        {
            // Rechecks the stored key with identity and system data. There are three outcomes. A
            // confirmed reply applies the data and sets the flag. A successful HTTP status with a
            // parsed but negative body turns the license off and deletes the saved state file.
            // Anything else falls back to the local VerifyLicense and shows a generic message.
            if (string.IsNullOrEmpty(_chiaveLicenza)) return;
            try
            {
                var campi = new Dictionary<string, string>
                {
                    [AppResources.Strings.du()]        = AppResources.Strings.EZ(),
                    [AppResources.Strings.dV()]        = _chiaveLicenza!,
                    [AppResources.Strings.dv()]        = GetMachineId(),
                    [AppResources.Strings.dW()]        = GetMachineName(),
                    [AppResources.Strings.dw()]        = GetHardwareFingerprint(false),
                };
                var mac = GetMacAddress();
                if (!string.IsNullOrEmpty(mac)) campi[AppResources.Strings.BI()] = mac;

                // Each of the two system-info values is sent only when its length is nonzero. An
                // entry that is missing defaults to h().
                var sistema = GetSystemInfo();
                string primo = sistema.GetValueOrDefault(AppResources.Strings.Ez(), AppResources.Strings.h());
                if (primo.Length > 0) campi[AppResources.Strings.eA()] = primo;
                string secondo = sistema.GetValueOrDefault(AppResources.Strings.ea(), AppResources.Strings.h());
                if (secondo.Length > 0) campi[AppResources.Strings.eB()] = secondo;

                using var dati = new FormUrlEncodedContent(campi);
                using var response = await _licenzaHttp.PostAsync(AppResources.Strings.dX(), dati);
                var json      = await response.Content.ReadAsStringAsync();
                var risultato = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);

                if (risultato != null && risultato.TryGetValue(AppResources.Strings.dx(), out var okEl) && okEl.GetBoolean())
                {
                    ApplyLicenseData(risultato);
                    _licenzaAttiva = true;
                    SendStateToWeb(null, null, null);
                    return;
                }

                // The logged body is cut to 120 characters. A 500-character reply logs characters
                // 0 to 119, and a 40-character reply is logged whole.
                LogJs(AppResources.Strings.eb() + ((int)response.StatusCode).ToString() + AppResources.Strings.eC() + (json.Length > 120 ? json.Substring(0, 120) : json));
                // Only a success status together with a parsed body counts as a definite
                // rejection. An error status such as 500 goes to the fallback branch instead.
                if (response.IsSuccessStatusCode && risultato != null)
                {
                    _licenzaAttiva = false;
                    // A failure to delete the file is ignored, so the UI is still told about the
                    // rejection.
                    try { File.Delete(StatoLicenzaFile); } catch { }
                    string msg = risultato.TryGetValue(AppResources.Strings.Bb(), out var mEl) ? mEl.GetString() ?? AppResources.Strings.h() : AppResources.Strings.h();
                    SendStateToWeb(msg, null, AppResources.Strings.EZ());
                }
                else
                {
                    // VerifyLicense is consulted only while the flag is false. A license that is
                    // already active stays active through server or network errors.
                    if (!_licenzaAttiva && VerifyLicense())
                        _licenzaAttiva = true;
                    SendStateToWeb(AppResources.Strings.dZ(), null, AppResources.Strings.EZ());
                }
            }
            catch (Exception ex)
            {
                // The log records the exception type name and its message before the same local
                // fallback as above.
                LogJs(AppResources.Strings.ec() + ex.GetType().Name + AppResources.Strings.CO() + ex.Message);
                if (!_licenzaAttiva && VerifyLicense())
                    _licenzaAttiva = true;
                SendStateToWeb(AppResources.Strings.dZ(), null, AppResources.Strings.EZ());
            }
        }

        // -------------------------------------------------------------------------
        // Ferma il LiveView di tutti i backend (tollerante se alcuni non sono avviati).
        // -------------------------------------------------------------------------
        private async void FermaLiveView()
        {
            // The null-conditional calls let any backend be absent. The Canon and Sony stops are
            // synchronous. SendWebcamInfo runs only after the awaited webcam stop completes, and
            // UpdateLiveViewState runs last in every case.
            _canon?.StopLiveView();
            _sony?.StopLiveView();
            if (_webcam != null)
            {
                await _webcam.StopLiveViewAsync();
                SendWebcamInfo();
            }
            UpdateLiveViewState();
        }

        // Avvia il LiveView della prima camera connessa
        private async void AvviaLiveView()
        {
            // Only the first connected backend is started, checked in the order Canon, Sony,
            // webcam. When none is connected, only UpdateLiveViewState runs.
            if (_canon?.IsConnected == true)
                _canon.StartLiveView();
            else if (_sony?.IsConnected == true)
                _sony.StartLiveView();
            else if (_webcam?.IsConnected == true)
            {
                await _webcam.StartLiveViewAsync();
                SendWebcamInfo();
            }
            UpdateLiveViewState();
        }

        // Cambia il dispositivo della webcam
        private async void CambiaDispositivo(string deviceId)
        {
            // A missing webcam or an empty id makes this a no-op. FermaLiveView is async void and
            // is not awaited, so this method can return before the webcam stop finishes.
            if (_webcam == null || string.IsNullOrEmpty(deviceId)) return;
            await _webcam.CambiaDispositivoAsync(deviceId);
            FermaLiveView();
        }
    }
}
