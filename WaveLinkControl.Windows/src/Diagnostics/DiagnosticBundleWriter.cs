/*
 * Builds an offline diagnostics zip with four parts: a JSON status manifest, a tail of recent
 * JSON-lines log events, a fixed readme and, optionally, a finished protocol capture. Write
 * assembles the archive in a uniquely named temporary file next to the destination. It moves that
 * file into place only after the archive is closed, so a failure never leaves a half-written
 * bundle at the destination. ReadRecentEvents supplies the event text by tailing the newest log
 * files and passing each line through SanitizeLogLine. WriteEntry turns each string into one
 * compressed entry.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WaveLinkControl.Windows.Diagnostics;

internal static partial class DiagnosticBundleWriter
{
    /// <summary>
    /// Caps how much is read from the end of each log (1 MiB) and the largest capture accepted (4
    /// MiB). A larger capture aborts the whole export rather than being truncated.
    /// </summary>
    private const int MaxLogBytes = 1024 * 1024; private const int MaxCaptureBytes = 4 * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web){WriteIndented=true};
    private static readonly HashSet<string> Events=new(StringComparer.Ordinal){"host.starting","host.stopped","host.start_failed","host.stop_failed","bridge.core_started","bridge.core_stopped","bridge.info","bridge.error","wavelink.diagnostic","wavelink.process_monitor_started","wavelink.process_detected","wavelink.process_exited","wavelink.reconnect_requested","wavelink.endpoint_resolved","wavelink.endpoint_file_invalid","wavelink.endpoint_file_missing","wavelink.endpoint_file_failed","wavelink.launch_requested","wavelink.launch_failed","wavelink.launch_strategy_failed","dnssd.no_lan_interfaces","dnssd.registration_requested","dnssd.registered","dnssd.registration_completion_failed","dnssd.interface_registration_failed","dnssd.deregistered","dnssd.deregistration_requested","dnssd.deregistration_failed","dnssd.deregistration_completion_failed","dnssd.deregistration_timed_out","startup.enabled","startup.disabled","startup.change_failed","diagnostics.copied","diagnostics.copy_failed","diagnostics.log_folder_opened","diagnostics.open_log_folder_failed","diagnostics.bundle_exported","diagnostics.bundle_export_failed","diagnostics.capture_started","diagnostics.capture_failed","tray.quit_requested","ui.unhandled_exception","appdomain.unhandled_exception","task.unobserved_exception"};
    private static readonly HashSet<string> Categories=new(StringComparer.Ordinal){"lifecycle","bridge","wavelink","dnssd","startup","diagnostics","runtime","core.bridge.listener","core.bridge.client","core.bridge.accept","core.bridge.clientReceive","core.bridge.request","core.bridge.broadcast","core.bridge.command","core.bridge.preset","core.bridge.applications","core.bridge.applicationIcons","wavelink.waveLink.websocket","wavelink.waveLink.rpc","wavelink.waveLink.channels","wavelink.waveLink.mixes","wavelink.waveLink.effects"};
    private static readonly HashSet<string> Counts=new(StringComparer.Ordinal){"channelCount","inputChannelCount","outputChannelCount","mixCount","mixCatalogCount","namedMixCount","unresolvedMixNameCount","namedChannelCount","channelsWithIcons","changedChannelMixCount","suppressedNotifications","previousChangedChannelMixCount","suppressedLossNotifications","channelMixesWithNames","effectCount","channelEffectCount","inputSoftwareEffectCount","inputDspEffectCount","inputDeviceCount","outputDeviceCount","inputEffectCount","outputEffectCount","applicationCount","assignedApplicationCount","cacheEntryCount","appsWithCachedIcons","iconsResolved","iconsUnresolved","iconNoCatalogMatchCount","iconAmbiguousMatchCount","iconPathRejectedCount","iconInvalidInputCount","iconExtractionFailedCount","iconNormalizedNameMatchCount","iconEmptyCatalogCount","iconNameAbsentCount","iconMultipleCandidatesCount","iconPackageExtractionFailedCount","iconCatalogManifestAppCount","iconCatalogManifestFailureCount","iconCatalogAudioSessionNameCount","iconIdEqualsNameCount","iconPackageResolvedCount","iconShellResolvedCount","iconExecutableResolvedCount","iconMatchedCount","iconAliasMatchCount","iconDisplayNameMatchCount","iconNoMatchCount","iconIdLocalPathCount","iconIdAumidCount","iconIdExecutableNameCount","iconIdUnsafeCount","iconIdOpaqueCount","iconCatalogPackageCount","iconCatalogProcessCount","iconCatalogShellCount","iconCatalogAppPathCount","iconCatalogEnumerationFailureCount","iconCatalogRejectedTargetCount","iconCatalogEntryCount","iconCatalogBudgetHitCount","focusNotificationCount","emptyFocusNotificationCount","malformedFocusNotificationCount","recentApplicationCount","frameCount","droppedFrames","errorCode","code","port","count"};
    private static readonly HashSet<string> Methods=new(StringComparer.Ordinal){"getApplicationInfo","getChannels","getMixes","getInputDevices","getOutputDevices","channelsChanged","channelChanged","mixesChanged","mixChanged","inputDeviceChanged","outputDeviceChanged","focusedAppChanged","inputDevicesChanged","outputDevicesChanged","levelMeterChanged","setChannel","setInputDevice","setOutputDevice","addToChannel","setSubscription"};
    private static readonly HashSet<string> States=new(StringComparer.Ordinal){"connected","disconnected","connecting","reconnecting","ready","unavailable","empty","unknown","invalid","success","failed","timeout","accepted","rejected","unsupported","application_observed","reset","stopped","focusedAppChanged","windows_local_catalog","upstreamObserved","upstreamAndRunningCandidates","upstreamRunningAndInstalledCandidates","focus_empty","focus_malformed","available","fallback","notification","response","request","sent","received","completed","subscribed","subscription_rejected","subscription_failed","rpc_rejected","sessionError","reconnectScheduled","connectAttempt","messageDecodeError","errorResponse","requestError","snapshot","devicesNotification","inputNotification","mixCatalog","mixCatalogReset","mixNamesResolved","notificationMetadataLoss","catalogSnapshot","channelsNotification","catalogNotification","mixNotification","deviceSnapshot","disconnect","connected_empty","cleared","observing"};

    /// <summary>
    /// An existing destination is replaced. A null completedCapturePath means no protocol-capture
    /// entry is written. Any exception reaches the caller after the temporary file is removed.
    /// </summary>
    public static void Write(string destination,object manifest,string logDirectory,string? completedCapturePath)
    {
        // The GUID suffix keeps the temporary name unique, and CreateNew throws rather than reuse
        // a file that already exists.
        var temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            // The archive must be disposed before the move, because disposing it writes the zip's
            // central directory. Moving earlier would publish an unreadable file.
            using(var file=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            using(var archive=new ZipArchive(file,ZipArchiveMode.Create))
            {
            WriteEntry(archive,"status.json",JsonSerializer.Serialize(manifest,JsonOptions));
            WriteEntry(archive,"recent-events.jsonl",ReadRecentEvents(logDirectory));
            WriteEntry(archive,"README.txt","Wave Link Control offline diagnostics.\nRecent events retain only allowlisted metadata and counts. Raw log messages, exceptions, paths, addresses and names are omitted.\nThe protocol capture contains sanitized structural metadata. No network upload is performed.\n");
            // The size check runs before the entry is created. An oversized capture therefore
            // throws, the finally block deletes the temporary file, and the destination keeps
            // whatever it held before.
            if(completedCapturePath is not null){using var source=new FileStream(completedCapturePath,FileMode.Open,FileAccess.Read,FileShare.Read);if(source.Length>MaxCaptureBytes)throw new InvalidDataException("Capture exceeds the export limit.");using var entry=archive.CreateEntry("protocol-capture.jsonl",CompressionLevel.Optimal).Open();source.CopyTo(entry);}
            }
            // After a successful move the temporary path no longer exists, so the finally block
            // only cleans up after earlier failures.
            File.Move(temporary,destination,overwrite:true);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }

    /// <summary>
    /// Returns at most the newest 500 sanitized lines, joined with '\n' and with no trailing
    /// newline, or an empty string when the directory is missing.
    /// </summary>
    internal static string ReadRecentEvents(string directory)
    {
        var lines=new Queue<string>(); if(!Directory.Exists(directory))return string.Empty;
        // Takes the three most recently written .jsonl files and reverses them so they are read
        // oldest first. The bounded queue therefore ends up holding the newest lines.
        foreach(var file in Directory.EnumerateFiles(directory,"*.jsonl").OrderByDescending(File.GetLastWriteTimeUtc).Take(3).Reverse())
        {
            // The share flags let the logger keep appending to, or delete, the file while it is
            // read. Only the last MaxLogBytes are read: a 3 MiB file gives offset 2 MiB and a 1
            // MiB buffer, while a 200 KiB file gives offset 0 and is read whole.
            using var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete); long offset=Math.Max(0,stream.Length-MaxLogBytes); stream.Position=offset; var buffer=new byte[(int)Math.Min(MaxLogBytes,stream.Length-offset)]; stream.ReadExactly(buffer);
            // When reading starts mid-file, the first line is usually partial and also holds any
            // UTF-8 character split at the cut, so it is discarded. Lines for which
            // SanitizeLogLine returns null are dropped, and once the queue passes 500 its oldest
            // line is evicted.
            using var reader=new StringReader(Encoding.UTF8.GetString(buffer)); if(offset>0)reader.ReadLine(); while(reader.ReadLine() is{}line){var sanitized=SanitizeLogLine(line);if(sanitized is not null){lines.Enqueue(sanitized);if(lines.Count>500)lines.Dequeue();}}
        }
        return string.Join('\n',lines);
    }

    /// <summary>
    /// Accepts two to four dot-separated groups of one to five digits: 1.2 and 10.0.19045.1 match,
    /// while 1 and 1.2.3.4.5 do not.
    /// </summary>
    internal static bool IsVersion(string? value)=> value is not null && Regex.IsMatch(value,@"^\d{1,5}\.\d{1,5}(?:\.\d{1,5}){0,2}$",RegexOptions.CultureInvariant);

    private static void WriteEntry(ZipArchive archive,string name,string value)
    {
        // No byte-order mark is written. Disposing the writer closes the entry stream, which
        // Create mode requires before the next entry can be opened.
        using var writer=new StreamWriter(archive.CreateEntry(name,CompressionLevel.Optimal).Open(),new UTF8Encoding(false)); writer.Write(value);
    }
}
