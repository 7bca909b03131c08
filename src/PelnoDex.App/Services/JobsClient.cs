using System.Net.Http;

namespace PelnoDex.App.Services;

/// <summary>Trabalhos remotos (bloqueio + chat), códigos de acoplamento e anúncio dos PCs de cliente.</summary>
public class JobsClient : ApiClient
{
    public JobsClient(string apiUrl) : base(apiUrl) { }

    /// <summary>Inicia um trabalho no PC indicado; lockScreen decide se o cliente vê o ecrã de bloqueio.</summary>
    public Task<RemoteJob> StartJobAsync(string posto, bool lockScreen, CancellationToken ct = default)
        => SendRequiredAsync<RemoteJob>(HttpMethod.Post, "api/jobs", new { posto, @lock = lockScreen }, ct);

    public Task StopJobAsync(int id, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"api/jobs/{id}/stop", null, ct);

    /// <summary>sender: "tech" (operador) ou "client" (PC do cliente).</summary>
    public Task SendMessageAsync(int id, string sender, string text, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"api/jobs/{id}/messages", new { sender, body = text }, ct);

    /// <summary>Mensagens depois de afterId e o estado do trabalho ("ended" quando acabou).</summary>
    public async Task<(IReadOnlyList<ChatMessage> Messages, string Status)> GetMessagesAsync(int id, int afterId, CancellationToken ct = default)
    {
        var page = await SendAsync<MessagePage>(HttpMethod.Get, $"api/jobs/{id}/messages?after={afterId}", null, ct);
        return (page?.Messages ?? new List<ChatMessage>(), page?.Status ?? "");
    }

    /// <summary>Código curto para acoplar um PC de cliente a esta conta.</summary>
    public async Task<string> GenerateCodeAsync(string? label = null, CancellationToken ct = default)
        => (await SendRequiredAsync<PairingCode>(HttpMethod.Post, "api/pairing/codes", new { label }, ct)).Code;

    /// <summary>Usa o código no PC do cliente; devolve o token próprio desse PC.</summary>
    public Task<ClaimResult> ClaimAsync(string code, string computer, CancellationToken ct = default)
        => SendRequiredAsync<ClaimResult>(HttpMethod.Post, "api/pairing/claim", new { code, computer }, ct);

    public Task AnnounceAsync(string computer, string ip, IReadOnlyList<UsbDevice> devices, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, "api/devices/announce", new { computer, ip, devices }, ct);

    /// <summary>O trabalho ativo neste PC, ou null.</summary>
    public Task<RemoteJob?> GetActiveJobAsync(string computer, CancellationToken ct = default)
        => SendAsync<RemoteJob?>(HttpMethod.Get, $"api/jobs/active?computer={Uri.EscapeDataString(computer)}", null, ct);

    private record MessagePage(List<ChatMessage> Messages, string Status);
    private record PairingCode(string Code);
}

public record RemoteJob(int Id, string Posto, string? Label, string? ClientName, bool Lock, string? LockMessage, string? LockWallpaperUrl);

public record ChatMessage(int Id, string Sender, string Body);

public record ClaimResult(string Token);
