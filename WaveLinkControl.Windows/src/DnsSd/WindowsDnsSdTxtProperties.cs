using System.Globalization;
using System.Runtime.InteropServices;
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Windows.DnsSd;

/// <summary>The TXT records a controller reads the bridge identity from before it connects.</summary>
internal static class WindowsDnsSdTxtProperties
{
    public static IReadOnlyList<KeyValuePair<string, string>> Create(string machineName) =>
    [
        new("displayName", machineName),
        new("platform", "windows"),
        new("protocolVersion", new BridgeCapabilities().ProtocolVersion.ToString(CultureInfo.InvariantCulture)),
    ];
}

/// <summary>
/// The TXT records as the two native arrays of wide strings DnsServiceConstructInstance takes; they
/// stay allocated until Dispose because a pending registration points at them.
/// </summary>
internal sealed class NativeDnsSdTxtProperties : IDisposable
{
    private readonly nint[] strings;

    public NativeDnsSdTxtProperties(IReadOnlyList<KeyValuePair<string, string>> properties)
    {
        Count = (uint)properties.Count;
        strings = [.. properties.Select(property => Marshal.StringToCoTaskMemUni(property.Key)), .. properties.Select(property => Marshal.StringToCoTaskMemUni(property.Value))];
        Keys = Marshal.AllocCoTaskMem(nint.Size * Math.Max(1, properties.Count));
        Values = Marshal.AllocCoTaskMem(nint.Size * Math.Max(1, properties.Count));
        Marshal.Copy(strings, 0, Keys, properties.Count);
        Marshal.Copy(strings, properties.Count, Values, properties.Count);
    }

    public uint Count { get; }
    public nint Keys { get; private set; }
    public nint Values { get; private set; }

    public void Dispose()
    {
        if (Keys == nint.Zero) return;
        foreach (var pointer in strings) Marshal.FreeCoTaskMem(pointer);
        Marshal.FreeCoTaskMem(Keys);
        Marshal.FreeCoTaskMem(Values);
        Keys = Values = nint.Zero;
    }
}
