/*
 * Holds a fixed catalogue of ready-made image jobs in two lists, business and personal, and lets
 * any of them be found by its Id. Each job carries its prompt text, how many images the user
 * uploads, and the transparency, quality and format settings; the example and before-image paths
 * are built from the Id. Finden searches the business list first and then the personal one,
 * returning the first exact Id match or null. Image styles append their extra sentence after a
 * blank line to the trimmed description, and an empty extra text returns the description untouched
 * and untrimmed. A work step records its start when it is created and measures its duration up to
 * now while Ende is still null.
 */
namespace TalvoBex.Ui.Dienste;

/// <summary>Ein fertig ausgearbeiteter Auftrag für die Kategorie des Bild-Werkzeugs</summary>
/// <param name="Id">Gleichzeitig der Dateiname des Beispielbildes ohne Endung</param>
/// <param name="Prompt">Ausgearbeiteter Text für den Bildauftrag</param>
/// <param name="Vorlagen">Anzahl der hochzuladenden Bilder</param>
/// <param name="Transparent">Hintergrund transparent ausgeben</param>
/// <param name="Format">Ausgabegröße, <c>quadrat</c> oder <c>quer</c></param>
/// <param name="Hinweis">Hinweis für den Nutzer, oder <see langword="null"/></param>
public sealed record Bildpreset(string Id, string Titel, string Beschreibung, string Prompt, int Vorlagen = 0,
    bool Transparent = false, string Qualitaet = "auto", string Format = "quadrat", string? Hinweis = null)
{
    /// <summary>Beispielbild im Bildkatalog</summary>
    public string Beispiel => "_content/TalvoBex.Ui/beispiele/" + Id + ".webp";

    /// <summary>Quellbild zum Beispiel</summary>
    public string Vorher => "_content/TalvoBex.Ui/beispiele/" + Id + "-vorher.webp";
}

/// <summary>Vorgefertigte Bildaufträge für die Kategorie des Bild-Werkzeugs</summary>
public static class Bildpresets
{
    /// <summary>Geschäftliche Bildaufträge</summary>
    public static readonly IReadOnlyList<Bildpreset> Geschaeftlich =
    [
        new("bewerbungsfoto", "Bewerbungsfoto", "Aus einem Schnappschuss ein Bild für Lebenslauf oder Firmenseite.",
            "Mache aus diesem Foto ein professionelles Bewerbungsfoto. Ändern: Kleidung zu einem gut sitzenden dunklen Sakko, Hintergrund zu einem ruhigen hellgrauen Studiogrund, weiches Studiolicht von vorn links, Schärfe auf den Augen. " + Identitaet,
            Vorlagen: 1, Qualitaet: "hoch"),

        new("portraet-aufbereiten", "Porträt aufbereiten", "Hautton beruhigen und Belichtung ausgleichen, ohne Weichzeichner.",
            "Bereite dieses Porträt behutsam auf. Ändern: Hautton vereinheitlichen, kurzzeitige Unreinheiten und Rötungen entfernen, Belichtung ausgleichen, leicht nachschärfen. Bewahren: natürliche Hauttextur und Poren, Fältchen, Sommersprossen, Muttermale, Gesichtsform und Identität, dazu Kleidung, Hintergrund und Bildausschnitt unverändert. Grenzen: keine Weichzeichnung, kein Beautyfilter, nichts an den Proportionen ändern, nichts im Hintergrund austauschen.",
            Vorlagen: 1, Qualitaet: "hoch",
            Hinweis: "Das Bild wird dabei neu gezeichnet. Am Gesicht hält das gut, Nebensachen im Hintergrund können sich leicht verändern."),

        new("freistellen", "Freistellen", "Gegenstand ohne Hintergrund, als PNG mit Durchsichtigkeit.",
            "Stelle den Gegenstand frei. Ändern: Hintergrund vollständig entfernen, sodass nur der Gegenstand auf durchsichtigem Grund steht. Bewahren: Form, Farbe, Material und Beschriftung des Gegenstands unverändert, saubere Kanten auch an feinen Stellen. Grenzen: kein Ersatzhintergrund, kein Schlagschatten, kein Karomuster, keine Spiegelung.",
            Vorlagen: 1, Transparent: true, Qualitaet: "hoch",
            Hinweis: "Der Gegenstand wird dabei neu gezeichnet, nicht ausgeschnitten. Er sieht sehr ähnlich aus, ist aber nicht mehr derselbe. Für einen Webshop-Artikel, der genau stimmen muss, ist ein richtiges Freistellwerkzeug die bessere Wahl."),

        new("produktfoto", "Produktfoto aufwerten", "Denselben Gegenstand in eine hochwertige Aufnahme setzen.",
            "Setze diesen Gegenstand in eine hochwertige Produktaufnahme. Ändern: Untergrund zu hellem Naturstein, Hintergrund zu einem sanften Verlauf, weiches Licht von schräg oben mit dezentem Kantenlicht. Bewahren: Gegenstand, Blickwinkel und Proportionen exakt, jede Beschriftung unverändert. Grenzen: nichts hinzustellen.",
            Vorlagen: 1, Qualitaet: "hoch"),

        new("beschriftung", "Beschriftung im Bild ändern", "Text auf Schildern, Aufstellern oder Etiketten austauschen.",
            "Ändere ausschließlich den Text im Bild zu: \"HIER IHREN TEXT EINSETZEN\". Bewahren: Schriftart, Farbe, Größe, Position und Perspektive der Beschriftung, dazu das gesamte übrige Bild exakt wie es ist. Grenzen: keine weiteren Änderungen, keine zusätzlichen Zeichen.",
            Vorlagen: 1, Qualitaet: "hoch",
            Hinweis: "Ersetzen Sie den Beispieltext in Anführungszeichen durch Ihren eigenen."),

        new("stoerendes-weg", "Störendes entfernen", "Kabel, Mülleimer, fremde Personen aus einem Bild nehmen.",
            "Entferne aus diesem Bild: HIER EINTRAGEN, WAS WEG SOLL. Ändern: nur diesen Bereich, natürlich mit der Umgebung auffüllen. Bewahren: alles andere unverändert, dazu Licht, Schatten und Blickwinkel. Grenzen: nichts Neues hineinsetzen.",
            Vorlagen: 1, Qualitaet: "hoch",
            Hinweis: "Tragen Sie ein, was verschwinden soll."),

        new("raum-farben", "Raum umfärben", "Wandfarben und Einrichtung durchspielen, Raum bleibt derselbe.",
            "Ändere die Farbgebung dieses Raumes: HIER FARBWUNSCH EINTRAGEN, zum Beispiel tiefblaue Wände, ein weinrotes Samtsofa und warme Kupfertöne. Bewahren: Grundriss, Fensterlage, Blickwinkel, Deckenhöhe und Lichteinfall exakt. Grenzen: keine Wände versetzen, nichts anbauen.",
            Vorlagen: 1, Format: "quer"),

        new("raum-einrichten", "Raum einrichten", "Leeren oder unschönen Raum möbliert zeigen.",
            "Richte diesen Raum modern und wohnlich ein. Ändern: passende Möbel, Teppich, Beleuchtung und Dekoration ergänzen, sodass der Raum bewohnt wirkt. Bewahren: Grundriss, Wände, Fenster, Türen, Boden, Blickwinkel und Lichteinfall exakt. Grenzen: nichts am Baukörper verändern.",
            Vorlagen: 1, Format: "quer",
            Hinweis: "Für Exposés: Ein so bearbeitetes Bild sollte als virtuell möbliert gekennzeichnet werden."),

        new("tageszeiten", "Tageszeiten-Vergleich", "Dasselbe Motiv morgens, mittags, abends und nachts als Vierfeld.",
            "Erzeuge aus diesem Motiv ein Bild mit vier gleich großen Feldern, die dieselbe Ansicht am Morgen, am Mittag, am Abend und bei Nacht zeigen. Bewahren: Motiv, Blickwinkel und Bildausschnitt in allen vier Feldern identisch, nur Licht und Stimmung unterscheiden sich.",
            Vorlagen: 1),

        new Bildpreset("symbol", "Symbol freigestellt", "Einfarbiges Icon ohne Hintergrund für Folien und Anleitungen.",
            "Ein flaches Symbol von HIER EINTRAGEN, WAS ES ZEIGEN SOLL, einfarbig dunkelblau auf durchsichtigem Grund, klare Linien, gleichmäßige Strichstärke, mittig, großzügiger Rand. Grenzen: keine Schatten, keine Verläufe, kein Text, kein Rahmen.",
            Transparent: true,
            Hinweis: "Tragen Sie ein, was das Symbol zeigen soll."),

        new("folienhintergrund", "Hintergrund für Folien", "Ruhiger Verlauf, auf dem Text noch lesbar bleibt.",
            "Ein sehr ruhiger, dezenter Hintergrund für eine Präsentationsfolie: weicher Verlauf in gedeckten Blautönen mit einer leichten hellen Fläche in der oberen Hälfte, auf der dunkler Text gut lesbar bleibt. Grenzen: keine Motive, kein Text, keine starken Kontraste.",
            Format: "quer"),

        new Bildpreset("titelbild", "Titelbild für einen Beitrag", "Querformat mit ruhiger Fläche für die Überschrift.",
            "Ein Titelbild im Querformat zum Thema HIER THEMA EINTRAGEN. Fotorealistisch, ruhige Bildsprache, gedeckte Farben, mit einer bewusst ruhigen Fläche im linken Drittel, auf der später eine Überschrift stehen kann. Grenzen: kein Text im Bild, keine erkennbaren Gesichter, keine Logos.",
            Format: "quer",
            Hinweis: "Tragen Sie Ihr Thema ein.")
    ];

    /// <summary>Persönliche Bildaufträge</summary>
    public static readonly IReadOnlyList<Bildpreset> Persoenlich =
    [
        new("altfoto-retten", "Altes Foto retten", "Risse, Kratzer und Flecken entfernen, Ausbleichen ausgleichen.",
            "Restauriere dieses alte Foto. Ändern: Risse, Kratzer, Flecken und Knicke entfernen, Ausbleichen ausgleichen, Unschärfe und Korn reduzieren. Bewahren: Gesichter, Kleidung, Bildaufbau und den Charakter der Aufnahme. Grenzen: nichts hinzuerfinden, was nicht zu sehen ist, keine modernen Details.",
            Vorlagen: 1, Qualitaet: "hoch",
            Hinweis: "Bewahren Sie das Original auf. Das Ergebnis ist eine Neuzeichnung, kein reparierter Scan."),

        new("altfoto-farbe", "Altes Foto einfärben", "Aus Schwarzweiß wird ein Farbfoto, Schäden werden gleich mit behoben.",
            "Wandle dieses Schwarzweißfoto in ein Farbfoto um. Ändern: Das Ergebnis muss eindeutig farbig sein — Hauttöne, Kleidung, Pflanzen, Himmel, Holz und Mauerwerk bekommen natürliche Farben, wie sie zur Entstehungszeit gepasst hätten. Entferne dabei auch den Sepiastich, Kratzer, Risse und Flecken. Bewahren: Gesichter, Kleidung, alle Bilddetails und den Bildaufbau. Grenzen: keine grellen oder modernen Farben, nichts hinzuerfinden, was nicht zu sehen ist.",
            Vorlagen: 1, Qualitaet: "hoch",
            Hinweis: "Bewahren Sie das Original auf. Das Ergebnis ist eine Neuzeichnung."),

        new("kleidung", "Kleidung tauschen", "Anderes Outfit, Person bleibt dieselbe.",
            "Ändere ausschließlich die Kleidung zu: HIER GEWÜNSCHTE KLEIDUNG EINTRAGEN. Bewahren: Gesicht, Frisur, Körperhaltung, Hände, Licht und Hintergrund exakt. Grenzen: Figur nicht verändern, sonst nichts ändern.",
            Vorlagen: 1, Qualitaet: "hoch",
            Hinweis: "Tragen Sie ein, was die Person tragen soll."),

        new("hintergrund", "Anderer Hintergrund", "Person bleibt, Umgebung wird ausgetauscht.",
            "Ändere ausschließlich den Hintergrund zu: HIER GEWÜNSCHTE UMGEBUNG EINTRAGEN. Bewahren: die Person vollständig unverändert, dazu Blickwinkel und Bildausschnitt. Das Licht auf der Person soll zur neuen Umgebung passen. Grenzen: Person nicht neu zeichnen.",
            Vorlagen: 1, Qualitaet: "hoch",
            Hinweis: "Tragen Sie ein, wo die Person stehen soll."),

        new("ausdruck", "Gesichtsausdruck ändern", "Freundlicher, nachdenklicher, überrascht — Person bleibt erkennbar.",
            "Ändere ausschließlich den Gesichtsausdruck zu: HIER AUSDRUCK EINTRAGEN, zum Beispiel ein offenes Lächeln. Bewahren: Gesichtszüge, Identität, Frisur, Kleidung, Pose, Licht und Hintergrund exakt. Grenzen: keine anderen Änderungen.",
            Vorlagen: 1, Qualitaet: "hoch"),

        new("paar", "Zwei Personen zusammenbringen", "Aus zwei Einzelbildern ein gemeinsames Bild machen.",
            "Setze die Personen aus den beiden Bildern zu einer gemeinsamen Aufnahme zusammen: beide nebeneinander vor einem einheitlichen, ruhigen Hintergrund, gleiches Licht, gleiche Bildhöhe, natürlicher Abstand. Bewahren: Gesicht, Frisur, Kleidung und Identität beider Personen exakt wie in ihren Ausgangsbildern. Grenzen: niemanden hinzuerfinden, niemanden verändern.",
            Vorlagen: 2, Qualitaet: "hoch"),

        new("schwarzweiss", "Schwarzweiß, dramatisch", "Kontraststarkes Porträt in Schwarzweiß.",
            "Verwandle dieses Bild in ein kontraststarkes Schwarzweiß-Porträt mit kräftigen Schatten und klarer Lichtführung. Bewahren: Gesichtszüge, Identität und Bildausschnitt.",
            Vorlagen: 1, Qualitaet: "hoch"),

        new("kino", "Kino-Porträt", "Filmreife Beleuchtung mit Lichtreflexen.",
            "Verwandle dieses Bild in ein filmreifes Porträt mit dramatischer Beleuchtung, warmem Gegenlicht und dezenten Lichtreflexen, wie ein Standbild aus einem Kinofilm. Bewahren: Gesichtszüge und Identität der Person.",
            Vorlagen: 1, Qualitaet: "hoch"),

        new("polaroid", "Sofortbild", "Nostalgischer Look mit weißem Rand.",
            "Verwandle dieses Bild in ein nostalgisches Sofortbild mit charakteristischem weißem Rand, leicht verwaschenen Farben und feinem Korn. Bewahren: Motiv und Personen erkennbar.",
            Vorlagen: 1),

        new("zeichnung", "Als Bleistiftzeichnung", "Handgezeichnet wirkende Umsetzung.",
            "Verwandle dieses Bild in eine handgezeichnete Bleistiftzeichnung mit sichtbaren Strichen, weichen Schattierungen und weißem Papiergrund. Bewahren: Motiv, Bildaufbau und die Gesichtszüge erkennbar.",
            Vorlagen: 1),

        new("aquarell", "Als Aquarell", "Weiche Wasserfarben mit fließenden Rändern.",
            "Verwandle dieses Bild in ein Aquarell mit weichen, ineinanderfließenden Farben, sichtbarer Papierstruktur und locker gelassenen Rändern. Bewahren: Motiv und Bildaufbau erkennbar.",
            Vorlagen: 1),

        new("comic", "Comic-Porträt", "Klare Konturen, kräftige Farben.",
            "Verwandle diese Person in ein Comic-Porträt mit klaren schwarzen Konturen, kräftigen Flächenfarben und leicht überzeichneten Zügen. Bewahren: die Person bleibt eindeutig wiederzuerkennen.",
            Vorlagen: 1),

        new Bildpreset("sammelfigur", "Als Sammelfigur", "Vinylfigur mit großem Kopf in der Verpackung.",
            "Verwandle diese Person in eine Sammelfigur aus Vinyl mit übergroßem Kopf, winzigem Körper und großen glänzenden Augen, in einer Verpackung mit durchsichtigem Sichtfenster. Bewahren: Frisur, Kleidung und Farben der Person erkennbar. Grenzen: keine Markennamen, keine Logos und keine Schriftzüge auf der Verpackung, die Fläche oben bleibt leer.",
            Vorlagen: 1,
            Hinweis: "Ohne den ausdrücklichen Hinweis druckt die KI von sich aus fremde Markenlogos auf die Schachtel."),

        new("plueschtier", "Als Plüschtier", "Weiche Stoffversion der Person.",
            "Verwandle diese Person in eine weiche Plüschfigur aus Stoff mit sichtbaren Nähten, die genauso aussieht wie sie: gleiche Frisur, gleiche Kleidung, gleiche Farben, aber als gestopftes Kuscheltier.",
            Vorlagen: 1),

        new("haekelpuppe", "Als Häkelpuppe", "Amigurumi mit sichtbarer Masche und Knopfaugen.",
            "Verwandle das ganze Bild in eine gehäkelte Amigurumi-Puppe mit deutlich sichtbarer Garnstruktur, erkennbaren Maschen, handgemachtem Wollcharakter und Knopfaugen. Bewahren: Frisur, Kleidung und Farben erkennbar.",
            Vorlagen: 1),

        new("pixel", "Als 16-Bit-Spielfigur", "Retro-Pixelfigur wie aus einem alten Videospiel.",
            "Verwandle diese Person in eine 16-Bit-Pixelfigur im Stil alter Videospiele: stark begrenzte Farbpalette, klar gesetzte Pixel, ganze Figur, einfarbiger Hintergrund.",
            Vorlagen: 1),

        new("sticker", "Sticker-Satz", "Neun kleine Gesichtsausdrücke als Raster.",
            "Erzeuge ein Raster aus neun kleinen Aufklebern derselben Figur mit unterschiedlichen Gesichtsausdrücken im niedlichen Zeichenstil: fröhlich, überrascht, müde, verliebt, nachdenklich, lachend, genervt, stolz, winkend. Bewahren: Frisur und Kleidung in allen neun gleich.",
            Vorlagen: 1)
    ];

    /// <summary>
    /// Shared rules for keeping a person's identity, appended only to the Bewerbungsfoto prompt
    /// above. Because this is a const, its value is fixed at compile time, so the Geschaeftlich
    /// initializer can use it even though it is declared further down. Static field initializers
    /// run in text order, so a static readonly field here would still be null while Geschaeftlich
    /// is built, and the prompt would end without these rules. Turning it into a non-constant field
    /// would therefore also mean moving it above the lists.
    /// </summary>
    private const string Identitaet = "Bewahren: Gesicht, Gesichtszüge, Hautton, Frisur und Identität der Person exakt wie im Original, dazu die natürliche Hauttextur mit Poren. Grenzen: nicht verjüngen, nicht schlanker machen, keine Haut glattbügeln, keine Zähne aufhellen.";

    /// <summary>Sucht einen Bildauftrag aus beiden Kategorien anhand seiner Id</summary>
    public static Bildpreset? Finden(string id) => Geschaeftlich.Concat(Persoenlich).FirstOrDefault(p => p.Id == id);
}

/// <summary>Bildstil-Zusätze für das Bild-Werkzeug</summary>
/// <param name="Name">Anzeigename des Stils</param>
/// <param name="Zusatz">Satz, der an die Beschreibung angehängt wird</param>
/// <param name="Groesse">Ausgabegröße, <c>quadrat</c> oder <c>quer</c></param>
/// <param name="Transparent">Hintergrund transparent ausgeben</param>
public sealed record Bildstil(string Name, string Zusatz, string Groesse, bool Transparent)
{
    /// <summary>Alle verfügbaren Bildstile</summary>
    public static readonly Bildstil[] Alle =
    [
        new("Frei", "", "quadrat", false),
        new("Symbol / Icon", "Als flaches, schlichtes Symbol: klare geometrische Formen, kräftige Umrisse, wenige Farben, keine Schatten, keine Verläufe, kein Text. Freigestellt vor durchsichtigem Hintergrund, mittig, mit etwas Rand.", "quadrat", true),
        new("Piktogramm", "Als einfarbiges Piktogramm mit einer einzigen Farbe auf durchsichtigem Hintergrund. Sehr reduziert, gut erkennbar auch in kleiner Darstellung, gleichmäßige Strichstärke, kein Text.", "quadrat", true),
        new("Foto", "Als realistische Fotografie: natürliches Licht, glaubwürdige Tiefenschärfe, keine überzeichneten Farben.", "quer", false),
        new("Illustration", "Als hochwertige Illustration: gezeichnete Anmutung, harmonische Farbpalette, klare Bildaussage.", "quer", false),
        new("Schaubild", "Als klares Schaubild: eindeutige Formen und Beschriftungen, viel Weißraum, sachliche Farbgebung, keine dekorativen Elemente.", "quer", false)
    ];

    /// <summary>Hängt den Zusatz mit einer Leerzeile an die Beschreibung an; bei leerem Zusatz bleibt die Beschreibung unverändert</summary>
    public string Anwenden(string beschreibung) => Zusatz.Length == 0 ? beschreibung : beschreibung.Trim() + "\n\n" + Zusatz;
}

/// <summary>Ein Arbeitsschritt mit Beschriftung und Laufzeit für die Fortschrittsanzeige</summary>
public sealed class Arbeitsschritt
{
    /// <summary>Zeitpunkt, zu dem der Schritt begonnen hat</summary>
    public System.DateTimeOffset Start { get; } = System.DateTimeOffset.Now;

    /// <summary>Anzeigetext des Schritts</summary>
    public string Beschriftung { get; set; } = "";

    /// <summary>Zeitpunkt, zu dem der Schritt beendet wurde, oder <see langword="null"/>, solange er läuft</summary>
    public System.DateTimeOffset? Ende { get; set; }

    /// <summary>Bisherige oder gesamte Laufzeit des Schritts</summary>
    public System.TimeSpan Dauer => (Ende ?? System.DateTimeOffset.Now) - Start;
}
