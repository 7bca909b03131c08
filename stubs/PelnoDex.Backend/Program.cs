// Stand-in do backend da conta PelnoDex: a API (PELNODEX_API) e o relay de dispositivos (porta 7443),
// em memória. Arranque: dotnet run --project stubs/PelnoDex.Backend -- --urls http://127.0.0.1:5080
PelnoDex.Backend.BackendStub.Build(args).Run();
