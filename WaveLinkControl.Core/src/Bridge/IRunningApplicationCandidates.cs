/*
 * Contract that asynchronously prepares running-application snapshots, lists them synchronously
 * and checks whether an id is current.
 */
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Core.Bridge;

public interface IRunningApplicationCandidates
{
    Task PrepareAsync(CancellationToken cancellationToken);


    IReadOnlyList<MacApplicationSnapshot> GetCandidates();

    bool IsCurrent(string id);
}
