/*
 * Starts the built app as its own dotnet process, with a fresh temporary data folder and a port
 * the system picks. It reads the window title and address from the first output line, then checks
 * over HTTP that the page and its scripts are served. The process tree is killed afterwards.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace TalvoBex.Tests;

public class AppTests
{
    [Fact]
    public async Task Start_oeffnet_das_Markenfenster_und_liefert_die_Seite_aus()
    {
        // Die App aus ihrem Ausgabeordner, in derselben Konfiguration wie dieser Test.
        var hier = new DirectoryInfo(AppContext.BaseDirectory);
        var wurzel = hier;
        while (!File.Exists(Path.Combine(wurzel.FullName, "TalvoBex.slnx"))) wurzel = wurzel.Parent!;
        // The test's own output folder ends in configuration and framework, for example
        // bin/Debug/<framework>, and the app is looked up under the same two names.
        var app = Path.Combine(wurzel.FullName, "src", "TalvoBex.App", "bin", hier.Parent!.Name, hier.Name, "TalvoBex.App.dll");
        var daten = Directory.CreateTempSubdirectory().FullName;

        // Port 0 lets the system choose a free port, so the real address is only known from the
        // app's output.
        var start = new ProcessStartInfo("dotnet", [app, "--urls", "http://127.0.0.1:0"]) { RedirectStandardOutput = true };
        start.Environment["XDG_DATA_HOME"] = daten;
        using var prozess = Process.Start(start)!;
        try
        {
            // The timeout makes a hanging start fail the test instead of blocking it.
            var zeile = await prozess.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
            var treffer = Regex.Match(zeile ?? "", "^Fenster „(.*)“: (http://127.0.0.1:\\d+/)$");
            Assert.True(treffer.Success, zeile);
            Assert.Equal("Assist", treffer.Groups[1].Value);

            using var http = new HttpClient { BaseAddress = new Uri(treffer.Groups[2].Value) };
            var seite = await http.GetStringAsync("");
            Assert.Contains("<div id=\"app\">", seite);
            Assert.Contains("window.external", seite);
            Assert.Contains("Blazor", await http.GetStringAsync("_framework/blazor.webview.js"));
            Assert.StartsWith("// Die Skriptfunktionen", await http.GetStringAsync("_content/TalvoBex.Ui/talvobex.js"));
        }
        finally
        {
            // Runs in finally so failed assertions still end the whole process tree.
            prozess.Kill(true);
        }
    }
}
