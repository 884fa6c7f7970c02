using System;

namespace WaveLinkControl.Windows.Updates;

/// <summary>Validates production update-feed origins without using the network.</summary>
internal static class UpdateFeedPolicy
{
    /// <summary>Accepts only an absolute, credential-free HTTPS origin.</summary>
    internal static bool IsValidHttpsFeed(string? value)
    {
        // Null, relative or non-HTTPS text fails here; a feed carrying a query or fragment is
        // refused, so the stored origin stays a plain base URL.
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && !string.IsNullOrEmpty(uri.Host)
            && string.IsNullOrEmpty(uri.UserInfo)
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment);
    }

    /// <summary>Checks that a concrete request remains on the configured feed origin.</summary>
    internal static bool IsAllowedRequest(Uri feed, string? value)
    {
        return IsValidHttpsFeed(feed.AbsoluteUri)
            && Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(uri.UserInfo)
            && string.Equals(feed.IdnHost, uri.IdnHost, StringComparison.OrdinalIgnoreCase)
            && feed.Port == uri.Port;
    }
}
