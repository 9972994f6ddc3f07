namespace TalvoBex.Core;

/// <summary>Wie weit die Selbstvorstellung gediehen ist – sie jederzeit abbrechen ist Pflicht.</summary>
public sealed record Steckbriefstand(
    bool Fertig,
    bool Pflicht,
    int Uebersprungen,
    string Text,
    string Email,
    string Anleitung);

/// <summary>
/// Plain counts kept together with the itemised cost list, so an overview can be built from a
/// single value.
/// </summary>
public sealed record Aufwand(
    int Steckbrief,
    int Gelernt,
    int Anleitung,
    int Gesamt,
    int Token,
    IReadOnlyList<Aufwandsposten> Kosten);

/// <summary>
/// Cent is decimal so that fractions of a cent can be kept. Kostenlos is a separate flag and does
/// not depend on Cent.
/// </summary>
public sealed record Aufwandsposten(string Name, bool Kostenlos, decimal Cent);

/// <summary>Was der Assistent über sie weiß – immer zeig- und löschbar.</summary>
public sealed record Beobachtung(long Id, string Aussage, int Gesehen, bool Gesichert);

/// <summary>Was aus einem benannten Gegenstand geworden ist – zunächst immer ein Vorschlag.</summary>
public sealed record Zuordnung(bool Uebernommen, string Text);

/// <summary>Ein Schritt der geführten Selbstvorstellung: fragt, zeigt ein Beispiel
/// zum Abschreiben, und merkt sich den Schritt erst als erledigt, wenn etwas da ist.
/// Anleitung benennt die Bezeichnung, die in der Anfrage steht.</summary>
public sealed record Aufnahmeschritt(bool Fertig, string Frage, string Beispiel, string Text, string Anleitung = "");
