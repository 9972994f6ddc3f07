/*
 * Turns a Markdown answer into a multi-page A4 PDF. Bauen reads the blocks through
 * Dokumentmodell.LesenOhneTitel and lays out the page: an optional title header, a content column
 * and a footer with the date and page counter. Each block goes to Zeichnen, which chooses the
 * layout by block kind. Paragraph and list text then passes through Laeufe to mark bold and italic
 * runs. Blocks of any other kind produce no output.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace TalvoBex.Export;

/// <summary>Wandelt die Markdown-Antwort der KI in ein sauber formatiertes, mehrseitiges PDF.</summary>
public static class PdfErzeuger
{
    /// <summary>Erzeugt die PDF-Datei.</summary>
    /// <param name="markdown">Markdown-Antwort der KI.</param>
    /// <param name="titel">Titel (Dokument-Kopf und Titelzeile).</param>
    /// <param name="akzentHex">Mandantenfarbe als Hex, z. B. "#1a4b8c".</param>
    public static byte[] Bauen(string markdown, string titel, string akzentHex = "#1a4b8c")
    {
        // QuestPDF needs a license type to be set before it generates a document.
        QuestPDF.Settings.License = LicenseType.Community;

        var akzent = Color.FromHex(akzentHex);
        var bloecke = Dokumentmodell.LesenOhneTitel(markdown, titel);

        return Document.Create(bau => bau.Page(seite =>
        {
            seite.Size(PageSizes.A4);
            seite.Margin(2.2f, Unit.Centimetre);
            seite.DefaultTextStyle(t => t.FontSize(10.5f).FontFamily("DejaVu Sans").LineHeight(1.35f));

            // The header is only added when the title is not blank, so an empty title gives a page
            // with no header line.
            if (!string.IsNullOrWhiteSpace(titel))
                seite.Header().PaddingBottom(10).BorderBottom(1).BorderColor(Colors.Grey.Lighten2)
                    .Text(titel).FontSize(15).SemiBold().FontColor(akzent);

            seite.Content().PaddingVertical(14).Column(spalte =>
            {
                spalte.Spacing(8);
                foreach (var block in bloecke) Zeichnen(spalte, block, akzent);
            });

            seite.Footer().PaddingTop(8).BorderTop(1).BorderColor(Colors.Grey.Lighten3).Row(zeile =>
            {
                // The date is the local time at generation, as in "05.11.2024".
                zeile.RelativeItem().Text(DateTime.Now.ToString("dd.MM.yyyy")).FontSize(8).FontColor(Colors.Grey.Darken1);
                zeile.RelativeItem().AlignRight().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(8).FontColor(Colors.Grey.Darken1));
                    // Page number and total pages are filled in by QuestPDF at layout time, giving
                    // text such as "2 / 5".
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        })).GeneratePdf();
    }

    /// <summary>Zeichnet einen einzelnen Block ins PDF.</summary>
    private static void Zeichnen(ColumnDescriptor spalte, Block b, Color akzent)
    {
        switch (b)
        {
            case Block.Ueberschrift u:
                {
                    // Level 1 is 15 pt, 2 is 13 pt and 3 is 11.5 pt; level 4 and deeper fall back
                    // to the 10.5 pt body size.
                    var groesse = u.Stufe switch { 1 => 15f, 2 => 13f, 3 => 11.5f, _ => 10.5f };
                    // Levels 1 and 2 get 8 pt of space above, deeper levels 4 pt.
                    spalte.Item().PaddingTop(u.Stufe <= 2 ? 8 : 4).Text(t =>
                    {
                        t.DefaultTextStyle(s => s.FontSize(groesse).SemiBold().FontColor(akzent));
                        t.Span(Dokumentmodell.Klartext(u.Text));
                    });
                    break;
                }
            case Block.Absatz a:
                spalte.Item().Text(t => Laeufe(t, a.Text));
                break;
            case Block.Liste l:
                foreach (var (punkt, i) in l.Punkte.Select((p, i) => (p, i)))
                    spalte.Item().PaddingLeft(12).Row(zeile =>
                    {
                        // Numbering comes from the item's position and restarts at 1 for each
                        // list, so the third item reads "3.".
                        zeile.ConstantItem(16).Text(l.Nummeriert ? $"{i + 1}." : "•");
                        zeile.RelativeItem().Text(t => Laeufe(t, punkt));
                    });
                break;
            case Block.Tabelle tb:
                // The header count or the first row's cell count is used, whichever is larger, and
                // at least 1. A 3-cell header over 4-cell rows gives 4 columns.
                var spalten = Math.Max(tb.Kopf.Count, tb.Zeilen.FirstOrDefault()?.Count ?? 1);
                spalte.Item().PaddingVertical(4).Table(t =>
                {
                    t.ColumnsDefinition(d => { for (var i = 0; i < spalten; i++) d.RelativeColumn(); });
                    foreach (var kopf in tb.Kopf)
                        t.Cell().Background(Colors.Grey.Lighten4).Padding(5).Text(kopf).SemiBold().FontSize(9.5f);
                    // Cells are placed in order, each table row filling `spalten` columns before
                    // the next row starts.
                    foreach (var reihe in tb.Zeilen)
                        foreach (var zelle in reihe)
                            t.Cell().BorderTop(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Text(zelle).FontSize(9.5f);
                });
                break;
            case Block.Quelltext q:
                spalte.Item().Background(Colors.Grey.Lighten4).Padding(8).Text(q.Text).FontFamily("DejaVu Sans Mono").FontSize(9);
                break;
        }
    }

    private static void Laeufe(TextDescriptor t, IReadOnlyList<Lauf> laeufe)
    {
        foreach (var stueck in laeufe)
        {
            // Each run becomes its own span, and bold and italic can both apply to the same run.
            var span = t.Span(stueck.Text);
            if (stueck.Fett) span.SemiBold();
            if (stueck.Kursiv) span.Italic();
        }
    }
}
