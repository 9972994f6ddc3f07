namespace TalvoBex.Ui.Dienste;

/// <summary>Legt eine erzeugte Datei ab und öffnet sie; liefert den Pfad. Die App stellt die Ablage.</summary>
public interface IDateiAblage
{
    Task<string> SpeichernUndOeffnenAsync(byte[] daten, string dateiname);
}
