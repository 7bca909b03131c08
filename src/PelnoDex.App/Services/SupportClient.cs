/*
 * Reads and writes the account's support tickets through the shared API base. The list calls turn
 * a reply with no body into an empty list. Creating a ticket reads back its summary and returns
 * only its id. A reply posts to the same messages path that MessagesAsync reads.
 */
using System.Net.Http;

namespace PelnoDex.App.Services;

/// <summary>Tickets de suporte da conta.</summary>
public class SupportClient : ApiClient
{
    public SupportClient(string apiUrl) : base(apiUrl) { }

    public async Task<IReadOnlyList<TicketSummary>> ListAsync(CancellationToken ct = default)
        => await SendAsync<List<TicketSummary>>(HttpMethod.Get, "api/support/tickets", null, ct) ?? new List<TicketSummary>();

    public async Task<IReadOnlyList<TicketMessageDto>> MessagesAsync(int id, CancellationToken ct = default)
        => await SendAsync<List<TicketMessageDto>>(HttpMethod.Get, $"api/support/tickets/{id}/messages", null, ct) ?? new List<TicketMessageDto>();

    /// <summary>Abre um ticket; devolve o seu id.</summary>
    public async Task<int> CreateAsync(string subject, string body, CancellationToken ct = default)
        => (await SendRequiredAsync<TicketSummary>(HttpMethod.Post, "api/support/tickets", new { subject, body }, ct)).Id;

    /// <summary>
    /// The server's reply body, if there is one, is ignored. Callers re-read MessagesAsync to see
    /// the new message.
    /// </summary>
    public Task ReplyAsync(int id, string text, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"api/support/tickets/{id}/messages", new { body = text }, ct);
}

/// <summary>
/// CreateAsync also reads this type back, but it uses only Id.
/// </summary>
public record TicketSummary(int Id, string Subject, string Status, DateTimeOffset UpdatedAt);

/// <summary>Author: "user" (a conta) ou "support".</summary>
public record TicketMessageDto(int Id, string Author, string Body, DateTimeOffset CreatedAt);
