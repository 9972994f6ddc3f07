using System.Text.Json;

namespace TalvoBex.Core;

/// <summary>Unterhaltungen als einzelne Dateien – von Hand löschbar, nichts in Registry oder Datenbank.</summary>
public sealed class VerlaufSpeicher
{
    public VerlaufSpeicher(string ordner)
    {
        _ordner = ordner;
        Directory.CreateDirectory(_ordner);
    }

    public IReadOnlyList<Unterhaltung> Laden()
    {
        var gefunden = new List<Unterhaltung>();
        // Only top-level "*.json" files are read, so images and leftover ".json.neu" temp files
        // are skipped.
        foreach (var datei in Directory.EnumerateFiles(_ordner, "*.json"))
        {
            try
            {
                var u = JsonSerializer.Deserialize<Unterhaltung>(File.ReadAllText(datei), Format);
                if (u != null) gefunden.Add(u);
            }
            catch
            {
                // Eine beschädigte Datei soll nicht den Verlauf verdecken.
            }
        }
        // Newest first, by the stamp Sichern sets.
        return gefunden.OrderByDescending(u => u.Geaendert).ToList();
    }

    public void Sichern(Unterhaltung u)
    {
        // Stamped on the caller's object before serialising, so the file and the in-memory copy
        // agree.
        u.Geaendert = DateTimeOffset.Now;
        var ziel = Pfad(u.Id);
        // Writing to a temp file and then moving it over the target means a crash mid-write leaves
        // the old file intact. A leftover ".neu" file is never loaded.
        var temp = ziel + ".neu";
        File.WriteAllText(temp, JsonSerializer.Serialize(u, Format));
        File.Move(temp, ziel, overwrite: true);
    }

    /// <summary>Ein vom Gerät mitgebrachtes Bild ablegen – unter neutralem Namen, ohne Pfad von außen.</summary>
    public string BildAblegen(byte[] daten)
    {
        // A random name means two images never collide, and no outside name reaches the path.
        var neu = $"bild-{Guid.NewGuid():n}.png";
        File.WriteAllBytes(Path.Combine(_ordner, neu), daten);
        return neu;
    }

    /// <summary>Der Pfad eines abgelegten Bildes – der Name kommt stets aus dem Speicher selbst.</summary>
    public string BildPfad(string dateiname) => Path.Combine(_ordner, dateiname);

    public void Loeschen(string id)
    {
        try
        {
            // The image names are read before the JSON file is deleted, because only that file
            // lists them. A missing or broken file still lets the deletion below go ahead.
            var u = JsonSerializer.Deserialize<Unterhaltung>(File.ReadAllText(Pfad(id)), Format);
            foreach (var bild in u?.Beitraege.Select(b => b.BildDatei).Where(n => n != null) ?? [])
            {
                var datei = Path.Combine(_ordner, bild!);
                if (File.Exists(datei)) File.Delete(datei);
            }
        }
        catch { /* die Unterhaltung geht auch ohne die Bilder weg */ }

        var pfad = Pfad(id);
        if (File.Exists(pfad)) File.Delete(pfad);
    }

    public IReadOnlyList<Unterhaltung> Suchen(string begriff)
    {
        // A blank search term returns the whole history.
        if (string.IsNullOrWhiteSpace(begriff)) return Laden();
        return Laden()
            .Where(u => u.Titel.Contains(begriff, StringComparison.OrdinalIgnoreCase)
                     || u.Beitraege.Any(b => b.Text.Contains(begriff, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    private string Pfad(string id) => Path.Combine(_ordner, $"{id}.json");

    private readonly string _ordner;
    private static readonly JsonSerializerOptions Format = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
