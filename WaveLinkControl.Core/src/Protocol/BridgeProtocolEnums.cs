/*
 * Enumerations shared by the bridge protocol: actions, client mode, snapshot source and the shapes
 * of the mute fade curve.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WaveLinkControl.Core.Protocol;

/// <summary>
/// Request-style and response-style names share this one enum. GetChannels is the zero value, so a
/// default or unset BridgeAction reads as GetChannels.
/// </summary>
public enum BridgeAction
{
    GetChannels, GetOpenApplications, SetMute, SetLevel, SetMixMute, SetMixLevel, SetEffect,
    AddChannelApp, SetInputMute, SetInputGain, SetInputMicPCMix, SetOutputMute, SetOutputLevel,
    ApplyAudioPreset, LaunchWaveLink,
    Channels, LevelMeters, OpenApplications, SetMuteAck, SetLevelAck, SetMixAck, SetEffectAck, AddChannelAppAck,
    SetInputDeviceAck, SetOutputDeviceAck, ApplyAudioPresetAck, LaunchWaveLinkAck, Error, Unknown
}

public enum BridgeClientMode { Command, Persistent }
public enum BridgeSnapshotSource { Live, Cached, None }
public enum MuteFadeCurve { Linear, EaseIn, EaseOut, EaseInOut }
