/*
 * Immutable records carry the bridge server's settings, each request with its connection identity,
 * a router's JSON reply plus a flag to make the connection persistent, and status-change
 * snapshots.
 */
using System;
using System.Text.Json;
using WaveLinkControl.Core.State;



namespace WaveLinkControl.Core.Bridge;

public sealed record BridgeServerOptions(
	int Port = 0,
	bool FallbackToDynamicPort = false,
	int MaximumFrameBytes = 1_048_576,
	int MaximumConnections = 16,
	TimeSpan? SnapshotCoalesceDelay = null,
	TimeSpan? HeartbeatInterval = null) {
	/// <summary>
	/// Only null falls back to 250 ms, so an explicit TimeSpan.Zero is kept unchanged.
	/// </summary>
	public TimeSpan EffectiveSnapshotCoalesceDelay => SnapshotCoalesceDelay ?? TimeSpan.FromMilliseconds(250);

	public TimeSpan EffectiveHeartbeatInterval => HeartbeatInterval ?? TimeSpan.FromSeconds(2);
}

public sealed record BridgeRequestContext(
	Guid ConnectionId,
	bool IsPersistent,
	JsonElement Request);

public sealed record BridgeRouterResult(
	string ResponseJson,
	bool MarkPersistent = false);

public sealed record BridgeServerStatusChangedEventArgs(
	bool IsRunning,
	int Port,
	int PersistentClientCount,
	BridgeRuntimeState RuntimeState);
