// Stand-in do servidor de voz do jogo: tickets, identidades e chaves das salas.
using System.Security.Cryptography;

namespace VoiceServer;

/// <summary>O que um ticket concede: protocolo, sala (ou mundo), id do jogador e validade (ms unix).</summary>
sealed record Grant(int Protocol, string Group, uint Id, string Name, string Session, long Issued, long ExpiresAt, int Revision);

sealed class Tickets
{
    public const int V2Ttl = 20, V3Ttl = 20, RedeemSeconds = 10;

    private readonly object _gate = new();
    private readonly Dictionary<string, List<string>> _nonces = new();
    private readonly Dictionary<string, Grant> _grants = new();
    private readonly Dictionary<string, uint> _ids = new();
    private readonly Dictionary<string, byte[]> _keys = new();
    private readonly Dictionary<string, HashSet<string>> _members = new();
    private uint _lastId;

    public string Boot { get; } = Hex(16);
    public string WorldRoom { get; } = Hex(16);

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>Vale so o nonce mais novo de cada jogador; um nonce substituido por outro mais novo e recusado.</summary>
    public bool Fresh(string player, string nonce)
    {
        lock (_gate)
        {
            if (!_nonces.TryGetValue(player, out var seen))
                _nonces[player] = seen = new List<string>();
            if (seen.Contains(nonce))
                return seen[^1] == nonce;
            seen.Add(nonce);
            return true;
        }
    }

    /// <summary>Id fixo por identidade, ou um novo a cada chamada sem identidade.</summary>
    public uint Id(string? identity)
    {
        lock (_gate)
        {
            if (identity != null && _ids.TryGetValue(identity, out var id))
                return id;
            id = ++_lastId;
            if (identity != null)
                _ids[identity] = id;
            return id;
        }
    }

    public byte[] Key(string room)
    {
        lock (_gate)
        {
            if (!_keys.TryGetValue(room, out var key))
                _keys[room] = key = RandomNumberGenerator.GetBytes(32);
            return key;
        }
    }

    /// <summary>Revisao da lista de membros da chamada: cresce a cada membro novo.</summary>
    public int Join(string room, string member)
    {
        lock (_gate)
        {
            if (!_members.TryGetValue(room, out var members))
                _members[room] = members = new HashSet<string>();
            members.Add(member);
            return members.Count;
        }
    }

    public string Issue(Grant grant)
    {
        string ticket = Hex(32);
        lock (_gate)
            _grants[ticket] = grant;
        return ticket;
    }

    /// <summary>Cada ticket vale um unico uso, dentro da validade.</summary>
    public Grant? Redeem(string? ticket)
    {
        lock (_gate)
        {
            if (ticket == null || !_grants.Remove(ticket, out var grant) || grant.ExpiresAt <= Now)
                return null;
            return grant;
        }
    }
}
