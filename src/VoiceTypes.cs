/*
 * Shared enums, plus the delegate that hands received Opus voice frames onward.
 */
namespace DalveRel;

enum LinkState { Idle, Authorizing, Connecting, Online, Failed }

delegate void V3AudioDelivery(uint sender, VoiceChannel channel, ReadOnlySpan<byte> opus,
    int dx, int dy);

/// <summary>
/// Each channel's ordinal is its index into VoiceState's listen array and its bit in TxMask and
/// RxMask.
/// </summary>
enum VoiceChannel { World, Party, Guild, Private }
