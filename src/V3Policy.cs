/*
 * Checks a voice API URL and a JSON grant response against fixed expectations, then builds a
 * V3Grant. World parses the URL and maps its exact query string to one of three world names,
 * throwing InvalidDataException for anything else. Supported turns that check into a boolean.
 * Grant takes the world from the session's API URL, then checks the identity, relay, ticket and
 * timing fields against it and the session, and rejects any mismatch.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace DalveRel;

internal static class V3Policy
{
    public static string World(string api)
    {
        if (!Uri.TryCreate(api, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "game.example" || uri.Port != 443 || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/api/voice.php") throw new InvalidDataException("voice API origin");
        // The whole query string is compared, so extra parameters or different spelling are
        // rejected.
        return uri.Query == "?worldId=golden" ? "golden" : uri.Query == "?worldId=legendary" ? "legendary" : uri.Query == "?worldId=nostalrius" ? "nostalrius" : throw new InvalidDataException("voice API world");
    }

    public static bool Supported(string api)
    {
        try
        {
            World(api);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    public static V3Grant Grant(JsonNode body, SessionInfo session, long elapsed)
    {
        var world = World(session.Api);
        var identity = body["identity"] ?? throw new InvalidDataException("voice grant identity");
        var relay = body["relay"] ?? throw new InvalidDataException("voice relay");
        var self = identity["characterId"]!.GetValue<uint>();
        var boot = identity["boot"]!.GetValue<string>();
        var sid = identity["session"]!.GetValue<string>();
        var ticket = body["ticket"]!.GetValue<string>();
        var ttl = body["ttl"]!.GetValue<int>();
        var redeem = body["redeem_seconds"]!.GetValue<int>();
        var fieldsInvalid = body["protocol"]!.GetValue<int>() != 3 || self == 0 || identity["worldId"]!.GetValue<string>() != world || !string.Equals(identity["name"]!.GetValue<string>(), session.Name, StringComparison.OrdinalIgnoreCase) || !V3State.Hex(boot, 32) || !V3State.Hex(sid, 32) || !V3State.Hex(ticket, 64) || ttl is < 1 or > 60 || redeem is < 1 or > 10;
        // Elapsed must be below the shorter of ttl and redeem, in milliseconds; for example, ttl
        // 30 and redeem 5 allow 0 to 4999.
        if (fieldsInvalid || elapsed < 0 || elapsed >= Math.Min(ttl, redeem) * 1000L || relay["host"]!.GetValue<string>() != "game.example" || relay["port"]!.GetValue<int>() != 443 || relay["path"]!.GetValue<string>() != "/voice3" || !relay["tls"]!.GetValue<bool>()) throw new InvalidDataException("voice grant binding");
        // The remaining lifetime is ttl minus elapsed; for example, ttl 30 and elapsed 1200 gives
        // 28800 ms.
        return new V3Grant(world, self, boot, sid, ticket, checked((int)(ttl * 1000L - elapsed)));
    }
}
