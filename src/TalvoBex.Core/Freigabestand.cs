using System;
using System.IO;
using System.Text.Json;

namespace TalvoBex.Core;

/// <summary>
/// Wann zuletzt bestätigt wurde und von welchem Rechner — in einer Datei gesichert.
/// </summary>
public sealed class Freigabestand
{
    /// <summary>Wie lange eine Bestätigung gilt.</summary>
    public static readonly TimeSpan Schonfrist = TimeSpan.FromDays(7);

    private readonly string _pfad;

    public DateTimeOffset? ZuletztBestaetigt { get; set; }

    /// <summary>Der Rechner, der zuletzt bestätigt hat.</summary>
    public string Rechner { get; set; } = "";

    /// <summary>
    /// Loading happens only here; a missing or unparsable file leaves ZuletztBestaetigt null and
    /// Rechner empty, so the grace period does not run.
    /// </summary>
    public Freigabestand(string pfad)
    {
        _pfad = pfad;
        try
        {
            if (File.Exists(_pfad))
            {
                // Deserializing uses the parameterless constructor, so reading the file never
                // recurses into another file load.
                var e = JsonSerializer.Deserialize<Freigabestand>(File.ReadAllText(_pfad));
                ZuletztBestaetigt = e?.ZuletztBestaetigt;
                Rechner = e?.Rechner ?? "";
            }
        }
        catch
        {
            /* eine unlesbare Datei ist, als gäbe es keine */
        }
    }

    /// <summary>Ohne Datei.</summary>
    public Freigabestand() => _pfad = "";

    /// <summary>Läuft, solange derselbe Rechner binnen der Schonfrist bestätigt hat.</summary>
    public bool SchonfristLaeuft(string rechner) =>
        ZuletztBestaetigt is { } t && string.Equals(Rechner, rechner, StringComparison.OrdinalIgnoreCase)
        && DateTimeOffset.Now - t < Schonfrist;

    public void Bestaetigen(string rechner)
    {
        // Local time with offset; the grace period compares against DateTimeOffset.Now, so the
        // offset does not skew the difference.
        ZuletztBestaetigt = DateTimeOffset.Now;
        Rechner = rechner;
        Sichern();
    }

    public void Verwerfen()
    {
        // Rechner is kept, but with no timestamp SchonfristLaeuft returns false for every
        // workstation.
        ZuletztBestaetigt = null;
        Sichern();
    }

    private void Sichern()
    {
        // An instance without a path keeps its state in memory only and never writes.
        if (_pfad.Length == 0) return;
        try
        {
            // A bare file name has no folder to create; it is written in the working directory.
            var ordner = Path.GetDirectoryName(_pfad);
            if (!string.IsNullOrEmpty(ordner)) Directory.CreateDirectory(ordner);
            // Serializing this writes only the public properties ZuletztBestaetigt and Rechner;
            // the path itself is not stored.
            File.WriteAllText(_pfad, JsonSerializer.Serialize(this));
        }
        catch
        {
            /* schlägt das Schreiben fehl, bleibt der Stand eben ungesichert */
        }
    }
}
