using PelnoDex.App.Services;
using PelnoDex.App.ViewModels;
using PelnoDex.Backend;

namespace PelnoDex.Tests;

/// <summary>
/// Sharing the "backend" collection gives one StubFixture to this class and DevicesTests, and xUnit
/// runs tests of one collection one after another, so changes to the shared Store and environment
/// don't overlap.
/// </summary>
[Collection("backend")]
public class AccountTests
{
    private readonly StubFixture _stub;
    public AccountTests(StubFixture stub) => _stub = stub;

    [Fact]
    public async Task Login_shows_the_servers_refusal_and_goes_on_with_the_right_password()
    {
        var services = new AppServices();
        var nav = new RecordingNavigator();
        // The Store seeds the demo account with the password "demo", so "errada" must be refused.
        var login = new LoginViewModel(services, nav) { Email = Store.DemoEmail, Password = "errada" };

        await Wait.Execute(login.SubmitCommand);
        // The command runs in the background, so the error is polled for; only after it appears
        // does the empty Calls list show that a refused login navigates nowhere.
        await Wait.For(() => login.Error == "Email ou password incorretos.");
        Assert.Empty(nav.Calls);

        login.Password = "demo";
        await Wait.Execute(login.SubmitCommand);
        await Wait.For(() => nav.Calls.Contains("RoleSelect"));
        Assert.Equal(Store.DemoEmail, services.Backend.Current?.UserEmail);
    }

    [Fact]
    public async Task Register_refuses_an_empty_field_and_a_taken_email()
    {
        // A new Guid in the email keeps the test repeatable, because accounts stay in the shared
        // Store for the life of the fixture.
        var email = $"novo-{Guid.NewGuid():N}@devices.example";
        var nav = new RecordingNavigator();
        var register = new LoginViewModel(new AppServices(), nav) { Email = email, Password = "segredo" };
        // Name is left unset on purpose so the first registration attempt is refused for an empty
        // field.
        await Wait.Execute(register.ToggleModeCommand);
        Assert.True(register.IsRegistering);

        await Wait.Execute(register.SubmitCommand);
        await Wait.For(() => register.Error == "Preenche o nome, o email e a password.");

        register.Name = "Novo";
        await Wait.Execute(register.SubmitCommand);
        await Wait.For(() => nav.Calls.Contains("RoleSelect"));

        // A separate AppServices with the email just registered must still be refused, so the
        // check depends on the server's accounts and not on local state.
        var again = new LoginViewModel(new AppServices(), nav) { Name = "Outro", Email = email, Password = "x" };
        await Wait.Execute(again.ToggleModeCommand);
        await Wait.Execute(again.SubmitCommand);
        await Wait.For(() => again.Error == "Já existe uma conta com este email.");
    }

    [Fact]
    public async Task A_pairing_code_pairs_one_client_pc_once()
    {
        var account = await _stub.LoginAsync();
        var code = await account.Jobs.GenerateCodeAsync("Loja");

        var nav = new RecordingNavigator();
        // The code is sent in lower case, so pairing must succeed whatever the case of the
        // generated code.
        var pairing = new ClientPairingViewModel(new AppServices(), nav) { Code = code.ToLowerInvariant() };
        await Wait.Execute(pairing.PairCommand);
        await Wait.For(() => nav.Calls.Contains("Client"));
        Assert.Null(pairing.Error);

        var reused = new ClientPairingViewModel(new AppServices(), nav) { Code = code };
        await Wait.Execute(reused.PairCommand);
        await Wait.For(() => reused.Error?.StartsWith("Código inválido ou já usado"));
        // Both view-models share nav, so exactly one "Client" entry proves the reused code did not
        // navigate.
        Assert.Single(nav.Calls, "Client");
    }

    [Fact]
    public async Task A_ticket_is_created_listed_and_answered()
    {
        var services = await _stub.LoginAsync();
        var support = new SupportViewModel(services, new RecordingNavigator());

        support.NewSubject = "Impressora não liga";
        support.NewBody = "Não aparece no outro PC.";
        await Wait.Execute(support.CreateCommand);
        // Wait.For returns the selected ticket itself once it is no longer null.
        var ticket = await Wait.For(() => support.Selected);
        Assert.Equal("Impressora não liga", ticket.Subject);
        Assert.Contains(support.Tickets, t => t.Id == ticket.Id);
        // The body given at creation becomes the ticket's first message.
        await Wait.For(() => support.Messages.Count == 1);

        support.ReplyInput = "Já reiniciei.";
        await Wait.Execute(support.ReplyCommand);
        await Wait.For(() => support.Messages.Count == 2);
        Assert.Equal(new[] { "Não aparece no outro PC.", "Já reiniciei." }, support.Messages.Select(m => m.Body));

        // Trocar de ticket antes de a conversa anterior chegar mostra só a do ticket escolhido
        var otherId = await services.Support.CreateAsync("Rato", "O rato não liga.");
        // Selecting another ticket and going straight back starts a load for the other ticket that
        // may finish late.
        support.Selected = (await services.Support.ListAsync()).Single(t => t.Id == otherId);
        support.Selected = ticket;
        await Wait.For(() => support.Messages.Count == 2);
        // The pause gives that late reply time to arrive, so the assertion below would catch it
        // replacing the chosen ticket's messages.
        await Task.Delay(500);
        Assert.Equal(new[] { "Não aparece no outro PC.", "Já reiniciei." }, support.Messages.Select(m => m.Body));
    }

    [Fact]
    public async Task An_update_is_offered_only_to_an_older_version()
    {
        var services = await _stub.LoginAsync();
        // Latest lives in the shared Store; the finally block puts it back so the other tests see
        // the original release.
        var original = _stub.Store.Latest;
        try
        {
            _stub.Store.Latest = original with { Version = "99.0.0" };
            var update = await services.Updater.CheckAsync();
            Assert.Equal("99.0.0", update?.Version);

            // A release with the same version as the running app must not be offered, only a newer
            // one such as 99.0.0.
            _stub.Store.Latest = original with { Version = AppInfo.Version };
            Assert.Null(await services.Updater.CheckAsync());

            // O instalador só vem do anfitrião da API
            var file = $"PelnoDex-Setup-{Guid.NewGuid():N}.exe";
            // The URL differs from the API only by host (localhost instead of the address in Url),
            // so the download must be refused, and the temp folder is checked to hold no file.
            var elsewhere = new UriBuilder(_stub.Url) { Host = "localhost", Path = "/downloads/" + file }.Uri;
            Assert.False(await services.Updater.DownloadAndApplyAsync(elsewhere.ToString()));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "PelnoDex-update", file)));
        }
        finally { _stub.Store.Latest = original; }
    }

    [Fact]
    public async Task Telemetry_is_recorded_and_never_throws()
    {
        var services = await _stub.LoginAsync();
        var name = "teste-" + Guid.NewGuid().ToString("N");
        services.Telemetry.Track(name, new { device = "USB" });
        await services.Telemetry.ErrorAsync("falhou " + name, "detalhe", "task");
        // Both the tracked event and the error must reach the Store with an account id; Telemetry
        // is read under Gate because it is written by request handlers on other threads.
        await Wait.For(() => { lock (_stub.Store.Gate) return _stub.Store.Telemetry.Count(e => e.Name.EndsWith(name) && e.AccountId is not null) == 2; });

        // Nothing listens on loopback port 1; this call finishing without an exception is the
        // check.
        await new TelemetryClient("http://127.0.0.1:1").ErrorAsync("sem servidor", "", "task");
    }
}
