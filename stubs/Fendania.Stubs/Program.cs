// Starts the Fendania API stand-in: dotnet run --project stubs/Fendania.Stubs -- --port 5080
using Fendania.Stubs;

var port = 5080;
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--port" && int.TryParse(args[i + 1], out var parsed))
    {
        port = parsed;
    }
}

await using var server = await StubServer.StartAsync(port);
Console.WriteLine($"Fendania stand-in server on {server.BaseUri} (set FENDANIA_API_BASE_URL to it). Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
