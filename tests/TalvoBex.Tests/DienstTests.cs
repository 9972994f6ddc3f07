/*
 * Drives ChatDienst end to end against the fake Gegenstelle server from Umgebung, and once against
 * a real loopback server. The tests cover release checks with their grace period, streamed and
 * saved answers, cancellation, attachments, images, search, rating and deletion, deferring the
 * intake, login and logout. They also cover export file names and colour contrast. Each test
 * builds a fresh Umgebung, so files and recorded requests are never shared between tests.
 */
using System.Net;
using TalvoBex.Core;
using TalvoBex.Ui.Dienste;

namespace TalvoBex.Tests;

public class DienstTests
{
    [Fact]
    public async Task Freigabepruefung_folgt_der_Schonfrist()
    {
        var u = new Umgebung();
        var d = u.Dienst;
        var rechner = Environment.MachineName;

        // The default route allows use, so the first check releases the app and records a grace
        // period for this machine.
        await d.FreigabePruefenAsync();
        Assert.True(d.Freigegeben);
        Assert.True(d.Einverstanden);
        // A second Freigabestand on the same file proves that the grace period was written to
        // disk, not only kept in memory.
        Assert.True(new Freigabestand(Path.Combine(u.Ordner, "freigabe.json")).SchonfristLaeuft(rechner));

        // Unklar: binnen der Schonfrist auf demselben Rechner mit Hinweis, sonst gesperrt.
        u.Server.Wege["GET api/freigabe"] = _ => Gegenstelle.Json("""{"erlaubt":false,"unklar":true,"grund":"?"}""");
        await d.FreigabePruefenAsync();
        Assert.True(d.Freigegeben);
        Assert.StartsWith("Die Freischaltung konnte nicht geprüft werden", d.Freigabegrund);
        // Binding the stored confirmation to another machine name puts this machine outside the
        // grace period, so the server's reason "?" is shown.
        u.Stand.Rechner = "ANDERER";
        await d.FreigabePruefenAsync();
        Assert.Equal((false, "?"), (d.Freigegeben, d.Freigabegrund));

        // Scheitert die Prüfung selbst, entscheidet ebenso die Schonfrist.
        u.Stand.Bestaetigen(rechner);
        u.Server.Wege["GET api/freigabe"] = _ => Gegenstelle.Json("kein json");
        await d.FreigabePruefenAsync();
        Assert.True(d.Freigegeben);

        // Abgelehnt: die Bestätigung wird verworfen.
        u.Server.Wege["GET api/freigabe"] = _ => Gegenstelle.Json("""{"erlaubt":false,"grund":"Gesperrt."}""");
        // An explicit refusal drops the stored confirmation, as the next assertion shows.
        await d.FreigabePruefenAsync();
        Assert.Equal((false, "Gesperrt."), (d.Freigegeben, d.Freigabegrund));
        Assert.False(u.Stand.SchonfristLaeuft(rechner));
        u.Server.Wege["GET api/freigabe"] = _ => Gegenstelle.Json("kein json");
        // With no grace period left, a check that fails is treated as a block, and the message
        // differs from the one shown for the grace case.
        await d.FreigabePruefenAsync();
        Assert.False(d.Freigegeben);
        Assert.StartsWith("Die Freischaltung ließ sich nicht prüfen", d.Freigabegrund);
    }

    [Fact]
    public async Task Frage_wird_gestreamt_gesichert_und_leere_Antwort_faellt_weg()
    {
        var u = new Umgebung();
        // Loads the model list from the default config. The request below then carries the first
        // model id from that list.
        await u.Dienst.ModelleLadenAsync();
        // The surrounding spaces are trimmed before the text becomes the conversation title.
        await u.Dienst.SendenAsync("  Wie geht das?  ");

        var gespraech = Assert.Single(u.Speicher.Laden());
        Assert.Equal("Wie geht das?", gespraech.Titel);
        Assert.Equal("claude", gespraech.Anbieter);
        // Index 1 is the answer. Its text comes from the "t" event, and model and euro cost come
        // from the "kosten" event of the default SSE reply.
        var antwort = gespraech.Beitraege[1];
        Assert.Equal(("Die Antwort.", "Claude", 0.02m), (antwort.Text, antwort.Modell, antwort.Euro));
        Assert.Equal("claude", u.Server.Leib("POST api/chat").GetProperty("modell").GetString());

        // A 429 reply whose error text is taken over as Fehler.
        u.Server.Wege["POST api/chat"] = _ => Gegenstelle.Json("""{"error":"Kontingent erschöpft."}""", HttpStatusCode.TooManyRequests);
        await u.Dienst.SendenAsync("Noch eine");
        Assert.Equal("Kontingent erschöpft.", u.Dienst.Fehler);
        // The empty answer for the failed request is removed, so the last turn is the user's
        // question.
        Assert.Equal(["user", "assistant", "user"], u.Dienst.Aktuell!.Beitraege.Select(b => b.Rolle));
    }

    [Fact]
    public async Task Abbrechen_beendet_die_laufende_Anfrage()
    {
        var u = new Umgebung();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inside the
        // handler's SetResult call, on the client's thread.
        var gesendet = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        u.Server.Wege["POST api/chat"] = _ =>
        {
            gesendet.SetResult();
            // The endless Tropfen stream keeps the request running until it is cancelled.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new Tropfen()) };
        };

        var laeuft = u.Dienst.SendenAsync("Lange Frage");
        // Waiting for the handler guarantees the request is under way before Abbrechen is called.
        await gesendet.Task;
        Assert.True(u.Dienst.Laeuft);
        u.Dienst.Abbrechen();
        await laeuft;

        Assert.Equal("Abgebrochen.", u.Dienst.Fehler);
        Assert.False(u.Dienst.Laeuft);
        // Text that was already streamed stays in the answer after the cancel.
        Assert.StartsWith("x", u.Dienst.Aktuell!.Beitraege[1].Text);
    }

    /// <summary>Ein Strom, der ohne Ende alle paar Millisekunden ein Stück Antwort liefert.</summary>
    private sealed class Tropfen : Stream
    {
        /// <summary>
        /// One SSE data event with the payload "x", in the same format that Gegenstelle.Sse
        /// produces.
        /// </summary>
        private static readonly byte[] Zeile = "data: {\"t\":\"x\"}\n"u8.ToArray();

        /// <summary>
        /// Each call waits 5 ms and then copies the whole line, whatever count was asked for. The
        /// reader's buffer must therefore hold at least that many bytes. Read never returns 0, so
        /// the stream never ends.
        /// </summary>
        public override int Read(byte[] puffer, int ab, int anzahl)
        {
            Thread.Sleep(5);
            Zeile.CopyTo(puffer, ab);
            return Zeile.Length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => 0; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    [Fact]
    public async Task Anhaenge_gehen_als_Dateibloecke_gekuerzt_mit()
    {
        var u = new Umgebung();
        var lang = new string('x', 70_000);
        // The $$ raw string makes {{lang}} an interpolation while single braces stay JSON.
        u.Server.Wege["POST api/anhang"] = _ => Gegenstelle.Json($$"""{"dateiname":"Bericht.pdf","text":"{{lang}}","bilderkennung":true}""");
        u.Server.Wege["POST api/assistent/dateiideen"] = _ => Gegenstelle.Json("""{"ergebnis":{"erkannt":"Ein Bericht","vorschlaege":[{"titel":"Kürzen","prompt":"Kürze ihn"},{"titel":"ohne Prompt"}]}}""");

        await u.Dienst.AnhangHinzufuegenAsync([1, 2], "Bericht.pdf");
        var anhang = Assert.Single(u.Dienst.Anhaenge);
        // The 70,000 characters from the server are kept only up to 60,000, and the image
        // recognition flag becomes Gescannt.
        Assert.Equal((60_000, true), (anhang.Text.Length, anhang.Gescannt));
        var ideen = await u.Dienst.DateiIdeenAsync(anhang.Name, anhang.Text);
        // The format sent is the file extension, "pdf" for Bericht.pdf.
        Assert.Equal("pdf", u.Server.Leib("POST api/assistent/dateiideen").GetProperty("format").GetString());
        // The suggestion without a prompt is dropped, so only one remains.
        Assert.Equal("Kürze ihn", Assert.Single(ideen!.Vorschlaege).Prompt);

        await u.Dienst.SendenAsync("Fasse zusammen");
        var text = u.Server.Leib("POST api/chat").GetProperty("nachrichten")[0].GetProperty("text").GetString();
        // The attachment goes first as a <datei> block with its cut text, then a blank line, then
        // the question. Sending clears the list of attachments.
        Assert.Equal($"<datei name=\"Bericht.pdf\">\n{lang[..60_000]}\n</datei>\n\nFasse zusammen", text);
        Assert.Empty(u.Dienst.Anhaenge);

        // Text made only of whitespace counts as no text, so an error is set and nothing is
        // attached.
        u.Server.Wege["POST api/anhang"] = _ => Gegenstelle.Json("""{"dateiname":"leer.pdf","text":"  "}""");
        await u.Dienst.AnhangHinzufuegenAsync([1], "leer.pdf");
        Assert.Equal("Aus \"leer.pdf\" ließ sich kein Text lesen.", u.Dienst.Fehler);
        Assert.Empty(u.Dienst.Anhaenge);
    }

    [Fact]
    public async Task Bild_wird_Datei_der_Unterhaltung()
    {
        var u = new Umgebung();
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47 };
        u.Server.Wege["POST api/bild"] = _ => Gegenstelle.Json($$"""{"bild":"{{Convert.ToBase64String(png)}}"}""");

        // Prompt, format, a third option, transparency, output type, and one template image given
        // as bytes plus file name.
        await u.Dienst.BildErzeugenAsync("Ein Leuchtturm", "quer", "hoch", true, "png", [([7, 7], "foto.jpg")]);

        var bild = u.Server.Leib("POST api/bild");
        // The template's "typ" field is the file name that was passed, here foto.jpg.
        Assert.Equal(("quer", true, "foto.jpg"), (bild.GetProperty("format").GetString(), bild.GetProperty("transparent").GetBoolean(), bild.GetProperty("vorlagen")[0].GetProperty("typ").GetString()));
        var gespraech = Assert.Single(u.Speicher.Laden());
        Assert.Equal("Ein Leuchtturm", gespraech.Titel);
        // The base64 image from the reply is saved as a file on the answer turn. BildPfad turns
        // that file name into a path that can be read.
        Assert.Equal(png, File.ReadAllBytes(u.Dienst.BildPfad(gespraech.Beitraege[1].BildDatei!)!));
        // The question turn also points to a stored file.
        Assert.NotNull(gespraech.Beitraege[0].BildDatei);
    }

    [Fact]
    public async Task Suchen_Oeffnen_Bewerten_Loeschen()
    {
        var u = new Umgebung();
        await u.Dienst.SendenAsync("Erste Frage");
        var erste = u.Dienst.Aktuell!;
        u.Dienst.NeueUnterhaltung();
        await u.Dienst.SendenAsync("Zweite Frage");

        // The search "erste" finds the title "Erste Frage", so case is ignored.
        Assert.Equal([erste], u.Dienst.Suchen("erste"));
        // Both conversations match because "antwort" occurs in the shared answer text "Die
        // Antwort.".
        Assert.Equal(2, u.Dienst.Suchen("antwort").Count);
        // Schreibt der Server das Anonymisieren inzwischen vor, gilt es auch für die ohne Haken gesicherte.
        u.Server.Wege["GET api/config"] = _ => Gegenstelle.Json("""{"models":[{"id":"claude","name":"Claude"}],"anonymPflicht":true}""");
        await u.Dienst.ModelleLadenAsync();
        u.Dienst.Oeffnen(erste);
        Assert.Same(erste, u.Dienst.Aktuell);
        Assert.True(u.Dienst.Anonymisieren);

        // Dieselbe Wertung noch einmal hebt sie auf; gesichert wird jedes Mal.
        var antwort = erste.Beitraege[1];
        // Every call saves, so each rating is read back from the store.
        await u.Dienst.BewertenAsync(antwort, 1);
        Assert.Equal(1, u.Speicher.Laden().Single(x => x.Id == erste.Id).Beitraege[1].Bewertung);
        await u.Dienst.BewertenAsync(antwort, 1);
        Assert.Equal(0, u.Speicher.Laden().Single(x => x.Id == erste.Id).Beitraege[1].Bewertung);

        u.Dienst.Loeschen(erste);
        Assert.Equal(["Zweite Frage"], u.Speicher.Laden().Select(x => x.Titel));
        u.Dienst.AllesLoeschen();
        Assert.Empty(u.Speicher.Laden());
        // After deleting everything, one new empty conversation remains.
        Assert.Empty(Assert.Single(u.Dienst.Unterhaltungen).Beitraege);
    }

    [Fact]
    public async Task Dritter_Aufschub_macht_die_Aufnahme_zur_Pflicht()
    {
        var u = new Umgebung();
        var n = 0;
        // Each skip request returns a count that is one higher: 1, 2, 3.
        u.Server.Wege["POST api/steckbrief/ueberspringen"] = _ => Gegenstelle.Json($$"""{"uebersprungen":{{++n}}}""");

        await u.Dienst.AufnahmeVerschiebenAsync();
        await u.Dienst.AufnahmeVerschiebenAsync();
        Assert.False(u.Dienst.AufnahmePflicht);
        await u.Dienst.AufnahmeVerschiebenAsync();
        // The third skip makes the intake required and closes it.
        Assert.True(u.Dienst.AufnahmePflicht);
        Assert.False(u.Dienst.AufnahmeOffen);
    }

    [Fact]
    public async Task Bestaetigter_Code_speichert_den_Zugang_und_Abmelden_sperrt()
    {
        var u = new Umgebung();
        u.Server.Wege["POST api/steckbrief/bestaetigen"] = _ => Gegenstelle.Json("""{"zugang":"z-42","uebernommen":true,"text":"Einkauf"}""");
        u.Server.Wege["POST api/abmelden"] = _ => Gegenstelle.Json("{}");

        await u.Dienst.SteckbriefBestaetigenAsync("anna@firma.de", "123456");
        Assert.Equal(("Einkauf", "anna@firma.de"), (u.Dienst.Steckbrief, u.Dienst.Email));
        // The access token from the confirmation is written to the file at ZugangPfad.
        Assert.Equal("z-42", new Zugangsablage(u.ZugangPfad).Laden());
        await u.Dienst.FreigabePruefenAsync();
        // Later requests carry the token in a header whose name ends in "-Zugang".
        Assert.Equal("z-42", u.Server.Anfragen[^1].Anfrage.Headers.Single(h => h.Key.EndsWith("-Zugang")).Value.Single());

        await u.Dienst.AbmeldenAsync();
        Assert.False(u.Dienst.Freigegeben);
        // Logging out blocks use and deletes the stored token file.
        Assert.False(File.Exists(u.ZugangPfad));
    }

    [Fact]
    public async Task Anmeldeverlangen_des_Servers_fuehrt_zur_Sperrseite()
    {
        var u = new Umgebung();
        // A real server that answers in order: the release check succeeds, then the chat request
        // gets 401 with "anmelden".
        using var schleife = new Schleife((200, """{"erlaubt":true}"""), (401, """{"error":"Bitte melden Sie sich neu an.","anmelden":true}"""));
        var marke = new Marke { Server = schleife.Adresse };
        var dienst = new ChatDienst(marke, new AssistClient(marke), u.Speicher, u.Stand, new Zugangsablage(u.ZugangPfad));

        await dienst.FreigabePruefenAsync();
        Assert.True(dienst.Freigegeben);
        await dienst.SendenAsync("Darf ich?");
        // A 401 that asks for a new login blocks use and shows the server's error text as the
        // reason.
        Assert.Equal((false, "Bitte melden Sie sich neu an."), (dienst.Freigegeben, dienst.Freigabegrund));
    }

    [Fact]
    public async Task Dateinamen_und_Farben()
    {
        var ablage = new Ablage();
        var dokumente = new DokumentDienst(new Marke { Name = "Testmarke" }, ablage);
        await dokumente.AlsWordAsync("# Bericht Q1/2025 " + new string('a', 80));
        await dokumente.AlsWordAsync("Kein Titel");
        // The slash becomes a hyphen and the name is cut to 60 characters: "Bericht Q1-2025 " has
        // 16 characters, plus 44 a's.
        Assert.Equal("Bericht Q1-2025 " + new string('a', 44) + ".docx", ablage.Dateien[0].Name);
        // Without a heading, the name is the brand name plus date and time (hours and minutes).
        Assert.Matches(@"^Testmarke \d{4}-\d{2}-\d{2} \d{4}\.docx$", ablage.Dateien[1].Name);

        // Black on white is the maximum contrast ratio of 21.
        Assert.Equal(21, Farbton.Kontrast("#000000", "#FFFFFF"), 3);
        Assert.Equal(Farbton.Kontrast("#1a4b8c", "#12181F"), Farbton.Kontrast("#12181F", "#1a4b8c"));
        var hell = Farbton.Lesbar("#1a4b8c", "#12181F");
        Assert.True(Farbton.Kontrast(hell, "#12181F") >= 4.5);
        // Lesbar lightens the colour until it reaches at least 4.5 against the dark background,
        // but stops clearly below 5.2. A colour that is already readable, like white, is returned
        // unchanged.
        Assert.True(Farbton.Kontrast(hell, "#12181F") < 5.2, hell);
        Assert.Equal("#FFFFFF", Farbton.Lesbar("#FFFFFF", "#12181F"));
    }
}
