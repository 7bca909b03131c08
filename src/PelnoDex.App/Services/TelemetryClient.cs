using System.Net.Http;

namespace PelnoDex.App.Services;

/// <summary>Eventos de uso e erros da app. Nunca falha para quem chama.</summary>
public class TelemetryClient : ApiClient
{
    public TelemetryClient(string apiUrl) : base(apiUrl) { }

    /// <summary>Regista um evento em segundo plano (sem esperar).</summary>
    public void Track(string name, object? props = null)
        => _ = PostQuietAsync("api/telemetry/events", new { name, props, version = AppInfo.Version, os = AppInfo.Os, machine = AppInfo.Machine });

    public Task ErrorAsync(string message, string detail, string source)
        => PostQuietAsync("api/telemetry/errors", new { message, detail, source, version = AppInfo.Version, os = AppInfo.Os, machine = AppInfo.Machine });

    private async Task PostQuietAsync(string path, object body)
    {
        try { await SendAsync(HttpMethod.Post, path, body).ConfigureAwait(false); }
        catch { /* telemetria nunca interrompe a app */ }
    }
}
