/*
 * Client for a single server that wraps every server feature (chat, attachments, prompt help,
 * assistant questions, profile intake, dictation, release checks, quota, images) in one async
 * method each. All paths are relative to the base address built from Marke.Server. Most methods
 * build an HttpRequestMessage, stamp it through Kennung and parse the JSON reply with
 * JsonDocument; ErreichbarAsync and ModelleAsync use plain GetAsync without those headers. Server
 * errors become text through LiesFehler and are then thrown as InvalidOperationException, returned
 * as a Fehler event, or swallowed into null, empty or zero, depending on the method. The shared
 * mutable state is Zugang, which SteckbriefBestaetigenAsync sets, AbmeldenAsync clears and Kennung
 * sends, plus AnonymPflicht, which ModelleAsync sets.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace TalvoBex.Core;

// Die Anbieter-Schlüssel liegen beim Server. Die Anwendung spricht ausschließlich mit dem Server.
// Das wird durch den Aufbau erzwungen: AssistClient kennt keinen anderen Adressaten
// als die Basis-Adresse aus Marke.Server.
public sealed class AssistClient
{
    /// <summary>
    /// The single HttpClient for every call; its BaseAddress and Timeout are set once in the
    /// constructor, and this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Supplies the server address and the optional Schluessel, Fassung and Name values that
    /// Kennung reads again on every request.
    /// </summary>
    private readonly Marke _marke;

    // Der aktive Zugang. Wird bei jeder Anfrage als Kopfzeile mitgesendet, sofern gesetzt.
    public string Zugang { get; set; } = "";

    // Wird ausgelöst, wenn der Server einen neuen Zugang liefert oder beim Abmelden.
    public event Action<string>? ZugangGeaendert;

    // Wird ausgelöst, wenn der Server mit 401 und Merker eine Anmeldung verlangt.
    public event Action? AnmeldungVerlangt;

    // Ob der Server das Anonymisieren vorschreibt (aus /api/config).
    public bool AnonymPflicht { get; private set; }

    public AssistClient(Marke marke, HttpClient? http = null)
    {
        _marke = marke;
        // A caller-supplied HttpClient is used as it is, so the Anmeldewaechter is not in its
        // handler chain and AnmeldungVerlangt never fires for it. BaseAddress and Timeout are
        // still overwritten on that client.
        // Header values go out as UTF-8, so a user or machine name with an umlaut can be sent.
        _http = http ?? new HttpClient(new Anmeldewaechter(this)
        {
            InnerHandler = new SocketsHttpHandler { RequestHeaderEncodingSelector = (_, _) => System.Text.Encoding.UTF8 }
        });
        // Trimming and adding back exactly one slash makes "srv/app", "srv/app/" and "srv/app//"
        // all end in one slash, so relative paths such as "api/chat" resolve below the last
        // segment instead of replacing it.
        _http.BaseAddress = new Uri(marke.Server.TrimEnd('/') + "/");

        // Die Zeitgrenze liegt am Server, damit eine gestreamte
        // Antwort nicht hier nach 100 s verloren geht.
        _http.Timeout = Timeout.InfiniteTimeSpan;
    }

    // Erreicht die Anwendung den Server? Liefert den Mandanten, sonst null.
    public async Task<string?> ErreichbarAsync(CancellationToken ct = default)
    {
        // Every failure gives null: network errors, cancellation, a non-JSON body, a missing
        // "mandant" property or a non-string value, so callers cannot tell a cancelled check from
        // an unreachable server.
        try
        {
            using var antwort = await _http.GetAsync("api/health", ct);
            if (!antwort.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await antwort.Content.ReadAsStringAsync(ct));
            // GetProperty throws when "mandant" is absent, and that ends in the catch; a JSON null
            // value gives null as well.
            return doc.RootElement.GetProperty("mandant").GetString();
        }
        catch
        {
            return null;
        }
    }

    // Sendet die Unterhaltung an den Server und liefert die Antwort als Ereignisstrom.
    // Der Anbieter-Schlüssel geht nicht heraus — der Server hält ihn.
    public async IAsyncEnumerable<Ereignis> FrageAsync(
        Unterhaltung unterhaltung,
        bool anonymisieren,
        string? modell,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Entries whose text is null, empty or whitespace are left out of "nachrichten"; role and
        // text of the rest go out unchanged, with the conversation's AnonSitzung as "sitzung".
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, "api/chat")
        {
            Content = JsonContent.Create(new
            {
                modell,
                anonymisieren,
                sitzung = unterhaltung.AnonSitzung,
                nachrichten = unterhaltung.Beitraege
                    .Where(b => !string.IsNullOrWhiteSpace(b.Text))
                    .Select(b => new { rolle = b.Rolle, text = b.Text })
            })
        };
        Kennung(anfrage);

        // ResponseHeadersRead hands back the response as soon as the headers arrive, so the body
        // can be read line by line and events yielded while the server is still writing. Network
        // exceptions from SendAsync are not turned into Fehler events; they reach whoever is
        // enumerating.
        HttpResponseMessage antwort = await _http.SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead, ct);

        // Disposing here also runs when the consumer stops enumerating early, which closes the
        // stream and the connection.
        using (antwort)
        {
            // An error status produces exactly one Fehler event and ends the stream instead of
            // throwing, so a chat view can show the message inline.
            if (!antwort.IsSuccessStatusCode)
            {
                var leib = await antwort.Content.ReadAsStringAsync(ct);
                yield return new Ereignis.Fehler(LiesFehler(leib, (int)antwort.StatusCode));
                yield break;
            }

            await using var strom = await antwort.Content.ReadAsStreamAsync(ct);
            using var leser = new StreamReader(strom, System.Text.Encoding.UTF8);

            while (true)
            {
                // Checked before each read; ReadLineAsync also observes the token, so cancelling
                // while waiting for the next line ends the read too.
                ct.ThrowIfCancellationRequested();
                var zeile = await leser.ReadLineAsync(ct);
                // Null means the body is finished. The enumeration then simply completes and
                // yields no closing event of its own.
                if (zeile is null) break;

                // Nur data:-Zeilen werden ausgewertet.
                if (!zeile.StartsWith("data:", StringComparison.Ordinal)) continue;

                // For "data: {\"t\":\"Hal\"}" this gives "{\"t\":\"Hal\"}"; Trim removes the
                // optional space after the colon, and "[DONE]" or empty payloads are skipped.
                var json = zeile["data:".Length..].Trim();
                if (json.Length == 0 || json == "[DONE]") continue;

                Ereignis? e;
                // Each data line is parsed on its own and never joined with the next one. A line
                // that fails, whether from invalid JSON, a missing sub-property or a bad GUID
                // inside Deute, is dropped silently.
                try
                {
                    e = Deute(json);
                }
                catch
                {
                    continue; // bei unvollständigen zeilen auslassen
                }

                // Deute returns null for JSON without any recognised key, so such lines yield
                // nothing.
                if (e is not null) yield return e;
            }
        }
    }

    // Die verfügbaren Modelle als (Kennung, Anzeigename). Setzt nebenbei AnonymPflicht.
    public async Task<IReadOnlyList<(string Wert, string Name)>> ModelleAsync(CancellationToken ct = default)
    {
        // Every failure yields an empty list. AnonymPflicht keeps its previous value unless a
        // success body was parsed.
        try
        {
            using var antwort = await _http.GetAsync("api/config", ct);
            if (!antwort.IsSuccessStatusCode) return Array.Empty<(string, string)>();
            using var doc = JsonDocument.Parse(await antwort.Content.ReadAsStringAsync(ct));
            // Only a literal JSON true sets the flag; a missing property, false or the string
            // "true" all clear it.
            AnonymPflicht = doc.RootElement.TryGetProperty("anonymPflicht", out var p) && p.ValueKind == JsonValueKind.True;
            // AnonymPflicht is already updated at this point even when "models" is missing. If
            // "models" is not an array, or any entry lacks "id" or "name", the exception empties
            // the whole list. Entries whose id is null or "" are dropped, so
            // [{"id":"","name":"A"},{"id":"m1","name":"B"}] gives one pair ("m1","B").
            if (!doc.RootElement.TryGetProperty("models", out var modelle)) return Array.Empty<(string, string)>();
            return modelle.EnumerateArray()
                .Select(m => (Wert: m.GetProperty("id").GetString() ?? "", Name: m.GetProperty("name").GetString() ?? ""))
                .Where(m => m.Wert.Length > 0)
                .ToList();
        }
        catch
        {
            return Array.Empty<(string, string)>();
        }
    }

    // Lädt einen Anhang hoch; der Server liefert den ausgelesenen Text.
    public async Task<(string Dateiname, string Text, int Zeichen, bool Bilderkennung)> AnhangAsync(byte[] daten, string dateiname, CancellationToken ct = default)
    {
        using var inhalt = new MultipartFormDataContent();
        // Sent as the multipart form field "file" under the caller's file name.
        inhalt.Add(new ByteArrayContent(daten), "file", dateiname);

        using var anfrage = new HttpRequestMessage(HttpMethod.Post, "api/anhang")
        {
            Content = inhalt
        };
        Kennung(anfrage);

        // Unlike FrageAsync this buffers the whole response. An error status throws with the
        // LiesFehler text. A success body without "dateiname" or "text" throws
        // KeyNotFoundException. Null values fall back to the input file name and "", a missing
        // "zeichen" to 0 and a missing "bilderkennung" to false.
        using var antwort = await _http.SendAsync(anfrage, ct);
        var leib = await antwort.Content.ReadAsStringAsync(ct);
        if (!antwort.IsSuccessStatusCode)
            throw new InvalidOperationException(LiesFehler(leib, (int)antwort.StatusCode));

        using var doc = JsonDocument.Parse(leib);
        var wurzel = doc.RootElement;
        return (
            wurzel.GetProperty("dateiname").GetString() ?? dateiname,
            wurzel.GetProperty("text").GetString() ?? "",
            wurzel.TryGetProperty("zeichen", out var z) ? z.GetInt32() : 0,
            wurzel.TryGetProperty("bilderkennung", out var b) && b.GetBoolean());
    }

    // Schlägt eine bessere Formulierung der Frage vor, ausgehend von Antwort und Kritik.
    public async Task<Formulierungshilfe> PromptHilfeAsync(string frage, string antwort, string kritik, string modell, bool anonymisieren, Guid? sitzung, CancellationToken ct = default)
    {
        // A null sitzung is sent as JSON null. The reply carries "vorschlag" at the root rather
        // than under "ergebnis", so this method parses it itself instead of going through
        // AssistentAsync.
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, "api/prompthilfe")
        {
            Content = JsonContent.Create(new { frage, antwort, kritik, modell, anonymisieren, sitzung })
        };
        Kennung(anfrage);

        using var antw = await _http.SendAsync(anfrage, ct);
        var leib = await antw.Content.ReadAsStringAsync(ct);
        if (!antw.IsSuccessStatusCode)
            throw new InvalidOperationException(LiesFehler(leib, (int)antw.StatusCode));

        using var doc = JsonDocument.Parse(leib);
        var wurzel = doc.RootElement;
        decimal euro = 0;
        bool kostenlos = false;
        // Without "kosten" the result reports 0 euro and not free; when present, "euro" has to be
        // a JSON number and "kostenlos" a JSON boolean.
        if (wurzel.TryGetProperty("kosten", out var k))
        {
            if (k.TryGetProperty("euro", out var e)) euro = e.GetDecimal();
            if (k.TryGetProperty("kostenlos", out var kl)) kostenlos = kl.GetBoolean();
        }
        var vorschlag = wurzel.GetProperty("vorschlag").GetString() ?? "";
        var begruendung = wurzel.TryGetProperty("begruendung", out var bg) ? bg.GetString() ?? "" : "";
        // Only a string "sitzung" yields a value, and it has to be a valid GUID or GetGuid throws;
        // absent or null gives null, the same shape the request's sitzung parameter takes.
        var neueSitzung = wurzel.TryGetProperty("sitzung", out var s) && s.ValueKind == JsonValueKind.String ? s.GetGuid() : (Guid?)null;
        return new Formulierungshilfe(vorschlag, begruendung, euro, kostenlos, neueSitzung);
    }

    // Rückfragen des Assistenten zu einem Wunsch; nur Fragen mit Optionen werden übernommen.
    public async Task<Assistentfragen> AssistentFragenAsync(string wunsch, string modell, bool anonymisieren, Guid? sitzung, CancellationToken ct = default)
    {
        // An entry is kept only if at least one option is a non-empty string. For example
        // {"frage":"Ton?","optionen":["","formell"]} survives with one option, while
        // {"frage":"x","optionen":[]} is dropped. A non-string option makes GetString throw, and
        // that is not caught here.
        var (ergebnis, euro, kostenlos, neueSitzung) = await AssistentAsync("api/assistent/fragen", new { wunsch, modell, anonymisieren, sitzung }, ct);
        var fragen = new List<Rueckfrage>();
        if (ergebnis.TryGetProperty("fragen", out var liste) && liste.ValueKind == JsonValueKind.Array)
        {
            foreach (var eintrag in liste.EnumerateArray())
            {
                var optionen = new List<string>();
                if (eintrag.TryGetProperty("optionen", out var o) && o.ValueKind == JsonValueKind.Array)
                {
                    foreach (var option in o.EnumerateArray())
                    {
                        var text = option.GetString();
                        if (!string.IsNullOrEmpty(text)) optionen.Add(text);
                    }
                }
                if (optionen.Count == 0) continue;

                fragen.Add(new Rueckfrage
                {
                    Frage = eintrag.TryGetProperty("frage", out var f) ? f.GetString() ?? "" : "",
                    Optionen = optionen,
                    Mehrfach = eintrag.TryGetProperty("mehrfach", out var m) && m.ValueKind == JsonValueKind.True,
                });
            }
        }
        // "verstanden" falls back to "" when it is absent or null.
        var verstanden = ergebnis.TryGetProperty("verstanden", out var v) ? v.GetString() ?? "" : "";
        return new Assistentfragen(verstanden, fragen, euro, kostenlos, neueSitzung);
    }

    // Ideen, was sich mit einer Datei anfangen lässt.
    public async Task<Dateiideen> DateiIdeenAsync(string dateiname, string format, string text, string modell, bool anonymisieren, Guid? sitzung, CancellationToken ct = default)
    {
        // A suggestion is kept only when both "titel" and "prompt" are non-empty, so
        // {"titel":"Zusammenfassen","prompt":""} is skipped.
        var (ergebnis, euro, kostenlos, neueSitzung) = await AssistentAsync("api/assistent/dateiideen", new { dateiname, format, text, modell, anonymisieren, sitzung }, ct);
        var vorschlaege = new List<Ideenvorschlag>();
        if (ergebnis.TryGetProperty("vorschlaege", out var liste) && liste.ValueKind == JsonValueKind.Array)
        {
            foreach (var eintrag in liste.EnumerateArray())
            {
                var titel = eintrag.TryGetProperty("titel", out var t) ? t.GetString() ?? "" : "";
                var prompt = eintrag.TryGetProperty("prompt", out var p) ? p.GetString() ?? "" : "";
                if (titel.Length > 0 && prompt.Length > 0)
                    vorschlaege.Add(new Ideenvorschlag(titel, prompt));
            }
        }
        var erkannt = ergebnis.TryGetProperty("erkannt", out var e) ? e.GetString() ?? "" : "";
        return new Dateiideen(erkannt, vorschlaege, euro, kostenlos, neueSitzung);
    }

    // Gemeinsamer Weg der Assistent-Aufrufe: liefert das Ergebnis, die Kosten und die Sitzung.
    private async Task<(JsonElement, decimal, bool, Guid?)> AssistentAsync(string pfad, object leib, CancellationToken ct)
    {
        // Shared by AssistentFragenAsync and DateiIdeenAsync: it posts the given anonymous object,
        // throws on an error status and splits the reply into ergebnis, cost and session.
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, pfad)
        {
            Content = JsonContent.Create(leib)
        };
        Kennung(anfrage);

        using var antw = await _http.SendAsync(anfrage, ct);
        var text = await antw.Content.ReadAsStringAsync(ct);
        if (!antw.IsSuccessStatusCode)
            throw new InvalidOperationException(LiesFehler(text, (int)antw.StatusCode));

        using var doc = JsonDocument.Parse(text);
        var wurzel = doc.RootElement;
        decimal euro = 0;
        bool kostenlos = false;
        if (wurzel.TryGetProperty("kosten", out var k))
        {
            if (k.TryGetProperty("euro", out var e)) euro = e.GetDecimal();
            if (k.TryGetProperty("kostenlos", out var kl)) kostenlos = kl.GetBoolean();
        }
        // Clone is required because doc is disposed when this method returns. An element taken
        // straight from it would be unusable in the callers, which read ergebnis afterwards.
        var ergebnis = wurzel.GetProperty("ergebnis").Clone();
        var sitzung = wurzel.TryGetProperty("sitzung", out var s) && s.ValueKind == JsonValueKind.String ? s.GetGuid() : (Guid?)null;
        return (ergebnis, euro, kostenlos, sitzung);
    }

    /// <summary>
    /// Loads the stored profile state. "fertig" and "pflicht" must be present, while the other
    /// fields default. Only here is email kept as null when it is absent or not a string, instead
    /// of becoming "".
    /// </summary>
    public async Task<Steckbriefstand> SteckbriefAsync(CancellationToken ct = default)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Get, "api/steckbrief");
        Kennung(anfrage);
        using var antwort = await _http.SendAsync(anfrage, ct);
        var leib = await antwort.Content.ReadAsStringAsync(ct);
        if (!antwort.IsSuccessStatusCode)
            throw new InvalidOperationException(LiesFehler(leib, (int)antwort.StatusCode));

        using var doc = JsonDocument.Parse(leib);
        var wurzel = doc.RootElement;
        var fertig = wurzel.GetProperty("fertig").GetBoolean();
        var pflicht = wurzel.GetProperty("pflicht").GetBoolean();
        var uebersprungen = wurzel.TryGetProperty("uebersprungen", out var u) ? u.GetInt32() : 0;
        var text = wurzel.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
        var email = wurzel.TryGetProperty("email", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        var anleitung = wurzel.TryGetProperty("anleitung", out var a) ? a.GetString() ?? "" : "";
        return new Steckbriefstand(fertig, pflicht, uebersprungen, text, email, anleitung);
    }

    // Umfang des Steckbriefs in Zeichen und Token samt Kosten je Modell; null bei Fehlerantwort.
    public async Task<Aufwand?> AufwandAsync(CancellationToken ct = default)
    {
        // Null is returned only for an error status; network and parse exceptions still propagate
        // because there is no catch.
        using var anfrage = new HttpRequestMessage(HttpMethod.Get, "api/steckbrief/aufwand");
        Kennung(anfrage);
        using var antwort = await _http.SendAsync(anfrage, ct);
        if (!antwort.IsSuccessStatusCode) return null;

        using var doc = JsonDocument.Parse(await antwort.Content.ReadAsStringAsync(ct));
        var wurzel = doc.RootElement;
        var zeichen = wurzel.GetProperty("zeichen");
        // Every listed property is required, including "name", "kostenlos" and "cent" in each
        // "kosten" item; a missing one throws KeyNotFoundException.
        return new Aufwand(
            zeichen.GetProperty("steckbrief").GetInt32(),
            zeichen.GetProperty("gelernt").GetInt32(),
            zeichen.GetProperty("anleitung").GetInt32(),
            zeichen.GetProperty("gesamt").GetInt32(),
            wurzel.GetProperty("token").GetInt32(),
            wurzel.GetProperty("kosten").EnumerateArray()
                .Select(k => new Aufwandsposten(k.GetProperty("name").GetString() ?? "", k.GetProperty("kostenlos").GetBoolean(), k.GetProperty("cent").GetDecimal()))
                .ToList());
    }

    /// <summary>
    /// Lists the learned observations. An error status gives an empty list, and a success body must
    /// be a JSON array of objects that each have id, aussage, gesehen and gesichert.
    /// </summary>
    public async Task<IReadOnlyList<Beobachtung>> GelerntAsync(CancellationToken ct = default)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Get, "api/steckbrief/gelernt");
        Kennung(anfrage);
        using var antwort = await _http.SendAsync(anfrage, ct);
        if (!antwort.IsSuccessStatusCode) return Array.Empty<Beobachtung>();

        using var doc = JsonDocument.Parse(await antwort.Content.ReadAsStringAsync(ct));
        return doc.RootElement.EnumerateArray()
            .Select(b => new Beobachtung(b.GetProperty("id").GetInt64(), b.GetProperty("aussage").GetString() ?? "", b.GetProperty("gesehen").GetInt32(), b.GetProperty("gesichert").GetBoolean()))
            .ToList();
    }

    /// <summary>
    /// The id goes into the path. Errors surface through EnsureSuccessStatusCode as
    /// HttpRequestException without the server's message, unlike the LiesFehler-based methods.
    /// </summary>
    public async Task GelerntVerwerfenAsync(long id, CancellationToken ct = default)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Delete, $"api/steckbrief/gelernt/{id}");
        Kennung(anfrage);
        using var antwort = await _http.SendAsync(anfrage, ct);
        antwort.EnsureSuccessStatusCode();
    }

    // Fordert einen Bestätigungscode an die angegebene Adresse an.
    public async Task SteckbriefCodeAsync(string email, bool einverstanden = false, CancellationToken ct = default)
    {
        // Requests a confirmation code. The address and the consent flag go out as they are, and
        // einverstanden is false unless the caller passes true.
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, "api/steckbrief/code")
        {
            Content = JsonContent.Create(new { email, einverstanden })
        };
        Kennung(anfrage);
        using var antwort = await _http.SendAsync(anfrage, ct);
        if (!antwort.IsSuccessStatusCode)
            throw new InvalidOperationException(LiesFehler(await antwort.Content.ReadAsStringAsync(ct), (int)antwort.StatusCode));
    }

    // Bestätigt den Code. Liefert der Server einen Zugang, wird er übernommen und gemeldet.
    public async Task<Zuordnung> SteckbriefBestaetigenAsync(string email, string code, bool einverstanden = false, CancellationToken ct = default)
    {
        // Zugang is assigned before the event fires, so handlers that read Zugang already see the
        // new value, and every later request sends it through Kennung. A null or empty "zugang"
        // leaves the current one in place and raises no event.
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, "api/steckbrief/bestaetigen")
        {
            Content = JsonContent.Create(new { email, code, einverstanden })
        };
        Kennung(anfrage);
        using var antwort = await _http.SendAsync(anfrage, ct);
        var leib = await antwort.Content.ReadAsStringAsync(ct);
        if (!antwort.IsSuccessStatusCode)
            throw new InvalidOperationException(LiesFehler(leib, (int)antwort.StatusCode));

        using var doc = JsonDocument.Parse(leib);
        var wurzel = doc.RootElement;
        if (wurzel.TryGetProperty("zugang", out var z))
        {
            var neu = z.GetString();
            if (!string.IsNullOrEmpty(neu))
            {
                Zugang = neu;
                ZugangGeaendert?.Invoke(neu);
            }
        }
        // "uebernommen" must be a JSON boolean when present; when it is absent the result is
        // false.
        var uebernommen = wurzel.TryGetProperty("uebernommen", out var u) && u.GetBoolean();
        var text = wurzel.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
        return new Zuordnung(uebernommen, text);
    }

    // Nächster Schritt der geführten Steckbrief-Aufnahme anhand der bisherigen Fragen und Antworten.
    public async Task<Aufnahmeschritt> SteckbriefFrageAsync(IReadOnlyList<(string Frage, string Antwort)> bisher, string tiefe = "kurz", string material = "", CancellationToken ct = default)
    {
        // Each step sends the full question-and-answer history, so the caller has to accumulate
        // the pairs and pass them again. The provider value in the body is a fixed string. No
        // Clone is needed because all values become strings before doc is disposed, but a missing
        // "ergebnis" throws.
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, "api/steckbrief/frage")
        {
            Content = JsonContent.Create(new
            {
                bisher = bisher.Select(b => new { frage = b.Frage, antwort = b.Antwort }),
                tiefe,
                material,
                anbieter = "claude"
            })
        };
        Kennung(anfrage);
        using var antwort = await _http.SendAsync(anfrage, ct);
        var leib = await antwort.Content.ReadAsStringAsync(ct);
        if (!antwort.IsSuccessStatusCode)
            throw new InvalidOperationException(LiesFehler(leib, (int)antwort.StatusCode));

        using var doc = JsonDocument.Parse(leib);
        var ergebnis = doc.RootElement.GetProperty("ergebnis");
        var fertig = ergebnis.TryGetProperty("fertig", out var f) && f.GetBoolean();
        var frage = ergebnis.TryGetProperty("frage", out var fr) ? fr.GetString() ?? "" : "";
        var beispiel = ergebnis.TryGetProperty("beispiel", out var b) ? b.GetString() ?? "" : "";
        var text = ergebnis.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
        var anleitung = ergebnis.TryGetProperty("anleitung", out var a) ? a.GetString() ?? "" : "";
        return new Aufnahmeschritt(fertig, frage, beispiel, text, anleitung);
    }

    /// <summary>
    /// Stores the profile text and instructions on the server; an error status throws with the
    /// LiesFehler text.
    /// </summary>
    public async Task SteckbriefSpeichernAsync(string text, string anleitung = "", CancellationToken ct = default)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, "api/steckbrief/speichern")
        {
            Content = JsonContent.Create(new { text, anleitung })
        };
        Kennung(anfrage);
        using var antwort = await _http.SendAsync(anfrage, ct);
        if (!antwort.IsSuccessStatusCode)
            throw new InvalidOperationException(LiesFehler(await antwort.Content.ReadAsStringAsync(ct), (int)antwort.StatusCode));
    }

    // Überspringt die Steckbrief-Aufnahme; liefert die Anzahl bisheriger Überspringungen, bei Fehler 0.
    public async Task<int> SteckbriefUeberspringenAsync(CancellationToken ct = default)
    {
        // The body is read before the status check. Any error status returns 0, which looks the
        // same as a real count of 0, while network errors still throw.
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, "api/steckbrief/ueberspringen");
        Kennung(anfrage);
        using var antwort = await _http.SendAsync(anfrage, ct);
        var leib = await antwort.Content.ReadAsStringAsync(ct);
        if (!antwort.IsSuccessStatusCode) return 0;

        using var doc = JsonDocument.Parse(leib);
        return doc.RootElement.GetProperty("uebersprungen").GetInt32();
    }

    /// <summary>
    /// Deletes the stored profile on the server. Like GelerntVerwerfenAsync, it reports errors only
    /// through EnsureSuccessStatusCode.
    /// </summary>
    public async Task SteckbriefLoeschenAsync(CancellationToken ct = default)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Delete, "api/steckbrief");
        Kennung(anfrage);
        using var antwort = await _http.SendAsync(anfrage, ct);
        antwort.EnsureSuccessStatusCode();
    }

    // Kennzeichnet die Anfrage mit Schlüssel, Rechner, Benutzer, Fassung, Zugang und Programm.
    private void Kennung(HttpRequestMessage anfrage)
    {
        // This runs once per new message, so each header appears once. Machine and user name
        // always go out, and the other headers only when their value is non-empty, which means the
        // Zugang header disappears after AbmeldenAsync.
        if (_marke.Schluessel.Length > 0)
            anfrage.Headers.Add("X-KGPilot-Schluessel", _marke.Schluessel);
        anfrage.Headers.Add("X-KGPilot-Rechner", Environment.MachineName);
        anfrage.Headers.Add("X-KGPilot-Benutzer", Environment.UserName);
        if (_marke.Fassung.Length > 0)
            anfrage.Headers.Add("X-KGPilot-Fassung", _marke.Fassung);
        if (Zugang.Length > 0)
            anfrage.Headers.Add("X-KGPilot-Zugang", Zugang);
        if (_marke.Name.Length > 0)
            anfrage.Headers.Add("X-KGPilot-Programm", _marke.Name);
    }

    public async Task<string> DiktatAsync(byte[] ton, string dateiname, CancellationToken ct = default)
    {
        using var inhalt = new MultipartFormDataContent();
        // The form field here is "datei", while AnhangAsync uses "file".
        inhalt.Add(new ByteArrayContent(ton), "datei", dateiname);

        // Der Sprachanbieter steht serverseitig fest;
        // die Anwendung sendet dafür keinen Anbieter und keinen Modellnamen.
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, "api/sprache")
        {
            Content = inhalt
        };
        Kennung(anfrage);

        using var antwort = await _http.SendAsync(anfrage, ct);
        var leib = await antwort.Content.ReadAsStringAsync(ct);
        if (!antwort.IsSuccessStatusCode)
            throw new InvalidOperationException(LiesFehler(leib, (int)antwort.StatusCode));

        using var doc = JsonDocument.Parse(leib);
        // A success body without "text" throws KeyNotFoundException; a null text gives "".
        return doc.RootElement.GetProperty("text").GetString() ?? "";
    }


    // Prüft die Freigabe beim Server. Bei einer Fehlerantwort kommt nicht erlaubt und
    // unklar zurück — es wird nicht behauptet, der Rechner sei freigeschaltet.
    public async Task<Freigabeantwort> FreigabeAsync(string rechner, CancellationToken ct = default)
    {
        // The machine name is escaped for the query string, so "PC 01" is sent as "PC%2001".
        using var anfrage = new HttpRequestMessage(HttpMethod.Get, "api/freigabe?rechner=" + Uri.EscapeDataString(rechner));
        Kennung(anfrage);
        using var antwort = await _http.SendAsync(anfrage, ct);
        var leib = await antwort.Content.ReadAsStringAsync(ct);
        // On an error status the result is erlaubt false and unklar true, with the server's
        // message as grund, empty conditions and no quota.
        if (!antwort.IsSuccessStatusCode)
            return new Freigabeantwort(false, true, LiesFehler(leib, (int)antwort.StatusCode), false, "", false, "", "", null);

        using var doc = JsonDocument.Parse(leib);
        var wurzel = doc.RootElement;
        // "erlaubt" is required. "unklar" and "veraltet" default to false, "oeffentlich" counts
        // only as a literal true, and the strings default to "".
        var erlaubt = wurzel.GetProperty("erlaubt").GetBoolean();
        var unklar = wurzel.TryGetProperty("unklar", out var u) && u.GetBoolean();
        var grund  = wurzel.TryGetProperty("grund",  out var g) ? g.GetString() ?? "" : "";
        var veraltet = wurzel.TryGetProperty("veraltet", out var v) && v.GetBoolean();
        var soll     = wurzel.TryGetProperty("sollFassung", out var sf) ? sf.GetString() ?? "" : "";
        var oeffentlich = wurzel.TryGetProperty("oeffentlich", out var oe) && oe.ValueKind == JsonValueKind.True;

        // Bedingungstext der angegebenen Art aus "bedingungen", sonst leer.
        string Bedingung(string art) =>
            wurzel.TryGetProperty("bedingungen", out var b) && b.ValueKind == JsonValueKind.Object
            && b.TryGetProperty(art, out var t) ? t.GetString() ?? "" : "";

        // The quota stays null when the reply has no "kontingent"; otherwise it is read by
        // Kontingentstand.Lesen.
        Kontingentstand? kontingent = null;
        if (wurzel.TryGetProperty("kontingent", out var k))
            kontingent = Kontingentstand.Lesen(k);

        return new Freigabeantwort(erlaubt, unklar, grund, veraltet, soll, oeffentlich, Bedingung("nutzung"), Bedingung("datenschutz"), kontingent);
    }

    // Liefert den Kontingentstand; null, wenn der Server nicht erreichbar ist oder ablehnt.
    public async Task<Kontingentstand?> KontingentAsync(CancellationToken ct = default)
    {
        // Catching everything, cancellation included, means callers only ever see a status or
        // null.
        try
        {
            using var anfrage = new HttpRequestMessage(HttpMethod.Get, "api/kontingent");
            Kennung(anfrage);
            using var antwort = await _http.SendAsync(anfrage, ct);
            if (!antwort.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await antwort.Content.ReadAsStringAsync(ct));
            return Kontingentstand.Lesen(doc.RootElement);
        }
        catch { return null; }
    }

    // Meldet den Zugang ab. Lokales Löschen ist Sache der Oberfläche.
    public async Task AbmeldenAsync(CancellationToken ct = default)
    {
        // The server's reply is ignored even when it is an error. Failures and cancellation are
        // swallowed, and clearing Zugang plus raising the event always happen afterwards.
        try
        {
            using var anfrage = new HttpRequestMessage(HttpMethod.Post, "api/abmelden");
            Kennung(anfrage);
            using var _ = await _http.SendAsync(anfrage, ct);
        }
        catch { /* lokales Löschen gelingt auch ohne Server-Antwort */ }
        Zugang = "";
        ZugangGeaendert?.Invoke("");
    }

    /// <summary>
    /// Called by Anmeldewaechter while the request is still in progress, so handlers run before the
    /// awaiting caller gets the 401 response.
    /// </summary>
    internal void AnmeldungVerlangtMelden() => AnmeldungVerlangt?.Invoke();

    // Lässt ein Bild erzeugen, wahlweise mit Vorlagenbildern. Liefert die Bilddaten.
    public async Task<byte[]> BildAsync(string beschreibung, string format, string qualitaet = "auto", bool transparent = false, string dateiformat = "png", IReadOnlyList<(byte[] Daten, string Art)>? vorlagen = null, CancellationToken ct = default)
    {
        // An empty or missing template list is sent as JSON null. Otherwise each template goes out
        // as base64 text with its kind as "typ", for example 3 bytes become 4 characters.
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, "api/bild")
        {
            Content = JsonContent.Create(new
            {
                beschreibung,
                format,
                qualitaet,
                transparent,
                dateiformat,
                vorlagen = vorlagen == null || vorlagen.Count == 0
                    ? null
                    : vorlagen.Select(v => new { daten = Convert.ToBase64String(v.Daten), typ = v.Art }).ToList()
            })
        };
        Kennung(anfrage);

        using var antwort = await _http.SendAsync(anfrage, ct);
        var leib = await antwort.Content.ReadAsStringAsync(ct);
        if (!antwort.IsSuccessStatusCode)
            throw new InvalidOperationException(LiesFehler(leib, (int)antwort.StatusCode));

        using var doc = JsonDocument.Parse(leib);
        // The image comes back as a base64 string. A null "bild" throws with the message below, a
        // missing one throws KeyNotFoundException, and invalid base64 throws FormatException.
        return Convert.FromBase64String(doc.RootElement.GetProperty("bild").GetString()
            ?? throw new InvalidOperationException("Der Server hat keine Bilddaten geliefert."));
    }

    /// <summary>
    /// Keys are checked in a fixed order (t, phase, anon, kosten, error) and the first match wins,
    /// so {"t":"x","error":"y"} becomes a Text event.
    /// </summary>
    private static Ereignis? Deute(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var wurzel = doc.RootElement;

        if (wurzel.TryGetProperty("t", out var t))
            return new Ereignis.Text(t.GetString() ?? "");

        if (wurzel.TryGetProperty("phase", out var phase))
            return new Ereignis.Phase(
                phase.GetProperty("id").GetString() ?? "",
                phase.GetProperty("text").GetString() ?? "");

        if (wurzel.TryGetProperty("anon", out var a))
        {
            // A missing count means 0 and a missing flag false; a "sitzung" string that is not a
            // GUID throws, so FrageAsync drops the whole line.
            var n = a.TryGetProperty("ersetzungen", out var er) ? er.GetInt32() : 0;
            var llm = a.TryGetProperty("llmGenutzt", out var lm) && lm.GetBoolean();
            // Ohne Sitzungskennung vom Server bleibt die Sitzung leer.
            var s = a.TryGetProperty("sitzung", out var se) && se.ValueKind != JsonValueKind.Null ? se.GetGuid() : (Guid?)null;
            return new Ereignis.Anonymisiert(n, llm, s);
        }

        if (wurzel.TryGetProperty("kosten", out var k))
        {
            // "bekannt" is required. Euro stays null when it is absent or JSON null, which keeps
            // an unknown amount apart from a cost of 0; token counts default to 0.
            var bekannt = k.GetProperty("bekannt").GetBoolean();
            var euro = k.TryGetProperty("euro", out var e) && e.ValueKind != JsonValueKind.Null
                ? e.GetDecimal() : (decimal?)null;
            var ein = k.TryGetProperty("eingabe", out var ei) ? ei.GetInt32() : 0;
            var aus = k.TryGetProperty("ausgabe", out var au) ? au.GetInt32() : 0;
            var modell = k.TryGetProperty("modell", out var m) ? m.GetString() ?? "" : "";
            return new Ereignis.Kosten(bekannt, euro, ein, aus, modell);
        }

        // A stream-level error becomes a Fehler event; a null message falls back to a generic
        // text.
        if (wurzel.TryGetProperty("error", out var fehler))
            return new Ereignis.Fehler(fehler.GetString() ?? "Unbekannter Fehler");

        return null;
    }

    // Fehlermeldung aus dem Server-Rumpf. Die Server-Texte sind bereits nutzer-verständlich
    // und werden unverändert weitergereicht. Ohne JSON-Rumpf bleibt es bei einem
    // lesbaren Hinweis nach Statuscode.
    private static string LiesFehler(string leib, int status)
    {
        // For status 429 with body {"error":"Budget erschöpft"} the server text is returned as is.
        // An empty or HTML body, a non-object root or a non-string error all end in the catch and
        // fall through to the status text, and {"error":null} gives "Server meldet 429.".
        try
        {
            using var doc = JsonDocument.Parse(leib);
            if (doc.RootElement.TryGetProperty("error", out var fehler))
                return fehler.GetString() ?? $"Server meldet {status}.";
        }
        catch { /* kein JSON-Rumpf */ }

        // Only 401 and 429 have fixed texts, so a 500 without a JSON error becomes "Server meldet
        // 500.".
        return status switch
        {
            401 => "Diese Anwendung ist nicht berechtigt. Bitte bei der IT melden.",
            429 => "Zu viele Anfragen oder Tagesbudget erreicht. Bitte später erneut versuchen.",
            _ => $"Server meldet {status}.",
        };
    }

    // Erkennt einen Anmeldezwang des Servers: Antwort 401 mit "anmelden":true im Rumpf
    // wird über AnmeldungVerlangt gemeldet; die Antwort selbst geht unverändert weiter.
    private sealed class Anmeldewaechter(AssistClient client) : DelegatingHandler
    {
        /// <summary>
        /// Wraps every request sent through the client this class creates, and passes each request
        /// on before looking at the response.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken ct)
        {
            var antwort = await base.SendAsync(anfrage, ct);
            if (antwort.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Vor dem Lesen puffern, damit der Inhalt für den Aufrufer lesbar bleibt.
                await antwort.Content.LoadIntoBufferAsync();
                // This is a plain substring check on the exact text, so {"anmelden":true} matches
                // but {"anmelden": true} with a space does not.
                var wert = await antwort.Content.ReadAsStringAsync(ct);
                if (wert.Contains("\"anmelden\":true"))
                    client.AnmeldungVerlangtMelden();
            }
            // The response goes back unchanged whether or not the event was raised, so callers
            // still handle the 401 themselves.
            return antwort;
        }
    }
}
