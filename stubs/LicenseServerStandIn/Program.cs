// Starts the licence/billing stand-in (see LicenseServerStandIn.cs) from the command line:
//   dotnet run --project stubs/LicenseServerStandIn -- --port 5000
// The port may also come from the LICENSE_STAND_IN_PORT environment variable; 0 picks a free one.
// It listens on 127.0.0.1 only and runs until Ctrl+C or SIGTERM.
using DouyinInteraction.Stubs;

var portText = args.SkipWhile(arg => arg != "--port").Skip(1).FirstOrDefault()
    ?? Environment.GetEnvironmentVariable("LICENSE_STAND_IN_PORT") ?? "5000";
await using var server = await LicenseServerStandIn.StartAsync(int.Parse(portText), logRequests: true);
Console.WriteLine($"Licence/billing stand-in listening on {server.BaseUri}");
await server.WaitForShutdownAsync();
