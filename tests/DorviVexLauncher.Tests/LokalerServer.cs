using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DorviVexLauncher.Tests;

/// <summary>
/// Ein Server auf 127.0.0.1 und freiem Port als Backend des angemeldeten Kontos "Anton" (Schlüssel
/// "k+1"): er antwortet jeder Anfrage mit _antwort und merkt sich ihre Pfade und den letzten Inhalt.
/// Backend und Konto gelten prozessweit; die Testklassen laufen nacheinander.
/// </summary>
public abstract class LokalerServer : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _basisVorher = JalbeRo.Backend.BaseUrl;
    protected (int Status, string Body) _antwort = (200, "{}");
    protected string _anfrage = "";
    protected string _pfad = "";
    protected readonly List<string> _anfragen = new();
    protected readonly string _adresse;

    protected LokalerServer()
    {
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        var port = ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        _adresse = $"http://127.0.0.1:{port}";
        _server.Prefixes.Add(_adresse + "/");
        _server.Start();
        _ = Task.Run(Bedienen);
        JalbeRo.Backend.BaseUrl = _adresse;
        JalbeRo.Hosting.KontoGesetzt("Anton", true, "k+1");
    }

    private async Task Bedienen()
    {
        while (_server.IsListening)
        {
            HttpListenerContext k;
            try { k = await _server.GetContextAsync(); } catch { return; }
            using (var r = new StreamReader(k.Request.InputStream, Encoding.UTF8)) _anfrage = r.ReadToEnd();
            _pfad = k.Request.Url!.PathAndQuery;
            lock (_anfragen) _anfragen.Add(_pfad);
            var daten = Encoding.UTF8.GetBytes(_antwort.Body);
            k.Response.StatusCode = _antwort.Status;
            k.Response.OutputStream.Write(daten, 0, daten.Length);
            k.Response.Close();
        }
    }

    public virtual void Dispose()
    {
        _server.Close();
        JalbeRo.Backend.BaseUrl = _basisVorher;
        JalbeRo.Hosting.KontoGesetzt("");
    }
}
