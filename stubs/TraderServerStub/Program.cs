// Stand-in for the trading engine and the licence/sign-in server the app talks to.
TraderServerStub.StubServer.Create(args).Run();
