using System.Globalization;

namespace PelnoDex.App.Services;

/// <summary>Sessão iniciada numa conta.</summary>
public record Session(string UserEmail, string Token, License? License)
{
    public string? LogoUrl { get; init; }
}

/// <summary>Licença da conta: ativa só enquanto o estado é "active" e não expirou.</summary>
public record License(string Plan, string Status, DateTimeOffset ExpiresAt)
{
    public bool IsActive => Status == "active" && ExpiresAt > DateTimeOffset.UtcNow;

    /// <summary>"Mensal, até DD/MM/AAAA".</summary>
    public string Summary => $"{CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Plan)}, até {ExpiresAt.ToLocalTime():dd/MM/yyyy}";
}

public record Plan(string Id, string Name, decimal Price, string Currency, string Period);
