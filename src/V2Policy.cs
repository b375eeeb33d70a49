/*
 * Validates voice session data and server replies for protocol 2 by pinning them to fixed
 * expectations. ValidSession accepts protocol 1 with any non-empty api and nonce, or protocol 2
 * only with the exact endpoint, a listed world and hex identifiers of fixed length. Request
 * serializes a ticket request from the session, and ValidateResponse checks the reply against that
 * same session and returns the granted peer id. ValidateAck checks a later reauthorization ack
 * against values the caller kept from the grant. Every failed check throws InvalidDataException.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DalveRel;

static class V2Policy
{
    /// <summary>
    /// Only lowercase hex passes, and the length is checked before the regex runs. With min and max
    /// both 64, a 64-character lowercase string passes, while a single uppercase letter makes it
    /// fail.
    /// </summary>
    public static bool Hex(string text, int min, int max)
        => text.Length >= min && text.Length <= max && Regex.IsMatch(text, "^[a-f0-9]+$");

    public static bool ValidSession(SessionInfo s) => s.Protocol == 1
        ? s.Api.Length > 0 && s.Nonce.Length > 0
        : s.Protocol == 2 && s.Api == "https://voice.example/api/voice_v2.php" &&
          s.Nonce.Length is >= 16 and <= 512 &&
          Hex(s.IdentityNamespace, 64, 64) &&
          s.WorldId is "golden" or "legendary" && s.CharacterId > 0 &&
          Hex(s.EngineSessionId, 64, 64) && Hex(s.CallId, 32, 32);

    /// <summary>
    /// For protocol 1, identity is the api plus the name; other protocols compare the five identity
    /// fields instead and ignore the name. The nonce is never compared.
    /// </summary>
    public static bool SameIdentity(SessionInfo a, SessionInfo b)
        => a.Protocol == b.Protocol && a.Api == b.Api && (a.Protocol != 1
            ? a.IdentityNamespace == b.IdentityNamespace && a.WorldId == b.WorldId &&
              a.CharacterId == b.CharacterId && a.EngineSessionId == b.EngineSessionId &&
              a.CallId == b.CallId
            : a.Name == b.Name);

    public static string Request(SessionInfo s) => Json.Object()
        .Add("action", "ticket").Add("protocol", 2).Add("identityNamespace", s.IdentityNamespace)
        .Add("worldId", s.WorldId).Add("characterId", s.CharacterId)
        .Add("engineSessionId", s.EngineSessionId).Add("callId", s.CallId).Add("nonce", s.Nonce).Build();

    public static uint ValidateResponse(JsonNode body, SessionInfo s)
    {
        // A missing protocol field gives null, which is not 2, so it is rejected the same way as a
        // wrong value.
        if (!ValidSession(s) || body["protocol"]?.GetValue<int>() != 2) throw new InvalidDataException("voice protocol mismatch");
        var identity = body["identity"] ?? throw new InvalidDataException("missing identity");
        if (identity["identityNamespace"]?.GetValue<string>() != s.IdentityNamespace ||
            identity["worldId"]?.GetValue<string>() != s.WorldId ||
            identity["characterId"]?.GetValue<int>() != s.CharacterId ||
            identity["engineSessionId"]?.GetValue<string>() != s.EngineSessionId ||
            identity["callId"]?.GetValue<string>() != s.CallId) throw new InvalidDataException("voice identity mismatch");
        // Absent fields default to 0, which the checks below reject.
        uint id = body["peerId"]?.GetValue<uint>() ?? 0;
        int ttl = body["ttl"]?.GetValue<int>() ?? 0;
        long expires = body["expiresAt"]?.GetValue<long>() ?? 0, now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The grant must expire within the next 30 seconds: with now at 1000, expiresAt from 1001
        // to 1030 passes, and 1000 or 1031 throws.
        if (id == 0 || ttl is < 1 or > 30 || expires <= now || expires > now + 30 ||
            (body["membershipRevision"]?.GetValue<int>() ?? 0) < 1 || string.IsNullOrEmpty(body["ticket"]?.GetValue<string>()))
            throw new InvalidDataException("invalid voice grant");
        var relay = body["relay"];
        if (relay?["host"]?.GetValue<string>() != "voice.example" ||
            relay?["port"]?.GetValue<int>() != 443 || relay?["path"]?.GetValue<string>() != "/voice-v2" ||
            relay?["tls"]?.GetValue<bool>() != true) throw new InvalidDataException("unpinned voice relay");
        // The reply must list exactly one room, under the key private, equal to this call's room
        // name. It must also carry exactly one key entry, for that room, holding one or two keys.
        string room = $"d2:{s.CallId}";
        var rooms = body["rooms"]?.AsObject(); var keys = body["keys"]?.AsObject();
        if (rooms?.Count != 1 || rooms["private"]?.GetValue<string>() != room || keys?.Count != 1 ||
            keys[room]?["k"] is not JsonArray arr) throw new InvalidDataException("invalid private rooms");
        if (arr.Count is < 1 or > 2) throw new InvalidDataException("invalid private rooms");
        // Each key must decode from base64 to exactly 32 bytes. A null entry becomes an empty
        // string and fails, and malformed base64 surfaces as FormatException from Convert.
        foreach (var k in arr) if (Convert.FromBase64String(k?.GetValue<string>() ?? "").Length != 32) throw new InvalidDataException("invalid room key");
        return id;
    }

    /// <summary>
    /// Returns the ack's expiry only if it echoes the request id, peer id and revision and repeats
    /// expectedExpiry exactly. That expiry must still fall within the next 30 seconds.
    /// </summary>
    public static long ValidateAck(JsonNode ack, string request, uint expectedId, int expectedRevision, long expectedExpiry)
    {
        long expires = ack["expiresAt"]?.GetValue<long>() ?? 0, now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (ack["protocol"]?.GetValue<int>() != 2 || ack["id"]?.GetValue<uint>() != expectedId ||
            ack["requestId"]?.GetValue<string>() != request || (ack["membershipRevision"]?.GetValue<int>() ?? 0) != expectedRevision ||
            expires != expectedExpiry || expires <= now || expires > now + 30)
            throw new InvalidDataException("invalid reauthorization ack");
        return expires;
    }
}
