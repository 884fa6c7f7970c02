/*
 * Contracts that resolve an icon string for an application from its id and name, with an optional
 * diagnostic variant exposing catalog counts.
 */
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Core.Bridge;

public interface IApplicationIconSource
{
    string ResolveIcon(string applicationId, string applicationName);
}

public interface IApplicationIconDiagnosticSource : IApplicationIconSource
{
    ApplicationIconResolution ResolveWithDiagnostics(string id, string name);
    IReadOnlyDictionary<string, int> CatalogCounts { get; }
}
