using System;

namespace TalvoBex.Core;

/// <summary>
/// Ein Formulierungsvorschlag mit Begründung und Kosten.
/// </summary>
public sealed record Formulierungshilfe(
    string Vorschlag, string Begruendung, decimal Euro, bool Kostenlos, Guid? Sitzung);
