/*
 * Implements IBridgeLogger by discarding every Info and Error call.
 */
using System;
using System.Collections.Generic;


namespace WaveLinkControl.Core.Bridge;

public sealed class NullBridgeLogger : IBridgeLogger {
	/// <summary>
	/// The private constructor makes this shared object the only instance.
	/// </summary>
	public static readonly NullBridgeLogger Instance = new();

	private NullBridgeLogger() {
	}

	public void Info(string category, string message, IReadOnlyDictionary<string, string>? details = null) {
	}

	public void Error(string category, Exception exception, IReadOnlyDictionary<string, string>? details = null) {
	}
}
