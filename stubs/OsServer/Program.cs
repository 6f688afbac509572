// Stand-in backup server for sbr-osagent; see OsServerApp.cs.
// dotnet run --project stubs/OsServer -- --urls https://127.0.0.1:15900 --AdminLogin admin --AdminPassword secret --DataPath /tmp/osserver
await Tallatix.Sbr.Stubs.OsServer.OsServerApp.Build(args).RunAsync();
