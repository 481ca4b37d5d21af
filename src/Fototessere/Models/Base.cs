using AppResources;

namespace Fototessere.Models;

// Nomi dei campi, dei messaggi e dei testi usati dalla finestra verso il server e la pagina.
internal static class Base
{
    // Campi del protocollo della licenza (gli stessi di AppResources.Strings)
    internal static readonly string accion = Strings.du();
    internal static readonly string codice = Strings.dV();
    internal static readonly string maquinaServer = Strings.dv();
    internal static readonly string serverUpload = Strings.dX();
    internal static readonly string successo = Strings.dx();
    internal static readonly string messaggio = Strings.Bb();
    internal static readonly string maquinaLocale = "maquinaLocale";
    internal static readonly string emailLocale = "emailLocale";
    internal static readonly string richiestaActivationPin = "richiestaActivationPin";

    // Caricamento dello scatto e QR
    internal static readonly string serverUploadLicenza = "https://upload.example/upload.php?licenza=";
    internal static readonly string serverUploadImmagine = "&tipo=immagine";
    internal static readonly string uploadUrl = "uploadUrl";
    internal static readonly string uploadHeaderFirma = "uploadHeaderFirma";
    internal static readonly string uploadHeaderFirmaNome = "uploadHeaderFirmaNome";
    internal static readonly string shareUrl = "shareUrl";
    internal static readonly string displayUrl = "displayUrl";
    internal static readonly string immagineMimeType = "image/jpeg";

    // Messaggi verso la pagina
    internal static readonly string webcamFormati = "webcamFormati";
    internal static readonly string webcamElenco = "webcamElenco";
    internal static readonly string immagineScattata = "immagineScattata";
    internal static readonly string singoloScattoBellezza = "singoloScattoBellezza";
    internal static readonly string immagineCattura = "immagineCattura";

    // Chiavi della configurazione della webcam, come sono salvate in impostazioni.json e lette dalla pagina
    internal static readonly string configDeviceId = "configDeviceId";
    internal static readonly string configEsposizione = "configHq";
    internal static readonly string configWbKelvin = "configWidth";
    internal static readonly string configContrasto = "configHeight";

    // Testi per l'utente
    internal static readonly string nessunalicenzaprog = "Serve una licenza attiva per condividere la foto.";
    internal static readonly string uploadUrlNonValido = "Indirizzo di caricamento non valido.";
    internal static readonly string erroreCondivisioneFoto = "Condivisione della foto non riuscita: ";
    internal static readonly string erroreAperturaFoto = "Apertura della foto non riuscita: ";
    internal static readonly string errorePaginaRichiesta = "Richiesta non riuscita, riprova più tardi.";
}
