using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Components.WebView.Maui;
using TalvoBex.Ui.Dienste;
using TalvoBex.Core;

namespace TalvoBex.App;

public static class MauiProgram
{
    // Webansicht je Marke getrennt (Windows: WebView2-Profil). Die Environment-Variable muss
    // VOR dem Aufbau der Webansicht da sein.
    private static void WebansichtOrdner()
    {
        if (!OperatingSystem.IsWindows()) return;
        // If anything fails, the variable stays unset and WebView2 uses its default data folder,
        // which is not separated per brand.
        try
        {
            var marke = MarkeLeser.Lesen().Name;
            var profil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                string.IsNullOrWhiteSpace(marke) ? "Assist" : marke, "Webansicht");
            Directory.CreateDirectory(profil);
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", profil);
        }
        catch { }
    }

    public static MauiApp CreateMauiApp()
    {
        // This runs first, so the variable exists before any page creates the web view.
        WebansichtOrdner();
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddMauiBlazorWebView();

        // marke.Name becomes a path segment below, so it must be a valid folder name.
        var marke = MarkeLeser.Lesen();
        builder.Services.AddSingleton(marke);

        // The singleton factories run on first resolve. All stores share the folder
        // AppDataDirectory/<brand name>.
        builder.Services.AddSingleton<AssistClient>(_ => new AssistClient(marke));

        // Unterhaltungen dieser Marke, je Marke getrennt abgelegt.
        builder.Services.AddSingleton(_ => new VerlaufSpeicher(Path.Combine(
            FileSystem.AppDataDirectory, marke.Name, "unterhaltungen")));

        // Freigabestand je Marke in einer Datei.
        builder.Services.AddSingleton(_ => new Freigabestand(Path.Combine(
            FileSystem.AppDataDirectory, marke.Name, "freigabe.json")));

        // Zugangsablage je Marke in einer eigenen Datei.
        builder.Services.AddSingleton(_ => new Zugangsablage(Path.Combine(
            FileSystem.AppDataDirectory, marke.Name, "zugang.bin")));

        // Dokumente ablegen und mit dem System öffnen.
        builder.Services.AddSingleton<IDateiAblage, DateiAblage>();
        builder.Services.AddSingleton<DokumentDienst>();
        builder.Services.AddSingleton<ChatDienst>();

        return builder.Build();
    }
}
