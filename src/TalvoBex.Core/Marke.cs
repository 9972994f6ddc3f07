namespace TalvoBex.Core;

/// <summary>
/// Die Gestaltung der Oberfläche: Name, Kunde, Kürzel, Farben und Zeichen, dazu Server,
/// Schlüssel und Fassung.
/// </summary>
public sealed class Marke
{
    public string Name { get; init; } = "Assist";

    public string Kunde { get; init; } = "";

    public string Kuerzel { get; init; } = "AS";

    /// <summary>
    /// Defaults apply whenever a setting is absent; empty strings mark values left unset.
    /// </summary>
    public string Farbe { get; init; } = "#1a4b8c";
    public string Farbe2 { get; init; } = "";

    public string Zeichen { get; init; } = "";

    public string Server { get; init; } = "";

    /// <summary>
    /// Kept as plain text in memory alongside the display settings.
    /// </summary>
    public string Schluessel { get; init; } = "";

    public string Fassung { get; init; } = "";
}
