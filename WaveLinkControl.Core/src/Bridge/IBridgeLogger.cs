/*
 * Bridge logging contract: informational messages or exceptions, each tagged with a category and
 * optional string-keyed details.
 */
namespace WaveLinkControl.Core.Bridge;

public interface IBridgeLogger
{
    void Info(
        string category,
        string message,
        IReadOnlyDictionary<string, string>? details = null);

    void Error(
        string category,
        Exception exception,
        IReadOnlyDictionary<string, string>? details = null);
}
