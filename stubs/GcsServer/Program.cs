// Runs the GCS stand-in (StorageServer) as a program: `dotnet run --project stubs/GcsServer -- [port]`.
var port = args.Length > 0 ? int.Parse(args[0]) : 4443;
using var server = new GcsServer.StorageServer(port);
server.Start();
Console.WriteLine($"GcsServer listening on http://127.0.0.1:{port}/");
await Task.Delay(Timeout.Infinite);
