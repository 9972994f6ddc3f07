/*
 * Converts Markdown text into the bytes of a .docx file using the Open XML SDK. Bauen gets the
 * blocks from Dokumentmodell.LesenOhneTitel and opens a Word package in memory. It then registers
 * two heading styles, writes a non-blank title as a bold heading and passes each block to
 * Schreiben. Schreiben turns each block kind into paragraphs or a table, and every piece of text
 * goes through AbsatzMit, which builds the Word runs. Paragraphs refer to the styles Ueberschrift1
 * and Ueberschrift2 by id, so these ids must match the ones that StilVorlagen defines.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace TalvoBex.Export;

/// <summary>
/// Baut aus dem gemeinsamen Dokumentmodell ein Word-Dokument (.docx).
/// </summary>
public static class WordErzeuger
{
    /// <summary>Erzeugt aus Markdown ein Word-Dokument als Byte-Array.</summary>
    public static byte[] Bauen(string markdown, string titel)
    {
        var bloecke = Dokumentmodell.LesenOhneTitel(markdown, titel);

        using var speicher = new MemoryStream();
        // The package is only fully written to the stream when it is disposed, so this block must
        // close before ToArray reads the bytes.
        using (var doc = WordprocessingDocument.Create(speicher, WordprocessingDocumentType.Document, true))
        {
            var haupt = doc.AddMainDocumentPart();
            haupt.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
            var koerper = haupt.Document.AppendChild(new Body());

            // The styles are added before any content because heading paragraphs refer to them by
            // id.
            StilVorlagen(haupt);

            if (!string.IsNullOrWhiteSpace(titel))
            {
                // A null, empty or whitespace-only title adds no heading paragraph.
                koerper.AppendChild(AbsatzMit([new Lauf(titel, Fett: true, false)], stil: "Ueberschrift1"));
            }

            foreach (var block in bloecke)
            {
                Schreiben(koerper, block);
            }
        }
        return speicher.ToArray();
    }

    private static void Schreiben(Body koerper, Block b)
    {
        switch (b)
        {
            case Block.Ueberschrift u:
                // Stufe 1 or lower maps to Ueberschrift1 and every deeper level maps to
                // Ueberschrift2; for example, Stufe 3 gives Ueberschrift2.
                koerper.AppendChild(AbsatzMit(u.Text, stil: u.Stufe > 1 ? "Ueberschrift2" : "Ueberschrift1"));
                break;
            case Block.Absatz a:
                koerper.AppendChild(AbsatzMit(a.Text));
                break;
            case Block.Liste l:
                foreach (var (punkt, i) in l.Punkte.Select((p, i) => (p, i)))
                {
                    // The labels are plain text runs, not Word numbering, and they restart at 1
                    // for each list; the third item gets "3.  ".
                    string beschriftung = l.Nummeriert ? $"{i + 1}.  " : "•  ";
                    var parag = AbsatzMit(new List<Lauf> { new(beschriftung, false, false) }
                        .Concat(punkt).ToList());
                    // This replaces the paragraph properties outright. Left is measured in
                    // twentieths of a point, so 360 is a quarter-inch indent.
                    parag.ParagraphProperties = new ParagraphProperties(
                        new Indentation { Left = "360" });
                    koerper.AppendChild(parag);
                }
                break;
            case Block.Tabelle tab:
                koerper.AppendChild(TabelleBauen(tab));
                break;
            case Block.Quelltext q:
                // Each source line becomes its own paragraph, and a blank line becomes an empty
                // paragraph.
                foreach (var zeile in q.Text.Split('\n'))
                {
                    var p = AbsatzMit([new Lauf(zeile, false, false)]);
                    foreach (var lauf in p.Descendants<Run>())
                    {
                        // FontSize is in half-points, so 18 means 9 pt. This replaces the run
                        // properties, which AbsatzMit leaves unset for plain runs.
                        lauf.RunProperties = new RunProperties(
                            new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" },
                            new FontSize { Val = "18" });
                    }
                    koerper.AppendChild(p);
                }
                break;
        }
    }

    private static Paragraph AbsatzMit(IReadOnlyList<Lauf> laeufe, string? stil = null)
    {
        var absatz = new Paragraph();
        if (stil is not null)
        {
            absatz.ParagraphProperties = new ParagraphProperties(new ParagraphStyleId { Val = stil });
        }
        foreach (var l in laeufe)
        {
            // Preserve keeps leading and trailing spaces, which the list labels and code
            // indentation depend on.
            var lauf = new Run(new Text(l.Text) { Space = SpaceProcessingModeValues.Preserve });
            // RunProperties are attached only when bold or italic is needed, so plain runs carry
            // none.
            if (l.Fett || l.Kursiv)
            {
                var eigenschaften = new RunProperties();
                if (l.Fett)
                {
                    eigenschaften.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Bold());
                }
                if (l.Kursiv)
                {
                    eigenschaften.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Italic());
                }
                lauf.RunProperties = eigenschaften;
            }
            absatz.AppendChild(lauf);
        }
        return absatz;
    }

    private static DocumentFormat.OpenXml.Wordprocessing.Table TabelleBauen(Block.Tabelle t)
    {
        // Border Size is in eighths of a point, so 4 gives half-point lines. A Pct width of 5000
        // is in fiftieths of a percent, so the table spans 100% of the width.
        var tabelle = new DocumentFormat.OpenXml.Wordprocessing.Table(
            new TableProperties(
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4 },
                    new BottomBorder { Val = BorderValues.Single, Size = 4 },
                    new LeftBorder { Val = BorderValues.Single, Size = 4 },
                    new RightBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 }),
                new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct }));

        // A header row is written only when there are header cells; with none, the table starts
        // directly with data rows.
        if (t.Kopf.Count > 0)
        {
            var kopfzeile = new TableRow();
            foreach (var zelle in t.Kopf)
            {
                kopfzeile.AppendChild(new TableCell(AbsatzMit([new Lauf(zelle, Fett: true, false)])));
            }
            tabelle.AppendChild(kopfzeile);
        }

        foreach (var zeile in t.Zeilen)
        {
            var datenzeile = new TableRow();
            // Cells are written exactly as given, so rows with fewer cells are not padded to match
            // the header.
            foreach (var zelle in zeile)
            {
                datenzeile.AppendChild(new TableCell(AbsatzMit([new Lauf(zelle, false, false)])));
            }
            tabelle.AppendChild(datenzeile);
        }
        return tabelle;
    }

    private static void StilVorlagen(MainDocumentPart haupt)
    {
        // The style part defines only these two heading styles.
        var teil = haupt.AddNewPart<StyleDefinitionsPart>();
        teil.Styles = new Styles(
            Ueberschrift("Ueberschrift1", "32", fett: true),
            Ueberschrift("Ueberschrift2", "26", fett: true));
        teil.Styles.Save();
    }

    /// <summary>
    /// halbePunkt is in half-points, so "32" is 16 pt and "26" is 13 pt. When fett is false, bold
    /// is explicitly switched off rather than left out.
    /// </summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Style Ueberschrift(
        string id, string halbePunkt, bool fett) => new(
            new StyleName { Val = id },
            new StyleRunProperties(
                new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri" },
                new FontSize { Val = halbePunkt },
                fett ? new DocumentFormat.OpenXml.Wordprocessing.Bold()
                     : new DocumentFormat.OpenXml.Wordprocessing.Bold { Val = false }))
        {
            // The Paragraph type lets a ParagraphStyleId refer to this style, and StyleId is the
            // value that reference must match.
            Type = StyleValues.Paragraph,
            StyleId = id,
        };
}
