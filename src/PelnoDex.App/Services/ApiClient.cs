using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelnoDex.App.Services;

/// <summary>Base dos clientes da API: JSON sobre HTTP com o token da sessão. Um pedido recusado
/// lança InvalidOperationException com a mensagem do servidor.</summary>
public abstract class ApiClient
{
    protected static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private string? _token;

    protected ApiClient(string apiUrl)
    {
        _http = new HttpClient { BaseAddress = new Uri(apiUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    protected Uri BaseAddress => _http.BaseAddress!;

    public void SetToken(string? token) => _token = string.IsNullOrWhiteSpace(token) ? null : token;

    /// <summary>Faz o pedido; devolve o corpo como T, ou default quando o servidor responde 204.</summary>
    protected async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(method, path);
        if (body is not null) req.Content = JsonContent.Create(body, options: Json);
        if (_token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException(await ErrorMessageAsync(res, ct).ConfigureAwait(false));
        if (res.StatusCode == HttpStatusCode.NoContent || res.Content.Headers.ContentLength == 0) return default;
        return await res.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
    }

    /// <summary>Como SendAsync, mas uma resposta sem corpo é um erro.</summary>
    protected async Task<T> SendRequiredAsync<T>(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
        => await SendAsync<T>(method, path, body, ct).ConfigureAwait(false)
           ?? throw new InvalidOperationException("Resposta vazia do servidor.");

    protected Task SendAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
        => SendAsync<JsonElement>(method, path, body, ct);

    private static async Task<string> ErrorMessageAsync(HttpResponseMessage res, CancellationToken ct)
    {
        try
        {
            var err = await res.Content.ReadFromJsonAsync<JsonElement>(Json, ct).ConfigureAwait(false);
            if (err.TryGetProperty("error", out var msg) && msg.GetString() is { Length: > 0 } text) return text;
        }
        catch { /* corpo sem JSON */ }
        return $"O servidor respondeu {(int)res.StatusCode} ({res.ReasonPhrase}).";
    }
}
