// Stand-in for the PCOFF backend: see ServerApp.cs.
PcOff.Server.ServerApp.Create(args).Run();
