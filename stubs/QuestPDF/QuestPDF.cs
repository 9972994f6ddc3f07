// Stellvertreter für QuestPDF, das keine hier erreichbare Paketquelle führt. Er bietet nur die
// Glieder, die src/TalvoBex.Export/PdfErzeuger.cs aufruft, und baut aus ihnen einen Baum von
// Behältern; Satz.cs setzt ihn mit MigraDocCore und PdfSharpCore als PDF.
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// Nothing reads this value, so GeneratePdf also runs with it unset, unlike QuestPDF, which
        /// throws on generating before a license type is chosen.
        /// </summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    /// <summary>
    /// Only two units: Margin converts centimetres at 72/2.54 points each (2 cm gives about 56.69
    /// pt), while QuestPDF also offers millimetres, inches and others.
    /// </summary>
    public enum Unit { Point, Centimetre }

    public readonly record struct Color(byte R, byte G, byte B)
    {
        /// <summary>#RGB, #RRGGBB oder #AARRGGBB; alles andere wirft.</summary>
        public static Color FromHex(string hex)
        {
            var z = (hex ?? "").Trim().TrimStart('#');
            if (z.Length == 3) z = string.Concat(z.Select(c => $"{c}{c}"));
            // The alpha pair is dropped here, so #80FF0000 becomes plain red and every colour is
            // opaque, unlike QuestPDF, which keeps the transparency.
            if (z.Length == 8) z = z[2..];
            if (z.Length != 6 || !int.TryParse(z, System.Globalization.NumberStyles.HexNumber, null, out var wert))
                throw new ArgumentException($"Keine Farbe: \"{hex}\"", nameof(hex));
            return new Color((byte)(wert >> 16), (byte)(wert >> 8), (byte)wert);
        }
    }

    /// <summary>Schriftangaben; was nicht gesetzt ist, erbt von der umgebenden Ebene.</summary>
    public sealed record TextStyle
    {
        internal float? Groesse { get; init; }
        internal string? Familie { get; init; }
        internal float? Zeilenhoehe { get; init; }
        internal bool? Fett { get; init; }
        internal bool? Kursiv { get; init; }
        internal Color? Farbe { get; init; }

        public TextStyle FontSize(float wert) => this with { Groesse = wert };
        public TextStyle FontFamily(string wert) => this with { Familie = wert };
        public TextStyle LineHeight(float wert) => this with { Zeilenhoehe = wert };
        public TextStyle SemiBold() => this with { Fett = true };
        public TextStyle FontColor(Color wert) => this with { Farbe = wert };

        /// <summary>Diese Angaben über die der umgebenden Ebene gelegt.</summary>
        internal TextStyle Ueber(TextStyle basis) => new()
        {
            Groesse = Groesse ?? basis.Groesse,
            Familie = Familie ?? basis.Familie,
            Zeilenhoehe = Zeilenhoehe ?? basis.Zeilenhoehe,
            Fett = Fett ?? basis.Fett,
            Kursiv = Kursiv ?? basis.Kursiv,
            Farbe = Farbe ?? basis.Farbe,
        };
    }

    public interface IContainer
    {
    }

    /// <summary>
    /// Ein Platz im Baum. Jede Kettenangabe legt um ihn eine Schicht und liefert den inneren
    /// Platz; am Ende steht ein Inhalt (Text, Spalte, Zeile oder Tabelle).
    /// </summary>
    internal sealed class Behaelter : IContainer
    {
        internal Behaelter? Eltern;
        internal Schicht? Schicht;
        internal Behaelter? Kind;
        internal object? Inhalt;
    }

    internal abstract class Schicht;

    internal sealed class Abstand(float oben, float unten, float links, float rechts) : Schicht
    {
        internal readonly float Oben = oben, Unten = unten, Links = links, Rechts = rechts;
    }

    internal sealed class Rand(float oben, float unten) : Schicht
    {
        internal readonly float Oben = oben, Unten = unten;
        internal Color Farbe = new(0, 0, 0);
    }

    internal sealed class Flaeche(Color farbe) : Schicht
    {
        internal readonly Color Farbe = farbe;
    }

    internal sealed class Rechtsbuendig : Schicht;
}

namespace QuestPDF.Helpers
{
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(595.28f, 841.89f);
    }

    public static class Colors
    {
        public static class Grey
        {
            public static Color Lighten4 { get; } = Color.FromHex("#F5F5F5");
            public static Color Lighten3 { get; } = Color.FromHex("#EEEEEE");
            public static Color Lighten2 { get; } = Color.FromHex("#E0E0E0");
            public static Color Darken1 { get; } = Color.FromHex("#757575");
        }
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document
    {
        internal readonly List<PageDescriptor> Seiten = [];

        public static Document Create(Action<DocumentContainer> bau)
        {
            var behaelter = new DocumentContainer();
            bau(behaelter);
            var d = new Document();
            d.Seiten.AddRange(behaelter.Seiten);
            return d;
        }

        public byte[] GeneratePdf() => Satz.Pdf(this);
    }

    public sealed class DocumentContainer
    {
        internal readonly List<PageDescriptor> Seiten = [];

        public void Page(Action<PageDescriptor> seite)
        {
            var s = new PageDescriptor();
            seite(s);
            Seiten.Add(s);
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize Groesse = PageSizes.A4;
        internal float Rand;
        internal TextStyle Stil = new();
        internal Behaelter? Kopf, Inhalt, Fuss;

        public void Size(PageSize groesse) => Groesse = groesse;
        public void Margin(float wert, Unit einheit) => Rand = einheit == Unit.Centimetre ? wert * 72f / 2.54f : wert;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> stil) => Stil = stil(Stil);
        public IContainer Header() => Kopf ??= new Behaelter();
        public IContainer Content() => Inhalt ??= new Behaelter();
        public IContainer Footer() => Fuss ??= new Behaelter();
    }

    public sealed class ColumnDescriptor
    {
        internal float Abstand;
        internal readonly List<Behaelter> Teile = [];

        public void Spacing(float wert) => Abstand = wert;

        public IContainer Item()
        {
            var b = new Behaelter();
            Teile.Add(b);
            return b;
        }
    }

    public sealed class RowDescriptor
    {
        /// <summary>Fest: feste Breite in pt; sonst teilen sich die übrigen die Restbreite nach Gewicht.</summary>
        internal readonly List<(float? Fest, float Gewicht, Behaelter Platz)> Teile = [];

        public IContainer RelativeItem(float gewicht = 1) => Neu(null, gewicht);
        public IContainer ConstantItem(float breite) => Neu(breite, 0);

        private Behaelter Neu(float? fest, float gewicht)
        {
            var b = new Behaelter();
            Teile.Add((fest, gewicht, b));
            return b;
        }
    }

    public sealed class TableDescriptor
    {
        internal readonly List<float> Spalten = [];
        internal readonly List<Behaelter> Zellen = [];

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> spalten) => spalten(new TableColumnsDefinitionDescriptor(Spalten));

        /// <summary>Zellen füllen die Tabelle in Lesereihenfolge, Zeile um Zeile.</summary>
        public IContainer Cell()
        {
            var b = new Behaelter();
            Zellen.Add(b);
            return b;
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly List<float> _spalten;
        internal TableColumnsDefinitionDescriptor(List<float> spalten) => _spalten = spalten;
        public void RelativeColumn(float gewicht = 1) => _spalten.Add(gewicht);
    }

    internal enum Feld { Keins, Seite, Seiten }

    /// <summary>Ein Lauf eines Absatzes; die Angaben ändern diesen Lauf selbst.</summary>
    public sealed class TextSpanDescriptor
    {
        internal readonly string Text;
        internal readonly Feld Feld;
        internal TextStyle Stil = new();

        internal TextSpanDescriptor(string text, Feld feld = Feld.Keins)
        {
            Text = text;
            Feld = feld;
        }

        public TextSpanDescriptor FontSize(float wert) { Stil = Stil with { Groesse = wert }; return this; }
        public TextSpanDescriptor FontFamily(string wert) { Stil = Stil with { Familie = wert }; return this; }
        public TextSpanDescriptor FontColor(Color wert) { Stil = Stil with { Farbe = wert }; return this; }
        public TextSpanDescriptor SemiBold() { Stil = Stil with { Fett = true }; return this; }
        public TextSpanDescriptor Italic() { Stil = Stil with { Kursiv = true }; return this; }
    }

    public sealed class TextDescriptor
    {
        internal TextStyle Grundstil = new();
        internal readonly List<TextSpanDescriptor> Laeufe = [];

        public void DefaultTextStyle(Func<TextStyle, TextStyle> stil) => Grundstil = stil(Grundstil);
        public TextSpanDescriptor Span(string text) => Neu(new TextSpanDescriptor(text ?? ""));
        public TextSpanDescriptor CurrentPageNumber() => Neu(new TextSpanDescriptor("", Feld.Seite));
        public TextSpanDescriptor TotalPages() => Neu(new TextSpanDescriptor("", Feld.Seiten));

        private TextSpanDescriptor Neu(TextSpanDescriptor lauf)
        {
            Laeufe.Add(lauf);
            return lauf;
        }
    }

    public static class ContainerExtensions
    {
        public static IContainer Padding(this IContainer c, float wert) => Umlegen(c, new Abstand(wert, wert, wert, wert));
        public static IContainer PaddingTop(this IContainer c, float wert) => Umlegen(c, new Abstand(wert, 0, 0, 0));
        public static IContainer PaddingBottom(this IContainer c, float wert) => Umlegen(c, new Abstand(0, wert, 0, 0));
        public static IContainer PaddingLeft(this IContainer c, float wert) => Umlegen(c, new Abstand(0, 0, wert, 0));
        public static IContainer PaddingVertical(this IContainer c, float wert) => Umlegen(c, new Abstand(wert, wert, 0, 0));
        public static IContainer BorderTop(this IContainer c, float staerke) => Umlegen(c, new Rand(staerke, 0));
        public static IContainer BorderBottom(this IContainer c, float staerke) => Umlegen(c, new Rand(0, staerke));
        public static IContainer Background(this IContainer c, Color farbe) => Umlegen(c, new Flaeche(farbe));
        /// <summary>
        /// Only paragraphs honour this layer: Satz right-aligns text but ignores it on columns,
        /// rows and tables, where QuestPDF moves the whole element to the right.
        /// </summary>
        public static IContainer AlignRight(this IContainer c) => Umlegen(c, new Rechtsbuendig());

        /// <summary>Färbt den Rand, den das unmittelbar vorangehende Border* gelegt hat.</summary>
        public static IContainer BorderColor(this IContainer c, Color farbe)
        {
            if (((Behaelter)c).Eltern?.Schicht is Rand r) r.Farbe = farbe;
            return c;
        }

        public static void Column(this IContainer c, Action<ColumnDescriptor> bau) => Fuellen(c, bau);
        public static void Row(this IContainer c, Action<RowDescriptor> bau) => Fuellen(c, bau);
        public static void Table(this IContainer c, Action<TableDescriptor> bau) => Fuellen(c, bau);
        public static void Text(this IContainer c, Action<TextDescriptor> bau) => Fuellen(c, bau);

        public static TextSpanDescriptor Text(this IContainer c, string text)
        {
            var t = new TextDescriptor();
            ((Behaelter)c).Inhalt = t;
            return t.Span(text);
        }

        private static IContainer Umlegen(IContainer c, Schicht schicht)
        {
            var b = (Behaelter)c;
            b.Schicht = schicht;
            return b.Kind = new Behaelter { Eltern = b };
        }

        /// <summary>
        /// Setting content twice on one place keeps only the last, as a second layer does in
        /// Umlegen, whereas QuestPDF throws when a container that takes one child gets another.
        /// </summary>
        private static void Fuellen<T>(IContainer c, Action<T> bau) where T : new()
        {
            var inhalt = new T();
            bau(inhalt);
            ((Behaelter)c).Inhalt = inhalt;
        }
    }
}
