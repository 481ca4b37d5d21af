using System;
using System.IO;

using AppResources;

namespace CrashReporting;

// Percorsi (e creazione) delle cartelle dati dell utente, sotto i dati
// applicazione locali.
internal static class StoragePaths
{
    /// <summary>
    /// Creates and returns the app's root data folder under local application data. CreateDirectory
    /// does nothing if it already exists.
    /// </summary>
    private static string Crea()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Strings.G());
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Cartella delle foto visibile: la cartella Immagini di Windows o, se non
    // disponibile, la cartella dati.
    private static string Foto()
    {
        try
        {
            string? pics = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (!string.IsNullOrWhiteSpace(pics))
            {
                string dir = Path.Combine(pics, Strings.G());
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        catch { }
        // Any failure with the Pictures folder, or an empty path, falls back to a subfolder of the
        // data folder.
        return Crea(Strings.Db());
    }

    private static string Crea(string nome)
    {
        // Depends on Dati already being set, so it is valid only for the properties declared after
        // Dati.
        string dir = Path.Combine(Dati, nome);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Static initializers run in the order they are written. Dati must stay first, because
    /// Crea(nome) and the Foto fallback both read it.
    /// </summary>
    internal static string Dati { get; } = Crea();
    internal static string Impostazioni { get; } = Crea(Strings.DC());
    internal static string Archive { get; } = Crea(Strings.Dc());
    internal static string Photos { get; } = Foto();
}
