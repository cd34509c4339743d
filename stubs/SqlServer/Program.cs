// Stand-in for SQL Server: starts the TDS server of this folder on 127.0.0.1.
// Usage: dotnet run --project stubs/SqlServer -- [port]   (default 14330)
using SqlServerStub;

var port = args.Length > 0 ? int.Parse(args[0]) : 14330;
using var server = TdsServer.StartNew(port);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
