/*
 * Tests for the acceptance rules of protocols 2 and 3 and for how V3State applies state messages.
 * Each test builds one accepted baseline, then applies a list of single-field mutations and
 * expects every mutated copy to be rejected with InvalidDataException or false. Mutated JSON is
 * serialized and parsed again before validation, so the code under test gets a fresh node tree
 * from text.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace DalveRel.Tests;

public class V2PolicyTests
{
    /// <summary>
    /// This is one 32-byte key in base64. The mutations below vary only its length and how many
    /// keys are listed.
    /// </summary>
    private static readonly string Key = Convert.ToBase64String(new byte[32]);

    /// <summary>
    /// This is the accepted protocol 2 baseline. It has an https api ending in voice_v2.php, a
    /// 64-character namespace and engine session id, a 32-character call id and a 16-character
    /// nonce.
    /// </summary>
    private static SessionInfo Session() => new()
    {
        Protocol = 2, Api = "https://voice.example/api/voice_v2.php", IdentityNamespace = new string('a', 64),
        WorldId = "golden", CharacterId = 5, EngineSessionId = new string('b', 64), CallId = new string('c', 32),
        Nonce = "nonce-0123456789"
    };

    /// <summary>
    /// With $$ the {{...}} parts interpolate and single braces stay literal JSON. The grant mirrors
    /// the session identity and gives peerId 9. Its ttl of 20 matches expiresAt now + 20, its relay
    /// is voice.example:443 over TLS, and it has one private room "d2:" + callId holding one key.
    /// </summary>
    private static JsonObject Grant() => JsonNode.Parse($$"""
        {"protocol":2,"identity":{"identityNamespace":"{{new string('a', 64)}}","worldId":"golden","characterId":5,
         "engineSessionId":"{{new string('b', 64)}}","callId":"{{new string('c', 32)}}" },"peerId":9,"ttl":20,
         "expiresAt":{{DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 20}},"membershipRevision":2,"ticket":"t",
         "relay":{"host":"voice.example","port":443,"path":"/voice-v2","tls":true},
         "rooms":{"private":"d2:{{new string('c', 32)}}"},"keys":{"d2:{{new string('c', 32)}}":{"k":["{{Key}}"]} } }
        """)!.AsObject();

    [Fact]
    public void ValidSessionIsStrictForProtocol2()
    {
        Assert.True(V2Policy.ValidSession(Session()));
        // A session that sets only Api and Nonce is accepted, but the same session without Nonce
        // is not.
        Assert.True(V2Policy.ValidSession(new SessionInfo { Api = "http://x/api", Nonce = "n" }));
        Assert.False(V2Policy.ValidSession(new SessionInfo { Api = "http://x/api" }));
        // Each mutation breaks one field: the api path, a short nonce, an uppercase namespace,
        // another world, character 0, a one-character engine id, a 31-character call id, or
        // protocol 3.
        foreach (var change in new Action<SessionInfo>[]
        {
            s => s.Api = "https://voice.example/api/voice.php", s => s.Nonce = "short", s => s.IdentityNamespace = new string('A', 64),
            s => s.WorldId = "nostalrius", s => s.CharacterId = 0, s => s.EngineSessionId = "b", s => s.CallId = new string('c', 31),
            s => s.Protocol = 3
        })
        {
            var session = Session();
            change(session);
            Assert.False(V2Policy.ValidSession(session));
        }
    }

    [Fact]
    public void ValidateResponseAcceptsOnlyABoundPinnedGrant()
    {
        // On success the method returns the grant's peerId as a uint.
        Assert.Equal(9u, V2Policy.ValidateResponse(Grant(), Session()));
        // Rejected cases are: protocol 1; identity differing from the session; peer 0; ttl 31;
        // expiry 60 s away; revision 0; an empty ticket; a relay host other than the api host; TLS
        // off; a private room not bound to the call id; an extra world room; a 16-byte key; and
        // three keys.
        foreach (var change in new Action<JsonObject>[]
        {
            g => g["protocol"] = 1, g => g["identity"]!["callId"] = new string('d', 32), g => g["identity"]!["characterId"] = 6,
            g => g["peerId"] = 0, g => g["ttl"] = 31, g => g["expiresAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60,
            g => g["membershipRevision"] = 0, g => g["ticket"] = "", g => g["relay"]!["host"] = "127.0.0.1",
            g => g["relay"]!["tls"] = false, g => g["rooms"]!["private"] = "d2:other", g => g["rooms"]!["world"] = "w",
            g => g["keys"]![$"d2:{new string('c', 32)}"]!["k"] = new JsonArray(Convert.ToBase64String(new byte[16])),
            g => g["keys"]![$"d2:{new string('c', 32)}"]!["k"] = new JsonArray(Key, Key, Key)
        })
        {
            var grant = Grant();
            change(grant);
            var wire = JsonNode.Parse(grant.ToJsonString())!;
            Assert.Throws<InvalidDataException>(() => V2Policy.ValidateResponse(wire, Session()));
        }
    }

    [Fact]
    public void ValidateAckMatchesTheRequestAndTheGrant()
    {
        long expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 20;
        // Ack builds the acknowledgement as a JsonObject and parses it back from text.
        JsonNode Ack(string request = "r1", uint id = 9, int revision = 2, long? at = null)
            => JsonNode.Parse(new JsonObject { ["protocol"] = 2, ["id"] = id, ["requestId"] = request, ["membershipRevision"] = revision, ["expiresAt"] = at ?? expires }.ToJsonString())!;
        // The method returns expiresAt only when the request id, peer id, revision and expiry all
        // match. An expiry just one second later is refused.
        Assert.Equal(expires, V2Policy.ValidateAck(Ack(), "r1", 9, 2, expires));
        foreach (var ack in new[] { Ack(request: "r2"), Ack(id: 8), Ack(revision: 3), Ack(at: expires + 1) })
            Assert.Throws<InvalidDataException>(() => V2Policy.ValidateAck(ack, "r1", 9, 2, expires));
    }
}

public class V3PolicyTests
{
    /// <summary>
    /// The session names Alice while the baseline body says "alice" and is accepted; the world is
    /// taken from the worldId query in Api.
    /// </summary>
    private static readonly SessionInfo Session = new() { Api = "https://game.example/api/voice.php?worldId=golden", Name = "Alice", Nonce = "n" };

    private static JsonObject Body() => JsonNode.Parse($$"""
        {"protocol":3,"identity":{"characterId":7,"boot":"{{new string('1', 32)}}","session":"{{new string('2', 32)}}",
         "worldId":"golden","name":"alice" },"ticket":"{{new string('f', 64)}}","ttl":20,"redeem_seconds":10,
         "relay":{"host":"game.example","port":443,"path":"/voice3","tls":true} }
        """)!.AsObject();

    [Fact]
    public void GrantIsBoundToWorldNameTimeAndPinnedRelay()
    {
        var grant = V3Policy.Grant(Body(), Session, 100);
        Assert.Equal(("golden", 7u, 19_900), (grant.World, grant.Self, grant.TtlMs));
        // Each mutation changes one thing and must fail: world, name, character 0, an uppercase
        // ticket, ttl 61, redeem_seconds 11, or the relay host, port or TLS flag.
        foreach (var change in new Action<JsonObject>[]
        {
            b => b["identity"]!["worldId"] = "legendary", b => b["identity"]!["name"] = "Bob", b => b["identity"]!["characterId"] = 0,
            b => b["ticket"] = new string('F', 64), b => b["ttl"] = 61, b => b["redeem_seconds"] = 11,
            b => b["relay"]!["host"] = "voice.example", b => b["relay"]!["port"] = 8443, b => b["relay"]!["tls"] = false
        })
        {
            var body = Body();
            change(body);
            var wire = JsonNode.Parse(body.ToJsonString())!;
            Assert.Throws<InvalidDataException>(() => V3Policy.Grant(wire, Session, 100));
        }
        Assert.Throws<InvalidDataException>(() => V3Policy.Grant(Body(), Session, 10_000));
        // An api whose worldId query names a world other than golden is reported as unsupported.
        Assert.False(V3Policy.Supported("https://game.example/api/voice.php?worldId=other"));
    }
}

public class V3StateTests
{
    private static readonly string Boot = new('1', 32), Sid = new('2', 32), Lease = new('3', 32), Room = new('5', 32);

    /// <summary>
    /// The message comes from sender 7 and has one world room whose secret is 64 copies of the
    /// first character of secret. delta inserts fields just before peers, and the default peers
    /// value is a single peer 8 on the world channel.
    /// </summary>
    private static byte[] State(long revision, string secret = "a", uint epoch = 1, string session = "", string delta = "",
        string peers = """{"sender":8,"lease":"4444444444444444444444444444444a","prefix":"6666666666666666","name":"Bob","channels":["world"],"rx":["world"],"tx":"world","speaking":null,"x":1,"y":1,"z":7}""")
        => System.Text.Encoding.UTF8.GetBytes($$"""
            {"t":"state","v":3,"worldId":"golden","boot":"{{Boot}}","session":"{{(session == "" ? Sid : session)}}","sender":7,
             "lease":"{{Lease}}","prefix":"7777777777777777","revision":{{revision}},"expiresInMs":20000,"configRevision":0,
             "x":1,"y":1,"z":7,"rooms":{"world":{"room":"{{Room}}","secret":"{{new string(secret[0], 64)}}","epoch":{{epoch}} } },
             {{delta}}"peers":[{{peers}}] }
            """);

    [Fact]
    public void ApplyChecksIdentityBaselineKeysAndRevisions()
    {
        using var state = new V3State("golden", 7, Boot, Sid, _ => { });
        // With mask 0b1111 the reply carries revision 1 and the roster lists peer 8. Clearing the
        // lowest bit on the next apply empties the roster.
        Assert.Contains("\"revision\":1", state.Apply(State(1), 0b1111));
        Assert.Contains("\"id\":8", state.RosterJson);
        state.Apply(State(2), 0b1110);
        Assert.Equal("{\"peers\":[]}", state.RosterJson);   // ninguem no canal que se ouve

        Assert.Throws<InvalidDataException>(() => state.Apply(State(2), 1));   // revisao aposentada
        // A different session id is refused even though the revision is new.
        Assert.Throws<InvalidDataException>(() => state.Apply(State(3, session: new string('9', 32)), 1));
        // A delta based on revision 1 is refused while the state is at 2. The same delta based on
        // 2 applies and removes peer 8.
        Assert.Throws<InvalidDataException>(() => state.Apply(State(3, delta: "\"peersBaseRevision\":1,\"peerRemovals\":[8],", peers: ""), 1));
        state.Apply(State(3, delta: "\"peersBaseRevision\":2,\"peerRemovals\":[8],", peers: ""), 1);
        Assert.Equal("{\"peers\":[]}", state.RosterJson);

        Assert.Throws<InvalidDataException>(() => state.Apply(State(4, secret: "b"), 1));   // mesma epoca, outra chave
        Assert.Throws<InvalidDataException>(() => state.Apply(State(4, epoch: 2), 1));   // nova epoca, mesma chave
        // Whatever Revision held before, the accepted rekey must raise it by exactly one.
        long material = state.Revision;
        state.Apply(State(4, secret: "b", epoch: 2), 1);
        Assert.Equal(material + 1, state.Revision);
    }
}
