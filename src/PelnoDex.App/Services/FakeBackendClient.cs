/*
 * Keeps one in-memory session instead of calling a real service. Login, register and resume each
 * build a new session with a "mensal" active license expiring 21 days from the call, refresh hands
 * back that same session, and logout clears it. Plans and account devices are fixed lists, and
 * announcing does nothing.
 */
namespace PelnoDex.App.Services;

/// <summary>Backend falso para desenvolver a UI sem o serviço real: aceita qualquer email e password não vazios e devolve planos e dispositivos de exemplo.</summary>
public class FakeBackendClient : IBackendClient
{
    public Session? Current { get; private set; }

    /// <summary>
    /// The name is ignored, so registering behaves exactly like logging in.
    /// </summary>
    public Task<Session> RegisterAsync(string name, string email, string password, CancellationToken ct = default)
        => LoginAsync(email, password, ct);

    public async Task<Session> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        // The delay observes ct, so a cancelled token ends the call before any session is created.
        await Task.Delay(300, ct);
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            throw new InvalidOperationException("Indica email e password.");
        var license = new License("mensal", "active", DateTimeOffset.UtcNow.AddDays(21));
        Current = new Session(email.Trim(), Guid.NewGuid().ToString("N"), license);
        return Current;
    }

    public Task<Session> ResumeAsync(string token, CancellationToken ct = default)
    {
        var license = new License("mensal", "active", DateTimeOffset.UtcNow.AddDays(21));
        // Any token is accepted without checks, empty included, and kept as the session token
        // beside a fixed demo email.
        Current = new Session("demo@posto-demo.example", token, license);
        return Task.FromResult(Current);
    }

    public Task<Session> RefreshAsync(CancellationToken ct = default)
    {
        // Needs a prior login, register or resume; after LogoutAsync this throws again.
        if (Current is null) throw new InvalidOperationException("Sessão não iniciada.");
        return Task.FromResult(Current); // refresh falso: mesmo token
    }

    public Task<IReadOnlyList<Plan>> GetPlansAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<Plan>>(new List<Plan>
        {
            new("weekly", "Semanal", 7.00m, "EUR", "semana"),
            new("monthly", "Mensal", 19.00m, "EUR", "mês"),
            new("annual", "Anual", 149.00m, "EUR", "ano"),
        });

    public Task AnnounceAsync(string postoName, string ip, IReadOnlyList<UsbDevice> sharedDevices, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// Returns the same single device whatever AnnounceAsync received.
    /// </summary>
    public Task<IReadOnlyList<UsbDevice>> ListAccountDevicesAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<UsbDevice>>(new List<UsbDevice>
        {
            new() { BusId = "1-4", HardwareId = "0403:6001", Description = "VCI3 (demo)", HostName = "Posto-Demo", Host = "127.0.0.1" },
        });

    public Task LogoutAsync(CancellationToken ct = default)
    {
        Current = null;
        return Task.CompletedTask;
    }
}
