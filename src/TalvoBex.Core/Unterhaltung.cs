using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TalvoBex.Core;

/// <summary>Ein Beitrag einer Unterhaltung.</summary>
public sealed class Beitrag
{
    public decimal? Euro { get; set; }

    public string? Modell { get; set; }

    /// <summary>
    /// Stored as a plain number with no range enforced here.
    /// </summary>
    public int Bewertung { get; set; }

    public string? BildDatei { get; set; }

    public string Rolle { get; set; } = "user";

    public string Text { get; set; } = "";

    public DateTimeOffset Zeit { get; set; } = DateTimeOffset.Now;

    public List<string> Anhaenge { get; set; } = new();
}

/// <summary>Eine Unterhaltung mit ihren Beiträgen.</summary>
public sealed class Unterhaltung
{
    public Guid? AnonSitzung { get; set; }

    public string? Anbieter { get; set; }

    public bool Anonymisieren { get; set; }

    /// <summary>
    /// Posts without a known cost count as zero, so the sum can understate the real total.
    /// </summary>
    public decimal SummeEuro => Beitraege.Sum(b => b.Euro ?? 0m);

    /// <summary>Die erste Zeile des ersten eigenen Beitrags wird zum Titel, gekürzt auf 48 Zeichen.</summary>
    public void TitelAusInhalt()
    {
        var text = Beitraege.FirstOrDefault(b => b.Rolle == "user")?.Text?.Trim();
        // Der Titel kommt aus der Frage, nicht aus den mitgeschickten Dateien davor.
        text = OhneDateien(text ?? "");
        // With no own post or only whitespace, the previous title stays unchanged.
        if (string.IsNullOrEmpty(text)) return;
        var zeile = text.Split('\n')[0].Trim();
        // The cut keeps at most 47 characters plus the ellipsis, so the title stays at 48; a
        // 60-character line becomes 47 characters, trailing spaces removed, then "…".
        Titel = zeile.Length <= 48 ? zeile : zeile[..47].TrimEnd() + "…";
    }

    /// <summary>Der Text ohne die mitgeschickten &lt;datei&gt;-Blöcke, die vor der Frage stehen.</summary>
    public static string OhneDateien(string text) => Regex.Replace(text, "<datei name=\"[^\"]*\">.*?</datei>\\s*", "", RegexOptions.Singleline);

    public string Id { get; set; } = Guid.NewGuid().ToString("n");

    public string Titel { get; set; } = "Neue Unterhaltung";

    public DateTimeOffset Geaendert { get; set; } = DateTimeOffset.Now;

    public List<Beitrag> Beitraege { get; set; } = new();
}

/// <summary>
/// Eine Frage mit Vorschlägen zum Anklicken.
/// </summary>
public sealed class Rueckfrage
{
    public string Frage { get; init; } = "";

    public List<string> Optionen { get; init; } = new();

    public bool Mehrfach { get; init; }

    /// <summary>Was angeklickt wurde.</summary>
    public List<string> Gewaehlt { get; } = new();
}
