/*
 * Holds the state of the chat view and sits between the view, the AssistClient and the
 * VerlaufSpeicher. The constructor wires up persistence of the stored login and the re-login
 * signal, then loads the stored conversations. FreigabePruefenAsync sets Freigegeben, and
 * SendenAsync and BildErzeugenAsync check it before any request is made. Most operations change
 * public properties and then call Melden, which raises Geaendert so the view redraws. Modell and
 * Anonymisieren are coupled: the "lokal" model forces anonymisation off while _anonWunsch keeps
 * the user's choice, and a server-side AnonPflicht takes precedence over stored values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalvoBex.Core;

namespace TalvoBex.Ui.Dienste;

public sealed class ChatDienst
{
    private readonly AssistClient _client;
    private readonly VerlaufSpeicher _speicher;
    private readonly Freigabestand _stand;
    /// <summary>
    /// The constructor never assigns this field, so it starts as null. ModelleLadenAsync then
    /// replaces it with the first listed model, because no entry matches null.
    /// </summary>
    private string _modell;
    public Marke Marke { get; }
    public List<Unterhaltung> Unterhaltungen { get; private set; } = [];
    public Unterhaltung? Aktuell { get; private set; }
    public List<Arbeitsschritt> Schritte { get; } = [];
    public bool Laeuft { get; private set; }
    public string? Fehler { get; private set; }
    public bool AnonPflicht { get; private set; }
    /// <summary>
    /// The user's own anonymisation choice. It is kept while "lokal" forces Anonymisieren to false,
    /// so the choice can be restored when switching back to another model.
    /// </summary>
    private bool _anonWunsch;
    public string Modell
    {
        get => _modell;
        set
        {
            // Reassigning the same model returns here, so _anonWunsch is not overwritten from the
            // checkbox. Oeffnen relies on this when a conversation uses the current model.
            if (_modell == value) return;
            // The checkbox is captured as the wish only when leaving a non-local model. On "lokal"
            // the checkbox is false by force, so capturing it there would lose the wish.
            if (!AnonErzwungen) _anonWunsch = Anonymisieren;
            _modell = value;
            // Bei der Standard-KI (lokal) wird nichts anonymisiert — die bleibt im Haus.
            if (AnonErzwungen)
            {
                Anonymisieren = false;
                return;
            }
            // Example: with the wish set to true, switching from "lokal" to "claude" turns
            // Anonymisieren back on. With AnonPflicht set, the result is true in every case.
            Anonymisieren = AnonPflicht || _anonWunsch;
        }
    }
    /// <summary>Bei der Standard-KI bleibt alles im Haus — nichts wird anonymisiert.</summary>
    public bool AnonErzwungen => _modell == "lokal";
    /// <summary>
    /// A single-entry fallback that stays in place until ModelleLadenAsync receives a non-empty
    /// list from the server.
    /// </summary>
    public IReadOnlyList<(string Wert, string Name)> Modelle { get; private set; } = [("claude", "Claude")];
    /// <summary>Angaben werden bei der nächsten Nachfrage ersetzt — Name, Firma, Adresse.</summary>
    public bool Anonymisieren { get; set; }
    public string NeuereFassung { get; private set; } = "";
    public bool FassungshinweisWeg { get; set; }
    public bool AssistentLaeuft { get; private set; }
    public bool BeratungLaeuft { get; private set; }
    /// <summary>
    /// AnhangHinzufuegenAsync cuts longer attachment texts to this length. A 75,000-character text
    /// keeps its first 60,000 characters.
    /// </summary>
    public const int MaxAnhangZeichen = 60_000;

    /// <summary>Mitgegebene Dateien, noch nicht mit der Frage abgeschickt.</summary>
    public List<(string Name, string Text, bool Gescannt)> Anhaenge { get; } = [];

    /// <summary>
    /// Filled from the Anonymisiert event during SendenAsync. It is reset to null at the start of
    /// each request and whenever a conversation is opened.
    /// </summary>
    public (int Ersetzungen, bool ModellGenutzt)? AnonInfo { get; private set; }
    /// <summary>
    /// This is non-null only while SendenAsync or BildErzeugenAsync runs. At any other time
    /// Abbrechen does nothing.
    /// </summary>
    private CancellationTokenSource? _abbruch;

    /// <summary>Wird nach jeder Änderung gemeldet — die Oberfläche zeichnet dann neu.</summary>
    public event Action? Geaendert;
    /// <summary>
    /// Stays null until FreigabePruefenAsync has run. SendenAsync and BildErzeugenAsync block only
    /// on an explicit false, so null lets requests through.
    /// </summary>
    public bool? Freigegeben { get; private set; }
    public string Freigabegrund { get; private set; } = "";

    public ChatDienst(Marke marke, AssistClient client, VerlaufSpeicher speicher, Freigabestand stand, Zugangsablage zugang)
    {
        Marke = marke;
        _client = client;
        _speicher = speicher;
        _stand = stand;
        // Gerät und Anmeldung, die beim letzten Mal eingerichtet wurden.
        _client.Zugang = zugang.Laden();
        // Jede Änderung landet sofort auf der Platte.
        _client.ZugangGeaendert += zugang.Speichern;
        // Abgelaufen, entzogen, für diesen Rechner nicht mehr freigegeben: zurück zur Prüfung.
        _client.AnmeldungVerlangt += () =>
        {
            // Once the state is already false, further signals cause no additional Melden calls.
            if (Freigegeben == false) return;
            Freigegeben = false;
            Freigabegrund = "Bitte melden Sie sich neu an.";
            Melden();
        };
        // The stored conversations are available as soon as the service exists, before any server
        // call is made.
        Neuladen();
    }

    public bool Oeffentlich { get; private set; }
    public string Nutzung { get; private set; } = "";
    public string Datenschutz { get; private set; } = "";
    public bool Einverstanden { get; set; }
    public Kontingentstand? Kontingent { get; private set; }

    /// <summary>Beim Öffnen und nach jeder Nachfrage — der Stand muss stimmen, nicht neu aus dem Verlauf kommen.</summary>
    public async Task KontingentAktualisierenAsync()
    {
        // A quota exists only for public access, which FreigabePruefenAsync records in
        // Oeffentlich. In every other case Kontingent is left unchanged.
        if (!Oeffentlich) return;
        Kontingent = await _client.KontingentAsync();
        Melden();
    }

    public async Task AbmeldenAsync()
    {
        await _client.AbmeldenAsync();
        // Die Prüfung greift wieder — ohne diese Rückstellung bliebe die Unterhaltung offen.
        Freigegeben = false;
        Freigabegrund = "";
        // Clears the quota that was shown for the account just signed out.
        Kontingent = null;
        Melden();
    }

    public async Task ModelleLadenAsync()
    {
        var liste = await _client.ModelleAsync();
        // This is read from the client after ModelleAsync returns. When the server requires
        // anonymisation, the checkbox is switched on unless "lokal" forces it off.
        AnonPflicht = _client.AnonymPflicht;
        if (AnonPflicht && !AnonErzwungen) Anonymisieren = true;
        // An empty list keeps the current Modelle and Modell and returns without calling Melden,
        // even if Anonymisieren was just changed.
        if (liste.Count == 0) return;
        Modelle = liste;
        // Beim ersten Start gibt es noch keinen gemerkten Wert. Ein alter darf nicht stehenbleiben.
        if (Modelle.All(m => m.Wert != Modell)) Modell = Modelle[0].Wert;
        Melden();
    }

    /// <summary>Anmeldung, Freischaltung, Versionsstand — einmal, bevor die Unterhaltung sichtbar wird.</summary>
    public async Task FreigabePruefenAsync()
    {
        // The machine name identifies this computer both in the server check and in the locally
        // kept confirmation in _stand.
        var rechner = Environment.MachineName;
        try
        {
            var a = await _client.FreigabeAsync(rechner);
            Oeffentlich = a.Oeffentlich;
            Nutzung = a.Nutzung;
            Datenschutz = a.Datenschutz;
            Kontingent = a.Kontingent;
            // Bestehende Zugänge haben die Nutzungsbedingungen implizit akzeptiert.
            if (a.Erlaubt) Einverstanden = true;
            // An empty string means there is no newer version to point out.
            NeuereFassung = a.Veraltet ? a.SollFassung : "";

            // A granted check records the confirmation for this machine, which SchonfristLaeuft
            // consults later. A definite refusal (not Unklar) discards the stored confirmation. An
            // unclear answer outside the grace period blocks but keeps the confirmation.
            if (a.Erlaubt) { _stand.Bestaetigen(rechner); Freigegeben = true; Freigabegrund = ""; }
            // Unklar: innerhalb der Schonfrist gilt die letzte Bestätigung weiter.
            else if (a.Unklar && _stand.SchonfristLaeuft(rechner)) { Freigegeben = true; Freigabegrund = "Die Freischaltung konnte nicht geprüft werden — es gilt vorübergehend die letzte Bestätigung."; }
            else { if (!a.Unklar) _stand.Verwerfen(); Freigegeben = false; Freigabegrund = a.Grund; }
        }
        catch (Exception e)
        {
            // Any exception, such as an unreachable server, is treated like an unclear answer. The
            // grace period decides, and otherwise the exception message becomes the reason.
            if (_stand.SchonfristLaeuft(rechner)) { Freigegeben = true; Freigabegrund = "Die Freischaltung konnte nicht geprüft werden — es gilt vorübergehend die letzte Bestätigung."; }
            else { Freigegeben = false; Freigabegrund = "Die Freischaltung ließ sich nicht prüfen: " + e.Message; }
        }
        Melden();
    }
    private void Melden() => Geaendert?.Invoke();
    public void Neuladen()
    {
        // Replaces the whole list with what the store returns. Aktuell is left as it was.
        Unterhaltungen = _speicher.Laden().ToList();
        Melden();
    }

    public void Oeffnen(Unterhaltung u)
    {
        Aktuell = u;
        Fehler = null;
        AnonInfo = null;
        Schritte.Clear();
        // Gemerktes Modell stellen.
        if (!string.IsNullOrEmpty(u.Anbieter)) Modell = u.Anbieter;
        _anonWunsch = u.Anonymisieren;
        // Für die Standard-KI nicht übernehmen — die bleibt im Haus. Eine Pflicht des Servers
        // gilt vor dem Gemerkten.
        Anonymisieren = !AnonErzwungen && (AnonPflicht || u.Anonymisieren);
        Melden();
    }

    public void NeueUnterhaltung()
    {
        // Die neue Unterhaltung übernimmt, was der Haken gerade zeigt (bei lokal den gemerkten Wunsch).
        var u = new Unterhaltung { Anonymisieren = AnonErzwungen ? _anonWunsch : Anonymisieren };
        // Inserted at the front, so the new conversation comes first in Unterhaltungen.
        Unterhaltungen.Insert(0, u);
        Oeffnen(u);
    }

    public void AllesLoeschen()
    {
        foreach (var u in Unterhaltungen.ToList())
            _speicher.Loeschen(u.Id);
        Unterhaltungen.Clear();
        Aktuell = null;
        // Leaves a fresh empty conversation open instead of none. Through Oeffnen this also calls
        // Melden.
        NeueUnterhaltung();
    }

    public void Loeschen(Unterhaltung u)
    {
        _speicher.Loeschen(u.Id);
        Unterhaltungen.Remove(u);
        // When the open conversation is deleted, the first remaining one becomes current without
        // going through Oeffnen. Schritte, Fehler and the model are therefore not reset. The
        // result is null when the list is empty.
        if (ReferenceEquals(Aktuell, u)) Aktuell = Unterhaltungen.FirstOrDefault();
        Melden();
    }

    public IReadOnlyList<Unterhaltung> Suchen(string begriff)
    {
        // A blank term returns the live list itself, not a filtered copy.
        if (string.IsNullOrWhiteSpace(begriff)) return Unterhaltungen;
        // Matches case-insensitively in the title or in any message text. For example, "rechnung"
        // finds a conversation titled "Offene Rechnung".
        return Unterhaltungen.Where(u => u.Titel.Contains(begriff, StringComparison.OrdinalIgnoreCase)
            || u.Beitraege.Any(b => b.Text.Contains(begriff, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    public void Abbrechen() => _abbruch?.Cancel();

    public async Task AnhangHinzufuegenAsync(byte[] daten, string dateiname)
    {
        Fehler = null;
        try
        {
            // The client returns a name, the extracted text, a third value that is discarded here,
            // and a flag that is stored as Gescannt.
            var (name, inhalt, _, bild) = await _client.AnhangAsync(daten, dateiname);
            if (string.IsNullOrWhiteSpace(inhalt))
            {
                Fehler = $"Aus \"{dateiname}\" ließ sich kein Text lesen.";
            }
            else
            {
                // The range slice keeps the first MaxAnhangZeichen characters and drops the rest
                // without any notice.
                if (inhalt.Length > MaxAnhangZeichen) inhalt = inhalt[..MaxAnhangZeichen];
                Anhaenge.Add((name, inhalt, bild));
            }
        }
        catch (Exception e)
        {
            Fehler = $"\"{dateiname}\" ließ sich nicht lesen: {e.Message}";
        }
        Melden();
    }

    public async Task<Formulierungshilfe?> BeratungAsync(Beitrag frage, Beitrag antwort, string kritik)
    {
        // The conversation is taken once, so the session and the cost land on it even when another
        // one is opened while the request runs.
        if (Aktuell is not { } u) return null;
        Fehler = null; BeratungLaeuft = true; Melden();
        try
        {
            // The session of the captured conversation is passed along and updated, so
            // anonymisation placeholders stay consistent across that conversation's requests.
            var hilfe = await _client.PromptHilfeAsync(frage.Text, antwort.Text, kritik, Modell, Anonymisieren, u.AnonSitzung);
            if (hilfe.Sitzung is { } s) u.AnonSitzung = s;
            // The cost is added to the criticised answer's existing total; for example, 0.02 plus
            // 0.005 gives 0.025. The conversation is saved only when a cost arrives.
            if (hilfe.Euro > 0)
            {
                antwort.Euro = (antwort.Euro ?? 0) + hilfe.Euro;
                _speicher.Sichern(u);
            }
            return hilfe;
        }
        catch (Exception e) { Fehler = "Die Formulierungshilfe hat nicht geklappt: " + e.Message; return null; }
        finally { BeratungLaeuft = false; Melden(); }
    }

    public async Task<Assistentfragen?> RueckfragenAsync(string wunsch)
    {
        Fehler = null; AssistentLaeuft = true; Melden();
        try
        {
            // Unlike BeratungAsync, this reads Aktuell again after the call. The returned session
            // therefore goes to whichever conversation is open by then.
            var fragen = await _client.AssistentFragenAsync(wunsch, Modell, Anonymisieren, Aktuell?.AnonSitzung);
            if (fragen.Sitzung != null && Aktuell != null) Aktuell.AnonSitzung = fragen.Sitzung;
            return fragen;
        }
        catch (Exception e) { Fehler = "Der Assistent hat gerade nicht geantwortet: " + e.Message; return null; }
        finally { AssistentLaeuft = false; Melden(); }
    }

    /// <summary>
    /// Unlike RueckfragenAsync, Fehler is neither cleared beforehand nor set on failure. Any
    /// exception simply yields null.
    /// </summary>
    public async Task<Dateiideen?> DateiIdeenAsync(string name, string text)
    {
        AssistentLaeuft = true; Melden();
        try
        {
            // The extension is passed without the dot and in lower case. "Bericht.PDF" gives
            // "pdf", and a name without an extension gives an empty string.
            var ideen = await _client.DateiIdeenAsync(name,
                Path.GetExtension(name).TrimStart('.').ToLowerInvariant(), text, Modell, Anonymisieren, Aktuell?.AnonSitzung);
            if (ideen.Sitzung != null && Aktuell != null) Aktuell.AnonSitzung = ideen.Sitzung;
            return ideen;
        }
        catch { return null; }
        finally { AssistentLaeuft = false; Melden(); }
    }

    /// <summary>Ersteinrichtung: wird bei jedem Start geprüft, solange sie nicht da ist.</summary>
    public bool AufnahmeOffen { get; private set; }
    /// <summary>Drei Mal übersprungen — dann ist die Ersteinrichtung Pflicht.</summary>
    public bool AufnahmePflicht { get; private set; }
    /// <summary>Der Text, der bei jeder Anfrage vorangeht.</summary>
    public string Steckbrief { get; private set; } = "";
    public string? Email { get; private set; }
    public string Anleitung { get; private set; } = "";

    public async Task AufnahmePruefenAsync()
    {
        try
        {
            var st = await _client.SteckbriefAsync();
            Steckbrief = st.Text; Email = st.Email; Anleitung = st.Anleitung;
            // Setup counts as open while the server reports it unfinished. Whether it is mandatory
            // also comes from the server.
            AufnahmeOffen = !st.Fertig; AufnahmePflicht = st.Pflicht;
        }
        catch { AufnahmeOffen = false; }   // Server nicht erreichbar — nicht jeden Start blockieren
        Melden();
    }
    public Task<Aufwand?> AufwandAsync() => _client.AufwandAsync();

    public Task<IReadOnlyList<Beobachtung>> GelerntAsync() => _client.GelerntAsync();
    public Task GelerntVerwerfenAsync(long id) => _client.GelerntVerwerfenAsync(id);

    /// <summary>Ersteinrichtung: Code schicken, prüfen, übernehmen.</summary>
    public Task SteckbriefCodeAsync(string email) => _client.SteckbriefCodeAsync(email, Einverstanden);
    public async Task<Zuordnung> SteckbriefBestaetigenAsync(string email, string code)
    {
        // The e-mail address is kept whether or not Uebernommen is set. Only an accepted code
        // replaces Steckbrief and closes setup.
        var z = await _client.SteckbriefBestaetigenAsync(email, code, Einverstanden);
        Email = email;
        if (z.Uebernommen) { Steckbrief = z.Text; AufnahmeOffen = false; AufnahmePflicht = false; }
        Melden();
        return z;
    }

    public Task<Aufnahmeschritt?> AufnahmeFrageAsync(IReadOnlyList<(string Frage, string Antwort)> bisher, string tiefe = "kurz", string material = "")
        => _client.SteckbriefFrageAsync(bisher, tiefe, material);
    /// <summary>Übernehmen: die Zusammenfassung wird der Steckbrief.</summary>
    public async Task AufnahmeSichernAsync(string text, string? anleitung = null)
    {
        // Without an explicit instruction, the current Anleitung is sent again, so saving the
        // profile text does not clear it.
        var eigen = anleitung ?? Anleitung;
        await _client.SteckbriefSpeichernAsync(text, eigen);
        Steckbrief = text; Anleitung = eigen; AufnahmeOffen = false; AufnahmePflicht = false; Melden();
    }
    public async Task AufnahmeVerschiebenAsync()
    {
        var n = await _client.SteckbriefUeberspringenAsync();
        // The server returns the skip count. From the third skip on (n >= 3), setup becomes
        // mandatory at the next check.
        AufnahmeOffen = false; AufnahmePflicht = n >= 3; Melden();
    }
    /// <summary>Den Steckbrief verwerfen — die Ersteinrichtung beginnt von vorn.</summary>
    public async Task SteckbriefLoeschenAsync()
    {
        await _client.SteckbriefLoeschenAsync();
        // Reopens setup directly, without a new AufnahmePruefenAsync call.
        Steckbrief = ""; AufnahmeOffen = true; AufnahmePflicht = false; Melden();
    }

    /// <summary>Gesprochene Antwort als Text.</summary>
    public Task<string> DiktatAsync(byte[] ton) => _client.DiktatAsync(ton, "aufnahme.webm");

    public async Task BewertenAsync(Beitrag b, int wert)
    {
        // Example: rating 1 and then 1 again gives 0, while rating 1 and then -1 gives -1. The
        // rating is saved only if a conversation is open.
        b.Bewertung = b.Bewertung == wert ? 0 : wert;   // nochmal gleiche Wertung: aufheben
        if (Aktuell is { } u) _speicher.Sichern(u);
        Melden();
        await Task.CompletedTask;
    }

    public void AnhangEntfernen(string name)
    {
        // Removes every attachment with that name, so two files with the same name are both
        // removed.
        Anhaenge.RemoveAll(a => a.Name == name);
        Melden();
    }

    public async Task SendenAsync(string frage)
    {
        // Input is ignored while a request runs, which keeps _abbruch and Schritte tied to a
        // single request.
        if (Laeuft || string.IsNullOrWhiteSpace(frage)) return;
        // Only a definite refusal blocks sending, and the stored reason is shown as the error.
        if (Freigegeben is false) { Fehler = Freigabegrund; Melden(); return; }
        if (Aktuell == null) NeueUnterhaltung();
        var u = Aktuell!;
        Fehler = null;
        AnonInfo = null;
        Schritte.Clear();
        Laeuft = true;
        // The model and the checkbox are stored on the conversation so that Oeffnen can restore
        // them later.
        u.Anbieter = Modell;
        u.Anonymisieren = Anonymisieren;
        var wortlaut = frage.Trim();
        // Anhänge kommen mit, als Blöcke vor der Frage.
        if (Anhaenge.Count > 0)
        {
            // Example: attachment "a.txt" with text "x" and the question "Frage" yield the block
            // for a.txt, a blank line, and then "Frage".
            var bloecke = Anhaenge.Select(a => $"<datei name=\"{a.Name}\">\n{a.Text}\n</datei>");
            wortlaut = string.Join("\n\n", bloecke) + "\n\n" + wortlaut;
        }
        // The message keeps only the attachment names, because their text is already part of Text.
        u.Beitraege.Add(new Beitrag { Rolle = "user", Text = wortlaut, Anhaenge = Anhaenge.Select(a => a.Name).ToList() });
        // Attachments are used for one question and cleared before the request starts.
        Anhaenge.Clear();
        // An empty answer is added up front so that streamed pieces show up as they arrive.
        var antwort = new Beitrag { Rolle = "assistant", Text = "" };
        u.Beitraege.Add(antwort);
        // The title is set only on the first exchange, where the two messages just added make
        // Count equal to 2.
        if (u.Beitraege.Count <= 2) u.TitelAusInhalt();
        Melden();
        _abbruch = new CancellationTokenSource();
        // The first step's label depends on whether anonymisation runs before the request.
        var schritt = Beginnen(Anonymisieren ? "Anfrage wird vorbereitet" : "Anfrage läuft");
        try
        {
            // Events are handled in arrival order, and Melden is called after each one.
            await foreach (var e in _client.FrageAsync(u, Anonymisieren, Modell, _abbruch.Token))
            {
                switch (e)
                {
                    case Ereignis.Phase p:
                        // A phase closes the running step and opens the next, so Schritte forms a
                        // timeline of the request.
                        schritt.Ende = DateTimeOffset.Now;
                        schritt = Beginnen(p.Beschriftung);
                        break;
                    case Ereignis.Anonymisiert a:
                        AnonInfo = (a.Ersetzungen, a.ModellGenutzt);
                        // Die Sitzung muss stimmen, bevor der Verlauf am Ende gesichert wird —
                        // sonst Decodierung mit anderen Platzhaltern als beim Anonymisieren.
                        if (a.Sitzung != null) u.AnonSitzung = a.Sitzung;
                        schritt.Beschriftung = a.ModellGenutzt
                            ? $"{a.Ersetzungen} Angaben ersetzt"
                            : $"{a.Ersetzungen} Angaben ersetzt (nur feste Regeln)";
                        break;
                    case Ereignis.Text t:
                        antwort.Text += t.Stueck;
                        break;
                    case Ereignis.Kosten k:
                        // Cost events overwrite the answer's cost rather than adding to it, unlike
                        // BeratungAsync.
                        antwort.Euro = k.Euro;
                        antwort.Modell = k.Modell;
                        break;
                    case Ereignis.Fehler f:
                        // A reported error is shown, but the stream continues to be read.
                        Fehler = f.Meldung;
                        break;
                }
                Melden();
            }
        }
        catch (OperationCanceledException) { Fehler = "Abgebrochen."; }
        catch (Exception e) { Fehler = "Verbindung fehlgeschlagen: " + e.Message; }
        finally
        {
            schritt.Ende = DateTimeOffset.Now;
            Laeuft = false;
            _abbruch = null;
            // An answer that got no text, for example after a cancel or an early failure, is
            // removed before saving.
            if (string.IsNullOrWhiteSpace(antwort.Text)) u.Beitraege.Remove(antwort);
            _speicher.Sichern(u);
            Melden();
        }
        // The quota refresh is not awaited, and its exceptions are not observed here.
        _ = KontingentAktualisierenAsync();   // nach der Nachfrage stimmt die Angabe schon
    }

    /// <summary>Ein oder mehr Bilder als Vorlage dem Bild-Modell übergeben, das erste als Gerüst.</summary>
    public async Task BildErzeugenAsync(string beschreibung, string format, string qualitaet = "auto",
        bool transparent = false, string dateiformat = "png",
        IReadOnlyList<(byte[] Daten, string Art)>? vorlagen = null)
    {
        if (Laeuft || string.IsNullOrWhiteSpace(beschreibung)) return;
        if (Freigegeben is false) { Fehler = Freigabegrund; Melden(); return; }
        if (Aktuell == null) NeueUnterhaltung();
        var u = Aktuell!;
        Fehler = null;
        AnonInfo = null;
        Schritte.Clear();
        Laeuft = true;
        u.Anbieter = Modell;

        // Only the first template is filed with the question, while all templates are still passed
        // to the client.
        var frage = new Beitrag { Rolle = "user", Text = beschreibung.Trim() };
        // Bilder werden als Dateien abgelegt, nicht im Verlauf — der ist sonst schnell mehrere MB groß.
        if (vorlagen is { Count: > 0 })
            frage.BildDatei = _speicher.BildAblegen(vorlagen[0].Daten);
        u.Beitraege.Add(frage);
        // Count <= 1 means the question just added is the conversation's first message.
        if (u.Beitraege.Count <= 1) u.TitelAusInhalt();
        Melden();

        // Example label: three templates give "3 Vorlagen werden zusammengeführt".
        var schritt = Beginnen(vorlagen is { Count: > 0 }
            ? (vorlagen.Count == 1 ? "Vorlage wird geändert" : $"{vorlagen.Count} Vorlagen werden zusammengeführt")
            : "Bild wird erzeugt");
        _abbruch = new CancellationTokenSource();
        try
        {
            var bytes = await _client.BildAsync(beschreibung.Trim(), format, qualitaet, transparent, dateiformat, vorlagen, _abbruch.Token);
            var datei = _speicher.BildAblegen(bytes);
            // No empty answer is added beforehand, so an answer appears only on success.
            u.Beitraege.Add(new Beitrag { Rolle = "assistant", Text = "", BildDatei = datei });
        }
        catch (OperationCanceledException) { Fehler = "Abgebrochen."; }
        catch (Exception e) { Fehler = e.Message; }
        finally
        {
            schritt.Ende = DateTimeOffset.Now;
            Laeuft = false;
            _abbruch = null;
            // The question is saved even when generation failed or was cancelled.
            _speicher.Sichern(u);
            Melden();
        }
        _ = KontingentAktualisierenAsync();
    }

    public string? BildPfad(string dateiname) => _speicher.BildPfad(dateiname);

    /// <summary>
    /// Adds the step to Schritte and returns it so the caller can set Ende or change the label
    /// later.
    /// </summary>
    private Arbeitsschritt Beginnen(string text)
    {
        var s = new Arbeitsschritt { Beschriftung = text };
        Schritte.Add(s);
        return s;
    }

    private void NeuAnmeldenVerlangen()
    {
        // Zurück zur Prüfung, sofern die Freigabe nicht schon verweigert ist.
        if (Freigegeben is false) return;
        Freigegeben = false;
        Freigabegrund = "Bitte melden Sie sich neu an.";
        Melden();
    }
}
