/*
 * Checks how the protocol frame sanitizer rewrites JSON-RPC frames before they are recorded. A
 * shared sanitizer instance carries state from one frame to the next. A sent request's id names
 * the method for the reply that comes back with the same id, and aliases stay fixed across frames.
 * Frames that are too large or cannot be parsed keep only their byte length.
 */
using System.Text;
using System.Text.Json;
using WaveLinkControl.Core.WaveLink;

namespace WaveLinkControl.Core.Tests;

public sealed class ProtocolFrameSanitizerTests
{
    /// <summary>
    /// Passes the frame as UTF-8 bytes with the fixed arguments 1 and 5, then parses the
    /// sanitizer's output back into JSON. The default limit 1 &lt;&lt; 20 is 1,048,576 bytes, so
    /// ordinary frames are never cut off.
    /// </summary>
    private static JsonElement Sanitize(ProtocolFrameSanitizer sanitizer, string direction, string frame, int limit = 1 << 20) =>
        JsonDocument.Parse(sanitizer.Sanitize(direction, Encoding.UTF8.GetBytes(frame), 1, 5, limit)).RootElement;

    [Fact]
    public void AliasesNamesAndIdsBlanksArtworkAndLabelsResponses()
    {
        var sanitizer = new ProtocolFrameSanitizer();
        // The sent request must go through first: it ties id 7 to getChannels, which is how the
        // reply below gets its method label.
        Sanitize(sanitizer, "sent", """{"jsonrpc":"2.0","id":7,"method":"getChannels"}""");
        var frame = Sanitize(sanitizer, "in", """{"jsonrpc":"2.0","id":7,"result":{"channels":[{"id":"PCM_1","name":"Alice's Mic","level":0.5,"image":{"imgData":"AAAA"},"secretKey":"x"},{"id":"PCM_1","name":"Bob","version":"1.2.3"}]}}""");

        Assert.Equal(("received", "getChannels"), (frame.GetProperty("direction").GetString(), frame.GetProperty("method").GetString()));
        var channels = frame.GetProperty("payload").GetProperty("result").GetProperty("channels");
        // Both channels carry the raw id "PCM_1", and both become "id-1". Names are numbered by
        // first appearance, so "Alice's Mic" becomes name-1 and "Bob" becomes name-2.
        Assert.Equal("id-1", channels[0].GetProperty("id").GetString());
        Assert.Equal("id-1", channels[1].GetProperty("id").GetString());
        Assert.Equal(("name-1", "name-2"), (channels[0].GetProperty("name").GetString(), channels[1].GetProperty("name").GetString()));
        Assert.Equal(0.5, channels[0].GetProperty("level").GetDouble());
        Assert.Equal("[artwork-or-data omitted]", channels[0].GetProperty("image").GetProperty("imgData").GetString());
        // The unknown "secretKey" property loses both its name and its value. It becomes field-1
        // with "[redacted]".
        Assert.Equal("[redacted]", channels[0].GetProperty("field-1").GetString());
        Assert.Equal("1.2.3", channels[1].GetProperty("version").GetString());
        Assert.DoesNotContain("Alice", frame.GetRawText());
        Assert.False(sanitizer.LastFrameOmitted);
    }

    [Fact]
    public void OversizedAndMalformedFramesKeepOnlyTheirLength()
    {
        var sanitizer = new ProtocolFrameSanitizer();
        // With a limit of 4 bytes, the 16-byte frame {"name":"Alice"} is replaced by a marker that
        // holds only rawBytes 16.
        var large = Sanitize(sanitizer, "received", """{"name":"Alice"}""", limit: 4);
        Assert.Equal(("frameTooLarge", 16), (large.GetProperty("payloadOmitted").GetString(), large.GetProperty("rawBytes").GetInt32()));
        Assert.True(sanitizer.LastFrameOmitted);
        // The missing closing brace makes this frame malformed, so none of its content survives.
        var malformed = Sanitize(sanitizer, "received", """{"name":"Alice" """);
        Assert.Equal("malformed", malformed.GetProperty("payloadOmitted").GetString());
        Assert.DoesNotContain("Alice", malformed.GetRawText());
    }

    [Fact]
    public void OnlyDottedNumericVersionsAreSafe()
    {
        Assert.True(ProtocolFrameSanitizer.IsSafeVersion("3.0.0.1891"));
        Assert.False(ProtocolFrameSanitizer.IsSafeVersion("3"));
        Assert.False(ProtocolFrameSanitizer.IsSafeVersion("3.0-beta"));
    }
}
