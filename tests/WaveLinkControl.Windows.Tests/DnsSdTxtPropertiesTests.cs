/*
 * Checks that the DNS-SD TXT properties built for a host name become native arrays. Keys and
 * values come out in matching order as UTF-16 strings.
 */
using System.Runtime.InteropServices;
using WaveLinkControl.Windows.DnsSd;

namespace WaveLinkControl.Windows.Tests;

public sealed class DnsSdTxtPropertiesTests
{
    [Fact]
    public void TheTxtRecordsCarryTheBridgeIdentityAsNativeWideStrings()
    {
        using var native = new NativeDnsSdTxtProperties(WindowsDnsSdTxtProperties.Create("STUDIO-PC"));

        // Keys and Values are arrays of Count pointers, read at steps of nint.Size. Each pointer
        // leads to a UTF-16 string.
        string[] Read(nint array) => [.. Enumerable.Range(0, (int)native.Count).Select(index => Marshal.PtrToStringUni(Marshal.ReadIntPtr(array, index * nint.Size))!)];
        Assert.Equal(["displayName", "platform", "protocolVersion"], Read(native.Keys));
        Assert.Equal(["STUDIO-PC", "windows", "2"], Read(native.Values));
    }
}
