using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace TalvoBex.Export;

/// <summary>Wandelt die Tabelle(n) einer KI-Antwort in eine formatierte XLSX-Arbeitsmappe.</summary>
public static class ExcelErzeuger
{
    /// <summary>Prüft, ob die Antwort überhaupt eine Tabelle enthält.</summary>
    public static bool HatTabellen(string markdown) =>
        Dokumentmodell.Lesen(markdown).OfType<Block.Tabelle>().Any();

    /// <summary>Erzeugt die XLSX-Datei. Jede Tabelle der Antwort wird zu einem Arbeitsblatt.</summary>
    /// <param name="markdown">Markdown-Antwort der KI.</param>
    /// <param name="titel">Titel; wird zum Blattnamen (bei mehreren Tabellen mit Nummer).</param>
    public static byte[] Bauen(string markdown, string titel)
    {
        // Every table in the answer is collected up front so the sheet count, and whether names
        // need numbering, is known before any sheet is added.
        var tabellen = Dokumentmodell.Lesen(markdown).OfType<Block.Tabelle>().ToList();
        // An answer without tables is an error here; callers can check HatTabellen first.
        if (tabellen.Count == 0) throw new InvalidOperationException("Die Antwort enthält keine Tabelle.");

        using var arbeitsmappe = new XLWorkbook();
        foreach (var (tabelle, index) in tabellen.Select((t, i) => (t, i + 1)))
        {
            // A single table takes the bare title; with several, each gets its running number,
            // e.g. "Kosten 2", to keep sheet names distinct.
            var nummer = $" {index}";
            var name = tabellen.Count == 1 ? Blattname(titel) : Blattname(titel + nummer, nummer.Length);
            var blatt = arbeitsmappe.Worksheets.Add(name);

            var zeile = 1;
            if (tabelle.Kopf.Count > 0)
            {
                for (var s = 0; s < tabelle.Kopf.Count; s++)
                {
                    var zelle = blatt.Cell(zeile, s + 1);
                    zelle.Value = tabelle.Kopf[s];
                    zelle.Style.Font.Bold = true;
                    zelle.Style.Fill.BackgroundColor = XLColor.FromArgb(238, 242, 247);
                }
                zeile++; // Kopfzeile ist geschrieben, Datenzeilen beginnen darunter
            }

            foreach (var reihe in tabelle.Zeilen)
            {
                for (var s = 0; s < reihe.Count; s++)
                {
                    var zelle = blatt.Cell(zeile, s + 1);
                    var wert = reihe[s].Trim();
                    // Cell text is read as a German-style number: euro and percent signs are
                    // dropped, dots count as thousands separators and the comma as the decimal
                    // point, so "1.234,56 €" becomes 1234.56 and "12,5 %" becomes 12.5.
                    var zahl = wert.Replace("€", "").Replace("%", "").Replace(".", "").Replace(",", ".").Trim();
                    // Empty cells, text that does not parse and text with a dot that does not
                    // start a group of three digits (a date such as "12.03.2024", a version such
                    // as "1.2.3") stay as plain text.
                    if (wert.Length > 0 && !Regex.IsMatch(wert, @"\.(?!\d{3}(?!\d))")
                        && double.TryParse(zahl, NumberStyles.Any, CultureInfo.InvariantCulture, out var n))
                    {
                        zelle.Value = n;   // echte Zahl → sortier- & rechenbar
                        // Only values that carried a euro sign get the currency format; other
                        // numbers keep the default format.
                        if (wert.Contains('€')) zelle.Style.NumberFormat.Format = "#,##0.00 \"€\"";
                    }
                    else
                    {
                        zelle.Value = wert;
                    }
                }

                zeile++;
            }

            if (tabelle.Kopf.Count > 0)
                blatt.Range(1, 1, Math.Max(zeile - 1, 1), Math.Max(tabelle.Kopf.Count, 1)).SetAutoFilter();

            blatt.Columns().AdjustToContents();
            // Only the header row is frozen; without a header nothing is frozen.
            blatt.SheetView.FreezeRows(tabelle.Kopf.Count > 0 ? 1 : 0);
        }

        using var speicher = new MemoryStream();
        arbeitsmappe.SaveAs(speicher);
        // The bytes are copied out only after SaveAs has written the whole workbook into the
        // stream.
        return speicher.ToArray();
    }

    /// <summary>Bereinigt einen Blattnamen (verboten: []:*?/\) und kürzt auf 31 Zeichen.</summary>
    private static string Blattname(string vorschlag, int ende = 0)
    {
        // A null proposal falls back to "Tabelle", and the characters Excel forbids in sheet names
        // are removed.
        var gueltig = (vorschlag ?? "Tabelle").Where(c => !"[]:*?/\\".Contains(c)).ToArray();
        var name = new string(gueltig).Trim();
        if (name.Length == 0) name = "Tabelle";
        // Excel allows at most 31 characters in a sheet name, so longer names are cut off before
        // their last `ende` characters (the running number), which stay at the end.
        return name.Length > 31 ? name[..(31 - ende)] + name[^ende..] : name;
    }
}
