// Stand-in do servidor de voz do jogo (API de ticket e relay), que esta maquina nao tem.
// Emite tickets e chaves de verdade e repassa o audio cifrado entre os jogadores, sem
// nunca abri-lo. Enderecos: --urls (padrao http://127.0.0.1:47810 e https://127.0.0.1:443);
// o certificado autoassinado de voice.example e game.example vai em PEM para --CertPem.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using VoiceServer;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
if (builder.Configuration["urls"] == null)
    builder.WebHost.UseUrls("http://127.0.0.1:47810", "https://127.0.0.1:443");
var certificate = SelfSigned(builder.Configuration["CertPem"] ?? Path.Combine(Path.GetTempPath(), "dalverel-voice.pem"));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));

var app = builder.Build();
app.UseWebSockets();
var tickets = new Tickets();
var relay = new Relay(tickets);
var relayV3 = new RelayV3(tickets);

// protocolo 1 (sala do mundo) e, com "protocol":3, a concessao do protocolo 3
app.MapPost("/api/voice.php", async (HttpContext http) =>
{
    var body = await Body(http);
    string name = Text(body, "name"), nonce = Text(body, "nonce");
    if (Text(body, "action") != "ticket" || name.Length == 0 || nonce.Length == 0)
        return Refuse("bad request");
    if (!tickets.Fresh("name:" + name, nonce))
        return Refuse("session expired");
    if (body!["protocol"]?.GetValue<int>() == 3)
    {
        string world = http.Request.Query["worldId"].ToString();
        if (world is not ("golden" or "legendary" or "nostalrius"))
            return Refuse("unknown world");
        var grant = new Grant(3, world, tickets.Id("character:" + name), name, Tickets.Hex(16),
            Tickets.Now, Tickets.Now + Tickets.V3Ttl * 1000L, 0);
        return Answer(new JsonObject
        {
            ["ok"] = true, ["protocol"] = 3,
            ["identity"] = new JsonObject
            {
                ["characterId"] = grant.Id, ["boot"] = tickets.Boot, ["session"] = grant.Session,
                ["worldId"] = world, ["name"] = name
            },
            ["ticket"] = tickets.Issue(grant), ["ttl"] = Tickets.V3Ttl, ["redeem_seconds"] = Tickets.RedeemSeconds,
            ["relay"] = Endpoint("game.example", 443, "/voice3", true)
        });
    }
    var ticket = tickets.Issue(new Grant(1, tickets.WorldRoom, 0, name, "", Tickets.Now, Tickets.Now + 900_000, 0));
    return Answer(new JsonObject
    {
        ["ok"] = true, ["ticket"] = ticket, ["ttl"] = 900,
        ["rooms"] = new JsonObject { ["world"] = tickets.WorldRoom },
        ["keys"] = Keys(tickets.WorldRoom),
        ["relay"] = Endpoint(http.Request.Host.Host, http.Request.Host.Port ?? (http.Request.IsHttps ? 443 : 80),
            "/voice", http.Request.IsHttps)
    });
});

// protocolo 2: chamada privada d2:<callId>
app.MapPost("/api/voice_v2.php", async (HttpContext http) =>
{
    var body = await Body(http);
    var identity = new JsonObject();
    foreach (var field in new[] { "identityNamespace", "worldId", "engineSessionId", "callId" })
        identity[field] = Text(body, field);
    int character = body?["characterId"]?.GetValue<int>() ?? 0;
    identity["characterId"] = character;
    string nonce = Text(body, "nonce"), call = Text(body, "callId");
    if (Text(body, "action") != "ticket" || body!["protocol"]?.GetValue<int>() != 2 || character <= 0 ||
        nonce.Length == 0 || identity.Any(field => field.Value!.ToString().Length == 0))
        return Refuse("bad request");
    string player = $"{identity["identityNamespace"]}/{identity["worldId"]}/{character}/{identity["engineSessionId"]}";
    if (!tickets.Fresh("identity:" + player, nonce))
        return Refuse("session expired");
    string room = "d2:" + call;
    long expiresAt = Tickets.Now / 1000 + Tickets.V2Ttl;
    var grant = new Grant(2, room, tickets.Id("identity:" + player), character.ToString(), "",
        Tickets.Now, expiresAt * 1000, tickets.Join(room, player));
    return Answer(new JsonObject
    {
        ["ok"] = true, ["protocol"] = 2, ["identity"] = identity, ["peerId"] = grant.Id,
        ["ttl"] = Tickets.V2Ttl, ["expiresAt"] = expiresAt, ["membershipRevision"] = grant.Revision,
        ["ticket"] = tickets.Issue(grant),
        ["relay"] = Endpoint("voice.example", 443, "/voice-v2", true),
        ["rooms"] = new JsonObject { ["private"] = room },
        ["keys"] = Keys(room)
    });
});

app.Map("/voice", relay.ServeAsync);
app.Map("/voice-v2", relay.ServeAsync);
app.Map("/voice3", relayV3.ServeAsync);
app.Run();

static async Task<JsonNode?> Body(HttpContext http)
{
    try { return await JsonNode.ParseAsync(http.Request.Body); }
    catch (System.Text.Json.JsonException) { return null; }
}

static string Text(JsonNode? body, string key)
    => body?[key] is JsonValue value && value.TryGetValue(out string? text) ? text : "";

static IResult Answer(JsonObject json) => Results.Text(json.ToJsonString(), "application/json");

static IResult Refuse(string error) => Answer(new JsonObject { ["ok"] = false, ["error"] = error });

static JsonObject Endpoint(string host, int port, string path, bool tls)
    => new() { ["host"] = host, ["port"] = port, ["path"] = path, ["tls"] = tls };

JsonObject Keys(string room)
    => new() { [room] = new JsonObject { ["k"] = new JsonArray(Convert.ToBase64String(tickets.Key(room))) } };

static X509Certificate2 SelfSigned(string pemPath)
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=voice.example", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("voice.example");
    names.AddDnsName("game.example");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    File.WriteAllText(pemPath, certificate.ExportCertificatePem());
    return certificate;
}
