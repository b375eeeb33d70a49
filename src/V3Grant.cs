/*
 * Immutable record holding a validated voice grant and its remaining lifetime in milliseconds.
 */
namespace DalveRel;

internal sealed record V3Grant(string World, uint Self, string Boot, string Session, string Ticket, int TtlMs);
