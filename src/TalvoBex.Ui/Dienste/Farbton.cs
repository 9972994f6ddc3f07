/*
 * Computes WCAG relative luminance and contrast ratio for "#RRGGBB" colours, and lightens a colour
 * towards white until it reaches a target contrast on a background. Zerlegen maps any value that
 * is not six characters after "#" to black, and Bauen writes the channels back as uppercase hex.
 */
using System;

namespace TalvoBex.Ui.Dienste;

public static class Farbton
{
    private const int Grenzschritte = 20;
    private const double Aufhellung = 0.08;

    /// <summary>WCAG-Helligkeit — weiss 1, schwarz 0.</summary>
    public static double Leuchtkraft(string hex)
    {
        // Linearises an sRGB channel before the weighted sum is taken.
        static double F(double f) => f <= 0.03928 ? f / 12.92 : Math.Pow((f + 0.055) / 1.055, 2.4);
        var (r, g, b) = Zerlegen(hex);
        return 0.2126 * F(r) + 0.7152 * F(g) + 0.0722 * F(b);
    }

    public static double Kontrast(string a, string b)
    {
        var hell = Leuchtkraft(a);
        var dunkel = Leuchtkraft(b);
        // The ratio lies between 1 and 21. Black on white gives (1 + 0.05) / (0 + 0.05) = 21.
        return (Math.Max(hell, dunkel) + 0.05) / (Math.Min(hell, dunkel) + 0.05);
    }

    /// <summary>
    /// Hellt die Farbe schrittweise zum Weiss hin auf, bis sie auf dem Grund den Zielkontrast erreicht.
    /// </summary>
    public static string Lesbar(string hex, string grund, double ziel = 4.5)
    {
        if (string.IsNullOrWhiteSpace(hex)) return hex;
        var (R, G, B) = Zerlegen(hex);
        // At most 20 steps are taken, and each moves every channel 8% of its remaining distance to
        // 1, so 0.5 becomes 0.54. If the target is never met, the colour after the last step is
        // returned.
        for (var i = 0; i < Grenzschritte; i++)
        {
            var ausgabe = Bauen(R, G, B);
            if (Kontrast(ausgabe, grund) >= ziel) return ausgabe;
            R += (1 - R) * Aufhellung;
            G += (1 - G) * Aufhellung;
            B += (1 - B) * Aufhellung;
        }
        return Bauen(R, G, B);
    }

    private static (double R, double G, double B) Zerlegen(string hex)
    {
        var felder = hex.TrimStart('#');
        // With six characters, a non-hex character makes Convert.ToInt32 throw.
        if (felder.Length != 6) return (0, 0, 0);
        return (Convert.ToInt32(felder[..2], 16) / 255.0, Convert.ToInt32(felder[2..4], 16) / 255.0,
                Convert.ToInt32(felder[4..6], 16) / 255.0);
    }

    private static string Bauen(double R, double G, double B) =>
        $"#{(int)Math.Round(R * 255):X2}{(int)Math.Round(G * 255):X2}{(int)Math.Round(B * 255):X2}";
}
