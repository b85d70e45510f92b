namespace Lanmera.Networking
{
    using System;

    /// <summary>Bounded client intent that the server must authorize before mutating gameplay.</summary>
    [Serializable]
    public sealed class NetworkCommandRequest
    {
        /// <summary>
        /// The gateway requires 1–64 characters that are not all whitespace. It compares ids
        /// ordinally, so case matters.
        /// </summary>
        public string RequestId;
        public int FactionId;
        /// <summary>
        /// The gateway trims this before passing it to the service.
        /// </summary>
        public string Verb;
        public string ArgumentsJson;
    }

    /// <summary>Dispatches an already authorized verb into the server-owned game domain.</summary>
    public interface IServerCommandService
    {
        /// <summary>
        /// This is only called after the faction, phase, rate and duplicate checks pass. The
        /// faction comes from the sender's seat.
        /// </summary>
        void Execute(int factionId, string verb, string argumentsJson);
    }
}
