using WaveLinkControl.Windows.Diagnostics;
using WaveLinkControl.Windows.WaveLink;

namespace WaveLinkControl.Windows.Tests;

[Collection("LocalApplicationData")]
public sealed class EndpointResolverTests
{
    [Fact]
    public void ThePortComesFromWaveLinksFileElseTheFallback()
    {
        // On Linux the local application data folder follows XDG_DATA_HOME.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        try
        {
            using var log = JsonFileLog.CreateDefault();
            var resolver = new WindowsWaveLinkEndpointResolver(log);
            // No file exists yet in the redirected folder, so the fallback port 1884 is returned.
            Assert.Equal(new Uri("ws://127.0.0.1:1884"), resolver.Resolve());

            // The package's LocalState folder, where the resolver looks for ws-info.json.
            var directory = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", "Elgato.WaveLink_g54w8ztgkx496", "LocalState")).FullName;
            var file = Path.Combine(directory, "ws-info.json");
            File.WriteAllText(file, """{"port":1889}""");
            Assert.Equal(new Uri("ws://127.0.0.1:1889"), resolver.Resolve());
            // Bad inputs are port 0, a string port, 70000 (outside the 16-bit port range) and
            // truncated JSON. Each one falls back to 1884.
            foreach (var bad in new[] { """{"port":0}""", """{"port":"1889"}""", """{"port":70000}""", "{" })
            {
                File.WriteAllText(file, bad);
                Assert.Equal(new Uri("ws://127.0.0.1:1884"), resolver.Resolve());
            }
            // All events go to a single log file. Across the four bad files, both the invalid-file
            // and failed-file events are written.
            var events = File.ReadAllText(Directory.GetFiles(log.DirectoryPath).Single());
            Assert.Contains("wavelink.endpoint_file_invalid", events);
            Assert.Contains("wavelink.endpoint_file_failed", events);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }
}
