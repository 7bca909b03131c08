// Stand-in do backend PelnoDex: o estado da conta, em memória (perde-se ao parar).
using System.Security.Cryptography;
using System.Text;

namespace PelnoDex.Backend;

public record License(string Plan, string Status, DateTimeOffset ExpiresAt);
public record Device(string? BusId, string HardwareId, string Description, string? Manufacturer);
public record DeviceView(string? BusId, string HardwareId, string Description, string? Manufacturer, string HostName, string Host);
public record Message(int Id, string Sender, string Body);
public record TicketMessage(int Id, string Author, string Body, DateTimeOffset CreatedAt);
public record Release(string Version, string Notes, string Url, bool Mandatory);
public record TelemetryEvent(int? AccountId, string Kind, string Name, string Body);

public class Account
{
    public required int Id { get; init; }
    public required string Name { get; init; }
    public required string Email { get; init; }
    public required string PasswordHash { get; init; }
    public License? License { get; set; }
}

/// <summary>Dono de um token: a conta, e o PC quando é o token de um PC de cliente acoplado.</summary>
public record TokenOwner(Account Account, string? Computer);

public class Pc
{
    public required int AccountId { get; init; }
    public required string Name { get; init; }
    public string? Label { get; set; }
    public string Ip { get; set; } = "";
    public List<Device> Devices { get; set; } = new();
}

public class Job
{
    public required int Id { get; init; }
    public required int AccountId { get; init; }
    public required string Posto { get; init; }
    public string? Label { get; init; }
    public string? ClientName { get; init; }
    public bool Lock { get; init; }
    public string? LockMessage { get; init; }
    public string? LockWallpaperUrl { get; init; }
    public string Status { get; set; } = "active";
    public List<Message> Messages { get; } = new();
}

public class Ticket
{
    public required int Id { get; init; }
    public required int AccountId { get; init; }
    public required string Subject { get; init; }
    public string Status { get; set; } = "aberto";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<TicketMessage> Messages { get; } = new();
}

public class Store
{
    public const string DemoEmail = "demo@devices.example";
    public readonly object Gate = new();
    public List<Account> Accounts { get; } = new();
    public Dictionary<string, TokenOwner> Tokens { get; } = new();
    public List<Pc> Pcs { get; } = new();
    public Dictionary<string, (int AccountId, string? Label)> Codes { get; } = new();
    public List<Job> Jobs { get; } = new();
    public List<Ticket> Tickets { get; } = new();
    public List<TelemetryEvent> Telemetry { get; } = new();
    public Release Latest { get; set; }
    private int _nextId;

    public Store(IConfiguration config)
    {
        AddAccount("Demo", DemoEmail, "demo");
        var version = config["LatestVersion"] ?? "1.0.0";
        Latest = new Release(version, "Correções e melhorias.", $"/downloads/PelnoDex-Setup-{version}.exe", false);
    }

    public int NextId() => Interlocked.Increment(ref _nextId);

    public static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    public Account AddAccount(string name, string email, string password)
    {
        var account = new Account { Id = NextId(), Name = name, Email = email, PasswordHash = Hash(password) };
        lock (Gate) Accounts.Add(account);
        return account;
    }

    public string IssueToken(Account account, string? computer = null)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        lock (Gate) Tokens[token] = new TokenOwner(account, computer);
        return token;
    }

    public TokenOwner? FindToken(string? token)
    {
        lock (Gate) return token is not null && Tokens.TryGetValue(token, out var owner) ? owner : null;
    }

    /// <summary>Só para testes, em processo: o stand-in não vende licenças (todas as contas começam sem).</summary>
    public void GrantLicense(string email, string plan, TimeSpan duration)
    {
        lock (Gate) Accounts.Single(a => a.Email == email).License = new License(plan, "active", DateTimeOffset.UtcNow + duration);
    }
}
