// Teil des Stellvertreters für den KI-Server der Organisation (siehe Program.cs): was er statt KI, Bild- und Spracherkennung tut.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using UglyToad.PdfPig;

namespace AssistServer;

public sealed record Vorlage(string Daten, string Typ);

public sealed record BildAnfrage(string Beschreibung, string Format, string Qualitaet, bool Transparent, string Dateiformat, List<Vorlage>? Vorlagen);

/// <summary>
/// Was der Stellvertreter statt KI, Sprach- und Bilddienst tut: nie eine feste Antwort, immer aus
/// der Anfrage berechnet.
/// </summary>
public static class Werkstatt
{
    private static readonly Regex Dateiblock = new("<datei name=\"([^\"]*)\">\n?(.*?)\n?</datei>\\s*", RegexOptions.Singleline);

    /// <summary>Die Antwort gibt die letzte Frage zurück, samt dem, was an Dateien mitkam.</summary>
    public static string Antwort(string frage, string modell)
    {
        var dateien = Dateiblock.Matches(frage).Select(m => $"- {m.Groups[1].Value}: {m.Groups[2].Value.Length} Zeichen");
        var text = new StringBuilder($"*{modell} (Stellvertreter) gibt Ihre Frage zurück:*\n\n{Dateiblock.Replace(frage, "").Trim()}\n");
        if (dateien.Any()) text.Append("\n**Mitgeschickt:**\n\n" + string.Join("\n", dateien) + "\n");
        return text.ToString();
    }

    /// <summary>Der Text in Stücken von einigen Wörtern, wie sie ein Modell nach und nach liefert.</summary>
    public static IEnumerable<string> Stuecke(string text)
        => Regex.Matches(text, @"(\S+\s*){1,6}|\s+").Select(m => m.Value);

    private static readonly (string Frage, string Beispiel)[] Fragen =
    [
        ("Was ist Ihre Aufgabe, und in welchem Bereich arbeiten Sie?", "Ich bin Sachbearbeiterin im Einkauf und betreue die Lieferanten für Büromaterial."),
        ("Mit wem haben Sie bei der Arbeit vor allem zu tun?", "Mit Lieferanten, mit der Buchhaltung und mit Kolleginnen aus allen Abteilungen."),
        ("Welche Texte schreiben Sie am häufigsten?", "Anfragen und Bestellungen per E-Mail, dazu kurze Vermerke."),
        ("Wie sollen Ihre Texte klingen?", "Freundlich und sachlich, ohne Floskeln, eher kurz."),
        ("Worauf soll beim Schreiben für Sie immer geachtet werden?", "Immer mit Datum und Ansprechpartner, Beträge mit Euro-Zeichen."),
        ("Was soll auf keinen Fall vorkommen?", "Keine Anglizismen, kein „Sehr geehrte Damen und Herren“."),
    ];

    /// <summary>Die geführte Aufnahme: kurz vier Fragen, gründlich sechs; danach Steckbrief und Anleitung aus den Antworten.</summary>
    public static object Aufnahme(List<(string Frage, string Antwort)> bisher, string tiefe, string material)
    {
        var anzahl = tiefe == "ausfuehrlich" ? Fragen.Length : 4;
        if (bisher.Count < anzahl)
            return new { fertig = false, frage = Fragen[bisher.Count].Frage, beispiel = "Zum Beispiel: " + Fragen[bisher.Count].Beispiel };

        string Antwort(int i) => i < bisher.Count && bisher[i].Antwort != "weiß ich nicht" ? bisher[i].Antwort.Trim() : "";
        var punkte = new[] { ("Aufgabe", 0), ("Zu tun mit", 1), ("Schreibt vor allem", 2) };
        var teile = punkte.Where(t => Antwort(t.Item2).Length > 0).Select(t => $"{t.Item1}: {Antwort(t.Item2)}").ToList();
        if (material.Length > 0) teile.Add("Aus den eigenen Unterlagen: " + (material.Length > 300 ? material[..300] + " …" : material));
        if (teile.Count == 0) teile.Add("Noch offen: " + string.Join(", ", punkte.Select(t => t.Item1)));
        var regeln = new[] { ("Ton", 3), ("Immer", 4), ("Nie", 5) }
            .Where(t => Antwort(t.Item2).Length > 0).Select(t => $"{t.Item1}: {Antwort(t.Item2)}");
        return new { fertig = true, text = string.Join("\n", teile), anleitung = string.Join("\n", regeln) };
    }

    /// <summary>Die Kritik wird zur Vorgabe in der umformulierten Frage.</summary>
    public static (string Vorschlag, string Begruendung) Prompthilfe(string frage, string kritik)
        => ($"{Dateiblock.Replace(frage, "").Trim()}\n\nBitte beachte dabei: {kritik.Trim().TrimEnd('.')}.",
            $"Ihre Kritik „{kritik.Trim()}“ steht jetzt **als Vorgabe** in der Frage. So muss die Antwort sie nicht erraten.");

    private static readonly (string Merkmal, string Frage, string[] Optionen, bool Mehrfach)[] Luecken =
    [
        (@"\b(für|an|Kund|Kolleg|Team|Chef|Mitarbeit)", "Für wen ist es gedacht?", ["Kolleginnen und Kollegen", "Kundschaft", "Vorgesetzte"], false),
        (@"\b(kurz|lang|ausführlich|Seite|Sätze|Wörter|Absatz)", "Wie lang soll es werden?", ["ein paar Sätze", "eine halbe Seite", "ausführlich"], false),
        (@"\b(freundlich|förmlich|locker|sachlich|herzlich|streng)", "In welchem Ton?", ["freundlich", "sachlich", "förmlich"], false),
        (@"\b(E-?Mail|Mail|Brief|Liste|Tabelle|Bericht|Vermerk|Folie|Aushang)", "In welcher Form?", ["E-Mail", "Aushang", "Stichpunkte", "Tabelle"], true),
    ];

    /// <summary>Fragt nach dem, was am Wunsch noch fehlt; ist alles da, gibt es keine Rückfragen.</summary>
    public static (string Verstanden, object[] Fragen) Rueckfragen(string wunsch)
        => ($"Sie möchten: {wunsch.Trim()}",
            Luecken.Where(l => !Regex.IsMatch(wunsch, l.Merkmal, RegexOptions.IgnoreCase))
                .Select(l => (object)new { frage = l.Frage, optionen = l.Optionen, mehrfach = l.Mehrfach }).ToArray());

    /// <summary>Was die Datei hergibt, und was sich damit machen lässt.</summary>
    public static (string Erkannt, object[] Vorschlaege) Dateiideen(string name, string format, string text)
    {
        var zeilen = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var tabelle = zeilen.Count(z => z.Contains('\t') || z.Contains(';') || z.Contains('|')) > zeilen.Length / 2;
        var anfang = text.Trim().Length > 80 ? text.Trim()[..80] + " …" : text.Trim();
        var erkannt = $"„{name}“ ({format.ToUpperInvariant()}): {text.Length} Zeichen in {zeilen.Length} Zeilen{(tabelle ? ", offenbar eine Tabelle" : "")}. Sie beginnt mit „{anfang}“.";
        var ideen = new List<object>
        {
            new { titel = "Zusammenfassen", prompt = $"Fasse die Datei „{name}“ in fünf Sätzen zusammen." },
            new { titel = "Das Wichtigste auflisten", prompt = $"Liste die wichtigsten Punkte aus „{name}“ als Stichpunkte auf." },
        };
        if (tabelle) ideen.Add(new { titel = "Tabelle auswerten", prompt = $"Werte die Tabelle aus „{name}“ aus: Summen, Auffälligkeiten, Trends." });
        return (erkannt, ideen.ToArray());
    }

    /// <summary>Der Text einer Datei nach ihrer Endung; null, wenn der Server die Art nicht lesen kann.</summary>
    public static string? Lesen(string dateiname, byte[] daten)
    {
        switch (Path.GetExtension(dateiname).ToLowerInvariant())
        {
            case ".txt" or ".md" or ".csv":
                return Encoding.UTF8.GetString(daten);
            case ".docx":
                using (var doc = WordprocessingDocument.Open(new MemoryStream(daten), false))
                    return string.Join("\n", doc.MainDocumentPart?.Document?.Body?.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText) ?? []);
            case ".xlsx":
                using (var mappe = new XLWorkbook(new MemoryStream(daten)))
                    return string.Join("\n\n", mappe.Worksheets.Select(b => b.Name + "\n" + string.Join("\n",
                        b.RowsUsed().Select(z => string.Join("\t", z.CellsUsed().Select(c => c.GetFormattedString())))))) ;
            case ".pdf":
                using (var pdf = PdfDocument.Open(daten))
                    return string.Join("\n", pdf.GetPages().Select(s => string.Join(" ", s.GetWords().Select(w => w.Text))));
            default:
                return null;
        }
    }

    private static readonly Dictionary<string, (int B, int H)> Formate = new()
    {
        ["quadrat"] = (1024, 1024), ["quadrat-gross"] = (2048, 2048), ["quer"] = (1536, 1024), ["quer-gross"] = (2048, 1152),
        ["4k-quer"] = (3840, 2160), ["hoch"] = (1024, 1536), ["4k-hoch"] = (2160, 3840),
    };

    /// <summary>
    /// Ein PNG im verlangten Format: ein Verlauf in Farben aus der Beschreibung, darauf eine Scheibe in
    /// der Farbe der ersten Vorlage. Durchsichtig bleibt alles außer der Scheibe.
    /// </summary>
    public static byte[] Bild(BildAnfrage a)
    {
        var (breite, hoehe) = Formate.GetValueOrDefault(a.Format, Formate["quadrat"]);
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(a.Beschreibung ?? ""));
        Rgba32 oben = new(h[0], h[1], h[2]), unten = new(h[3], h[4], h[5]), mitte = new(h[6], h[7], h[8]);
        if (a.Vorlagen is [var erste, ..])
        {
            using var vorlage = Image.Load<Rgba32>(Convert.FromBase64String(erste.Daten));
            vorlage.Mutate(x => x.Resize(1, 1));
            mitte = vorlage[0, 0];
        }
        using var bild = new Image<Rgba32>(breite, hoehe);
        var radius = Math.Min(breite, hoehe) / 3.0;
        bild.ProcessPixelRows(zugriff =>
        {
            for (var y = 0; y < hoehe; y++)
            {
                var zeile = zugriff.GetRowSpan(y);
                var t = (float)y / hoehe;
                var grund = new Rgba32((byte)(oben.R + (unten.R - oben.R) * t), (byte)(oben.G + (unten.G - oben.G) * t), (byte)(oben.B + (unten.B - oben.B) * t), a.Transparent ? (byte)0 : (byte)255);
                for (var x = 0; x < breite; x++)
                    zeile[x] = Math.Pow(x - breite / 2.0, 2) + Math.Pow(y - hoehe / 2.0, 2) < radius * radius ? mitte with { A = 255 } : grund;
            }
        });
        using var ziel = new MemoryStream();
        bild.SaveAsPng(ziel);
        return ziel.ToArray();
    }

    /// <summary>Länge einer WebM-Aufnahme in Sekunden, aus den Zeitmarken ihrer Blöcke.</summary>
    public static double Dauer(byte[] d)
    {
        long cluster = 0, ende = 0;
        try
        {
            for (var i = 0; i < d.Length;)
            {
                var id = Zahl(d, ref i, true);
                var groesse = Zahl(d, ref i, false);
                // Segment und Cluster werden betreten, alles andere übersprungen.
                if (id is 0x18538067 or 0x1F43B675) continue;
                if (id == 0xE7) cluster = Enumerable.Range(i, (int)groesse).Aggregate(0L, (w, k) => w << 8 | d[k]);
                if (id == 0xA3)
                {
                    var j = i;
                    Zahl(d, ref j, false);
                    ende = Math.Max(ende, cluster + (short)(d[j] << 8 | d[j + 1]));
                }
                if (groesse < 0) break;
                i += (int)groesse;
            }
        }
        catch (IndexOutOfRangeException) { /* abgeschnittene Aufnahme: was gelesen ist, zählt */ }
        return ende / 1000.0;
    }

    // Eine EBML-Zahl variabler Länge; bei Kennungen bleibt die Längenmarke stehen, -1 heißt unbekannte Größe.
    private static long Zahl(byte[] d, ref int i, bool kennung)
    {
        var laenge = System.Numerics.BitOperations.LeadingZeroCount((uint)d[i]) - 23;
        long wert = kennung ? d[i] : d[i] & (0xFF >> laenge);
        var alleEins = wert == (0xFF >> laenge);
        for (var k = 1; k < laenge; k++)
        {
            wert = wert << 8 | d[i + k];
            alleEins &= d[i + k] == 0xFF;
        }
        i += laenge;
        return !kennung && alleEins ? -1 : wert;
    }
}
