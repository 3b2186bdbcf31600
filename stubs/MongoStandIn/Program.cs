// Stand-in for a MongoDB server: serves NoSqlService on 127.0.0.1 (port from the first argument,
// 27017 by default) until it is stopped.
using MongoStandIn;

await using var server = new MongoStandInServer(args.Length > 0 ? int.Parse(args[0]) : 27017);
server.Start();
Console.WriteLine($"MongoStandIn listening on 127.0.0.1:{server.Port}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
