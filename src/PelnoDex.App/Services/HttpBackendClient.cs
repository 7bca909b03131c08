/*
 * Keeps the account session for the API. Register, login and resume all go through
 * StartSessionAsync, which reads a Session from the server, stores its token on the base client
 * for the calls that follow, and keeps it in Current. Refresh needs Current to be set and reuses
 * the token it already holds. Logout clears both, whatever the server answers. The plans and
 * account-device calls return empty lists when the reply has no body.
 */
using System.Net.Http;

namespace PelnoDex.App.Services;

/// <summary>Cliente da conta na API (PELNODEX_API): sessão, planos e dispositivos da conta.</summary>
public class HttpBackendClient : ApiClient, IBackendClient
{
    public HttpBackendClient(string apiUrl) : base(apiUrl) { }

    public Session? Current { get; private set; }

    public Task<Session> RegisterAsync(string name, string email, string password, CancellationToken ct = default)
        => StartSessionAsync(HttpMethod.Post, "api/auth/register", new { name, email, password }, ct);

    public Task<Session> LoginAsync(string email, string password, CancellationToken ct = default)
        => StartSessionAsync(HttpMethod.Post, "api/auth/login", new { email, password }, ct);

    /// <summary>
    /// The token has to be set before the me request, because that request is what checks it. If
    /// the request fails, the token stays set and Current is left unchanged.
    /// </summary>
    public Task<Session> ResumeAsync(string token, CancellationToken ct = default)
    {
        SetToken(token);
        return StartSessionAsync(HttpMethod.Get, "api/auth/me", null, ct);
    }

    public Task<Session> RefreshAsync(CancellationToken ct = default)
    {
        if (Current is null) throw new InvalidOperationException("Sessão não iniciada.");
        // Re-reads the account with the token already held. Plan and license changes on the server
        // show up in the new Current.
        return StartSessionAsync(HttpMethod.Get, "api/auth/me", null, ct);
    }

    public async Task<IReadOnlyList<Plan>> GetPlansAsync(CancellationToken ct = default)
        => await SendAsync<List<Plan>>(HttpMethod.Get, "api/plans", null, ct) ?? new List<Plan>();

    /// <summary>
    /// The name is sent under the key computer, the same shape JobsClient.AnnounceAsync sends.
    /// </summary>
    public Task AnnounceAsync(string postoName, string ip, IReadOnlyList<UsbDevice> sharedDevices, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, "api/devices/announce", new { computer = postoName, ip, devices = sharedDevices }, ct);

    public async Task<IReadOnlyList<UsbDevice>> ListAccountDevicesAsync(CancellationToken ct = default)
        => await SendAsync<List<UsbDevice>>(HttpMethod.Get, "api/devices", null, ct) ?? new List<UsbDevice>();

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Any failure here is swallowed, so the local session is cleared even when the server
        // cannot be reached.
        try { await SendAsync(HttpMethod.Post, "api/auth/logout", null, ct); }
        catch { /* a sessão local termina na mesma */ }
        Current = null;
        SetToken(null);
    }

    private async Task<Session> StartSessionAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // SendRequiredAsync throws on an empty body, so Current is only ever replaced by a real
        // session. The assignment below also returns that same session.
        var session = await SendRequiredAsync<Session>(method, path, body, ct);
        SetToken(session.Token);
        return Current = session;
    }
}
