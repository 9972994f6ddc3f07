/*
 * Tests the core client and local stores: how the chat response stream is turned into events, how
 * error statuses become messages, the release check and health check, the sign-in event, the
 * conversation history on disk, the per-machine grace period and the stored access value. Each
 * HTTP test routes requests through a Gegenstelle, whose Wege dictionary maps a "METHOD path" key
 * to a response factory and which records every request. The sign-in test instead uses a real
 * loopback server, and the file tests work in fresh temporary folders.
 */
using System.Net;
using TalvoBex.Core;

namespace TalvoBex.Tests;

public class KernTests
{
    /// <summary>
    /// Builds a client whose HttpClient sends through the fake server, so a route key such as "POST
    /// api/chat" is the request path relative to the base address.
    /// </summary>
    private static AssistClient Client(Gegenstelle server) => new(new Marke { Server = "http://server.test/" }, new HttpClient(server));

    /// <summary>
    /// Drains the async event stream of one question into a list, so a test can compare the whole
    /// sequence at once.
    /// </summary>
    private static async Task<List<Ereignis>> Alle(AssistClient client, Unterhaltung u)
    {
        var liste = new List<Ereignis>();
        await foreach (var e in client.FrageAsync(u, true, "claude")) liste.Add(e);
        return liste;
    }

    [Fact]
    public async Task Antwortstrom_deutet_jede_Zeile_und_ueberspringt_kaputte()
    {
        // The body mixes valid data lines with a comment line, a data line with no space after the
        // colon, truncated JSON, an unknown key, two cost shapes, an error, [DONE] and a line
        // after it. The expected list shows that the comment, the truncated line and the unknown
        // key yield nothing, that neither the error nor [DONE] ends reading, and that missing
        // fields fall back to 0, false, null or "".
        var server = new Gegenstelle();
        server.Wege["POST api/chat"] = _ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("""
                : kommentar
                data: {"phase":{"id":"a","text":"Angaben werden ersetzt"}}
                data: {"anon":{"ersetzungen":2,"llmGenutzt":true,"sitzung":"0f8fad5b-d9cb-469f-a165-70867728950e"}}
                data:{"anon":{}}
                data: {"t":"Hal"}
                data: {"t":"ka
                data: {"t":"lo"}
                data: {"unbekannt":1}
                data: {"kosten":{"bekannt":true,"euro":0.012,"eingabe":10,"ausgabe":5,"modell":"Claude"}}
                data: {"kosten":{"bekannt":false,"euro":null}}
                data: {"error":"Anbieter streikt"}
                data: [DONE]
                data: {"t":"!"}
                """)
        };
        // The assistant contribution holds only a space, so it counts as empty and the request
        // below carries one message, not two.
        var u = new Unterhaltung { Beitraege = { new() { Text = "Frage" }, new() { Rolle = "assistant", Text = " " } } };

        var ereignisse = await Alle(Client(server), u);

        Assert.Equal<Ereignis>(
        [
            new Ereignis.Phase("a", "Angaben werden ersetzt"),
            new Ereignis.Anonymisiert(2, true, Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e")),
            new Ereignis.Anonymisiert(0, false, null),
            new Ereignis.Text("Hal"),
            new Ereignis.Text("lo"),
            new Ereignis.Kosten(true, 0.012m, 10, 5, "Claude"),
            new Ereignis.Kosten(false, null, 0, 0, ""),
            new Ereignis.Fehler("Anbieter streikt"),
            new Ereignis.Text("!"),
        ], ereignisse);
        // Leere Beiträge gehen nicht mit.
        Assert.Equal(1, server.Leib("POST api/chat").GetProperty("nachrichten").GetArrayLength());
    }

    /// <summary>
    /// Each row pairs a status and body with the single error text expected: a JSON error field
    /// wins, 401 and 429 have fixed texts even with an empty or non-JSON body, and a null error
    /// field falls back to "Server meldet" plus the status.
    /// </summary>
    [Theory]
    [InlineData(500, """{"error":"Der Anbieter ist überlastet."}""", "Der Anbieter ist überlastet.")]
    [InlineData(401, "", "Diese Anwendung ist nicht berechtigt. Bitte bei der IT melden.")]
    [InlineData(429, "zu viel", "Zu viele Anfragen oder Tagesbudget erreicht. Bitte später erneut versuchen.")]
    [InlineData(503, """{"error":null}""", "Server meldet 503.")]
    public async Task Fehlstatus_wird_ein_einziges_Fehlerereignis(int status, string leib, string text)
    {
        var server = new Gegenstelle();
        server.Wege["POST api/chat"] = _ => Gegenstelle.Json(leib, (HttpStatusCode)status);

        Assert.Equal<Ereignis>([new Ereignis.Fehler(text)], await Alle(Client(server), new Unterhaltung()));
    }

    [Fact]
    public async Task Freigabe_und_Erreichbarkeit_bei_Fehlern()
    {
        var server = new Gegenstelle();
        var client = Client(server);
        // A failing release check with an error field must come back as not allowed, unclear, with
        // the server text as the reason.
        server.Wege["GET api/freigabe"] = _ => Gegenstelle.Json("""{"error":"Wartung"}""", HttpStatusCode.BadGateway);
        server.Wege["GET api/health"] = _ => Gegenstelle.Json("""{"mandant":"Stadtwerke"}""");

        var a = await client.FreigabeAsync("PC 1&2");
        Assert.Equal((false, true, "Wartung"), (a.Erlaubt, a.Unklar, a.Grund));
        // The machine name is URL-encoded in the query, so "PC 1&2" becomes PC%201%262 and the
        // ampersand cannot split the parameter.
        Assert.EndsWith("api/freigabe?rechner=PC%201%262", server.Anfragen[^1].Anfrage.RequestUri!.PathAndQuery);
        Assert.Equal("Stadtwerke", await client.ErreichbarAsync());
        // Once the health route is gone, reachability must report null instead of a tenant name.
        server.Wege.Remove("GET api/health");
        Assert.Null(await client.ErreichbarAsync());
    }

    [Fact]
    public async Task Anmeldung_verlangt_meldet_nur_die_kompakte_Form()
    {
        // Nur die eigene Handlerkette des Clients wacht darüber, darum ein echter Server auf Loopback.
        using var schleife = new Schleife((401, """{"error":"x", "anmelden": true}"""), (401, """{"error":"Bitte neu anmelden.","anmelden":true}"""));
        // Der Programmname mit Umlaut geht als Kopfzeile mit, wie ein Benutzername mit Umlaut.
        var client = new AssistClient(new Marke { Server = schleife.Adresse, Name = "Bürgerbüro" });
        var gemeldet = 0;
        client.AnmeldungVerlangt += () => gemeldet++;

        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SteckbriefAsync());
        Assert.Equal(0, gemeldet);
        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SteckbriefAsync());
        Assert.Equal(1, gemeldet);
        Assert.Equal("Bitte neu anmelden.", fehler.Message);
    }

    [Fact]
    public void Verlauf_neueste_zuerst_kaputte_uebersprungen_Bilder_gehen_mit()
    {
        var ordner = Directory.CreateTempSubdirectory().FullName;
        var speicher = new VerlaufSpeicher(ordner);
        var alt = new Unterhaltung { Titel = "Urlaubsantrag", Beitraege = { new() { Text = "Wie viele Tage?" } } };
        var neu = new Unterhaltung { Titel = "Bestellung" };
        speicher.Sichern(alt);
        // The pause gives the second save a later timestamp, so the newest-first order checked
        // below is decidable.
        Thread.Sleep(20);
        speicher.Sichern(neu);
        // A file that is not valid JSON in the same folder must be skipped by Laden and Suchen,
        // not make them throw.
        File.WriteAllText(Path.Combine(ordner, "kaputt.json"), "{ nicht json");

        Assert.Equal([neu.Id, alt.Id], speicher.Laden().Select(u => u.Id));
        // Search ignores case and looks at both the contribution text ("TAGE" finds "Wie viele
        // Tage?") and the title ("bestell" finds "Bestellung").
        Assert.Equal([alt.Id], speicher.Suchen("TAGE").Select(u => u.Id));
        Assert.Equal([neu.Id], speicher.Suchen("bestell").Select(u => u.Id));

        var bild = speicher.BildAblegen([1, 2, 3]);
        neu.Beitraege.Add(new Beitrag { Rolle = "assistant", BildDatei = bild });
        speicher.Sichern(neu);
        // Deleting a conversation must also delete the image file that one of its contributions
        // refers to.
        speicher.Loeschen(neu.Id);
        Assert.False(File.Exists(speicher.BildPfad(bild)));
        Assert.Equal([alt.Id], speicher.Laden().Select(u => u.Id));
    }

    [Fact]
    public void Schonfrist_gilt_je_Rechner_sieben_Tage_und_ueber_den_Neustart()
    {
        // The folder "f" does not exist yet, so the store must create it when it writes.
        var pfad = Path.Combine(Directory.CreateTempSubdirectory().FullName, "f", "freigabe.json");
        var stand = new Freigabestand(pfad);
        Assert.False(stand.SchonfristLaeuft("PC1"));
        stand.Bestaetigen("PC1");

        var nachNeustart = new Freigabestand(pfad);
        // A new instance on the same path reads the confirmation back, and the machine name is
        // compared without regard to case.
        Assert.True(nachNeustart.SchonfristLaeuft("pc1"));
        Assert.False(nachNeustart.SchonfristLaeuft("PC2"));
        // The grace period is seven days: one minute inside the limit it still runs, one minute
        // past it it has ended.
        nachNeustart.ZuletztBestaetigt = DateTimeOffset.Now.AddDays(-7).AddMinutes(1);
        Assert.True(nachNeustart.SchonfristLaeuft("PC1"));
        nachNeustart.ZuletztBestaetigt = DateTimeOffset.Now.AddDays(-7).AddMinutes(-1);
        Assert.False(nachNeustart.SchonfristLaeuft("PC1"));
        // Discarding must also clear the persisted state, as a fresh instance on the same path
        // shows.
        nachNeustart.Verwerfen();
        Assert.False(new Freigabestand(pfad).SchonfristLaeuft("PC1"));
    }

    [Fact]
    public void Zugangsablage_bewahrt_und_leer_loescht()
    {
        var pfad = Path.Combine(Directory.CreateTempSubdirectory().FullName, "z", "zugang.bin");
        // The value is saved with surrounding spaces and must be read back trimmed.
        new Zugangsablage(pfad).Speichern(" abc123 ");
        Assert.Equal("abc123", new Zugangsablage(pfad).Laden());
        // On Unix the file must be readable and writable by its owner only.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(pfad));
        // Saving an empty value removes the file, and loading a missing file gives "" rather than
        // an error.
        new Zugangsablage(pfad).Speichern("");
        Assert.False(File.Exists(pfad));
        Assert.Equal("", new Zugangsablage(pfad).Laden());
    }
}
