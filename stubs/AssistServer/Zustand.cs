// Teil des Stellvertreters für den KI-Server der Organisation (siehe Program.cs): sein Stand im Speicher.
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace AssistServer;

/// <summary>Ein Modell mit seinem Preis in Euro je Million Wortteile, für Eingabe und Ausgabe.</summary>
public sealed record Modell(string Id, string Name, decimal Ein, decimal Aus)
{
    public decimal Euro(int eingabe, int ausgabe) => Math.Round((eingabe * Ein + ausgabe * Aus) / 1_000_000m, 6);
}

/// <summary>Was der Server über eine Adresse weiß: Steckbrief, Gelerntes und die Zähler des Tages.</summary>
public sealed class Profil(string email)
{
    public string Email { get; } = email;
    public string Text = "", Anleitung = "";
    public bool Fertig;
    public int Uebersprungen;
    public readonly List<Beobachtung> Gelernt = [];
    public readonly HashSet<string> Verworfen = [];
    public readonly Dictionary<string, int> Heute = [];
    public DateOnly Tag;

    public bool Pflicht => !Fertig && Uebersprungen >= 3;

    /// <summary>Was jede Frage begleitet: Steckbrief, Anleitung und das Gesicherte.</summary>
    public int Begleitzeichen => Text.Length + Anleitung.Length + Gelernt.Where(g => g.Gesichert).Sum(g => g.Aussage.Length);
}

public sealed class Beobachtung(long id, string aussage)
{
    public long Id { get; } = id;
    public string Aussage { get; } = aussage;
    public int Gesehen { get; set; } = 1;
    public bool Gesichert => Gesehen >= 3;
}

/// <summary>Platzhalter einer Unterhaltung: dieselbe Angabe bekommt immer denselben Platzhalter.</summary>
public sealed class Sitzung
{
    private static readonly (string Art, Regex Muster)[] Regeln =
    [
        ("EMAIL", new Regex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+")),
        ("TELEFON", new Regex(@"(?<![\w+])(\+\d{2}|0)\d[\d /()-]{5,}\d")),
    ];

    public Guid Id { get; } = Guid.NewGuid();
    private readonly Dictionary<string, string> _platzhalter = [];

    /// <summary>Ersetzt nach festen Regeln; liefert den Text und wie viele Angaben ersetzt wurden.</summary>
    public (string Text, int Anzahl) Ersetzen(string text)
    {
        var anzahl = 0;
        foreach (var (art, muster) in Regeln)
            text = muster.Replace(text, m =>
            {
                anzahl++;
                lock (_platzhalter)
                {
                    if (!_platzhalter.TryGetValue(m.Value, out var p))
                        _platzhalter[m.Value] = p = $"[{art}_{_platzhalter.Count(x => x.Value.StartsWith("[" + art)) + 1}]";
                    return p;
                }
            });
        return (text, anzahl);
    }

    public string Zurueck(string text)
    {
        lock (_platzhalter)
            return _platzhalter.Aggregate(text, (t, p) => t.Replace(p.Value, p.Key));
    }
}

/// <summary>Der ganze Stand des Servers, im Speicher; Einstellungen aus appsettings.json oder der Befehlszeile.</summary>
public sealed class Zustand(IConfiguration einstellungen)
{
    public static readonly Modell[] Modelle =
    [
        new("claude", "Claude", 2.76m, 13.8m),
        new("openai", "OpenAI", 2.3m, 9.2m),
        new("lokal", "MIT.KI", 0, 0),
    ];

    private static readonly string[] Wegwerf = ["wegwerfmail.de", "trashmail.com", "mailinator.com", "10minutemail.com", "guerrillamail.com", "temp-mail.org", "yopmail.com"];

    public string Mandant { get; } = einstellungen["Mandant"] ?? "Stellvertreter";
    public bool Oeffentlich { get; } = einstellungen.GetValue<bool>("Oeffentlich");
    public bool AnonymPflicht { get; } = einstellungen.GetValue<bool>("AnonymPflicht");
    public string SollFassung { get; } = einstellungen["SollFassung"] ?? "";
    private readonly string[] _domaenen = (einstellungen["Domaenen"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    private readonly IConfiguration _kontingent = einstellungen.GetSection("Kontingent");

    private readonly Lock _sperre = new();
    private readonly Dictionary<string, (string Code, DateTime Bis)> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _zugaenge = [];
    private readonly Dictionary<string, Profil> _profile = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, Sitzung> _sitzungen = [];
    private long _letzteId;

    public static Modell ModellZu(string? id) => Modelle.FirstOrDefault(m => m.Id == id) ?? Modelle[0];

    /// <summary>Ein Kopf der Anwendung, nach seinem Namensende (X-…-Zugang).</summary>
    public static string Kopf(HttpRequest r, string name)
        => r.Headers.FirstOrDefault(k => k.Key.StartsWith("X-") && k.Key.EndsWith("-" + name, StringComparison.OrdinalIgnoreCase)).Value.ToString();

    /// <summary>Das Profil zum mitgesandten Zugang; null, wenn keiner gilt.</summary>
    public Profil? Angemeldet(HttpRequest r)
    {
        lock (_sperre)
            return _zugaenge.TryGetValue(Kopf(r, "Zugang"), out var email) ? ProfilZu(email) : null;
    }

    public bool Bekannt(HttpRequest r) => Kopf(r, "Zugang").Length > 0;

    private Profil ProfilZu(string email)
    {
        if (!_profile.TryGetValue(email, out var p)) _profile[email] = p = new Profil(email);
        return p;
    }

    /// <summary>Prüft die Adresse und "verschickt" einen Code: sechs Ziffern, zehn Minuten gültig. Liefert einen Fehlertext oder null.</summary>
    public string? CodeSenden(string email, bool einverstanden)
    {
        email = email.Trim();
        if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return "Das ist keine gültige E-Mail-Adresse.";
        var domaene = email[(email.IndexOf('@') + 1)..].ToLowerInvariant();
        if (Oeffentlich && !einverstanden) return "Bitte stimmen Sie zuerst den Nutzungsbedingungen zu.";
        if (Oeffentlich && Wegwerf.Contains(domaene)) return "Wegwerf-Adressen sind nicht zugelassen. Bitte nehmen Sie Ihre gewohnte Adresse.";
        if (!Oeffentlich && _domaenen.Length > 0 && !_domaenen.Contains(domaene, StringComparer.OrdinalIgnoreCase))
            return "Bitte nehmen Sie Ihre dienstliche Adresse. Zugelassen sind: " + string.Join(", ", _domaenen) + ".";
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_sperre) _codes[email] = (code, DateTime.Now.AddMinutes(10));
        // Mail verschickt der Stellvertreter nicht: der Code steht in seiner Ausgabe.
        Console.WriteLine($"Code für {email}: {code} (gültig bis {DateTime.Now.AddMinutes(10):HH:mm})");
        return null;
    }

    /// <summary>Löst den Code ein und stellt einen neuen Zugang aus; Fehlertext, wenn der Code nicht gilt.</summary>
    public (string? Fehler, string Zugang, Profil? Profil) Bestaetigen(string email, string code, bool einverstanden)
    {
        email = email.Trim();
        code = string.Concat(code.Where(char.IsDigit));
        if (Oeffentlich && !einverstanden) return ("Bitte stimmen Sie zuerst den Nutzungsbedingungen zu.", "", null);
        lock (_sperre)
        {
            if (!_codes.TryGetValue(email, out var offen) || offen.Code != code || offen.Bis < DateTime.Now)
                return ("Der Code stimmt nicht oder ist abgelaufen. Bitte fordern Sie einen neuen an.", "", null);
            _codes.Remove(email);
            var zugang = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            _zugaenge[zugang] = email;
            return (null, zugang, ProfilZu(email));
        }
    }

    public void Abmelden(HttpRequest r)
    {
        lock (_sperre) _zugaenge.Remove(Kopf(r, "Zugang"));
    }

    /// <summary>Zählt eine Anfrage der Art (fragen, lokal, bilder); false, wenn das Tageskontingent aufgebraucht ist.</summary>
    public bool Verbrauchen(Profil p, string art)
    {
        lock (_sperre)
        {
            Tagen(p);
            if (Oeffentlich && p.Heute.GetValueOrDefault(art) >= _kontingent.GetValue<int>(Gross(art))) return false;
            p.Heute[art] = p.Heute.GetValueOrDefault(art) + 1;
            return true;
        }
    }

    public object Kontingent(Profil p)
    {
        lock (_sperre)
        {
            Tagen(p);
            object Art(string art) => new { genutzt = p.Heute.GetValueOrDefault(art), max = _kontingent.GetValue<int>(Gross(art)) };
            return new { fragen = Art("fragen"), bilder = Art("bilder"), lokal = Art("lokal") };
        }
    }

    // Um Mitternacht beginnt es von vorn.
    private static void Tagen(Profil p)
    {
        if (p.Tag == DateOnly.FromDateTime(DateTime.Now)) return;
        p.Tag = DateOnly.FromDateTime(DateTime.Now);
        p.Heute.Clear();
    }

    private static string Gross(string art) => char.ToUpperInvariant(art[0]) + art[1..];

    /// <summary>Die Sitzung der Unterhaltung; eine neue, wenn keine (bekannte) mitkommt.</summary>
    public Sitzung Sitzung(Guid? id)
    {
        lock (_sperre)
        {
            if (id is { } g && _sitzungen.TryGetValue(g, out var s)) return s;
            s = new Sitzung();
            _sitzungen[s.Id] = s;
            return s;
        }
    }

    /// <summary>Anonymisiert wird, wenn gewünscht oder vorgeschrieben, nie beim hauseigenen Modell.</summary>
    public bool Anonymisiert(string? modell, bool gewuenscht) => ModellZu(modell).Id != "lokal" && (gewuenscht || AnonymPflicht);

    /// <summary>Sätze, die mit "Ich" beginnen, werden gemerkt und gezählt; Verworfenes kommt nicht zurück.</summary>
    public void Lernen(Profil p, string frage)
    {
        var saetze = Regex.Split(frage, @"(?<=[.!?])\s+|\n").Select(s => s.Trim()).Where(s => s.StartsWith("Ich ") && s.Length > 6);
        lock (_sperre)
            foreach (var satz in saetze)
            {
                var schluessel = Schluessel(satz);
                if (p.Verworfen.Contains(schluessel)) continue;
                if (p.Gelernt.FirstOrDefault(g => Schluessel(g.Aussage) == schluessel) is { } bekannt)
                    bekannt.Gesehen++;
                else
                    p.Gelernt.Add(new Beobachtung(++_letzteId, satz));
            }
    }

    // Eine Aussage ohne Satzzeichen am Ende und Groß-/Kleinschreibung.
    private static string Schluessel(string satz) => satz.TrimEnd('.', '!', '?').ToLowerInvariant();

    public bool Verwerfen(Profil p, long id)
    {
        lock (_sperre)
        {
            if (p.Gelernt.FirstOrDefault(g => g.Id == id) is not { } b) return false;
            p.Gelernt.Remove(b);
            p.Verworfen.Add(Schluessel(b.Aussage));
            return true;
        }
    }
}
