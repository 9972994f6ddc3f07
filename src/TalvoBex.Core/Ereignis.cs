using System;

namespace TalvoBex.Core;

/// <summary>
/// Was ein Durchlauf nach und nach meldet.
/// </summary>
public abstract record Ereignis
{
    /// <summary>Ein Stück des Gesagten.</summary>
    public sealed record Text(string Stueck) : Ereignis;

    /// <summary>Ein Abschnitt des Durchlaufs, mit anzeigefertiger Beschriftung.</summary>
    public sealed record Phase(string Id, string Beschriftung) : Ereignis;

    /// <summary>Wie viele Ersetzungen vorgenommen wurden und ob das Modell beteiligt war.</summary>
    public sealed record Anonymisiert(
        int Ersetzungen, bool ModellGenutzt, Guid? Sitzung) : Ereignis;

    /// <summary>Was der Durchlauf kostet und mit welchem Modell gerechnet wurde.</summary>
    public sealed record Kosten(
        bool Bekannt, decimal? Euro, int Eingabe, int Ausgabe, string Modell) : Ereignis;

    /// <summary>
    /// Carries only a message, with no exception object, so it can be passed on or serialized like
    /// the other events.
    /// </summary>
    public sealed record Fehler(string Meldung) : Ereignis;
}
