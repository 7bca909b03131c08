// Stand-in do backend PelnoDex: as chamadas HTTP que a app faz (HttpBackendClient, JobsClient,
// SupportClient, TelemetryClient, UpdateService), sobre o Store em memória.
using System.Text.Json;

namespace PelnoDex.Backend;

public static class BackendStub
{
    private const string DefaultLockMessage = "Um técnico está a trabalhar neste computador. Por favor, aguarde.";

    public record RegisterRequest(string? Name, string? Email, string? Password);
    public record AnnounceRequest(string? Computer, string? Ip, List<Device>? Devices);
    public record JobRequest(string? Posto, bool Lock);
    public record MessageRequest(string? Sender, string? Body);
    public record ClaimRequest(string? Code, string? Computer);
    public record TicketRequest(string? Subject, string? Body);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<Store>();
        builder.Services.AddHostedService<Relay>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<Store>();

        IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
        string? Bearer(HttpContext http)
        {
            var header = http.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;
        }
        TokenOwner? Auth(HttpContext http) => store.FindToken(Bearer(http));
        IResult Unauthorized() => Error(401, "Sessão inválida ou expirada. Entra de novo.");
        object Session(Account a, string token) => new { userEmail = a.Email, token, license = a.License, logoUrl = (string?)null };
        object JobView(Job j) => new { j.Id, j.Posto, j.Label, j.ClientName, j.Lock, j.LockMessage, j.LockWallpaperUrl };
        Job? FindJob(TokenOwner owner, int id) { lock (store.Gate) return store.Jobs.FirstOrDefault(j => j.Id == id && j.AccountId == owner.Account.Id); }
        Ticket? FindTicket(TokenOwner owner, int id) { lock (store.Gate) return store.Tickets.FirstOrDefault(t => t.Id == id && t.AccountId == owner.Account.Id); }

        // ----- Sessão -----
        app.MapPost("/api/auth/register", (RegisterRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Name) || string.IsNullOrWhiteSpace(r.Email) || string.IsNullOrWhiteSpace(r.Password))
                return Error(400, "Preenche o nome, o email e a password.");
            var email = r.Email.Trim().ToLowerInvariant();
            lock (store.Gate)
                if (store.Accounts.Any(a => a.Email == email)) return Error(409, "Já existe uma conta com este email.");
            var account = store.AddAccount(r.Name.Trim(), email, r.Password);
            return Results.Ok(Session(account, store.IssueToken(account)));
        });
        app.MapPost("/api/auth/login", (RegisterRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Email) || string.IsNullOrWhiteSpace(r.Password))
                return Error(400, "Indica o email e a password.");
            Account? account;
            lock (store.Gate) account = store.Accounts.FirstOrDefault(a => a.Email == r.Email.Trim().ToLowerInvariant());
            if (account is null || account.PasswordHash != Store.Hash(r.Password)) return Error(401, "Email ou password incorretos.");
            return Results.Ok(Session(account, store.IssueToken(account)));
        });
        app.MapGet("/api/auth/me", (HttpContext http) => Auth(http) is { Computer: null } o
            ? Results.Ok(Session(o.Account, Bearer(http)!))
            : Unauthorized());
        app.MapPost("/api/auth/logout", (HttpContext http) =>
        {
            lock (store.Gate) store.Tokens.Remove(Bearer(http) ?? "");
            return Results.NoContent();
        });
        app.MapGet("/api/plans", () => new[]
        {
            new { id = "weekly", name = "Semanal", price = 7.00m, currency = "EUR", period = "semana" },
            new { id = "monthly", name = "Mensal", price = 19.00m, currency = "EUR", period = "mês" },
            new { id = "annual", name = "Anual", price = 149.00m, currency = "EUR", period = "ano" },
        });

        // ----- PCs e dispositivos -----
        app.MapPost("/api/devices/announce", (HttpContext http, AnnounceRequest r) =>
        {
            if (Auth(http) is not { } o) return Unauthorized();
            if (string.IsNullOrWhiteSpace(r.Computer)) return Error(400, "Falta o nome do computador.");
            lock (store.Gate)
            {
                var pc = store.Pcs.FirstOrDefault(p => p.AccountId == o.Account.Id && p.Name == r.Computer);
                if (pc is null) store.Pcs.Add(pc = new Pc { AccountId = o.Account.Id, Name = r.Computer });
                pc.Ip = r.Ip ?? "";
                pc.Devices = r.Devices ?? new();
            }
            return Results.NoContent();
        });
        app.MapGet("/api/devices", (HttpContext http) =>
        {
            if (Auth(http) is not { } o) return Unauthorized();
            lock (store.Gate)
                return Results.Ok(store.Pcs.Where(p => p.AccountId == o.Account.Id)
                    .SelectMany(p => p.Devices.Select(d => new DeviceView(d.BusId, d.HardwareId, d.Description, d.Manufacturer, p.Name, p.Ip)))
                    .ToList());
        });

        // ----- Acoplamento de PCs de cliente -----
        app.MapPost("/api/pairing/codes", (HttpContext http, JsonElement body) =>
        {
            if (Auth(http) is not { Computer: null } o) return Unauthorized();
            var label = body.TryGetProperty("label", out var l) ? l.GetString() : null;
            var code = string.Concat(Enumerable.Range(0, 6).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[Random.Shared.Next(32)]));
            lock (store.Gate) store.Codes[code] = (o.Account.Id, label);
            return Results.Ok(new { code });
        });
        app.MapPost("/api/pairing/claim", (ClaimRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Computer)) return Error(400, "Falta o nome do computador.");
            lock (store.Gate)
            {
                if (r.Code is null || !store.Codes.Remove(r.Code.Trim().ToUpperInvariant(), out var claim))
                    return Error(404, "Código inválido ou já usado. Pede um código novo ao técnico.");
                var account = store.Accounts.Single(a => a.Id == claim.AccountId);
                var pc = store.Pcs.FirstOrDefault(p => p.AccountId == account.Id && p.Name == r.Computer);
                if (pc is null) store.Pcs.Add(pc = new Pc { AccountId = account.Id, Name = r.Computer });
                pc.Label = claim.Label;
                return Results.Ok(new { token = store.IssueToken(account, r.Computer) });
            }
        });

        // ----- Trabalhos remotos -----
        app.MapPost("/api/jobs", (HttpContext http, JobRequest r) =>
        {
            if (Auth(http) is not { Computer: null } o) return Unauthorized();
            lock (store.Gate)
            {
                var pc = store.Pcs.FirstOrDefault(p => p.AccountId == o.Account.Id && p.Name == r.Posto);
                if (pc is null) return Error(404, $"O PC «{r.Posto}» não está nesta conta.");
                foreach (var old in store.Jobs.Where(j => j.AccountId == o.Account.Id && j.Posto == pc.Name)) old.Status = "ended";
                var job = new Job
                {
                    Id = store.NextId(), AccountId = o.Account.Id, Posto = pc.Name, Label = pc.Label, ClientName = pc.Label,
                    Lock = r.Lock, LockMessage = DefaultLockMessage,
                };
                store.Jobs.Add(job);
                return Results.Ok(JobView(job));
            }
        });
        app.MapGet("/api/jobs/active", (HttpContext http, string computer) =>
        {
            if (Auth(http) is not { } o) return Unauthorized();
            lock (store.Gate)
                return store.Jobs.LastOrDefault(j => j.AccountId == o.Account.Id && j.Posto == computer && j.Status == "active") is { } job
                    ? Results.Ok(JobView(job)) : Results.NoContent();
        });
        app.MapPost("/api/jobs/{id:int}/stop", (HttpContext http, int id) =>
        {
            if (Auth(http) is not { } o) return Unauthorized();
            if (FindJob(o, id) is not { } job) return Error(404, "Trabalho não encontrado.");
            lock (store.Gate) job.Status = "ended";
            return Results.NoContent();
        });
        app.MapPost("/api/jobs/{id:int}/messages", (HttpContext http, int id, MessageRequest r) =>
        {
            if (Auth(http) is not { } o) return Unauthorized();
            if (FindJob(o, id) is not { } job) return Error(404, "Trabalho não encontrado.");
            if (string.IsNullOrWhiteSpace(r.Body) || r.Sender is not ("tech" or "client")) return Error(400, "Mensagem inválida.");
            lock (store.Gate) job.Messages.Add(new Message(store.NextId(), r.Sender, r.Body.Trim()));
            return Results.NoContent();
        });
        app.MapGet("/api/jobs/{id:int}/messages", (HttpContext http, int id, int? after) =>
        {
            if (Auth(http) is not { } o) return Unauthorized();
            if (FindJob(o, id) is not { } job) return Error(404, "Trabalho não encontrado.");
            lock (store.Gate) return Results.Ok(new { messages = job.Messages.Where(m => m.Id > (after ?? 0)).ToList(), status = job.Status });
        });

        // ----- Suporte -----
        app.MapGet("/api/support/tickets", (HttpContext http) =>
        {
            if (Auth(http) is not { } o) return Unauthorized();
            lock (store.Gate)
                return Results.Ok(store.Tickets.Where(t => t.AccountId == o.Account.Id).OrderByDescending(t => t.UpdatedAt)
                    .Select(t => new { t.Id, t.Subject, t.Status, t.UpdatedAt }).ToList());
        });
        app.MapPost("/api/support/tickets", (HttpContext http, TicketRequest r) =>
        {
            if (Auth(http) is not { } o) return Unauthorized();
            if (string.IsNullOrWhiteSpace(r.Subject) || string.IsNullOrWhiteSpace(r.Body)) return Error(400, "Indica o assunto e a mensagem.");
            var ticket = new Ticket { Id = store.NextId(), AccountId = o.Account.Id, Subject = r.Subject.Trim() };
            lock (store.Gate)
            {
                ticket.Messages.Add(new TicketMessage(store.NextId(), "user", r.Body.Trim(), DateTimeOffset.UtcNow));
                store.Tickets.Add(ticket);
            }
            return Results.Ok(new { ticket.Id, ticket.Subject, ticket.Status, ticket.UpdatedAt });
        });
        app.MapGet("/api/support/tickets/{id:int}/messages", (HttpContext http, int id) =>
        {
            if (Auth(http) is not { } o) return Unauthorized();
            if (FindTicket(o, id) is not { } ticket) return Error(404, "Ticket não encontrado.");
            lock (store.Gate) return Results.Ok(ticket.Messages.ToList());
        });
        app.MapPost("/api/support/tickets/{id:int}/messages", (HttpContext http, int id, TicketRequest r) =>
        {
            if (Auth(http) is not { } o) return Unauthorized();
            if (FindTicket(o, id) is not { } ticket) return Error(404, "Ticket não encontrado.");
            if (string.IsNullOrWhiteSpace(r.Body)) return Error(400, "Escreve a mensagem.");
            lock (store.Gate)
            {
                ticket.Messages.Add(new TicketMessage(store.NextId(), "user", r.Body.Trim(), DateTimeOffset.UtcNow));
                ticket.UpdatedAt = DateTimeOffset.UtcNow;
            }
            return Results.NoContent();
        });

        // ----- Telemetria (aceita também sem sessão: erros antes do login) -----
        app.MapPost("/api/telemetry/{kind:regex(^(events|errors)$)}", (HttpContext http, string kind, JsonElement body) =>
        {
            var name = body.TryGetProperty(kind == "events" ? "name" : "message", out var n) ? n.GetString() ?? "" : "";
            lock (store.Gate) store.Telemetry.Add(new TelemetryEvent(Auth(http)?.Account.Id, kind, name, body.GetRawText()));
            return Results.NoContent();
        });

        // ----- Atualizações -----
        app.MapGet("/api/updates/latest", (string? current) =>
            Version.TryParse(current, out var v) && v >= Version.Parse(store.Latest.Version) ? Results.NoContent() : Results.Ok(store.Latest));
        app.MapGet("/downloads/{file}", (string file) =>
            Results.File(System.Text.Encoding.UTF8.GetBytes($"PelnoDex {store.Latest.Version}: instalador do stand-in.\n"), "application/octet-stream", file));

        return app;
    }
}
