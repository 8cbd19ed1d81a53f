/*
 * Declares the fixed value sets for target, endpoint and wire kinds, audio profiles and key modes.
 */
namespace ZalvoTro.Core;

public enum TargetKind { Endpoint, Group, All, DeviceInput }
public enum EndpointKind { Role, Feed, Wire, Player }
public enum WireType { Feed, Role, Send }
public enum AudioProfile { Headset, Speakerphone }
public enum KeyMode { Talk, Listen, TalkListen, Reply, Kill, Play, Alert, Clear, Emergency, Toggle, Always, Momentary, Ducking, PriorityDucking, Call }
