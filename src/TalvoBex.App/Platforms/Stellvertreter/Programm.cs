using Microsoft.AspNetCore.Components.WebView.Maui;

namespace TalvoBex.App;

// Der Start ohne MAUI-Arbeitslast, an der Stelle von Platforms/Windows/App.xaml.cs: die App geht an
// die Stellvertreter-Plattform (stubs/Microsoft.AspNetCore.Components.WebView.Maui).
public static class Programm
{
    public static Task Main(string[] args) => Plattform.AusfuehrenAsync(MauiProgram.CreateMauiApp(), args);
}
