// Stellvertreter für den KI-Server der Organisation (Marke.Server), der die Schlüssel der
// KI-Anbieter hält, anmeldet und das Profil führt. Er gehört nicht zu diesem Code und ist hier nicht
// zu haben. Dieser Server beantwortet jede Adresse, die AssistClient aufruft, mit ihren Formen und
// Statuscodes; der Stand liegt im Speicher. Anmeldung, Profil, Gelerntes, Kontingente,
// Anonymisieren nach festen Regeln, Kosten und das Lesen von Anhängen sind echt; wo KI, Mail oder
// Spracherkennung nötig wären, rechnet Werkstatt.cs eine Antwort aus der Anfrage.
using System.Text.Json;
using AssistServer;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var st = new Zustand(app.Configuration);

IResult Fehler(int status, string text) => Results.Json(new { error = text }, statusCode: status);
// Kompakt geschrieben, damit der Anmeldewächter des Clients "anmelden":true findet.
IResult Anmelden() => Results.Json(new { error = "Bitte melden Sie sich neu an.", anmelden = true }, statusCode: 401);
IResult Aufgebraucht() => Fehler(429, "Ihr Tageskontingent ist aufgebraucht. Um Mitternacht beginnt es von vorn.");
object Kosten(string? modell, int zeichenEin, int zeichenAus)
{
    var m = Zustand.ModellZu(modell);
    var euro = m.Euro(zeichenEin / 4, zeichenAus / 4);
    return new { euro, kostenlos = euro == 0 };
}
// Die Platzhalter-Sitzung der Anfrage, wenn sie anonymisiert wird; sonst null.
Sitzung? Sitzung(JsonElement a)
    => st.Anonymisiert(a.GetProperty("modell").GetString(), a.GetProperty("anonymisieren").GetBoolean())
        ? st.Sitzung(a.TryGetProperty("sitzung", out var s) && s.ValueKind == JsonValueKind.String ? s.GetGuid() : null)
        : null;

app.MapGet("/api/health", () => new { mandant = st.Mandant });

app.MapGet("/api/config", () => new { anonymPflicht = st.AnonymPflicht, models = Zustand.Modelle.Select(m => new { id = m.Id, name = m.Name }) });

// Nie 401: ohne gültigen Zugang heißt es erlaubt:false mit Grund.
app.MapGet("/api/freigabe", (HttpRequest r) =>
{
    var veraltet = st.SollFassung.Length > 0 && Version.TryParse(Zustand.Kopf(r, "Fassung"), out var hat) && hat < Version.Parse(st.SollFassung);
    var bedingungen = new { nutzung = $"{r.Scheme}://{r.Host}/bedingungen/nutzung", datenschutz = $"{r.Scheme}://{r.Host}/bedingungen/datenschutz" };
    if (st.Angemeldet(r) is not { } p)
        return Results.Json(new
        {
            erlaubt = false,
            grund = st.Bekannt(r) ? "Die Anmeldung auf diesem Gerät gilt nicht mehr. Bitte melden Sie sich neu an." : "",
            oeffentlich = st.Oeffentlich,
            bedingungen,
        });
    return Results.Json(new { erlaubt = true, veraltet, sollFassung = st.SollFassung, oeffentlich = st.Oeffentlich, bedingungen, kontingent = st.Oeffentlich ? st.Kontingent(p) : null });
});
app.MapGet("/bedingungen/{art}", (string art) => $"{st.Mandant}: {(art == "nutzung" ? "Nutzungsbedingungen" : "Datenschutzhinweis")} des Stellvertreters.");

app.MapGet("/api/kontingent", (HttpRequest r) => st.Angemeldet(r) is { } p ? Results.Json(st.Kontingent(p)) : Anmelden());

app.MapPost("/api/abmelden", (HttpRequest r) =>
{
    st.Abmelden(r);
    return Results.Json(new { });
});

app.MapPost("/api/chat", async (HttpContext ctx) =>
{
    if (st.Angemeldet(ctx.Request) is not { } p)
    {
        await Anmelden().ExecuteAsync(ctx);
        return;
    }
    var a = await ctx.Request.ReadFromJsonAsync<JsonElement>();
    var modell = Zustand.ModellZu(a.GetProperty("modell").GetString());
    if (!st.Verbrauchen(p, modell.Id == "lokal" ? "lokal" : "fragen"))
    {
        await Aufgebraucht().ExecuteAsync(ctx);
        return;
    }
    var texte = a.GetProperty("nachrichten").EnumerateArray().Select(n => (Rolle: n.GetProperty("rolle").GetString(), Text: n.GetProperty("text").GetString() ?? "")).ToList();
    var frage = texte.LastOrDefault(n => n.Rolle == "user").Text ?? "";

    ctx.Response.ContentType = "text/event-stream";
    async Task Melden(object o)
    {
        await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize(o) + "\n\n", ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
    }

    var sitzung = Sitzung(a);
    if (sitzung is not null)
    {
        await Melden(new { phase = new { id = "anonymisieren", text = "Angaben werden ersetzt" } });
        var ersetzt = texte.Select(t => sitzung.Ersetzen(t.Text)).ToList();
        frage = sitzung.Ersetzen(frage).Text;
        await Melden(new { anon = new { ersetzungen = ersetzt.Sum(e => e.Anzahl), llmGenutzt = false, sitzung = sitzung.Id } });
    }
    else st.Lernen(p, frage);

    await Melden(new { phase = new { id = "antworten", text = $"{modell.Name} antwortet" } });
    // Die Antwort entsteht mit Platzhaltern und wird vor dem Senden zurückübersetzt.
    var antwort = Werkstatt.Antwort(frage, modell.Name);
    foreach (var stueck in Werkstatt.Stuecke(sitzung?.Zurueck(antwort) ?? antwort))
    {
        await Melden(new { t = stueck });
        await Task.Delay(40, ctx.RequestAborted);
    }
    var ein = texte.Sum(t => t.Text.Length) + p.Begleitzeichen;
    await Melden(new { kosten = new { bekannt = true, euro = modell.Euro(ein / 4, antwort.Length / 4), eingabe = ein / 4, ausgabe = antwort.Length / 4, modell = modell.Name } });
    await ctx.Response.WriteAsync("data: [DONE]\n\n");
});

app.MapPost("/api/anhang", async (HttpRequest r) =>
{
    if (st.Angemeldet(r) is null) return Anmelden();
    var datei = (await r.ReadFormAsync()).Files["file"];
    if (datei is null) return Fehler(400, "Es kam keine Datei an.");
    using var puffer = new MemoryStream();
    await datei.CopyToAsync(puffer);
    string? text;
    try { text = Werkstatt.Lesen(datei.FileName, puffer.ToArray()); }
    catch (Exception) { return Fehler(422, $"„{datei.FileName}“ ließ sich nicht öffnen. Ist die Datei beschädigt?"); }
    if (text is null) return Fehler(415, $"Dateien der Art „{Path.GetExtension(datei.FileName)}“ kann der Server nicht lesen. Möglich sind Text, Markdown, CSV, Word, Excel und PDF.");
    return Results.Json(new { dateiname = datei.FileName, text, zeichen = text.Length, bilderkennung = false });
});

app.MapPost("/api/prompthilfe", async (HttpRequest r) =>
{
    if (st.Angemeldet(r) is null) return Anmelden();
    var a = await r.ReadFromJsonAsync<JsonElement>();
    var modell = a.GetProperty("modell").GetString();
    var (vorschlag, begruendung) = Werkstatt.Prompthilfe(a.GetProperty("frage").GetString() ?? "", a.GetProperty("kritik").GetString() ?? "");
    return Results.Json(new { vorschlag, begruendung, kosten = Kosten(modell, a.ToString().Length, vorschlag.Length), sitzung = Sitzung(a)?.Id });
});

app.MapPost("/api/assistent/fragen", async (HttpRequest r) =>
{
    if (st.Angemeldet(r) is null) return Anmelden();
    var a = await r.ReadFromJsonAsync<JsonElement>();
    var modell = a.GetProperty("modell").GetString();
    var (verstanden, fragen) = Werkstatt.Rueckfragen(a.GetProperty("wunsch").GetString() ?? "");
    return Results.Json(new { ergebnis = new { verstanden, fragen }, kosten = Kosten(modell, a.ToString().Length, verstanden.Length), sitzung = Sitzung(a)?.Id });
});

app.MapPost("/api/assistent/dateiideen", async (HttpRequest r) =>
{
    if (st.Angemeldet(r) is null) return Anmelden();
    var a = await r.ReadFromJsonAsync<JsonElement>();
    var modell = a.GetProperty("modell").GetString();
    var (erkannt, vorschlaege) = Werkstatt.Dateiideen(a.GetProperty("dateiname").GetString() ?? "", a.GetProperty("format").GetString() ?? "", a.GetProperty("text").GetString() ?? "");
    return Results.Json(new { ergebnis = new { erkannt, vorschlaege }, kosten = Kosten(modell, a.ToString().Length, erkannt.Length), sitzung = Sitzung(a)?.Id });
});

app.MapGet("/api/steckbrief", (HttpRequest r) => st.Angemeldet(r) is { } p
    ? Results.Json(new { fertig = p.Fertig, pflicht = p.Pflicht, uebersprungen = p.Uebersprungen, text = p.Text, email = p.Email, anleitung = p.Anleitung })
    : Anmelden());

app.MapGet("/api/steckbrief/aufwand", (HttpRequest r) =>
{
    if (st.Angemeldet(r) is not { } p) return Anmelden();
    var gelernt = p.Gelernt.Where(g => g.Gesichert).Sum(g => g.Aussage.Length);
    var gesamt = p.Text.Length + gelernt + p.Anleitung.Length;
    return Results.Json(new
    {
        zeichen = new { steckbrief = p.Text.Length, gelernt, anleitung = p.Anleitung.Length, gesamt },
        token = gesamt / 4,
        kosten = Zustand.Modelle.Select(m => new { name = m.Name, kostenlos = m.Ein == 0, cent = m.Euro(gesamt / 4, 0) * 100 }),
    });
});

app.MapGet("/api/steckbrief/gelernt", (HttpRequest r) => st.Angemeldet(r) is { } p
    ? Results.Json(p.Gelernt.Select(g => new { id = g.Id, aussage = g.Aussage, gesehen = g.Gesehen, gesichert = g.Gesichert }).ToList())
    : Anmelden());

app.MapDelete("/api/steckbrief/gelernt/{id:long}", (HttpRequest r, long id) =>
    st.Angemeldet(r) is not { } p ? Anmelden()
    : st.Verwerfen(p, id) ? Results.Json(new { }) : Fehler(404, "Das ist schon vergessen."));

app.MapPost("/api/steckbrief/code", async (HttpRequest r) =>
{
    var a = await r.ReadFromJsonAsync<JsonElement>();
    return st.CodeSenden(a.GetProperty("email").GetString() ?? "", a.TryGetProperty("einverstanden", out var e) && e.GetBoolean()) is { } fehler
        ? Fehler(400, fehler) : Results.Json(new { });
});

app.MapPost("/api/steckbrief/bestaetigen", async (HttpRequest r) =>
{
    var a = await r.ReadFromJsonAsync<JsonElement>();
    var (fehler, zugang, p) = st.Bestaetigen(a.GetProperty("email").GetString() ?? "", a.GetProperty("code").GetString() ?? "",
        a.TryGetProperty("einverstanden", out var e) && e.GetBoolean());
    if (fehler is not null) return Fehler(400, fehler);
    // Liegt unter der Adresse schon ein fertiger Steckbrief, wird er übernommen.
    return Results.Json(new { zugang, uebernommen = p!.Fertig, text = p.Text });
});

app.MapPost("/api/steckbrief/frage", async (HttpRequest r) =>
{
    if (st.Angemeldet(r) is null) return Anmelden();
    var a = await r.ReadFromJsonAsync<JsonElement>();
    var bisher = a.GetProperty("bisher").EnumerateArray().Select(b => (b.GetProperty("frage").GetString() ?? "", b.GetProperty("antwort").GetString() ?? "")).ToList();
    return Results.Json(new { ergebnis = Werkstatt.Aufnahme(bisher, a.GetProperty("tiefe").GetString() ?? "kurz", a.GetProperty("material").GetString() ?? "") });
});

app.MapPost("/api/steckbrief/speichern", async (HttpRequest r) =>
{
    if (st.Angemeldet(r) is not { } p) return Anmelden();
    var a = await r.ReadFromJsonAsync<JsonElement>();
    (p.Text, p.Anleitung, p.Fertig) = (a.GetProperty("text").GetString() ?? "", a.GetProperty("anleitung").GetString() ?? "", true);
    return Results.Json(new { });
});

app.MapPost("/api/steckbrief/ueberspringen", (HttpRequest r) =>
    st.Angemeldet(r) is { } p ? Results.Json(new { uebersprungen = ++p.Uebersprungen }) : Anmelden());

app.MapDelete("/api/steckbrief", (HttpRequest r) =>
{
    if (st.Angemeldet(r) is not { } p) return Anmelden();
    (p.Text, p.Fertig, p.Uebersprungen) = ("", false, 0);
    return Results.Json(new { });
});

app.MapPost("/api/sprache", async (HttpRequest r) =>
{
    if (st.Angemeldet(r) is null) return Anmelden();
    if ((await r.ReadFormAsync()).Files["datei"] is not { } datei) return Fehler(400, "Es kam keine Aufnahme an.");
    using var puffer = new MemoryStream();
    await datei.CopyToAsync(puffer);
    var sekunden = Werkstatt.Dauer(puffer.ToArray()).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
    return Results.Json(new { text = $"(Der Stellvertreter erkennt keine Sprache. Ihre Aufnahme war {sekunden} Sekunden lang.)" });
});

app.MapPost("/api/bild", async (HttpRequest r) =>
{
    if (st.Angemeldet(r) is not { } p) return Anmelden();
    var a = (await r.ReadFromJsonAsync<BildAnfrage>())!;
    if (!st.Verbrauchen(p, "bilder")) return Aufgebraucht();
    try { return Results.Json(new { bild = Convert.ToBase64String(Werkstatt.Bild(a)) }); }
    catch (SixLabors.ImageSharp.UnknownImageFormatException) { return Fehler(422, "Eine Vorlage ist kein lesbares Bild."); }
});

app.Run();
