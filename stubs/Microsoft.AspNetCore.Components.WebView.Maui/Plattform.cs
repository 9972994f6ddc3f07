// Stellvertreter für den Plattformteil von .NET MAUI auf Windows (WinUI-Fenster mit WebView2):
// nimmt die App aus den Diensten, öffnet ihr Fenster über IApplication.CreateWindow und stellt die
// BlazorWebView der Seite auf einer Loopback-Adresse bereit. Ein Browser spielt die Webansicht:
// Gastseite und statische Dateien kommen über den WebViewManager von
// Microsoft.AspNetCore.Components.WebView, dessen Nachrichten über einen WebSocket.
// Dazu FileSystem und Launcher von MAUI Essentials für diesen Rechner.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public static class Plattform
{
    private const string Pfad = "/_webansicht";
    private const string StandardAdresse = "http://127.0.0.1:5180";

    /// <summary>
    /// Startet die App und läuft, bis der Prozess endet. Die Adresse kommt aus --urls, sonst gilt
    /// die Standardadresse; ein Browser in der Umgebungsvariable BROWSER öffnet sie.
    /// </summary>
    public static async Task AusfuehrenAsync(MauiApp app, string[] args)
    {
        SetzeIntern(typeof(FileSystem), "SetCurrent", new Dateisystem());
        SetzeIntern(typeof(Launcher), "SetDefault", new Oeffner());

        var anwendung = app.Services.GetRequiredService<IApplication>();
        var fenster = (Window)anwendung.CreateWindow(new ActivationState(new MauiContext(app.Services)));
        var ansicht = ((IVisualTreeElement)fenster.Page!).GetVisualTreeDescendants().OfType<BlazorWebView>().First();

        var web = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        web.Logging.SetMinimumLevel(LogLevel.Warning);
        if (string.IsNullOrEmpty(web.Configuration["urls"])) web.WebHost.UseUrls(StandardAdresse);
        var server = web.Build();
        server.UseWebSockets();
        var dateien = new ConcurrentDictionary<string, Browseransicht>();
        server.Map(Pfad, kontext => Verbinden(kontext, app.Services, ansicht));
        server.MapFallback("{**pfad}", kontext => Ausliefern(kontext, dateien.GetOrAdd(Basis(kontext), b => new Browseransicht(app.Services, new Uri(b), ansicht, null))));
        await server.StartAsync();

        // The event args carry a new WebView2 that belongs to no browser page, so handlers that
        // subscribe to its CoreWebView2 never hear from it, whereas in MAUI they receive the live
        // control of the view.
        ansicht.Initialisiert(new BlazorWebViewInitializedEventArgs());
        var adresse = server.Urls.First();
        Console.WriteLine($"Fenster „{fenster.Title}“: {adresse}/");
        if (Environment.GetEnvironmentVariable("BROWSER") is { Length: > 0 } browser)
            System.Diagnostics.Process.Start(browser, [adresse + "/"]);
        await server.WaitForShutdownAsync();
    }

    private static string Basis(HttpContext kontext) => $"{kontext.Request.Scheme}://{kontext.Request.Host}/";

    /// <summary>Gastseite, blazor.webview.js und die statischen Dateien, wie sie die Webansicht ausliefert.</summary>
    private static async Task Ausliefern(HttpContext kontext, Browseransicht ansicht)
    {
        var uri = Basis(kontext) + kontext.Request.Path.Value!.TrimStart('/') + kontext.Request.QueryString;
        var gefunden = ansicht.Datei(uri, out var status, out var inhalt, out var kopf);
        kontext.Response.StatusCode = status;
        if (!gefunden) return;
        foreach (var (name, wert) in kopf) kontext.Response.Headers[name] = wert;
        await using (inhalt)
        {
            if (!kopf.TryGetValue("Content-Type", out var art) || !art.StartsWith("text/html"))
            {
                await inhalt.CopyToAsync(kontext.Response.Body);
                return;
            }
            // In die Gastseite kommt die Brücke, die window.external der Webansicht nachbildet.
            var html = await new StreamReader(inhalt).ReadToEndAsync();
            kontext.Response.Headers.ContentLength = null;
            await kontext.Response.WriteAsync(html.Replace("<head>", "<head><script>" + Bruecke + "</script>"));
        }
    }

    private const string Bruecke = """
        (() => {
            const s = new WebSocket(location.origin.replace(/^http/, 'ws') + '/_webansicht');
            const warten = [];
            let empfang = () => {};
            s.onopen = () => warten.splice(0).forEach(m => s.send(m));
            s.onmessage = e => e.data.startsWith('__navigieren:') ? location.assign(e.data.slice(13)) : empfang(e.data);
            window.external = {
                sendMessage: m => s.readyState === 1 ? s.send(m) : warten.push(m),
                receiveMessage: f => empfang = f
            };
        })();
        """;

    /// <summary>Eine Seite im Browser: ein eigener WebViewManager, solange ihr WebSocket offen ist.</summary>
    private static async Task Verbinden(HttpContext kontext, IServiceProvider dienste, BlazorWebView ansicht)
    {
        if (!kontext.WebSockets.IsWebSocketRequest)
        {
            kontext.Response.StatusCode = 400;
            return;
        }
        using var socket = await kontext.WebSockets.AcceptWebSocketAsync();
        var ausgang = Channel.CreateUnbounded<string>();
        await using var manager = new Browseransicht(dienste, new Uri(Basis(kontext)), ansicht, ausgang.Writer);
        foreach (var k in ansicht.RootComponents)
            await manager.AddRootComponentAsync(k.ComponentType!, k.Selector!, ParameterView.Empty);

        var senden = Task.Run(async () =>
        {
            await foreach (var nachricht in ausgang.Reader.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(nachricht), WebSocketMessageType.Text, true, CancellationToken.None);
        });
        var puffer = new byte[64 * 1024];
        var nachricht = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var teil = await socket.ReceiveAsync(puffer, CancellationToken.None);
                if (teil.MessageType == WebSocketMessageType.Close) break;
                nachricht.Write(puffer, 0, teil.Count);
                if (!teil.EndOfMessage) continue;
                manager.Empfangen(Encoding.UTF8.GetString(nachricht.GetBuffer(), 0, (int)nachricht.Length));
                nachricht.SetLength(0);
            }
        }
        catch (WebSocketException) { /* Seite geschlossen */ }
        ausgang.Writer.TryComplete();
        await senden.ContinueWith(_ => { });
    }

    private sealed class Browseransicht : WebViewManager
    {
        private readonly Uri _basis;
        private readonly ChannelWriter<string>? _ausgang;

        internal Browseransicht(IServiceProvider dienste, Uri basis, BlazorWebView ansicht, ChannelWriter<string>? ausgang)
            : base(dienste, Dispatcher.CreateDefault(), basis, Inhalte(ansicht), new Web.JSComponentConfigurationStore(), Path.GetFileName(ansicht.HostPage ?? "index.html"))
        {
            _basis = basis;
            _ausgang = ausgang;
        }

        /// <summary>Der Ordner der Gastseite neben der App; _content/… liefert das Manifest der statischen Web-Assets.</summary>
        private static IFileProvider Inhalte(BlazorWebView ansicht)
        {
            var ordner = Path.Combine(AppContext.BaseDirectory, Path.GetDirectoryName(ansicht.HostPage ?? "") ?? "");
            return Directory.Exists(ordner) ? new PhysicalFileProvider(ordner) : new NullFileProvider();
        }

        internal void Empfangen(string nachricht) => MessageReceived(_basis, nachricht);

        internal bool Datei(string uri, out int status, out Stream inhalt, out IDictionary<string, string> kopf)
            => TryGetResponseContent(uri, true, out status, out _, out inhalt, out kopf);

        /// <summary>
        /// Navigation reaches only the page on this socket, as a __navigieren: message that the
        /// injected script turns into location.assign; a view built for plain file requests has no
        /// channel and drops it, where MAUI points the WebView itself at the new address.
        /// </summary>
        protected override void NavigateCore(Uri absoluteUri) => _ausgang?.TryWrite("__navigieren:" + absoluteUri);

        protected override void SendMessage(string message) => _ausgang?.TryWrite(message);
    }

    /// <summary>Essentials hält seine Umsetzungen intern; ohne Plattform bleibt nur dieser Weg.</summary>
    private static void SetzeIntern(Type typ, string methode, object umsetzung)
        => typ.GetMethod(methode, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [umsetzung]);

    /// <summary>App-Daten unter den lokalen Anwendungsdaten des Benutzers.</summary>
    private sealed class Dateisystem : IFileSystem
    {
        private static readonly string Name = Assembly.GetEntryAssembly()?.GetName().Name ?? "App";

        public string AppDataDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Name);

        public string CacheDirectory { get; } = Path.Combine(Path.GetTempPath(), Name);

        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>Öffnet mit xdg-open, wo es das gibt; sonst steht der Pfad in der Ausgabe.</summary>
    private sealed class Oeffner : ILauncher
    {
        /// <summary>
        /// Answers true for every URI, where MAUI's launcher reports whether something on the
        /// device can handle it.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

        public Task<bool> OpenAsync(Uri uri) => Oeffnen(uri.ToString());

        public Task<bool> OpenAsync(OpenFileRequest request) => Oeffnen(request.File!.FullPath);

        public Task<bool> TryOpenAsync(Uri uri) => Oeffnen(uri.ToString());

        private static Task<bool> Oeffnen(string ziel)
        {
            Console.WriteLine("Öffnen: " + ziel);
            var xdg = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Select(p => Path.Combine(p, "xdg-open")).FirstOrDefault(File.Exists);
            if (xdg is not null) System.Diagnostics.Process.Start(xdg, [ziel]);
            // Returns true even when no xdg-open was found on PATH and the target was only
            // printed, where MAUI's launcher reports whether the launch took place.
            return Task.FromResult(true);
        }
    }
}
