/*
 * Returns icon data for an application id or name; waiting on pending work finishes immediately by
 * default.
 */
namespace WaveLinkControl.Core.Bridge;

public interface IApplicationIconProvider
{
    string? GetIconData(string? applicationId, string? applicationName);

    Task WaitForPendingAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.CompletedTask;
}
