/*
 * Writes a byte array to a file under a free name, asks the operating system to open it, and
 * returns the path it used. Zielordner picks the folder for the platform, and
 * SpeichernUndOeffnenAsync creates that folder before looking for a name that is not taken.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using TalvoBex.Ui.Dienste;

namespace TalvoBex.App;

public sealed class DateiAblage : IDateiAblage
{
    public async Task<string> SpeichernUndOeffnenAsync(byte[] daten, string dateiname)
    {
        var zielordner = Zielordner();
        Directory.CreateDirectory(zielordner);
        var pfad = Path.Combine(zielordner, dateiname);
        // gleichnamig vorhanden → mit Zähler statt stillschweigend zu überschreiben
        var grund = Path.GetFileNameWithoutExtension(dateiname);
        var endung = Path.GetExtension(dateiname);
        // Example: if "bericht.pdf" exists, it tries "bericht (2).pdf", then "bericht (3).pdf",
        // and stops at the first name not present.
        for (int i = 2; File.Exists(pfad);)
            pfad = Path.Combine(zielordner, $"{grund} ({i++}){endung}");
        await File.WriteAllBytesAsync(pfad, daten);
        // das Betriebssystem öffnet, was es kennt; kein Viewer in der App
        await Launcher.Default.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(pfad) });
        return pfad;
    }

    // Desktop: unter Windows/macOS der Downloads-Ordner; sonst das App-Datenverzeichnis
    private static string Zielordner()
    {
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            var profil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");
            // If the Downloads folder is missing, it falls back to the app data folder.
            if (Directory.Exists(profil))
                return profil;
        }
        return Path.Combine(FileSystem.AppDataDirectory, "dokumente");
    }
}
