/*
 * Each client request goes through a fixed series of checks, and only a request that passes all of
 * them reaches the command service. Submit gets the sender's faction from the session and rejects
 * malformed or oversized fields. It then requires the claimed faction to match the sender's seat
 * and the session phase to allow gameplay. Last come a per-client sliding-window rate limit and
 * request-ID deduplication. Per-client state lives in one dictionary of histories, created on a
 * client's first request that reaches the rate check and dropped by ForgetConnection or Reset.
 */
namespace Lanmera.Networking
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    /// <summary>Authorizes client intents at the server boundary before game commands mutate state.</summary>
    public sealed class AuthorizedCommandGateway
    {
        /// <summary>
        /// Each client remembers at most this many request IDs; past that the oldest is evicted, so
        /// an ID older than the newest 2048 recorded ones passes the duplicate check again.
        /// </summary>
        private const int RequestHistoryLimit = 2048;
        /// <summary>
        /// Together with the window below, at most 20 requests per client pass the rate check in
        /// any rolling one-second span.
        /// </summary>
        private const int CommandLimitPerWindow = 20;
        private const double CommandWindowSeconds = 1d;

        private readonly MultiplayerSession _session;
        private readonly IServerCommandService _commands;
        /// <summary>
        /// Seconds from an arbitrary origin; only differences between readings matter, and only to
        /// the rate limiter.
        /// </summary>
        private readonly Func<double> _monotonicSeconds;
        private readonly Dictionary<ulong, RequestHistory> _requestHistory = new Dictionary<ulong, RequestHistory>();

        /// <summary>Creates a bounded authorization gate for one session.</summary>
        /// <param name="session">Authoritative seat and phase source.</param>
        /// <param name="commands">Server-side command executor.</param>
        /// <param name="monotonicSeconds">Real-time clock used for rate limits.</param>
        public AuthorizedCommandGateway(
            MultiplayerSession session,
            IServerCommandService commands,
            Func<double> monotonicSeconds = null)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _commands = commands ?? throw new ArgumentNullException(nameof(commands));
            // A null argument falls back to Stopwatch-based seconds, while a supplied delegate
            // replaces the clock used for rate limiting.
            _monotonicSeconds = monotonicSeconds ?? DefaultMonotonicSeconds;
        }

        /// <summary>Validates sender identity, seat authority, phase and retry semantics before execution.</summary>
        public CommandAuthorizationResult Submit(ulong senderClientId, NetworkCommandRequest request)
        {
            // The faction comes from the session's seat table, not from the request, so the checks
            // below compare the request's claim against it.
            if (!_session.TryGetFaction(senderClientId, out int senderFaction))
            {
                return CommandAuthorizationResult.UnknownConnection;
            }

            // Length caps bound the memory each request can occupy; a null ArgumentsJson counts as
            // length 0 and is allowed.
            if (request == null
                || string.IsNullOrWhiteSpace(request.RequestId)
                || request.RequestId.Length > 64
                || string.IsNullOrWhiteSpace(request.Verb)
                || request.Verb.Length > 64
                || (request.ArgumentsJson?.Length ?? 0) > 4096)
            {
                return CommandAuthorizationResult.Malformed;
            }

            // A client may act only for its own seat, so a well-formed request naming another
            // faction is still refused.
            if (request.FactionId != senderFaction)
            {
                return CommandAuthorizationResult.WrongFaction;
            }

            if (!SessionPhasePolicy.AllowsGameplay(_session.Phase))
            {
                return CommandAuthorizationResult.SessionNotActive;
            }

            // History is created only after the identity, shape, faction and phase checks have
            // passed.
            if (!_requestHistory.TryGetValue(senderClientId, out RequestHistory history))
            {
                history = new RequestHistory();
                _requestHistory.Add(senderClientId, history);
            }

            // The rate check runs before the duplicate check, so retried IDs also spend budget,
            // while a rate-limited request leaves its ID unrecorded and may be retried later.
            if (!history.TryAcquire(_monotonicSeconds(), CommandWindowSeconds, CommandLimitPerWindow))
            {
                return CommandAuthorizationResult.RateLimited;
            }

            // IDs compare ordinally and untrimmed, so "a" and " a" are different IDs.
            if (!history.TryAdd(request.RequestId))
            {
                return CommandAuthorizationResult.Duplicate;
            }

            // Surrounding whitespace is stripped from the verb, and absent arguments become an
            // empty JSON object.
            _commands.Execute(senderFaction, request.Verb.Trim(), request.ArgumentsJson ?? "{}");
            return CommandAuthorizationResult.Accepted;
        }

        /// <summary>Clears per-player authorization state after a confirmed disconnect.</summary>
        public void ForgetConnection(ulong clientId)
        {
            // Dropping the history resets both the rate budget and the remembered IDs, so a later
            // connection reusing this client ID starts fresh.
            _requestHistory.Remove(clientId);
        }

        /// <summary>Clears all authorization state.</summary>
        public void Reset()
        {
            _requestHistory.Clear();
        }

        private static double DefaultMonotonicSeconds()
        {
            // Timestamp ticks divided by ticks per second gives seconds.
            return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        }

        private sealed class RequestHistory
        {
            /// <summary>
            /// Returns false for an ID already held; otherwise it records the ID in the set for
            /// lookup and the queue for insertion order, evicting the oldest from both once the
            /// queue exceeds the limit.
            /// </summary>
            public bool TryAdd(string requestId)
            {
                if (!_ids.Add(requestId))
                {
                    return false;
                }

                _order.Enqueue(requestId);
                if (_order.Count > RequestHistoryLimit)
                {
                    _ids.Remove(_order.Dequeue());
                }

                return true;
            }

            /// <summary>
            /// Timestamps at least windowSeconds old are pruned from the front, then a slot is
            /// granted if fewer than limit remain. With 1 s and 20, twenty grants between 0.0 and
            /// 0.5 s make a request at 0.9 fail, while at 1.0 the grant from 0.0 expires and one
            /// more passes.
            /// </summary>
            public bool TryAcquire(double now, double windowSeconds, int limit)
            {
                while (_acceptedAt.Count > 0 && now - _acceptedAt.Peek() >= windowSeconds)
                {
                    _acceptedAt.Dequeue();
                }

                if (_acceptedAt.Count >= limit)
                {
                    return false;
                }

                _acceptedAt.Enqueue(now);
                return true;
            }

            private readonly HashSet<string> _ids = new HashSet<string>(StringComparer.Ordinal);
            private readonly Queue<string> _order = new Queue<string>();
            /// <summary>
            /// Times are enqueued in call order, so pruning from the front stays correct only while
            /// the clock never runs backwards.
            /// </summary>
            private readonly Queue<double> _acceptedAt = new Queue<double>();
        }
    }
}
