/*
 * Contract for routing a bridge request context asynchronously to a cancellable router result.
 */
using WaveLinkControl.Core.Protocol;

namespace WaveLinkControl.Core.Bridge;

public interface IBridgeCommandRouter
{
    Task<BridgeRouterResult> HandleAsync(
        BridgeRequestContext context,
        CancellationToken cancellationToken);
}
