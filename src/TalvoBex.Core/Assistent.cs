using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace TalvoBex.Core;

/// <summary>
/// Rueckfragen der Assistenz: was sie verstanden hat, die offenen Fragen, die Kosten und die Sitzung.
/// </summary>
public sealed record Assistentfragen(
    string Verstanden,
    List<Rueckfrage> Fragen,
    decimal Euro,
    bool Kostenlos,
    Guid? Sitzung);

/// <summary>
/// Prompt is the text to send when this suggestion is chosen; Titel is what the user sees.
/// </summary>
public sealed record Ideenvorschlag(string Titel, string Prompt);

/// <summary>
/// Dateiideen: was im Material erkannt wurde und Vorschlaege, was daraus gemacht werden kann.
/// </summary>
public sealed record Dateiideen(
    string Erkannt,
    List<Ideenvorschlag> Vorschlaege,
    decimal Euro,
    bool Kostenlos,
    Guid? Sitzung);

/// <summary>
/// Kontingentstand je Art - was verbraucht ist und was verfuegbar ist.
/// </summary>
public sealed record Kontingentstand(int Fragen, int FragenMax, int Bilder, int BilderMax, int Lokal, int LokalMax)
{
    /// <summary>Liest den Kontingentstand aus der Antwort, falls einer mitgeliefert wurde.</summary>
    public static Kontingentstand? Lesen(JsonElement w)
    {
        // Anything that is not a JSON object, including a missing or null value, yields null
        // rather than a quota state, so callers can tell "no quota sent" from "all zero".
        if (w.ValueKind != JsonValueKind.Object) return null;
        var (fr, frMax) = Art("fragen");
        var (bi, biMax) = Art("bilder");
        var (lo, loMax) = Art("lokal");
        return new Kontingentstand(fr, frMax, bi, biMax, lo, loMax);

        (int Verbraucht, int Max) Art(string art)
        {
            // A kind absent from the object counts as zero used of zero maximum; a present kind
            // must carry both "genutzt" and "max" as integers, otherwise GetProperty or GetInt32
            // throws.
            if (!w.TryGetProperty(art, out var e)) return (0, 0);
            return (e.GetProperty("genutzt").GetInt32(), e.GetProperty("max").GetInt32());
        }
    }
}

/// <summary>Antwort der Freigabepruefung.</summary>
public sealed record Freigabeantwort(
    bool Erlaubt,
    bool Unklar,
    string Grund,
    bool Veraltet,
    string SollFassung,
    bool Oeffentlich = false,
    string Nutzung = "",
    string Datenschutz = "",
    Kontingentstand Kontingent = null);
