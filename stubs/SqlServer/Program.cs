// Stands in for Microsoft SQL Server: listens on this machine's loopback port SQLSERVER_PORT (1433 when unset)
// and runs the schema scripts given as arguments before it answers.
using SqlServerStub;

var port = int.TryParse(Environment.GetEnvironmentVariable("SQLSERVER_PORT"), out var setting) ? setting : 1433;
using var server = new TdsServer(port, args);
server.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}; Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
