// Teil des QuestPDF-Stellvertreters: setzt den Behälterbaum mit MigraDocCore und rendert ihn mit
// PdfSharpCore. Kopf und Fuß stehen auf jeder Seite; ihre Höhe wird vorab gemessen, damit der
// Inhalt dazwischen fließt. Schriften: DejaVu aus Debians fonts-dejavu-core.
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using QuestPDF.Infrastructure;
using Q = QuestPDF.Fluent;
using Farbe = QuestPDF.Infrastructure.Color;
using Unit = MigraDocCore.DocumentObjectModel.Unit;

namespace QuestPDF.Fluent;

internal static class Satz
{
    static Satz() => GlobalFontSettings.FontResolver = new Schriften();

    // PdfSharpCore hält Schriften und Einstellungen global: ein Dokument nach dem anderen.
    private static readonly Lock Sperre = new();

    /// <summary>Verfügbare Breite, linker Einzug und geerbte Schrift an einer Stelle des Baums.</summary>
    private sealed record Lage(double Breite, double Einzug, TextStyle Stil);

    /// <summary>Die Schichten einer Kette, aufgelöst: Abstände außerhalb und innerhalb von Fläche und Rand.</summary>
    private sealed class Zug
    {
        internal double AussenOben, AussenUnten, AussenLinks, AussenRechts, InnenOben, InnenUnten, InnenLinks, InnenRechts;
        internal Farbe? Flaeche;
        internal Rand? Rand;
        internal bool Rechts;
        internal object? Inhalt;
    }

    internal static byte[] Pdf(Q.Document d)
    {
        lock (Sperre)
        {
            var doc = new MigraDocCore.DocumentObjectModel.Document();
            foreach (var seite in d.Seiten) SeiteSetzen(doc, seite);
            // Mindestens eine Seite, auch ohne Inhalt.
            if (doc.Sections.Count == 0) doc.AddSection().AddParagraph();
            var r = new PdfDocumentRenderer(true) { Document = doc };
            r.RenderDocument();
            using var ziel = new MemoryStream();
            r.PdfDocument.Save(ziel, false);
            return ziel.ToArray();
        }
    }

    private static void SeiteSetzen(MigraDocCore.DocumentObjectModel.Document doc, Q.PageDescriptor seite)
    {
        var breite = seite.Groesse.Width - 2 * seite.Rand;
        var hoehe = seite.Groesse.Height - 2 * seite.Rand;
        var lage = new Lage(breite, 0, seite.Stil.Ueber(new TextStyle { Groesse = 12, Familie = "DejaVu Sans", Zeilenhoehe = 1.2f }));

        // Abstände um den Inhalt gelten auf jeder Seite, darum gehen sie in die Seitenränder.
        var inhalt = seite.Inhalt;
        double oben = 0, unten = 0;
        while (inhalt?.Schicht is Abstand a)
        {
            oben += a.Oben;
            unten += a.Unten;
            inhalt = inhalt.Kind;
        }

        // Kopf und Fuß zusammen höchstens die halbe Seite, damit immer Platz für Inhalt bleibt.
        var kopf = seite.Kopf is { } k ? Math.Min(Messen(k, lage), hoehe / 4) : 0;
        var fuss = seite.Fuss is { } f ? Math.Min(Messen(f, lage), hoehe / 4) : 0;

        var abschnitt = doc.AddSection();
        Einrichten(abschnitt, seite, seite.Rand + kopf + oben, seite.Rand + fuss + unten);
        if (seite.Kopf is { } kb) Setzen(kb, abschnitt.Headers.Primary.Elements, lage, null, 0);
        if (seite.Fuss is { } fb) Setzen(fb, abschnitt.Footers.Primary.Elements, lage, null, 0);
        if (inhalt is not null) Setzen(inhalt, abschnitt.Elements, lage, null, 0);
        if (abschnitt.Elements.Count == 0) abschnitt.AddParagraph();
    }

    private static void Einrichten(Section abschnitt, Q.PageDescriptor seite, double oben, double unten)
    {
        var s = abschnitt.PageSetup;
        s.PageWidth = Unit.FromPoint(seite.Groesse.Width);
        s.PageHeight = Unit.FromPoint(seite.Groesse.Height);
        s.LeftMargin = s.RightMargin = Unit.FromPoint(seite.Rand);
        s.HeaderDistance = s.FooterDistance = Unit.FromPoint(seite.Rand);
        s.TopMargin = Unit.FromPoint(oben);
        s.BottomMargin = Unit.FromPoint(unten);
    }

    /// <summary>Höhe eines Kopfes oder Fußes: einmal auf einer Probeseite gesetzt und ausgemessen.</summary>
    private static double Messen(Behaelter b, Lage lage)
    {
        var probe = new MigraDocCore.DocumentObjectModel.Document();
        var abschnitt = probe.AddSection();
        abschnitt.PageSetup.PageWidth = Unit.FromPoint(lage.Breite + 2);
        abschnitt.PageSetup.PageHeight = Unit.FromPoint(10000);
        abschnitt.PageSetup.LeftMargin = abschnitt.PageSetup.RightMargin = Unit.FromPoint(1);
        abschnitt.PageSetup.TopMargin = abschnitt.PageSetup.BottomMargin = 0;
        Setzen(b, abschnitt.Elements, lage, null, 0);
        if (abschnitt.Elements.Count == 0) return 0;
        var r = new DocumentRenderer(probe);
        r.PrepareDocument();
        try { return r.FormattedDocument.GetCurrentMigraDocPosition(); }
        catch (IndexOutOfRangeException) { return 0; }
    }

    private static Zug Aufloesen(Behaelter b)
    {
        var z = new Zug();
        var innen = false;
        for (Behaelter? k = b; k is not null; k = k.Kind)
        {
            switch (k.Schicht)
            {
                case Abstand a when innen:
                    z.InnenOben += a.Oben; z.InnenUnten += a.Unten; z.InnenLinks += a.Links; z.InnenRechts += a.Rechts;
                    break;
                case Abstand a:
                    z.AussenOben += a.Oben; z.AussenUnten += a.Unten; z.AussenLinks += a.Links; z.AussenRechts += a.Rechts;
                    break;
                case Flaeche f:
                    z.Flaeche = f.Farbe;
                    innen = true;
                    break;
                case Rand r:
                    // A later border layer replaces an earlier one, so BorderTop followed by
                    // BorderBottom in one chain keeps only the bottom line, where QuestPDF draws
                    // both.
                    z.Rand = r;
                    innen = true;
                    break;
                case Rechtsbuendig:
                    z.Rechts = true;
                    break;
            }
            if (k.Kind is null) z.Inhalt = k.Inhalt;
        }
        return z;
    }

    /// <param name="zelle">Die Tabellenzelle, in der gesetzt wird: Fläche und Rand gehen dann an sie.</param>
    /// <param name="vorlauf">Abstand vor dem ersten Element, etwa der Spaltenabstand.</param>
    private static void Setzen(Behaelter b, DocumentElements ziel, Lage lage, Cell? zelle, double vorlauf)
    {
        var z = Aufloesen(b);
        switch (z.Inhalt)
        {
            case Q.TextDescriptor t:
                TextSetzen(t, ziel, z, lage, zelle, vorlauf);
                break;
            case Q.ColumnDescriptor c:
                var innen = lage with
                {
                    Einzug = lage.Einzug + z.AussenLinks + z.InnenLinks,
                    Breite = lage.Breite - z.AussenLinks - z.InnenLinks - z.AussenRechts - z.InnenRechts,
                };
                var vor = vorlauf + z.AussenOben + z.InnenOben;
                foreach (var teil in c.Teile)
                {
                    Setzen(teil, ziel, innen, zelle, vor);
                    vor = c.Abstand;
                }
                if (z.AussenUnten + z.InnenUnten > 0) Leerraum(ziel, z.AussenUnten + z.InnenUnten);
                break;
            case Q.RowDescriptor r:
                TabelleSetzen(ziel, z, lage, vorlauf, r.Teile.Select(x => (x.Fest, x.Gewicht)).ToList(), r.Teile.Select(x => x.Platz).ToList());
                break;
            case Q.TableDescriptor t when t.Spalten.Count > 0:
                TabelleSetzen(ziel, z, lage, vorlauf, t.Spalten.Select(g => ((float?)null, g)).ToList(), t.Zellen);
                break;
        }
    }

    private static void TextSetzen(Q.TextDescriptor t, DocumentElements ziel, Zug z, Lage lage, Cell? zelle, double vorlauf)
    {
        var p = ziel.AddParagraph();
        var stil = t.Grundstil.Ueber(lage.Stil);
        Schrift(p.Format.Font, stil);
        // Zeilenhöhe als Vielfaches der größten Schrift des Absatzes.
        var groesse = t.Laeufe.Select(l => (double)(l.Stil.Groesse ?? stil.Groesse ?? 12)).DefaultIfEmpty(stil.Groesse ?? 12).Max();
        p.Format.LineSpacingRule = LineSpacingRule.Exactly;
        p.Format.LineSpacing = Unit.FromPoint(groesse * (stil.Zeilenhoehe ?? 1.2));
        p.Format.Alignment = z.Rechts ? ParagraphAlignment.Right : ParagraphAlignment.Left;

        double oben = vorlauf + z.AussenOben, unten = z.AussenUnten, links = lage.Einzug + z.AussenLinks, rechts = z.AussenRechts;
        if (zelle is not null || (z.Flaeche is null && z.Rand is null))
        {
            // In einer Zelle füllt die Zelle selbst; sonst gibt es nichts zu füllen: Innenabstände sind Ränder.
            oben += z.InnenOben; unten += z.InnenUnten; links += z.InnenLinks; rechts += z.InnenRechts;
            if (zelle is not null) Schmuecken(zelle.Shading, zelle.Borders, z);
        }
        else
        {
            // MigraDoc legt Rand und Fläche um den Einzug herum: der Innenabstand rückt darum mit ein.
            links += z.InnenLinks; rechts += z.InnenRechts;
            Schmuecken(p.Format.Shading, p.Format.Borders, z);
            p.Format.Borders.DistanceFromTop = Unit.FromPoint(z.InnenOben);
            p.Format.Borders.DistanceFromBottom = Unit.FromPoint(z.InnenUnten);
            p.Format.Borders.DistanceFromLeft = Unit.FromPoint(z.InnenLinks);
            p.Format.Borders.DistanceFromRight = Unit.FromPoint(z.InnenRechts);
        }
        p.Format.SpaceBefore = Unit.FromPoint(oben);
        p.Format.SpaceAfter = Unit.FromPoint(unten);
        p.Format.LeftIndent = Unit.FromPoint(links);
        p.Format.RightIndent = Unit.FromPoint(rechts);

        foreach (var lauf in t.Laeufe)
        {
            var stueck = p.AddFormattedText();
            Schrift(stueck.Font, lauf.Stil);
            if (lauf.Feld == Q.Feld.Seite) stueck.AddPageField();
            else if (lauf.Feld == Q.Feld.Seiten) stueck.AddNumPagesField();
            else
            {
                // Jede Zeile eine eigene, führende Leerzeichen bleiben stehen (Quelltext).
                var zeilen = lauf.Text.Split('\n');
                for (var i = 0; i < zeilen.Length; i++)
                {
                    if (i > 0) stueck.AddLineBreak();
                    var zeile = zeilen[i].TrimEnd('\r');
                    var einzug = zeile.Length - zeile.TrimStart(' ').Length;
                    if (zeile.Length > 0) stueck.AddText(new string('\u00A0', einzug) + zeile[einzug..]);
                }
            }
        }
    }

    /// <summary>Zeile oder Tabelle: Spalten fester Breite, die übrigen teilen sich den Rest nach Gewicht.</summary>
    private static void TabelleSetzen(DocumentElements ziel, Zug z, Lage lage, double vorlauf, List<(float? Fest, float Gewicht)> spalten, List<Behaelter> plaetze)
    {
        var tabelle = ziel.AddTable();
        tabelle.TopPadding = tabelle.BottomPadding = tabelle.LeftPadding = tabelle.RightPadding = 0;
        tabelle.Rows.LeftIndent = Unit.FromPoint(lage.Einzug + z.AussenLinks);
        var verfuegbar = lage.Breite - z.AussenLinks - z.AussenRechts;
        var fest = spalten.Sum(s => s.Fest ?? 0);
        var gewichte = spalten.Where(s => s.Fest is null).Sum(s => s.Gewicht);
        var breiten = spalten.Select(s => s.Fest ?? (gewichte > 0 ? Math.Max(0, verfuegbar - fest) * s.Gewicht / gewichte : 0)).ToList();
        foreach (var b in breiten) tabelle.AddColumn(Unit.FromPoint(b));

        // Außenabstände oben und unten als leere Zeilen: so bleibt die Tabelle ein Element.
        if (vorlauf + z.AussenOben > 0) Leerzeile(tabelle, vorlauf + z.AussenOben);
        Row? zeile = null;
        for (var i = 0; i < plaetze.Count; i++)
        {
            if (i % breiten.Count == 0)
            {
                zeile = tabelle.AddRow();
                zeile.TopPadding = Unit.FromPoint(z.InnenOben);
                zeile.BottomPadding = Unit.FromPoint(z.InnenUnten);
                for (var s = 0; s < breiten.Count; s++) Schmuecken(zeile.Cells[s].Shading, zeile.Cells[s].Borders, z);
            }
            var zelle = zeile!.Cells[i % breiten.Count];
            Setzen(plaetze[i], zelle.Elements, lage with { Breite = breiten[i % breiten.Count], Einzug = 0 }, zelle, 0);
        }
        if (z.AussenUnten > 0) Leerzeile(tabelle, z.AussenUnten);
    }

    private static void Leerzeile(Table tabelle, double hoehe)
    {
        var zeile = tabelle.AddRow();
        zeile.HeightRule = RowHeightRule.Exactly;
        zeile.Height = Unit.FromPoint(hoehe);
    }

    private static void Leerraum(DocumentElements ziel, double hoehe)
    {
        var p = ziel.AddParagraph();
        p.Format.LineSpacingRule = LineSpacingRule.Exactly;
        p.Format.LineSpacing = Unit.FromPoint(hoehe);
    }

    private static void Schmuecken(Shading flaeche, Borders raender, Zug z)
    {
        if (z.Flaeche is { } f) flaeche.Color = Mig(f);
        if (z.Rand is not { } r) return;
        if (r.Oben > 0) { raender.Top.Width = Unit.FromPoint(r.Oben); raender.Top.Color = Mig(r.Farbe); }
        if (r.Unten > 0) { raender.Bottom.Width = Unit.FromPoint(r.Unten); raender.Bottom.Color = Mig(r.Farbe); }
    }

    private static void Schrift(Font schrift, TextStyle stil)
    {
        if (stil.Familie is { } familie) schrift.Name = familie;
        if (stil.Groesse is { } groesse) schrift.Size = Unit.FromPoint(groesse);
        // DejaVu hat keinen halbfetten Schnitt: SemiBold wird fett gesetzt.
        if (stil.Fett is { } fett) schrift.Bold = fett;
        if (stil.Kursiv is { } kursiv) schrift.Italic = kursiv;
        if (stil.Farbe is { } farbe) schrift.Color = Mig(farbe);
    }

    private static MigraDocCore.DocumentObjectModel.Color Mig(Farbe f) => new(f.R, f.G, f.B);

    /// <summary>DejaVu Sans und DejaVu Sans Mono mit fetten und schrägen Schnitten aus dem Systemordner.</summary>
    private sealed class Schriften : IFontResolver
    {
        private const string Ordner = "/usr/share/fonts/truetype/dejavu";

        public string DefaultFontName => "DejaVu Sans";

        public FontResolverInfo ResolveTypeface(string familie, bool fett, bool kursiv)
        {
            // Every family name without "Mono" in it falls back to DejaVu Sans, so FontFamily
            // chooses only between these two faces, loaded from the fixed folder above, unlike
            // QuestPDF, which looks up the named font.
            var grund = familie.Contains("Mono", StringComparison.OrdinalIgnoreCase) ? "DejaVuSansMono" : "DejaVuSans";
            return new FontResolverInfo(grund + (fett && kursiv ? "-BoldOblique" : fett ? "-Bold" : kursiv ? "-Oblique" : ""));
        }

        public byte[] GetFont(string schnitt) => File.ReadAllBytes(Path.Combine(Ordner, schnitt + ".ttf"));
    }
}
