/*
 * Builds a Marke from the AssemblyMetadata attributes of its own assembly and uses fixed defaults
 * for fields whose key is missing or empty.
 */
using System.Reflection;
using TalvoBex.Core;

namespace TalvoBex.App;

// Liest die Markendaten aus den Assembly-Metadaten (Schlüssel beginnen mit "Marke").
internal static class MarkeLeser
{
    public static Marke Lesen()
    {
        // ToDictionary throws if two attributes share a key, so each Marke key may appear only
        // once.
        var werte = typeof(MarkeLeser).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(a => a.Key.StartsWith("Marke", StringComparison.Ordinal))
            .ToDictionary(a => a.Key, a => a.Value ?? "", StringComparer.Ordinal);

        // A missing key and an empty value both yield the fallback, since null values became "".
        // For example, no MarkeKuerzel gives "AS".
        string Wert(string name, string ersatz = "") =>
            werte.TryGetValue(name, out var x) && x.Length > 0 ? x : ersatz;

        return new Marke
        {
            Name     = Wert("MarkeName", "Assist"),
            Kunde    = Wert("MarkeKunde"),
            Kuerzel  = Wert("MarkeKuerzel", "AS"),
            Zeichen  = Wert("MarkeZeichen"),
            Fassung  = Wert("MarkeFassung", "0.0.0"),
            Farbe    = Wert("MarkeFarbe", "#1a4b8c"),
            Farbe2   = Wert("MarkeFarbe2"),
            Server   = Wert("MarkeServer"),
            Schluessel = Wert("MarkeSchluessel"),
        };
    }
}
