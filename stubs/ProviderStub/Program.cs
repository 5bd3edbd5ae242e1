// Stand-in for the AI providers' HTTP APIs (see StubServer). Start it with
// dotnet run --project stubs/ProviderStub -- --urls http://127.0.0.1:5199 [--keys a,b]
ProviderStub.StubServer.Create(args).Run();
