// Stand-in for the real NorleTro server, which can't be had here. Listens on http://localhost:5080
// unless --urls says otherwise.
NorleTro.Stub.StubServer.Create(args).Run();
