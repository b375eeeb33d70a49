/*
 * Holds one session's protocol number, identifiers, name, nonce and character id as settable
 * properties; strings start empty and the protocol starts at 1.
 */
namespace DalveRel;

sealed class SessionInfo
{
    public int Protocol { get; set; } = 1;
    public string IdentityNamespace { get; set; } = "";
    public string WorldId { get; set; } = "";
    public string EngineSessionId { get; set; } = "";
    public string CallId { get; set; } = "";
    public string Api { get; set; } = "";
    public string Name { get; set; } = "";
    public string Nonce { get; set; } = "";
    public int CharacterId { get; set; }
    int proximity = 8;
    /// <summary>
    /// Write-only: the value is stored in proximity, which defaults to 8.
    /// </summary>
    public int Prox { set => proximity = value; }
}
