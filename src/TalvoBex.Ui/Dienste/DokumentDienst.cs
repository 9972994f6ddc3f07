/*
 * Turns an answer text into a PDF, Word or Excel file, or takes raw image bytes, and hands the
 * bytes to IDateiAblage to save and open. The file name comes from the title found in the answer.
 * Without a title, the brand name with the current time is used, and Dateiname makes the result
 * usable as a file name.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TalvoBex.Core;
using TalvoBex.Export;

namespace TalvoBex.Ui.Dienste;

/// <summary>Legt Antworten als PDF, Word, Excel oder Bild ab und öffnet sie.</summary>
public sealed class DokumentDienst
{
    private readonly Marke _marke;
    private readonly IDateiAblage _ablage;

    public DokumentDienst(Marke marke, IDateiAblage ablage)
    {
        _marke = marke;
        _ablage = ablage;
    }

    /// <summary>Tabelle im Text → als Excel anbieten.</summary>
    public static bool HatTabelle(string text) => !string.IsNullOrWhiteSpace(text) && ExcelErzeuger.HatTabellen(text);

    public Task<string> AlsPdfAsync(string text) => Ablegen(t => PdfErzeuger.Bauen(text, t, _marke.Farbe), text, "pdf");
    public Task<string> AlsWordAsync(string text) => Ablegen(t => WordErzeuger.Bauen(text, t), text, "docx");
    public Task<string> AlsExcelAsync(string text) => Ablegen(t => ExcelErzeuger.Bauen(text, t), text, "xlsx");

    private Task<string> Ablegen(Func<string, byte[]> bauen, string text, string endung)
    {
        var titel = Dokumentmodell.TitelAusAntwort(text);
        // The fallback uses the local time to the minute, in the format yyyy-MM-dd HHmm.
        var dateiname = Dateiname(titel.Length > 0 ? titel : $"{_marke.Name} {DateTime.Now:yyyy-MM-dd HHmm}", endung);
        // The builder runs with the extracted title, which can be empty. The returned string comes
        // from the storage.
        return _ablage.SpeichernUndOeffnenAsync(bauen(titel), dateiname);
    }

    public Task<string> AlsBildAsync(byte[] daten)
        => _ablage.SpeichernUndOeffnenAsync(daten, Dateiname($"{_marke.Name} Bild {DateTime.Now:yyyy-MM-dd HHmm}", "png"));

    private static string Dateiname(string titel, string endung)
    {
        // Every character invalid in file names becomes "-". On Windows, for example, "Angebot:
        // A/B" becomes "Angebot- A-B".
        var s = new string((titel ?? "Dokument").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray()).Trim();
        if (s.Length == 0) s = "Dokument";
        // The name is cut to 60 characters and trailing spaces are removed before the extension is
        // added.
        if (s.Length > 60) s = s[..60].TrimEnd();
        return s + "." + endung;
    }
}
