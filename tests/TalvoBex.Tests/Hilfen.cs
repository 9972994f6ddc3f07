/*
 * Test helpers. Gegenstelle stands in for the server behind AssistClient, with a reply per route,
 * and records each request. Ablage collects exported files. Umgebung connects ChatDienst, storage,
 * release state and token file in a temporary folder, and gives a bUnit context with the same
 * services. Schleife is a real HTTP server on loopback that gives fixed replies in order.
 */
using System.Net;
using System.Text;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using TalvoBex.Core;
using TalvoBex.Ui.Dienste;

namespace TalvoBex.Tests;

/// <summary>Antwortet dem AssistClient je Weg ("GET api/config"), wie der Test es vorgibt, und merkt sich jede Anfrage.</summary>
public sealed class Gegenstelle : HttpMessageHandler
{
    /// <summary>
    /// Filled from request handlers that may run at the same time, so every access takes a lock on
    /// the list.
    /// </summary>
    public List<(string Weg, string Leib, HttpRequestMessage Anfrage)> Anfragen { get; } = [];

    /// <summary>
    /// Keys are the method plus the path without its leading slash. Tests replace entries to change
    /// a reply.
    /// </summary>
    public Dictionary<string, Func<string, HttpResponseMessage>> Wege { get; } = new()
    {
        ["GET api/config"] = _ => Json("""{"models":[{"id":"claude","name":"Claude"},{"id":"openai","name":"OpenAI"},{"id":"lokal","name":"MIT.KI"}]}"""),
        ["GET api/freigabe"] = _ => Json("""{"erlaubt":true}"""),
        ["GET api/steckbrief"] = _ => Json("""{"fertig":true,"pflicht":false,"text":"","email":"anna@firma.de"}"""),
        ["POST api/chat"] = _ => Sse("""{"t":"Die Antwort."}""", """{"kosten":{"bekannt":true,"euro":0.02,"modell":"Claude"}}"""),
    };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken ct)
    {
        var weg = anfrage.Method + " " + anfrage.RequestUri!.AbsolutePath.TrimStart('/');
        var leib = anfrage.Content is null ? "" : await anfrage.Content.ReadAsStringAsync(ct);
        lock (Anfragen) Anfragen.Add((weg, leib, anfrage));
        // Routes that are not listed get 404.
        return Wege.TryGetValue(weg, out var antwort) ? antwort(leib) : new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    /// <summary>Der Rumpf der letzten Anfrage auf diesem Weg, als JSON.</summary>
    public System.Text.Json.JsonElement Leib(string weg)
    {
        // Throws if there has been no request on this route yet.
        lock (Anfragen) return System.Text.Json.JsonDocument.Parse(Anfragen.Last(a => a.Weg == weg).Leib).RootElement;
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Sse(params string[] daten)
        => new(HttpStatusCode.OK) { Content = new StringContent(string.Concat(daten.Select(d => "data: " + d + "\n\n")), Encoding.UTF8, "text/event-stream") };
}

/// <summary>Was der Export ablegen würde, statt es zu öffnen.</summary>
public sealed class Ablage : IDateiAblage
{
    public List<(byte[] Daten, string Name)> Dateien { get; } = [];

    public Task<string> SpeichernUndOeffnenAsync(byte[] daten, string dateiname)
    {
        Dateien.Add((daten, dateiname));
        return Task.FromResult(dateiname);
    }
}

/// <summary>Die Dienste, wie MauiProgram sie zusammensteckt, auf einem eigenen Ordner und mit der Gegenstelle als Server.</summary>
public sealed class Umgebung
{
    public string Ordner { get; } = Directory.CreateTempSubdirectory("talvobex").FullName;
    public Gegenstelle Server { get; } = new();
    public Ablage Ablage { get; } = new();
    public Marke Marke { get; } = new() { Name = "Testmarke", Server = "http://server.test/", Fassung = "1.0.0" };

    /// <summary>
    /// The field ??= pattern creates each service once per Umgebung, so Dienst and the tests use
    /// the same store and release state.
    /// </summary>
    public VerlaufSpeicher Speicher => field ??= new VerlaufSpeicher(Path.Combine(Ordner, "unterhaltungen"));
    public Freigabestand Stand => field ??= new Freigabestand(Path.Combine(Ordner, "freigabe.json"));
    public string ZugangPfad => Path.Combine(Ordner, "zugang.bin");

    /// <summary>
    /// The HttpClient sends every request to Gegenstelle, so no real network is used.
    /// </summary>
    public ChatDienst Dienst => field ??= new ChatDienst(Marke, new AssistClient(Marke, new HttpClient(Server)), Speicher, Stand, new Zugangsablage(ZugangPfad));

    /// <summary>Ein bUnit-Kontext mit denselben Diensten; Skriptaufrufe antworten mit Vorgaben, sonst leer.</summary>
    public BunitContext Oberflaeche()
    {
        var ctx = new BunitContext();
        // In loose mode, script calls that were not set up return default values instead of
        // failing.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddSingleton(Marke);
        ctx.Services.AddSingleton(Dienst);
        ctx.Services.AddSingleton<IDateiAblage>(Ablage);
        ctx.Services.AddSingleton<DokumentDienst>();
        return ctx;
    }
}

/// <summary>Ein echter Server auf Loopback, der der Reihe nach die vorgegebenen Antworten gibt.</summary>
public sealed class Schleife : IDisposable
{
    private readonly HttpListener _hoerer = new();

    public string Adresse { get; }

    public Schleife(params (int Status, string Leib)[] antworten)
    {
        // Binding to port 0 and stopping again finds a free port for HttpListener, which cannot
        // choose one by itself.
        var frei = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        Adresse = $"http://127.0.0.1:{((IPEndPoint)frei.LocalEndpoint).Port}/";
        frei.Stop();
        _hoerer.Prefixes.Add(Adresse);
        _hoerer.Start();
        // Answers one request per entry, in order and whatever the path. After the last entry,
        // further requests get no reply.
        _ = Task.Run(async () =>
        {
            foreach (var (status, leib) in antworten)
            {
                var k = await _hoerer.GetContextAsync();
                k.Response.StatusCode = status;
                await k.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(leib));
                k.Response.Close();
            }
        });
    }

    public void Dispose() => _hoerer.Close();
}
