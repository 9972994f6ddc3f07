/*
 * Drives the Chat page through bUnit as a user would: typing, clicking, uploading files and
 * changing selects, then checking both the rendered markup and what reached the fake server, the
 * service, the history store, the file drop and the JS interop calls. Each test builds an
 * Umgebung, optionally overrides server routes before rendering, and starts the page through
 * Starten, which waits until loading has finished. Route factories often close over a local flag,
 * so later requests see changed server state, as in the lock and intake tests. Helpers find
 * buttons by visible text and send a question through the input row.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using TalvoBex.Ui.Seiten;

namespace TalvoBex.Tests;

/// <summary>Die Aufgaben der Oberfläche, durch die Chat-Seite und ihre Dialoge geklickt.</summary>
public class OberflaecheTests
{
    /// <summary>
    /// Rendering starts loading in the background; waiting until the service holds three models
    /// ensures the start requests are done before any assertion or click.
    /// </summary>
    private static IRenderedComponent<Chat> Starten(BunitContext ctx, Umgebung u)
    {
        var cut = ctx.Render<Chat>();
        cut.WaitForAssertion(() => Assert.Equal(3, u.Dienst.Modelle.Count));
        return cut;
    }

    /// <summary>
    /// Matches the trimmed text exactly and takes the first match; First throws if no button has
    /// that text, which fails the test at the lookup.
    /// </summary>
    private static IElement Knopf(IRenderedComponent<Chat> cut, string text) => cut.FindAll("button").First(b => b.TextContent.Trim() == text);

    /// <summary>
    /// Types into the input row and clicks send, the same path a user takes for a text question or
    /// an image description.
    /// </summary>
    private static async Task Fragen(IRenderedComponent<Chat> cut, string frage)
    {
        cut.Find(".zeile textarea").Input(frage);
        await cut.Find("button.senden").ClickAsync(new());
    }

    [Fact]
    public void Start_prueft_Freigabe_Aufnahme_und_Modelle()
    {
        var u = new Umgebung();
        u.Server.Wege["GET api/steckbrief"] = _ => Gegenstelle.Json("""{"fertig":false,"pflicht":true}""");
        using var ctx = u.Oberflaeche();

        var cut = Starten(ctx, u);

        // The start must ask in this order: release first, then the intake status, then the
        // configuration.
        Assert.Equal(["GET api/freigabe", "GET api/steckbrief", "GET api/config"], u.Server.Anfragen.Take(3).Select(a => a.Weg));
        // The header model select must list the three models in server order, with their keys as
        // option values.
        Assert.Equal(["claude", "openai", "lokal"], cut.FindAll("header select option").Select(o => o.GetAttribute("value")));
        // With pflicht true the intake dialog shows the mandatory hint and its footer offers no
        // button of class leise.
        cut.WaitForAssertion(() => Assert.NotNull(cut.Find(".aufnahme .pflichthinweis")));
        Assert.Empty(cut.FindAll(".aufnahme footer button.leise"));
    }

    /// <summary>Gesperrt, bis ein Code bestätigt ist; Abmelden sperrt wieder.</summary>
    private static Umgebung Gesperrt()
    {
        // The flag frei is shared by the route factories below: confirming the code opens access
        // and logging out closes it, so later release checks answer differently.
        var u = new Umgebung();
        var frei = false;
        u.Server.Wege["GET api/freigabe"] = _ => Gegenstelle.Json(frei ? """{"erlaubt":true}""" : """{"erlaubt":false}""");
        u.Server.Wege["POST api/steckbrief/code"] = _ => Gegenstelle.Json("{}");
        u.Server.Wege["POST api/steckbrief/bestaetigen"] = _ => { frei = true; return Gegenstelle.Json("""{"zugang":"z-1"}"""); };
        u.Server.Wege["POST api/abmelden"] = _ => { frei = false; return Gegenstelle.Json("{}"); };
        return u;
    }

    [Fact]
    public async Task Sperrseite_fordert_den_Code_an_und_schaltet_frei()
    {
        var u = Gesperrt();
        using var ctx = u.Oberflaeche();
        var cut = Starten(ctx, u);

        // The address is typed with surrounding spaces; the request body checked next must carry
        // it trimmed.
        cut.Find(".gesperrt input.freifeld").Input(" anna@firma.de ");
        await cut.Find(".gesperrt button").ClickAsync(new());
        Assert.Equal("anna@firma.de", u.Server.Leib("POST api/steckbrief/code").GetProperty("email").GetString());
        cut.Find("input.codefeld").Input("123 456");
        await Knopf(cut, "Freischalten").ClickAsync(new());

        // The code is sent as typed, including the inner space.
        Assert.Equal("123 456", u.Server.Leib("POST api/steckbrief/bestaetigen").GetProperty("code").GetString());
        // After confirming, the lock page is gone and the normal frame is rendered.
        Assert.Empty(cut.FindAll(".gesperrt"));
        Assert.NotNull(cut.Find(".rahmen"));
    }

    [Fact]
    public async Task Nach_Anmeldung_und_Abmeldung_beginnt_die_Sperrseite_bei_der_Adresse()
    {
        var u = Gesperrt();
        using var ctx = u.Oberflaeche();
        var cut = Starten(ctx, u);
        cut.Find(".gesperrt input.freifeld").Input("anna@firma.de");
        await cut.Find(".gesperrt button").ClickAsync(new());
        cut.Find("input.codefeld").Input("123456");
        await Knopf(cut, "Freischalten").ClickAsync(new());

        // Logs out through the help menu and its confirmation step after a full sign-in.
        cut.Find("button.frage").Click();
        Knopf(cut, "Abmelden …").Click();
        await Knopf(cut, "Ja, abmelden").ClickAsync(new());

        // After logout the lock page starts again at the address field, not at the code field left
        // over from the earlier sign-in.
        Assert.NotNull(cut.Find(".gesperrt input.freifeld"));
        Assert.Empty(cut.FindAll("input.codefeld"));
    }

    [Fact]
    public async Task Liste_Haken_Modell_und_neue_Unterhaltungen()
    {
        var u = new Umgebung();
        using var ctx = u.Oberflaeche();
        var cut = Starten(ctx, u);

        // A new conversation appears in the list and is the only active entry.
        await cut.Find("button.neu").ClickAsync(new());
        Assert.Single(cut.FindAll(".eintrag.aktiv"));
        await cut.Find("button.klapp").ClickAsync(new());
        Assert.Contains("zu", cut.Find("aside.liste").ClassList);
        // Collapsing the list is remembered through JS interop under talvobex.liste with the value
        // "0".
        Assert.Equal(["talvobex.liste", "0"], ctx.JSInterop.VerifyInvoke("talvobex.merken").Arguments);

        cut.Find("label.kopfhaken input").Change(true);
        Assert.True(u.Dienst.Anonymisieren);
        // Choosing the local model must clear the anonymisation checkbox in the same step.
        cut.Find("header select").Change("lokal");
        Assert.Equal(("lokal", false), (u.Dienst.Modell, u.Dienst.Anonymisieren));

        // An image conversation adds a second list entry, switches the model to openai and
        // relabels the send button to "Erzeugen".
        await cut.Find("button.neu.bild").ClickAsync(new());
        Assert.Equal(2, cut.FindAll(".eintrag").Count);
        Assert.Equal(("openai", "Erzeugen"), (u.Dienst.Modell, cut.Find("button.senden").TextContent));
    }

    [Fact]
    public async Task Neue_Unterhaltung_nach_einem_Bild_fragt_wieder_im_Text()
    {
        var u = new Umgebung();
        u.Server.Wege["POST api/bild"] = _ => Gegenstelle.Json("""{"bild":"iVBORw0KGgo="}""");
        using var ctx = u.Oberflaeche();
        var cut = Starten(ctx, u);
        await cut.Find("button.neu.bild").ClickAsync(new());
        await Fragen(cut, "Ein Leuchtturm");

        // A new text conversation after an image one must relabel the button back to "Senden" and
        // send the next question to the chat route.
        await cut.Find("button.neu").ClickAsync(new());
        Assert.Equal("Senden", cut.Find("button.senden").TextContent);
        await Fragen(cut, "Wie beantrage ich Urlaub?");

        Assert.Equal("Wie beantrage ich Urlaub?", u.Server.Leib("POST api/chat").GetProperty("nachrichten")[0].GetProperty("text").GetString());
        // Only the first question went to the image route; the second must not.
        Assert.Single(u.Server.Anfragen, a => a.Weg == "POST api/bild");
    }

    [Fact]
    public void Angehaengte_Datei_bringt_Ideen_und_laesst_sich_entfernen()
    {
        var u = new Umgebung();
        u.Server.Wege["POST api/anhang"] = _ => Gegenstelle.Json("""{"dateiname":"notiz.txt","text":"Einkaufsliste"}""");
        u.Server.Wege["POST api/assistent/dateiideen"] = _ => Gegenstelle.Json("""{"ergebnis":{"erkannt":"Eine Liste","vorschlaege":[{"titel":"Sortieren","prompt":"Sortiere die Liste"}]}}""");
        using var ctx = u.Oberflaeche();
        var cut = Starten(ctx, u);

        // Uploading posts the file to the attachment route, and the page then asks the idea route;
        // the recognised text appears once that answer is rendered.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("Einkaufsliste", "notiz.txt"));
        cut.WaitForAssertion(() => Assert.Equal("Eine Liste", cut.Find(".assistent .erkannt p").TextContent));
        // The remove button in the open attachment list must empty the service's attachments.
        cut.Find(".anhangliste.offen button").Click();
        Assert.Empty(u.Dienst.Anhaenge);

        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("Einkaufsliste", "notiz.txt"));
        // The idea button only appears after the upload finishes, so the click sits inside
        // WaitForAssertion and is retried until the button exists.
        cut.WaitForAssertion(() => cut.Find("button.idee").Click());
        // The chat message wraps the attachment in a datei block with its name, then a blank line,
        // then the idea's prompt.
        cut.WaitForAssertion(() => Assert.Equal("<datei name=\"notiz.txt\">\nEinkaufsliste\n</datei>\n\nSortiere die Liste",
            u.Server.Leib("POST api/chat").GetProperty("nachrichten")[0].GetProperty("text").GetString()));
    }

    [Fact]
    public async Task Assistent_fragt_nach_und_schickt_das_Zusammengesetzte()
    {
        var u = new Umgebung();
        // The second question has no options; the single rueckfrage asserted below shows it is not
        // rendered.
        u.Server.Wege["POST api/assistent/fragen"] = _ => Gegenstelle.Json("""{"ergebnis":{"verstanden":"Ein Aushang","fragen":[{"frage":"Ton?","optionen":["freundlich","streng"]},{"frage":"leer","optionen":[]}]}}""");
        using var ctx = u.Oberflaeche();
        var cut = Starten(ctx, u);

        cut.FindAll("button.schalter").Single(b => b.TextContent == "Assistent").Click();
        cut.Find("#wunsch").Input("Aushang zur Urlaubsregel");
        await Knopf(cut, "Weiter").ClickAsync(new());
        Assert.Single(cut.FindAll(".rueckfrage"));
        Knopf(cut, "freundlich").Click();
        await Knopf(cut, "Abschicken").ClickAsync(new());

        Assert.Equal("Aushang zur Urlaubsregel", u.Server.Leib("POST api/assistent/fragen").GetProperty("wunsch").GetString());
        // The chosen option is appended to the wish after a blank line, under "Dabei ist mir
        // wichtig:" as a dash item.
        Assert.Equal("Aushang zur Urlaubsregel\n\nDabei ist mir wichtig:\n- freundlich",
            u.Server.Leib("POST api/chat").GetProperty("nachrichten")[0].GetProperty("text").GetString());
    }

    [Fact]
    public async Task Diktat_landet_im_Eingabefeld()
    {
        var u = new Umgebung();
        u.Server.Wege["POST api/sprache"] = _ => Gegenstelle.Json("""{"text":"Hallo Welt"}""");
        using var ctx = u.Oberflaeche();
        // The first start answer reports a refused microphone, which the page must turn into the
        // "Mikrofon ist gesperrt" message.
        var start = ctx.JSInterop.Setup<string>("talvobex.diktatStart");
        start.SetResult("verweigert: NotAllowedError");
        ctx.JSInterop.Setup<string>("talvobex.diktatEnde").SetResult("AAEC");
        var cut = Starten(ctx, u);

        await cut.Find("button.mikro").ClickAsync(new());
        Assert.Contains("Mikrofon ist gesperrt", cut.Find(".fehler").TextContent);

        // A new setup for the same identifier makes the next start call report a running
        // recording.
        ctx.JSInterop.Setup<string>("talvobex.diktatStart").SetResult("laeuft");
        await cut.Find("button.mikro").ClickAsync(new());
        // While recording, the level canvas is shown; the next click ends recording.
        Assert.NotNull(cut.Find("canvas#pegel"));
        await cut.Find("button.mikro").ClickAsync(new());

        // The bytes from diktatEnde go to the speech route and the returned text fills the input
        // field.
        Assert.Equal("Hallo Welt", cut.Find(".zeile textarea").GetAttribute("value"));
        // The recording is sent as multipart form data, in a part named datei with the file name
        // aufnahme.webm.
        Assert.Contains("name=datei; filename=aufnahme.webm", u.Server.Anfragen.Single(a => a.Weg == "POST api/sprache").Leib);
    }

    [Fact]
    public async Task Antwort_kopieren_als_Dateien_ablegen_und_loben()
    {
        var u = new Umgebung();
        // The streamed answer begins with a Markdown heading and holds a table, so exports take
        // their file name from the heading and the copy contains a table.
        u.Server.Wege["POST api/chat"] = _ => Gegenstelle.Sse("""{"t":"# Kosten\n\n| Posten | Betrag |\n|---|---|\n| Miete | 1.200,50 € |"}""");
        using var ctx = u.Oberflaeche();
        ctx.JSInterop.Setup<bool>("talvobex.kopieren", _ => true).SetResult(true);
        var cut = Starten(ctx, u);
        await Fragen(cut, "Kosten?");

        await Knopf(cut, "Als PDF").ClickAsync(new());
        await Knopf(cut, "Als Word").ClickAsync(new());
        await Knopf(cut, "Als Excel").ClickAsync(new());
        // Each export button drops one file into the drop store, named after the heading plus its
        // extension.
        Assert.Equal(["Kosten.pdf", "Kosten.docx", "Kosten.xlsx"], u.Ablage.Dateien.Select(d => d.Name));
        // A PDF file begins with the bytes "%PDF", so the first four bytes show that real PDF
        // content was written.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(u.Ablage.Dateien[0].Daten, 0, 4));

        // The click is not awaited; WaitForAssertion polls until the label changes to "Kopiert ✓".
        _ = cut.Find("button.kopieren").ClickAsync(new());
        cut.WaitForAssertion(() => Assert.Equal("Kopiert ✓", cut.Find("button.kopieren").TextContent));
        var kopiert = ctx.JSInterop.VerifyInvoke("talvobex.kopieren");
        // The first argument passed to the copy call must contain an HTML table, so Markdown is
        // rendered before copying.
        Assert.Contains("<table>", (string)kopiert.Arguments[0]!);

        await cut.FindAll(".daumen button")[0].ClickAsync(new());
        // Thumbs up stores a rating of 1 on the answer, index 1 after the question, in the saved
        // history, and marks the button with class an.
        Assert.Equal(1, u.Speicher.Laden().Single().Beitraege[1].Bewertung);
        Assert.Contains("an", cut.FindAll(".daumen button")[0].ClassList);
    }

    [Fact]
    public async Task Daumen_runter_bringt_eine_bessere_Frage_ins_Eingabefeld()
    {
        var u = new Umgebung();
        u.Server.Wege["POST api/prompthilfe"] = _ => Gegenstelle.Json("""{"vorschlag":"Kosten 2025 als Tabelle?","begruendung":"Genauer.","kosten":{"euro":0.01}}""");
        using var ctx = u.Oberflaeche();
        var cut = Starten(ctx, u);
        await Fragen(cut, "Kosten?");

        // The second thumb button is thumbs down, which opens the critique field used next.
        await cut.FindAll(".daumen button")[1].ClickAsync(new());
        cut.Find("#kritik").Input("zu ungenau");
        await Knopf(cut, "Bessere Frage vorschlagen").ClickAsync(new());
        Assert.Equal("Kosten 2025 als Tabelle?", cut.Find(".beratung .vorschlag").TextContent);
        await Knopf(cut, "In das Eingabefeld übernehmen").ClickAsync(new());

        var hilfe = u.Server.Leib("POST api/prompthilfe");
        // The hint request carries the original question and the critique text.
        Assert.Equal(("Kosten?", "zu ungenau"), (hilfe.GetProperty("frage").GetString(), hilfe.GetProperty("kritik").GetString()));
        Assert.Equal("Kosten 2025 als Tabelle?", cut.Find(".zeile textarea").GetAttribute("value"));
        // After the hint, the answer's recorded cost must be 0.03; the hint reports 0.01 of it.
        Assert.Equal(0.03m, u.Dienst.Aktuell!.Beitraege[1].Euro);
    }

    [Fact]
    public async Task Bild_erzeugen_vergroessern_und_speichern()
    {
        var u = new Umgebung();
        u.Server.Wege["POST api/bild"] = _ => Gegenstelle.Json("""{"bild":"iVBORw0KGgo="}""");
        using var ctx = u.Oberflaeche();
        var cut = Starten(ctx, u);

        // Switches to image mode by the toggle and picks the Foto style before describing the
        // image.
        await cut.FindAll("button.schalter").Single(b => b.TextContent == "Bild erzeugen").ClickAsync(new());
        cut.FindAll("select.schalter")[0].Change("Foto");
        await Fragen(cut, "Ein Leuchtturm");
        // The chosen style is appended to the description after a blank line.
        Assert.StartsWith("Ein Leuchtturm\n\nAls realistische Fotografie", u.Server.Leib("POST api/bild").GetProperty("beschreibung").GetString());

        // Clicking the image toggles the enlarged view, marked by class gross.
        cut.Find("img.erzeugt").Click();
        Assert.Contains("gross", cut.Find("img.erzeugt").ClassList);
        await Knopf(cut, "Bild speichern").ClickAsync(new());
        // Saving writes the Base64-decoded bytes as a PNG whose name starts with the brand name
        // and "Bild".
        Assert.Equal(Convert.FromBase64String("iVBORw0KGgo="), u.Ablage.Dateien.Single().Daten);
        Assert.Matches(@"^Testmarke Bild .*\.png$", u.Ablage.Dateien.Single().Name);
    }

    [Fact]
    public async Task Hinweis_auf_neuere_Fassung_laesst_sich_wegklicken()
    {
        var u = new Umgebung();
        // The release check reports an outdated client and the wanted version.
        u.Server.Wege["GET api/freigabe"] = _ => Gegenstelle.Json("""{"erlaubt":true,"veraltet":true,"sollFassung":"2.0.0"}""");
        using var ctx = u.Oberflaeche();
        var cut = Starten(ctx, u);

        // The warning names the wanted version next to the running 1.0.0.
        Assert.Contains("(2.0.0, Sie haben 1.0.0)", cut.Find(".warnung.neuefassung").TextContent);
        await cut.Find(".warnung.neuefassung button").ClickAsync(new());
        Assert.Empty(cut.FindAll(".warnung.neuefassung"));
    }

    [Fact]
    public async Task Aufnahme_fragt_nimmt_Weiss_ich_nicht_und_sichert()
    {
        var u = new Umgebung();
        var fertig = false;
        // The intake status turns complete once the save route has set fertig, and the dialog then
        // closes.
        u.Server.Wege["GET api/steckbrief"] = _ => Gegenstelle.Json(fertig ? """{"fertig":true,"pflicht":false}""" : """{"fertig":false,"pflicht":false}""");
        // The question route answers with the finished profile only when the body contains "ich
        // nicht", so the don't-know button must send that phrase as the answer.
        u.Server.Wege["POST api/steckbrief/frage"] = leib => Gegenstelle.Json(leib.Contains("ich nicht")
            ? """{"ergebnis":{"fertig":true,"text":"Einkauf.","anleitung":"Kurz."}}"""
            : """{"ergebnis":{"frage":"Was tun Sie?","beispiel":"Zum Beispiel: Einkauf"}}""");
        u.Server.Wege["POST api/steckbrief/speichern"] = _ => { fertig = true; return Gegenstelle.Json("{}"); };
        using var ctx = u.Oberflaeche();
        var cut = Starten(ctx, u);

        // Choosing the second card marks it with class gewaehlt; choosing the first then switches
        // the selection back.
        cut.FindAll(".wegkarte")[1].Click();
        Assert.Contains("gewaehlt", cut.FindAll(".wegkarte")[1].ClassList);
        cut.FindAll(".wegkarte")[0].Click();
        await Knopf(cut, "Weiter").ClickAsync(new());
        Assert.Equal("Was tun Sie?", cut.Find(".aufnahme label[for=antwort]").TextContent);
        await Knopf(cut, "Weiß ich nicht").ClickAsync(new());
        // The first card leads to the depth value "kurz" in the question request.
        Assert.Equal("kurz", u.Server.Leib("POST api/steckbrief/frage").GetProperty("tiefe").GetString());
        await Knopf(cut, "Passt so").ClickAsync(new());

        // Accepting sends the finished text and guide to the save route unchanged.
        var gesichert = u.Server.Leib("POST api/steckbrief/speichern");
        Assert.Equal(("Einkauf.", "Kurz."), (gesichert.GetProperty("text").GetString(), gesichert.GetProperty("anleitung").GetString()));
        Assert.Empty(cut.FindAll(".aufnahmeschatten"));
    }

    [Fact]
    public async Task Aufnahme_spaeter()
    {
        var u = new Umgebung();
        u.Server.Wege["GET api/steckbrief"] = _ => Gegenstelle.Json("""{"fertig":false,"pflicht":false}""");
        var erreichbar = false;
        // The skip route throws until the flag is set, so the first click must show the failure
        // with its message.
        u.Server.Wege["POST api/steckbrief/ueberspringen"] = _ => erreichbar ? Gegenstelle.Json("""{"uebersprungen":1}""") : throw new HttpRequestException("Keine Verbindung");
        using var ctx = u.Oberflaeche();
        var cut = Starten(ctx, u);

        await Knopf(cut, "Später").ClickAsync(new());
        // The error text is the fixed prefix followed by the exception message.
        Assert.Equal("Das Verschieben hat nicht geklappt: Keine Verbindung", cut.Find(".aufnahme .fehler").TextContent);
        erreichbar = true;
        await Knopf(cut, "Später").ClickAsync(new());
        Assert.Empty(cut.FindAll(".aufnahmeschatten"));
        Assert.Contains(u.Server.Anfragen, a => a.Weg == "POST api/steckbrief/ueberspringen");
    }

    private static IRenderedComponent<Chat> EinstellungenOeffnen(BunitContext ctx, Umgebung u, string email = "\"anna@firma.de\"")
    {
        // The email argument is inserted as raw JSON, so a caller can pass a quoted address or
        // null; with $$ only double braces interpolate.
        u.Server.Wege["GET api/steckbrief"] = _ => Gegenstelle.Json($$"""{"fertig":true,"pflicht":false,"text":"Einkauf","email":{{email}},"anleitung":""}""");
        u.Server.Wege["GET api/steckbrief/gelernt"] = _ => Gegenstelle.Json("""[{"id":7,"aussage":"Ich arbeite im Einkauf.","gesehen":3,"gesichert":true}]""");
        u.Server.Wege["GET api/steckbrief/aufwand"] = _ => Gegenstelle.Json("""{"zeichen":{"steckbrief":8,"gelernt":23,"anleitung":0,"gesamt":31},"token":7,"kosten":[{"name":"Claude","kostenlos":false,"cent":0.002},{"name":"MIT.KI","kostenlos":true,"cent":0}]}""");
        var cut = Starten(ctx, u);
        cut.Find("button.frage").Click();
        // The effort line combines the total character count 31 and the token count 7 from the
        // effort route.
        cut.WaitForAssertion(() => Assert.Contains("31 Zeichen, rund 7 Wortteile", cut.Find(".hilfe").TextContent));
        return cut;
    }

    [Fact]
    public async Task Einstellungen_zeigen_Gedaechtnis_uebernehmen_vergessen_aufraeumen()
    {
        var u = new Umgebung();
        u.Server.Wege["POST api/steckbrief/speichern"] = _ => Gegenstelle.Json("{}");
        u.Server.Wege["DELETE api/steckbrief/gelernt/7"] = _ => Gegenstelle.Json("{}");
        using var ctx = u.Oberflaeche();
        var cut = EinstellungenOeffnen(ctx, u);
        await Fragen(cut, "Etwas");
        // The learned statement and the free model's cost row are shown in the settings.
        Assert.Contains("Ich arbeite im Einkauf.", cut.Find(".gelernt").TextContent);
        Assert.Contains("kostenlos", cut.Find("table.ueber").TextContent);

        // The first profile field holds the text; accepting posts its new value and shows
        // "Übernommen.".
        cut.FindAll("textarea.steckbrieffeld")[0].Input("Einkauf und Lager");
        await Knopf(cut, "Übernehmen").ClickAsync(new());
        Assert.Equal("Einkauf und Lager", u.Server.Leib("POST api/steckbrief/speichern").GetProperty("text").GetString());
        Assert.Equal("Übernommen.", cut.Find(".gemeldet").TextContent);

        await cut.Find(".gelernt button").ClickAsync(new());
        Assert.Contains(u.Server.Anfragen, a => a.Weg == "DELETE api/steckbrief/gelernt/7");
        // Forgetting item 7 sends the DELETE and reloads the learned list, so that list is fetched
        // twice in all.
        Assert.Equal(2, u.Server.Anfragen.Count(a => a.Weg == "GET api/steckbrief/gelernt"));

        // Deleting all conversations needs a confirmation click and then empties the saved
        // history.
        Knopf(cut, "Alle Unterhaltungen löschen").Click();
        Knopf(cut, "Ja, alle löschen").Click();
        Assert.Empty(u.Speicher.Laden());
    }

    [Fact]
    public async Task Einstellungen_Voreinstellungen_und_Schrift()
    {
        var u = new Umgebung();
        using var ctx = u.Oberflaeche();
        var cut = EinstellungenOeffnen(ctx, u);

        // Each default is applied to the service at once and remembered through JS interop under
        // its own key.
        await cut.Find("#standardmodell").ChangeAsync(new() { Value = "openai" });
        await cut.Find("#standardanon").ChangeAsync(new() { Value = "an" });
        await cut.Find("#schrift").ChangeAsync(new() { Value = "18" });

        Assert.Equal(("openai", true), (u.Dienst.Modell, u.Dienst.Anonymisieren));
        Assert.Contains(ctx.JSInterop.Invocations["talvobex.merken"], i => i.Arguments.SequenceEqual(["talvobex.modell", "openai"]));
        Assert.Contains(ctx.JSInterop.Invocations["talvobex.merken"], i => i.Arguments.SequenceEqual(["talvobex.anon", "an"]));
        // The font size is passed to talvobex.schrift as the selected string.
        Assert.Equal("18", ctx.JSInterop.VerifyInvoke("talvobex.schrift").Arguments[0]);
    }

    [Fact]
    public async Task Einstellungen_bestaetigen_die_Adresse_und_melden_ab()
    {
        var u = new Umgebung();
        u.Server.Wege["POST api/steckbrief/code"] = _ => Gegenstelle.Json("{}");
        u.Server.Wege["POST api/steckbrief/bestaetigen"] = _ => Gegenstelle.Json("""{"uebernommen":false}""");
        u.Server.Wege["POST api/abmelden"] = _ => Gegenstelle.Json("{}");
        using var ctx = u.Oberflaeche();
        // With email null the settings offer an address field for confirmation.
        var cut = EinstellungenOeffnen(ctx, u, "null");

        cut.Find(".hilfe input[type=email]").Input("bert@firma.de");
        await Knopf(cut, "Code anfordern").ClickAsync(new());
        cut.Find("#pcode").Input("654321");
        await Knopf(cut, "Bestätigen").ClickAsync(new());
        // After confirming, the settings show the confirmed address.
        Assert.Contains("Bestätigt als bert@firma.de", cut.Find(".hilfe").TextContent);
        Assert.Equal("654321", u.Server.Leib("POST api/steckbrief/bestaetigen").GetProperty("code").GetString());

        Knopf(cut, "Abmelden …").Click();
        await Knopf(cut, "Ja, abmelden").ClickAsync(new());
        // Logging out from the settings leads back to the lock page.
        Assert.NotNull(cut.Find(".gesperrt"));
    }

    [Fact]
    public async Task Einstellungen_Fragen_neu_stellen_oeffnet_die_Aufnahme()
    {
        var u = new Umgebung();
        u.Server.Wege["DELETE api/steckbrief"] = _ => Gegenstelle.Json("{}");
        using var ctx = u.Oberflaeche();
        var cut = EinstellungenOeffnen(ctx, u);

        // Asking the questions again deletes the profile, closes the settings and opens the intake
        // dialog.
        await Knopf(cut, "Fragen neu stellen").ClickAsync(new());

        Assert.Empty(cut.FindAll(".hilfeschatten"));
        Assert.NotNull(cut.Find(".aufnahmeschatten"));
    }

    [Fact]
    public void Anleitung_oeffnet_und_schliesst()
    {
        var u = new Umgebung();
        using var ctx = u.Oberflaeche();
        var cut = Starten(ctx, u);

        // The second help-style button opens the guide, titled with the brand name.
        cut.FindAll("button.frage")[1].Click();
        Assert.Contains("Testmarke — Anleitung", cut.Find(".hilfe h2").TextContent);
        cut.Find(".hilfe button.zu").Click();
        Assert.Empty(cut.FindAll(".hilfeschatten"));
    }
}
