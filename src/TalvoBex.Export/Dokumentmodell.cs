using Markdig;
using Markdig.Renderers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace TalvoBex.Export;

/// <summary>
/// Zerlegt die Markdown-Antwort des Modells in ein kleines, gestaltungsfreies
/// Dokumentmodell, aus dem die Word- und die PDF-Ausgabe ihre Texte nimmt. So
/// bleibt die Ausgabe ohne Word-Automatisierung auf jeder Maschine stabil und
/// die Gestaltung liegt bei der Vorlage.
/// </summary>
public static class Dokumentmodell
{
    /// <summary>
    /// Die Antwort lesen und eine führende Überschrift abschneiden, die den
    /// genannten Titel wiederholt – sonst stünde der Titel zweimal im Dokument.
    /// Ein abweichender Titel bleibt unberührt; die Antwort wird nicht
    /// umgeschrieben.
    /// </summary>
    public static IReadOnlyList<Block> LesenOhneTitel(string markdown, string titel)
    {
        var blöcke = Lesen(markdown).ToList();
        // Only the very first block is compared, and only against a heading. A title that appears
        // further down, or a first paragraph that equals the title, stays in place.
        if (blöcke.FirstOrDefault() is Block.Ueberschrift h1
            && string.Equals(Klartext(h1.Text), (titel ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase))
            blöcke.RemoveAt(0);
        return blöcke;
    }

    /// <summary>
    /// Markdown als Block-Liste: Überschriften, Absätze, Aufzählungen,
    /// Tabellen, Quelltext und Zitate. Fett und Kursiv bleiben an den Texten
    /// erhalten; unbekannte Blöcke fallen weg.
    /// </summary>
    public static IReadOnlyList<Block> Lesen(string markdown)
    {
        // A null input is parsed as empty text and gives an empty list.
        var doc = Markdown.Parse(markdown ?? "", Regeln);
        var blöcke = new List<Block>();
        foreach (var b in doc)
            Uebernehmen(b, blöcke);
        return blöcke;
    }

    private static void Uebernehmen(Markdig.Syntax.Block knoten, List<Block> ziel)
    {
        switch (knoten)
        {
            case HeadingBlock h:
                ziel.Add(new Block.Ueberschrift(h.Level, Laeufe(h.Inline)));
                break;
            case ParagraphBlock p:
                var laeufe = Laeufe(p.Inline);
                // A paragraph that yields no text runs adds no block at all.
                if (laeufe.Count > 0) ziel.Add(new Block.Absatz(laeufe));
                break;
            case ListBlock l:
                var punkte = new List<IReadOnlyList<Lauf>>();
                foreach (var punkt in l.OfType<ListItemBlock>())
                {
                    // An item keeps only its first paragraph. Nested lists and any further
                    // paragraphs inside an item are dropped, and an item with no paragraph is
                    // skipped.
                    var absatz = punkt.OfType<ParagraphBlock>().FirstOrDefault();
                    if (absatz is not null) punkte.Add(Laeufe(absatz.Inline));
                }
                // A list whose items all lack a paragraph adds nothing.
                if (punkte.Count > 0)
                    ziel.Add(new Block.Liste(l.IsOrdered, punkte));
                break;
            case Markdig.Extensions.Tables.Table t:
                Tabelle(t, ziel);
                break;
            case Markdig.Syntax.CodeBlock c:
                // Only the first Count entries of the line array hold real lines, hence the Take.
                // Lines are joined with "\n" whatever line breaks the input used.
                ziel.Add(new Block.Quelltext(string.Join("\n",
                    c.Lines.Lines.Take(c.Lines.Count).Select(z => z.ToString()))));
                break;
            case QuoteBlock z:
                // The quote marking itself is dropped, and its children are added as ordinary
                // blocks at the same level as the quote.
                foreach (var kind in z)
                    Uebernehmen(kind, ziel);
                break;
        }
    }

    private static void Tabelle(Markdig.Extensions.Tables.Table t,
        List<Block> ziel)
    {
        // Only the first paragraph of each cell is read, and it is flattened to plain text, so
        // bold and italic are lost inside tables.
        static List<string> ZeileLesen(Markdig.Extensions.Tables.TableRow r) =>
            r.OfType<Markdig.Extensions.Tables.TableCell>().Select(z =>
                Klartext(Laeufe(
                    (z.FirstOrDefault() as ParagraphBlock)?.Inline)))
                .ToList();
        var zeilen = t.OfType<Markdig.Extensions.Tables.TableRow>().ToList();
        if (zeilen.Count == 0) return;
        // Without a header row the head list stays empty and every row, including the first, goes
        // into the body.
        var kopf = zeilen[0].IsHeader ? ZeileLesen(zeilen[0]) : [];
        // Whether to skip one row depends on the head being non-empty, so a header row whose cells
        // are all missing is still left out of the body.
        var rest = zeilen.Skip(kopf.Count > 0 ? 1 : 0)
            .Select(ZeileLesen).ToList();
        ziel.Add(new Block.Tabelle(kopf, rest));
    }

    private static IReadOnlyList<Lauf> Laeufe(ContainerInline? inhalt)
    {
        var ziel = new List<Lauf>();
        if (inhalt is null) return ziel;
        Sammeln(inhalt, fett: false, kursiv: false, ziel);
        return ziel;
    }

    private static void Sammeln(ContainerInline behälter, bool fett,
        bool kursiv, List<Lauf> ziel)
    {
        foreach (var stück in behälter)
        {
            switch (stück)
            {
                case LiteralInline text:
                    ziel.Add(new Lauf(text.Content.ToString(), fett, kursiv));
                    break;
                case EmphasisInline e:
                    // With * or _, two or more delimiters count as bold and exactly one as italic,
                    // so ***x*** nests as bold around italic. The other delimiters (~, +, =, ^)
                    // keep their text plain. The flags are only ever added on the way down, never
                    // cleared.
                    var betont = e.DelimiterChar is '*' or '_';
                    Sammeln(e, fett || betont && e.DelimiterCount >= 2,
                        kursiv || betont && e.DelimiterCount == 1, ziel);
                    break;
                case LineBreakInline:
                    // A line break inside a paragraph becomes a single space, so the output never
                    // breaks lines within a block.
                    ziel.Add(new Lauf(" ", fett, kursiv));
                    break;
                case CodeInline c:
                    ziel.Add(new Lauf(c.Content, fett, kursiv));
                    break;
                case LinkInline link:
                    // Only the link text is kept; the target address is lost.
                    Sammeln(link, fett, kursiv, ziel);
                    break;
                case ContainerInline c:
                    Sammeln(c, fett, kursiv, ziel);
                    break;
            }
        }
    }

    /// <summary>Der erste Titel der Antwort – ohne das führende „#".</summary>
    public static string TitelAusAntwort(string markdown)
    {
        var erste = Lesen(markdown).OfType<Block.Ueberschrift>().FirstOrDefault();
        // An answer with no heading yields an empty title.
        return erste is null ? "" : Klartext(erste.Text);
    }

    /// <summary>Die Läufe als reiner Text.</summary>
    public static string Klartext(IReadOnlyList<Lauf> laeufe) =>
        string.Concat(laeufe.Select(l => l.Text)).Trim();

    private static readonly MarkdownPipeline Regeln = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseGridTables()
        .UseEmphasisExtras()
        .Build();
}

/// <summary>Ein Textstück mit der am Markdown abgelesenen Betonung.</summary>
public sealed record Lauf(string Text, bool Fett = false, bool Kursiv = false);

/// <summary>
/// Ein Block der Antwort. Gestaltung gibt es hier nicht, nur Inhalt.
/// </summary>
public abstract record Block
{
    public sealed record Ueberschrift(int Stufe, IReadOnlyList<Lauf> Text) : Block;
    public sealed record Absatz(IReadOnlyList<Lauf> Text) : Block;
    public sealed record Liste(bool Nummeriert,
        IReadOnlyList<IReadOnlyList<Lauf>> Punkte) : Block;
    public sealed record Tabelle(IReadOnlyList<string> Kopf,
        IReadOnlyList<IReadOnlyList<string>> Zeilen) : Block;
    public sealed record Quelltext(string Text) : Block;
}
