/*
 * Keeps one client's voice session state: it checks and applies JSON state messages from the
 * server, then seals outgoing Opus frames and opens incoming packets with crypto contexts derived
 * from that state. Apply validates a whole message before committing anything, and then swaps in
 * new room and peer dictionaries. Seal and Deliver read those dictionaries and create cached
 * V3Crypto contexts on demand. All mutable fields are guarded by one lock, so calls from different
 * threads are serialized. Dispose retires everything, and later calls to Seal or Deliver do
 * nothing.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Concentus;

namespace DalveRel;

internal sealed class V3State : IDisposable
{
	/// <summary>
	/// The array index is the VoiceChannel value, used through casts both ways, and it is also the
	/// bit number tested in listeningMask.
	/// </summary>
	public static readonly string[] Names = ["world", "party", "guild", "private"];
	private readonly string _world, _boot, _session;
	private readonly byte _worldByte;
	private readonly uint _self;
	private readonly Action<uint> _forget;
	private readonly object _gate = new();
	private Dictionary<VoiceChannel, Room> _rooms = new();
	private Dictionary<uint, Peer> _peers = new();
	/// <summary>
	/// Cached contexts keyed by Key(...). Apply drops those whose room no longer matches, and
	/// Context caps the cache at 4096 entries.
	/// </summary>
	private readonly Dictionary<string, V3Crypto> _contexts = new();
	/// <summary>
	/// _serverRevision is the last accepted "revision" from the server. _materialRevision is a
	/// local counter, bumped when the lease or room material changes and on Dispose. Seal returns
	/// it so callers can detect a key change. _expires is an Environment.TickCount64 deadline.
	/// </summary>
	private long _serverRevision, _materialRevision, _expires, _configRevision;
	private int _x, _y;
	/// <summary>
	/// An empty _lease means no state has been accepted yet, so Seal returns null and delta
	/// messages are rejected.
	/// </summary>
	private string _lease = "", _prefix = "";
	private bool _disposed;
	public string RosterJson { get; private set; } = "{\"peers\":[]}";
	public long Revision
	{
		get
		{
			lock (_gate)
			{
				return _materialRevision;
			}
		}
	}
	public long Expires
	{
		get
		{
			lock (_gate)
			{
				return _expires;
			}
		}
	}
	public long ConfigRevision
	{
		get
		{
			lock (_gate)
			{
				return _configRevision;
			}
		}
	}
	public uint Self => _self;
	private sealed record Room(string Id, uint Epoch, string Secret);
	private sealed record Peer(uint Id, string Lease, string Prefix, string Name, HashSet<VoiceChannel> Channels, HashSet<VoiceChannel> Rx, VoiceChannel? Tx, VoiceChannel? Speaking, int X, int Y, int Z);
	public V3State(string world, uint self, string boot, string session, Action<uint> forget)
	{
		_worldByte = world switch
		{
			"golden" => 1,
			"legendary" => 2,
			"nostalrius" => 3,
			_ => throw new InvalidDataException("voice world")
		};
		if (self == 0 || !Hex(boot, 32) || !Hex(session, 32)) throw new InvalidDataException("voice identity");
		_world = world;
		_self = self;
		_boot = boot;
		_session = session;
		_forget = forget;
	}
	/// <summary>
	/// Needs the exact length and lowercase digits only, so "AB12" fails where "ab12" passes.
	/// </summary>
	public static bool Hex(string value, int size) => value.Length == size && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
	private static string Text(JsonElement value, string key) => value.GetProperty(key).GetString() ?? throw new InvalidDataException("voice string");
	/// <summary>
	/// TryGetInt64 fails on fractional values such as 1.5, so they are rejected just like values
	/// outside min..max.
	/// </summary>
	private static long Number(JsonElement value, string key, long min, long max)
	{
		if (!value.GetProperty(key).TryGetInt64(out var result) || result < min || result > max) throw new InvalidDataException("voice integer");
		return result;
	}
	private static VoiceChannel? Channel(JsonElement value)
	{
		if (value.ValueKind == JsonValueKind.Null) return null;
		var index = Array.IndexOf(Names, value.GetString());
		if (index < 0) throw new InvalidDataException("voice channel");
		return (VoiceChannel)index;
	}
	/// <summary>
	/// Needs a JSON array of at most four entries, none null and none repeated, so
	/// ["world","world"] throws.
	/// </summary>
	private static HashSet<VoiceChannel> Channels(JsonElement value)
	{
		if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 4) throw new InvalidDataException("voice channels");
		var result = new HashSet<VoiceChannel>();
		foreach (var item in value.EnumerateArray()) if (Channel(item) is { } channel && result.Add(channel)) continue; else throw new InvalidDataException("voice channels");
		return result;
	}
	/// <summary>
	/// Rejects a repeated property name at any depth, so each field that is read has exactly one
	/// source in the message.
	/// </summary>
	private static void Unique(JsonElement value)
	{
		if (value.ValueKind == JsonValueKind.Object)
		{
			var names = new HashSet<string>(StringComparer.Ordinal);
			foreach (var property in value.EnumerateObject())
			{
				if (!names.Add(property.Name)) throw new InvalidDataException("duplicate voice field");
				Unique(property.Value);
			}
		}
		else if (value.ValueKind == JsonValueKind.Array)
		{
			foreach (var item in value.EnumerateArray()) Unique(item);
		}
	}
	/// <summary>
	/// Returns the ack JSON. Any failed check throws InvalidDataException before the commit step,
	/// so a rejected message leaves the previous state untouched.
	/// </summary>
	public string Apply(ReadOnlyMemory<byte> raw, byte listeningMask)
	{
		lock (_gate) return ApplyLocked(raw, listeningMask);
	}
	private string ApplyLocked(ReadOnlyMemory<byte> raw, byte listeningMask)
	{
		// The size cap and depth limit bound parsing cost before any field is inspected.
		if (raw.Length > 262_144) throw new InvalidDataException("voice state size");
		using var document = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 12 });
		var root = document.RootElement;
		Unique(root);
		if (Text(root, "t") != "state" || Number(root, "v", 3, 3) != 3 || Text(root, "worldId") != _world || Text(root, "boot") != _boot || Text(root, "session") != _session || Number(root, "sender", 1, 0xffffffff) != _self) throw new InvalidDataException("voice state identity");
		var lease = Text(root, "lease"); var prefix = Text(root, "prefix");
		if (!Hex(lease, 32) || !Hex(prefix, 16)) throw new InvalidDataException("voice lease");
		// 9_007_199_254_740_991 is 2^53−1. The value z is range-checked but its result is not
		// kept.
		var revision = Number(root, "revision", 1, 9_007_199_254_740_991); var expires = Number(root, "expiresInMs", 1, 60_000); var config = Number(root, "configRevision", 0, 9_007_199_254_740_991);
		var selfX = (int)Number(root, "x", 0, 65535); var selfY = (int)Number(root, "y", 0, 65535); Number(root, "z", 0, 15);
		var rooms = new Dictionary<VoiceChannel, Room>();
		var ids = new HashSet<string>();
		// Each room key must be a name in Names, and room ids must be unique across channels.
		foreach (var kv in root.GetProperty("rooms").EnumerateObject())
		{
			var index = Array.IndexOf(Names, kv.Name);
			if (index < 0) throw new InvalidDataException("voice room channel");
			var id = Text(kv.Value, "room"); var secret = Text(kv.Value, "secret"); var epoch = (uint)Number(kv.Value, "epoch", 1, 0xffffffff);
			if (!Hex(id, 32) || !Hex(secret, 64) || !ids.Add(id)) throw new InvalidDataException("voice room material");
			rooms.Add((VoiceChannel)index, new(id, epoch, secret));
		}
		if (!rooms.ContainsKey(VoiceChannel.World)) throw new InvalidDataException("voice world room missing");
		// Delta mode needs both peersBaseRevision and peerRemovals or neither. A delta also needs
		// an accepted state and a base equal to _serverRevision. For example, after revision 7 a
		// delta must carry peersBaseRevision 7.
		var delta = root.TryGetProperty("peersBaseRevision", out _); if (delta != root.TryGetProperty("peerRemovals", out _)) throw new InvalidDataException("voice delta schema");
		if (delta && (_lease.Length == 0 || Number(root, "peersBaseRevision", 1, 9_007_199_254_740_991) != _serverRevision)) throw new InvalidDataException("voice delta baseline");
		// A delta starts from a copy of the current peers, and a full snapshot starts empty. In
		// both cases _peers is not touched until the commit.
		var peers = delta ? new Dictionary<uint, Peer>(_peers) : new Dictionary<uint, Peer>();
		var removed = new HashSet<uint>();
		var changed = new HashSet<uint>();
		var array = root.GetProperty("peers");
		if (delta)
		{
			var removals = root.GetProperty("peerRemovals");
			if (removals.ValueKind != JsonValueKind.Array || removals.GetArrayLength() > 400) throw new InvalidDataException("voice removals");
			foreach (var item in removals.EnumerateArray())
			{
				// Each removal must be a nonzero id, not self, not repeated, and present in the
				// current roster.
				if (!item.TryGetUInt32(out var id) || id == 0 || id == _self || !removed.Add(id) || !peers.Remove(id)) throw new InvalidDataException("voice removal identity");
			}
		}
		if (array.GetArrayLength() > 400) throw new InvalidDataException("voice peer capacity");
		foreach (var item in array.EnumerateArray())
		{
			var sender = (uint)Number(item, "sender", 1, 0xffffffff); var peerLease = Text(item, "lease"); var peerPrefix = Text(item, "prefix"); var name = Text(item, "name"); var joinedChannels = Channels(item.GetProperty("channels"));
			// Each peer appears once, is not both removed and updated, and joins at least one
			// channel that has a room. Its name must be 1–64 UTF-8 bytes with no control
			// characters.
			if (sender == _self || !Hex(peerLease, 32) || !Hex(peerPrefix, 16) || !changed.Add(sender) || removed.Contains(sender) || joinedChannels.Count == 0 || joinedChannels.Any(c => !rooms.ContainsKey(c)) || Encoding.UTF8.GetByteCount(name) is < 1 or > 64 || name.Any(static c => c < 32 || c == 127)) throw new InvalidDataException("voice peer identity");
			peers[sender] = new(sender, peerLease, peerPrefix, name, joinedChannels, Channels(item.GetProperty("rx")), Channel(item.GetProperty("tx")), Channel(item.GetProperty("speaking")), (int)Number(item, "x", 0, 65535), (int)Number(item, "y", 0, 65535), (int)Number(item, "z", 0, 15));
		}
		// Rechecked over the merged roster, because peers carried over from a delta may use a
		// channel whose room is now gone. Leases must be unique across self and all peers.
		var mergedLeases = new HashSet<string>(); mergedLeases.Add(lease);
		if (peers.Count > 400 || peers.Values.Any(p => !mergedLeases.Add(p.Lease) || p.Channels.Any(c => !rooms.ContainsKey(c))))
			throw new InvalidDataException("voice merged roster");

		lock (_gate)
		{
			// Revisions must strictly increase, lease and prefix are fixed once set, and
			// configRevision may not go down.
			if (_disposed || revision <= _serverRevision || _lease.Length > 0 && (_lease != lease || _prefix != prefix) || config < _configRevision) throw new InvalidDataException("retired voice state");
			// For an unchanged room id, the epoch may not fall, the same epoch must keep its
			// secret, and a higher epoch must bring a new secret. A new room id has no such limit.
			foreach (var (channel, room) in rooms) if (_rooms.TryGetValue(channel, out var oldRoom) && room.Id == oldRoom.Id && (room.Epoch < oldRoom.Epoch || (room.Epoch == oldRoom.Epoch && room.Secret != oldRoom.Secret) || (room.Epoch > oldRoom.Epoch && room.Secret == oldRoom.Secret))) throw new InvalidDataException("invalid voice key transition");
			foreach (var (id, peer) in peers) if (_peers.TryGetValue(id, out var oldPeer) && oldPeer.Lease == peer.Lease && oldPeer.Prefix != peer.Prefix) throw new InvalidDataException("voice nonce prefix changed");
			// A change here bumps _materialRevision, so sealed packets from earlier material can
			// be told apart.
			var materialChanged = _lease != lease || _rooms.Count != rooms.Count || rooms.Any(kv => !_rooms.TryGetValue(kv.Key, out var oldRoom) || oldRoom != kv.Value);
			if (materialChanged) _materialRevision++;
			// A previous peer counts as stale unless the material is unchanged and the peer
			// remains with the same lease, tx and channels. Stale peers are passed to _forget
			// after the commit.
			var stale = _peers.Values.Where(old => !(!materialChanged && peers.TryGetValue(old.Id, out var next) && old.Lease == next.Lease && old.Tx == next.Tx && old.Channels.SetEquals(next.Channels))).Select(p => p.Id).ToArray();
			// Through Math.Min, the deadline is set from the first state and after that can only
			// move earlier.
			_lease = lease; _prefix = prefix; _rooms = rooms; _peers = peers; _serverRevision = revision; _configRevision = config; _expires = Math.Min(_expires == 0 ? long.MaxValue : _expires, Environment.TickCount64 + expires); _x = selfX; _y = selfY;
			// A cached context survives only if its key starts with the "channel/room/epoch/" of a
			// current room.
			var currentKeys = rooms.Select(kv => $"{(int)kv.Key}/{kv.Value.Id}/{kv.Value.Epoch}/").ToArray();
			var staleContexts = _contexts.Keys.Where(key => !currentKeys.Any(keyPrefix => key.StartsWith(keyPrefix, StringComparison.Ordinal))).ToArray();
			foreach (var key in staleContexts) { _contexts[key].Dispose(); _contexts.Remove(key); }
			foreach (var id in stale) _forget(id);
			var roster = new JsonArray();
			// A peer is listed once per channel whose bit is set in listeningMask and on which it
			// receives or transmits. For example, mask 0b0011 covers world and party. "m" is 1
			// when the peer is not transmitting on that channel.
			foreach (var peer in _peers.Values) foreach (var channel in peer.Channels) if ((listeningMask & (1 << (int)channel)) != 0 && (peer.Rx.Contains(channel) || peer.Tx == channel))
				roster.Add(new JsonObject { ["id"] = peer.Id, ["n"] = peer.Name, ["c"] = (int)channel, ["s"] = peer.Speaking == channel ? 1 : 0, ["m"] = peer.Tx != channel ? 1 : 0 });
			RosterJson = new JsonObject { ["peers"] = roster }.ToJsonString();
			return new JsonObject { ["t"] = "ack", ["lease"] = lease, ["revision"] = revision }.ToJsonString();
		}
	}
	private static string Key(VoiceChannel channel, Room room, uint sender, string lease, string prefix) => $"{(int)channel}/{room.Id}/{room.Epoch}/{sender}/{lease}/{prefix}";
	/// <summary>
	/// Creates contexts on first use. Past 4096 entries it throws rather than evicting.
	/// </summary>
	private V3Crypto Context(VoiceChannel channel, Room room, uint sender, string lease, string prefix)
	{
		var key = Key(channel, room, sender, lease, prefix);
		if (!_contexts.TryGetValue(key, out var result))
		{
			if (_contexts.Count >= 4096) throw new InvalidDataException("voice context capacity");
			_contexts[key] = result = new V3Crypto(_worldByte, (byte)channel, Convert.FromHexString(room.Id), Convert.FromHexString(lease), room.Epoch, sender, Convert.FromHexString(prefix), Convert.FromHexString(room.Secret));
		}
		return result;
	}
	/// <summary>
	/// Returns null before any state is accepted, after expiry or disposal, or when the channel has
	/// no room.
	/// </summary>
	public (byte[] Packet, long Revision)? Seal(VoiceChannel channel, ReadOnlySpan<byte> opus)
	{
		lock (_gate)
		{
			if (_disposed || _lease.Length == 0 || Environment.TickCount64 >= _expires || !_rooms.TryGetValue(channel, out var room)) return default;
			return (Context(channel, room, _self, _lease, _prefix).Seal(opus), _materialRevision);
		}
	}
	public void Deliver(ReadOnlySpan<byte> packet, VoiceState settings, Func<uint, bool> muted, V3AudioDelivery output)
	{
		// Packets outside 73–472 bytes are dropped silently. Byte 52 holds the channel index (0–3)
		// and bytes 40–47 a little-endian sender id, which must fit in 32 bits and be nonzero.
		if (packet.Length is < 73 or > 472 || packet[52] > 3) return; var senderRaw = BinaryPrimitives.ReadUInt64LittleEndian(packet.Slice(40, 8));
		if (senderRaw is 0 or > 0xffffffff) return; var sender = (uint)senderRaw; var channel = (VoiceChannel)packet[52];
		// ReceiveRevision is captured before decryption. If it differs afterward, or listening or
		// mute changed, the frame is dropped.
		var revision = settings.ReceiveRevision; if (!settings.Listening(channel) || muted(sender)) return;
		lock (_gate)
		{
			if (_disposed || Environment.TickCount64 >= _expires || !_rooms.TryGetValue(channel, out var room) || !_peers.TryGetValue(sender, out var peer) || !peer.Channels.Contains(channel)) return;
			// The frame is decoded into a 400-byte stack buffer, and Open reports how many bytes
			// it wrote.
			Span<byte> opus = stackalloc byte[400];
			if (!Context(channel, room, sender, peer.Lease, peer.Prefix).Open(packet, opus, out var count)) return;
			if (revision != settings.ReceiveRevision || !settings.Listening(channel) || muted(sender)) return;
			// Only the world channel gets a position offset relative to self. For example, a peer
			// at X 110 with _x 100 gives 10.
			output(sender, channel, opus[..count], channel == VoiceChannel.World ? peer.X - _x : 0, channel == VoiceChannel.World ? peer.Y - _y : 0);
		}
	}
	/// <summary>
	/// Safe to call more than once. It bumps _materialRevision so revisions held from Seal no
	/// longer match, and it reports every peer to _forget.
	/// </summary>
	public void Dispose()
	{
		lock (_gate)
		{
			if (_disposed) return; _disposed = true; _materialRevision++;
			foreach (var context in _contexts.Values) context.Dispose();
			_contexts.Clear(); foreach (var id in _peers.Keys) _forget(id); _peers.Clear(); _rooms.Clear();
		}
	}
}
