using System.Reflection;
using TalvoBex.Core;

namespace TalvoBex.App;

// Liest die Markendaten aus den Assembly-Metadaten (Schlüssel beginnen mit "Marke").
internal static class MarkeLeser
{
    public static Marke Lesen()
    {
        var werte = typeof(MarkeLeser).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(a => a.Key.StartsWith("Marke", StringComparison.Ordinal))
            .ToDictionary(a => a.Key, a => a.Value ?? "", StringComparer.Ordinal);

        // Missing keys and empty values both yield the fallback. For example, MarkeFarbe set to ""
        // gives "#1a4b8c".
        string v(string name, string ersatz = "") =>
            werte.TryGetValue(name, out var x) && x.Length > 0 ? x : ersatz;

        return new Marke
        {
            Name     = v("MarkeName", "Assist"),
            Kunde    = v("MarkeKunde"),
            Kuerzel  = v("MarkeKuerzel", "AS"),
            Zeichen  = v("MarkeZeichen"),
            Fassung  = v("MarkeFassung", "0.0.0"),
            Farbe    = v("MarkeFarbe", "#1a4b8c"),
            Farbe2   = v("MarkeFarbe2"),
            Server   = v("MarkeServer"),
            Schluessel = v("MarkeSchluessel"),
        };
    }
}
