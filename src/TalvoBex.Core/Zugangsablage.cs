using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TalvoBex.Core;

/// Hält den Geräte-Zugang auf der Festplatte. Unter Windows wird er mit DPAPI für den
/// aktuellen Benutzer verschlüsselt; ist die Verschlüsselung nicht verfügbar, wird der Zugang
/// unverschlüsselt abgelegt, nur für den Benutzer les- und schreibbar.
public sealed class Zugangsablage
{
    /// <summary>
    /// Extra entropy for DPAPI. Saving and loading must use the same bytes, so changing this text
    /// makes existing files fail to decrypt, and Laden then returns "".
    /// </summary>
    private static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("TalvoBex-Geraetezugang");
    private readonly string _pfad;

    public Zugangsablage(string pfad)
    {
        _pfad = pfad;
        var ordner = Path.GetDirectoryName(pfad);
        // Not inside a try, so a failure here throws from the constructor.
        if (!string.IsNullOrEmpty(ordner)) Directory.CreateDirectory(ordner);
    }

    public string Laden()
    {
        try
        {
            if (!File.Exists(_pfad)) return "";
            var bytes = File.ReadAllBytes(_pfad);
            var roh = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(bytes, Zusatz, DataProtectionScope.CurrentUser)
                : bytes;
            // Trim drops surrounding whitespace, so a credential saved with leading or trailing
            // spaces loads back without them.
            return Encoding.UTF8.GetString(roh).Trim();
        }
        catch { return ""; }
    }

    public void Speichern(string zugang)
    {
        try
        {
            // An empty or null credential removes the file, so a later Laden returns "".
            if (string.IsNullOrEmpty(zugang))
            {
                if (File.Exists(_pfad)) File.Delete(_pfad);
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(zugang);
            var geschuetzt = OperatingSystem.IsWindows()
                ? ProtectedData.Protect(bytes, Zusatz, DataProtectionScope.CurrentUser)
                : bytes;
            // Elsewhere the file is made readable by its owner alone before the credential is
            // written into it.
            if (!OperatingSystem.IsWindows())
            {
                using (File.Create(_pfad)) { }
                File.SetUnixFileMode(_pfad, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            File.WriteAllBytes(_pfad, geschuetzt);
        }
        catch { /* Ablage nicht möglich */ }
    }
}
