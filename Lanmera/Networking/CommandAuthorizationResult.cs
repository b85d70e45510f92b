/*
 * Outcome of authorizing a game command: accepted, or refused for an unknown connection, an
 * inactive session, the wrong faction, or a malformed, duplicate or rate-limited command.
 */
namespace Lanmera.Networking
{
    public enum CommandAuthorizationResult
    {
        Accepted = 0,
        UnknownConnection = 1,
        SessionNotActive = 2,
        WrongFaction = 3,
        Malformed = 4,
        Duplicate = 5,
        RateLimited = 6,
    }
}
