// Plain stand-in for the Wave Link mixer: starts WaveLinkStandInServer on 127.0.0.1.
// Usage: WaveLinkStandIn [port] [--state mixer-state.json] [--write-ws-info]
// Port 0 lets the system pick one; --write-ws-info writes the port where Wave Link Control looks
// for Wave Link's endpoint file (%LOCALAPPDATA%\Packages\Elgato.WaveLink_g54w8ztgkx496\LocalState).
using System.Text.Json;
using WaveLinkStandIn;

var port = args.FirstOrDefault(argument => int.TryParse(argument, out _)) is { } given ? int.Parse(given) : 1884;
var statePath = args.SkipWhile(argument => argument != "--state").Skip(1).FirstOrDefault()
    ?? Path.Combine(AppContext.BaseDirectory, "mixer-state.json");
await using var server = new WaveLinkStandInServer(WaveLinkStandInServer.LoadState(statePath));
server.Start(port);
if (args.Contains("--write-ws-info"))
{
    var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", "Elgato.WaveLink_g54w8ztgkx496", "LocalState");
    Directory.CreateDirectory(directory);
    File.WriteAllText(Path.Combine(directory, "ws-info.json"), JsonSerializer.Serialize(new { port = server.Port }));
    Console.WriteLine($"Wrote {Path.Combine(directory, "ws-info.json")}");
}
Console.WriteLine($"Wave Link stand-in listening on ws://127.0.0.1:{server.Port}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, arguments) => { arguments.Cancel = true; stop.TrySetResult(); };
await stop.Task;
