/*
 * Routes text lines that start with '!' to handlers keyed by their first space- or tab-delimited
 * token, ignoring case. Register stores a handler under the first token of the trimmed prefix.
 * Dispatch trims the line, looks up that line's first token and passes the whole trimmed line to
 * the matching handler. A lock guards the dictionary, but handlers run after it is released.
 */
using System;
using System.Collections.Generic;

namespace VoiceEngine.DevLoop
{
    /// <summary>
    /// Dispatch table for bang-commands — text lines beginning with '!'.
    /// Register(prefix) ↔ Dispatch(line), matched on the first token,
    /// case-insensitively. Miss → Dispatch returns false and the caller continues
    /// normal processing.
    /// </summary>
    public sealed class BangCommands
    {
        private readonly object _sync = new();
        private readonly Dictionary<string, Action<string>> _handlers = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Registered prefixes, sorted ordinally.</summary>
        public IReadOnlyCollection<string> Names
        {
            // The keys are copied under the lock, so callers can enumerate the result while other
            // threads register.
            get { lock (_sync) { var names = new List<string>(_handlers.Keys); names.Sort(StringComparer.Ordinal); return names; } }
        }

        public void Register(string prefix, Action<string> handler)
        {
            if (string.IsNullOrWhiteSpace(prefix) || prefix[0] != '!')
                throw new ArgumentException("A bang-command prefix beginning with '!' is required.", nameof(prefix));
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            // Only the first token is kept, so "!say hello" registers as "!say"; a key equal to an
            // earlier one in any letter case replaces it.
            string key = FirstToken(prefix.Trim());
            lock (_sync) _handlers[key] = handler;
        }

        public bool Dispatch(string line)
        {
            // Leading whitespace is allowed, so "  !say hi" is a candidate; the whitespace check
            // guarantees TrimStart leaves at least one character to index.
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart()[0] != '!') return false;
            string key = FirstToken(line.Trim());
            Action<string> handler;
            // The handler is fetched under the lock and invoked outside it, so a slow handler does
            // not block Register or Names.
            lock (_sync) _handlers.TryGetValue(key, out handler);
            if (handler == null) return false;
            // The handler gets the full trimmed line including its token, e.g. "!say hi", not just
            // the arguments.
            handler(line.Trim());
            return true;
        }

        private static string FirstToken(string value)
        {
            // Only space and tab separate the token; any other character, including an inner
            // newline, stays part of it.
            int split = value.IndexOfAny(new[] { ' ', '\t' });
            return split < 0 ? value : value.Substring(0, split);
        }
    }
}
