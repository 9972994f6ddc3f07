/*
 * Checks the export chain. Dokumentmodell turns a Markdown answer into typed blocks, and the
 * Excel, Word and PDF builders each turn that text into file bytes. The tests read those bytes
 * back with ClosedXML, OpenXml and PdfPig. Order is checked with Reihenfolge, which needs every
 * expected piece to appear after the end of the previous one.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using TalvoBex.Export;
using UglyToad.PdfPig;

namespace TalvoBex.Tests;

public class ExportTests
{
    /// <summary>
    /// One sample with every kind of block: two heading levels, bold and italic, bullet and
    /// numbered lists, a pipe table with German number formats, a quote and a code block with
    /// indentation.
    /// </summary>
    private const string Antwort = """
        # Quartalsbericht

        ## Überblick

        Der Umsatz ist **deutlich** gestiegen, die Kosten *leicht*.

        - erster Punkt
        - zweiter Punkt

        1. Schritt eins
        2. Schritt zwei

        | Posten | Betrag |
        |---|---|
        | Miete | 1.200,50 € |
        | Anteil | 12,5 % |

        > Ein Zitat am Rand.

        ```
        var x = 1;
          eingerueckt();
        ```
        """;

    [Fact]
    public void Dokumentmodell_liest_jede_Blockart_mit_Betonung()
    {
        var bloecke = Dokumentmodell.Lesen(Antwort);

        // The quote is read as a plain paragraph, and the code block keeps its inner indentation.
        Assert.Collection(bloecke,
            b => Assert.Equal(1, Assert.IsType<Block.Ueberschrift>(b).Stufe),
            b => Assert.Equal("Überblick", Dokumentmodell.Klartext(Assert.IsType<Block.Ueberschrift>(b).Text)),
            b =>
            {
                var laeufe = Assert.IsType<Block.Absatz>(b).Text;
                Assert.Contains(laeufe, l => l is { Text: "deutlich", Fett: true, Kursiv: false });
                Assert.Contains(laeufe, l => l is { Text: "leicht", Fett: false, Kursiv: true });
            },
            b => Assert.False(Assert.IsType<Block.Liste>(b).Nummeriert),
            b => Assert.Equal(2, Assert.IsType<Block.Liste>(b) is { Nummeriert: true } l ? l.Punkte.Count : 0),
            b =>
            {
                var t = Assert.IsType<Block.Tabelle>(b);
                Assert.Equal(["Posten", "Betrag"], t.Kopf);
                Assert.Equal(["Miete", "1.200,50 €"], t.Zeilen[0]);
            },
            b => Assert.Equal("Ein Zitat am Rand.", Dokumentmodell.Klartext(Assert.IsType<Block.Absatz>(b).Text)),
            b => Assert.Equal("var x = 1;\n  eingerueckt();", Assert.IsType<Block.Quelltext>(b).Text));

        // Ohne Kopfzeile (Gittertabelle ohne =-Trenner) landen alle Zeilen im Rumpf.
        var ohneKopf = Assert.IsType<Block.Tabelle>(Assert.Single(Dokumentmodell.Lesen("+---+---+\n| a | b |\n+---+---+\n| c | d |\n+---+---+")));
        Assert.Empty(ohneKopf.Kopf);
        Assert.Equal(2, ohneKopf.Zeilen.Count);
    }

    [Fact]
    public void Dokumentmodell_entfernt_den_Titel_nur_wenn_er_sich_wiederholt()
    {
        // The title is removed only if it matches the first heading, and case does not count.
        Assert.IsType<Block.Absatz>(Dokumentmodell.LesenOhneTitel("# Bericht\n\nText", "bericht")[0]);
        Assert.IsType<Block.Ueberschrift>(Dokumentmodell.LesenOhneTitel("# Bericht\n\nText", "Anderes")[0]);
        // The first heading is found even when text comes before it.
        Assert.Equal("Bericht", Dokumentmodell.TitelAusAntwort("Vorweg\n\n# Bericht"));
    }

    [Fact]
    public void Excel_macht_Zahlen_und_ein_Blatt_je_Tabelle()
    {
        using var mappe = new XLWorkbook(new MemoryStream(ExcelErzeuger.Bauen(Antwort, "Kosten: [Q1]/2025 mit sehr langem Namen")));
        using var zwei = new XLWorkbook(new MemoryStream(ExcelErzeuger.Bauen(Antwort + "\n\n| A |\n|---|\n| 3 |\n| 12.03.2024 |", "Kosten")));
        using var lang = new XLWorkbook(new MemoryStream(ExcelErzeuger.Bauen(Antwort + "\n\n| A |\n|---|\n| 3 |", "Kostenvergleich der Standorte Nord und Süd")));

        // Two tables give two sheets, named from the base name with " 1" and " 2".
        Assert.Equal(["Kosten 1", "Kosten 2"], zwei.Worksheets.Select(w => w.Name));
        // A date such as 12.03.2024 stays text and is not read as a number.
        Assert.Equal("12.03.2024", zwei.Worksheet(2).Cell(3, 1).GetString());
        // The base name is cut to 29 characters, so that the suffix still fits Excel's
        // 31-character limit.
        Assert.Equal(["Kostenvergleich der Standorte 1", "Kostenvergleich der Standorte 2"], lang.Worksheets.Select(w => w.Name));
        var blatt = mappe.Worksheet(1);
        // Brackets, colon and slash are removed, and the name is cut to 31 characters.
        Assert.Equal("Kosten Q12025 mit sehr langem N", blatt.Name);
        // Row 1 holds the header. "1.200,50 €" becomes 1200.5 with a euro number format, and "12,5
        // %" becomes 12.5.
        Assert.Equal(1200.5, blatt.Cell(2, 2).GetDouble());
        Assert.Contains("€", blatt.Cell(2, 2).Style.NumberFormat.Format);
        Assert.Equal(12.5, blatt.Cell(3, 2).GetDouble());
        Assert.Equal("Miete", blatt.Cell(2, 1).GetString());

        Assert.False(ExcelErzeuger.HatTabellen("Nur Text"));
        // Without a table, HatTabellen is false and Bauen throws.
        Assert.Throws<InvalidOperationException>(() => ExcelErzeuger.Bauen("Nur Text", "x"));
    }

    [Fact]
    public void Word_enthaelt_Titel_und_alle_Bloecke_in_Reihenfolge()
    {
        using var doc = WordprocessingDocument.Open(new MemoryStream(WordErzeuger.Bauen(Antwort, "Quartalsbericht")), false);
        var text = string.Join("|", doc.MainDocumentPart!.Document!.Body!.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));

        // The title and the heading that repeats it appear only once together.
        Assert.Equal(1, CountOf(text, "Quartalsbericht"));
        Reihenfolge(text, "Quartalsbericht", "Überblick", "deutlich", "•  erster Punkt", "2.  Schritt zwei", "Posten", "1.200,50 €", "Ein Zitat", "  eingerueckt();");
    }

    [Fact]
    public void Pdf_setzt_Titel_Bloecke_und_Seitenzahlen_auf_zwei_Seiten()
    {
        // Six long filler paragraphs push the document onto exactly two pages.
        var fuellung = string.Join("\n\n", Enumerable.Range(1, 6).Select(i => $"Absatz {i}: " + string.Concat(Enumerable.Repeat("Fülltext für den Seitenumbruch. ", 25))));
        var bytes = PdfErzeuger.Bauen(Antwort + "\n\n" + fuellung + "\n\nSchlusssatz.", "Quartalsbericht");

        using var pdf = PdfDocument.Open(bytes);
        var seiten = pdf.GetPages().Select(s => string.Join(" ", s.GetWords().Select(w => w.Text))).ToList();
        Assert.Equal(2, seiten.Count);
        // Each page starts with the title as a running header, and the footer reads "n / 2".
        Assert.All(seiten, s => Assert.StartsWith("Quartalsbericht", s));
        Assert.Contains("1 / 2", seiten[0]);
        Assert.Contains("2 / 2", seiten[1]);
        Reihenfolge(string.Join(" ", seiten), "Überblick", "deutlich", "•", "erster", "1.", "Schritt", "Posten", "Betrag", "Miete", "1.200,50", "12,5", "Zitat", "eingerueckt();", "Absatz 6", "Schlusssatz.");
    }

    /// <summary>
    /// Splitting on the search text gives one piece more than there are matches, which do not
    /// overlap.
    /// </summary>
    private static int CountOf(string text, string teil) => text.Split(teil).Length - 1;

    private static void Reihenfolge(string text, params string[] teile)
    {
        var ab = 0;
        foreach (var teil in teile)
        {
            // The search starts after the previous match, so a piece found earlier in the text
            // does not count.
            var stelle = text.IndexOf(teil, ab, StringComparison.Ordinal);
            Assert.True(stelle >= 0, $"\"{teil}\" fehlt nach Stelle {ab} in: {text}");
            ab = stelle + teil.Length;
        }
    }
}
