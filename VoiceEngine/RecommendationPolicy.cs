using System;
using System.Collections.Generic;
using System.Linq;

namespace VoiceEngine;

/// <summary>
/// Immutable envelope; closing produces a new copy with the terminal state and closing revision.
/// </summary>
public sealed class RecommendationMetadata
{
    internal RecommendationMetadata(
        string id,
        long revision,
        long transitionRevision,
        string summary,
        string provenance,
        RecommendationLifecycleState state)
    {
        Id = id;
        Revision = revision;
        TransitionRevision = transitionRevision;
        Summary = summary;
        Provenance = provenance;
        State = state;
    }

    public string Id { get; }
    /// <summary>The recommendation revision this proposal owns.</summary>
    public long Revision { get; }
    /// <summary>The complete-state revision that closed this record, when it is no longer proposed.</summary>
    public long TransitionRevision { get; }
    public string Summary { get; }
    public string Provenance { get; }
    public RecommendationLifecycleState State { get; }

    internal RecommendationMetadata Close(RecommendationLifecycleState state, long transitionRevision)
        => new(Id, Revision, transitionRevision, Summary, Provenance, state);
}

/// <summary>
/// Holds one unconsumed voice-generated command plan together with the exact text shown to the
/// player. A bare confirmation is only meaningful while that proposal remains present; taking or
/// discarding either the plan or its metadata leaves the slot empty so later state cannot execute
/// the old action.
/// </summary>
public sealed class RecommendationSlot<T> where T : class
{
    private T? _plan;
    private RecommendationMetadata? _current;
    private RecommendationLifecycleState _stateWithoutMetadata;
    private readonly List<RecommendationMetadata> _history = new();

    /// <summary>
    /// A plan counts only while both parts exist, it is still Proposed and it has non-empty text.
    /// </summary>
    public bool HasPlan => _plan is not null && _current is not null
        && _current.State == RecommendationLifecycleState.Proposed
        && !string.IsNullOrEmpty(_current.Summary);

    public string Summary => HasPlan ? _current!.Summary : "";
    public string Id => HasPlan ? _current!.Id : "";
    public string Provenance => HasPlan ? _current!.Provenance : "";

    /// <summary>
    /// Lifecycle state of the visible recommendation, falling back to the most
    /// recently closed transition. This read has no side effects.
    /// </summary>
    public RecommendationLifecycleState State => HasPlan
        ? RecommendationLifecycleState.Proposed
        : LastClosed?.State ?? _stateWithoutMetadata;

    /// <summary>Monotonic command revision, advanced on every proposal and close.</summary>
    public long Revision { get; private set; }

    /// <summary>Immutable envelope of the current proposal. Null once it is no longer proposed.</summary>
    public RecommendationMetadata? Current => HasPlan ? _current : null;

    /// <summary>Most recently closed recommendation envelope, for diagnostics and audit tests.</summary>
    public RecommendationMetadata? LastClosed { get; private set; }

    public IReadOnlyList<RecommendationMetadata> History => _history;

    public void Set(T plan, string summary, string? provenance = null)
    {
        // An invalid Set invalidates any visible proposal instead of leaving the stale one
        // confirmable.
        if (plan is null || string.IsNullOrWhiteSpace(summary))
        {
            if (HasPlan) Clear(RecommendationLifecycleState.Invalidated);
            else _stateWithoutMetadata = RecommendationLifecycleState.Invalidated;
            return;
        }

        _stateWithoutMetadata = RecommendationLifecycleState.None;
        // Replacement and the new proposal share one revision, so a Replaced record's
        // TransitionRevision equals the new Revision.
        long revision = Revision + 1;
        if (HasPlan) RecordClosed(_current!.Close(RecommendationLifecycleState.Replaced, revision));
        _plan = plan;
        _current = new RecommendationMetadata(
            Guid.NewGuid().ToString("N"),
            revision,
            revision,
            summary.Trim(),
            string.IsNullOrWhiteSpace(provenance) ? "unspecified" : provenance.Trim(),
            RecommendationLifecycleState.Proposed);
        Revision = revision;
    }

    /// <summary>Consumes the proposal if it is still present; never resurrects a cleared action.</summary>
    public bool TryTake(out T? plan) => TryTake(Id, Revision, out plan);

    /// <summary>
    /// Consumes the current proposal only when the caller's proposal revision still matches.
    /// </summary>
    public bool TryTake(long expectedRevision, out T? plan) => TryTake(Id, expectedRevision, out plan);

    /// <summary>Consumes the exact current id/revision pair; never resurrects a cleared action.</summary>
    public bool TryTake(string? expectedId, long expectedRevision, out T? plan)
    {
        // Both id and revision must match; a stale confirmation taken after a replace or close
        // gets nothing.
        if (!HasPlan || !string.Equals(expectedId, Id, StringComparison.Ordinal) || expectedRevision != Revision)
        {
            plan = null;
            return false;
        }
        // Read before closing, because CloseCurrent clears the plan.
        plan = _plan;
        CloseCurrent(RecommendationLifecycleState.Consumed);
        return true;
    }

    public void Clear() => Clear(RecommendationLifecycleState.Superseded);

    /// <summary>
    /// Removes a proposal only when the accepted action executed.
    /// </summary>
    public bool SupersedeIfExecuted(bool commandExecuted)
    {
        if (!commandExecuted || !HasPlan) return false;
        Clear(RecommendationLifecycleState.Superseded);
        return true;
    }

    /// <summary>
    /// Removes the proposal with an explicit terminal state. Any replacement decision must
    /// check the command outcome before calling this.
    /// </summary>
    public void Clear(RecommendationLifecycleState terminalState)
    {
        // Only terminal states are accepted, so Proposed or None cannot be written into history.
        if (!IsTerminal(terminalState))
            throw new ArgumentOutOfRangeException(nameof(terminalState), terminalState,
                "A visible recommendation can only close into a terminal lifecycle state.");
        CloseCurrent(terminalState);
    }

    public void Expire() => Clear(RecommendationLifecycleState.Expired);

    private void CloseCurrent(RecommendationLifecycleState terminalState)
    {
        // Closing with nothing visible does not advance the revision or record history.
        if (!HasPlan) return;
        long revision = Revision + 1;
        RecordClosed(_current!.Close(terminalState, revision));
        _plan = null;
        _current = null;
        Revision = revision;
    }

    private void RecordClosed(RecommendationMetadata metadata)
    {
        LastClosed = metadata;
        _history.Add(metadata);
    }

    /// <summary>
    /// Proposed and None are the non-terminal states.
    /// </summary>
    private static bool IsTerminal(RecommendationLifecycleState state)
        => state == RecommendationLifecycleState.Consumed
           || state == RecommendationLifecycleState.Superseded
           || state == RecommendationLifecycleState.Replaced
           || state == RecommendationLifecycleState.Expired
           || state == RecommendationLifecycleState.Invalidated;
}

/// <summary>
/// Classifies whether an utterance should be routed as a bare/standing
/// recommendation confirmation or defer for evaluation by the command parser.
/// The policy is pure and discards no player text; callers can publish the route
/// in runtime state.
/// </summary>
/// <remarks>
/// Routing is conservative: only a configured standing phrase, optionally
/// surrounded by courtesy words, is bare confirmation, and it carries no command payload.
/// </remarks>
public sealed class StandingRecommendationPolicy
{
    public IReadOnlyCollection<string> BareConfirmations { get; }
    public IReadOnlyCollection<string> CourtesyWords { get; }
    public string PrimaryConfirmation { get; }

    private readonly HashSet<string> _bareConfirmations;
    private readonly HashSet<string> _courtesyWords;

    public StandingRecommendationPolicy(
        IEnumerable<string>? bareConfirmations = null,
        IEnumerable<string>? courtesyWords = null)
    {
        var confirmationInput = bareConfirmations ?? DefaultBareConfirmations;
        var courtesyInput = courtesyWords ?? DefaultCourtesyWords;
        var confirmations = confirmationInput.ToArray();
        var courtesy = courtesyInput.ToArray();
        _bareConfirmations = BuildLexicon(confirmations, nameof(bareConfirmations));
        _courtesyWords = BuildLexicon(courtesy, nameof(courtesyWords));
        BareConfirmations = _bareConfirmations.OrderBy(value => value, StringComparer.Ordinal).ToArray();
        CourtesyWords = _courtesyWords.OrderBy(value => value, StringComparer.Ordinal).ToArray();
        // The first non-blank entry in caller order, not the sorted one, becomes the primary
        // phrase.
        PrimaryConfirmation = confirmations.Select(Normalize).FirstOrDefault(value => value.Length > 0) ?? "";
    }

    /// <summary>
    /// Determines policy precedence. <see
    /// cref="StandingConfirmationRoute.ParserCommands"/> means the command
    /// parser is authoritative.
    /// </summary>
    public StandingConfirmationRoute Route(string? utterance)
    {
        // Only courtesy words at the edges are stripped; a courtesy word in the middle keeps the
        // phrase unmatched.
        var normalized = StripCourtesyEdges(Normalize(utterance));
        return _bareConfirmations.Contains(normalized)
            ? StandingConfirmationRoute.VisibleRecommendation
            : StandingConfirmationRoute.ParserCommands;
    }

    public bool IsBareConfirmation(string? utterance) =>
        Route(utterance) == StandingConfirmationRoute.VisibleRecommendation;

    private string StripCourtesyEdges(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var tokens = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Example with the defaults: "OK, do it please!" normalizes to "ok do it please" and
        // strips to "do it".
        int start = 0, end = tokens.Length - 1;
        while (start <= end && _courtesyWords.Contains(tokens[start])) start++;
        while (end >= start && _courtesyWords.Contains(tokens[end])) end--;
        // An utterance made only of courtesy words becomes empty and routes to the parser.
        return start <= end ? string.Join(" ", tokens, start, end - start + 1) : "";
    }

    private static HashSet<string> BuildLexicon(IEnumerable<string> values, string parameterName)
    {
        if (values is null) throw new ArgumentNullException(parameterName);
        var normalized = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            var item = Normalize(value);
            if (item.Length > 0) normalized.Add(item);
        }
        if (normalized.Count == 0)
            throw new ArgumentException("Lexicons must contain at least one non-blank entry.", parameterName);
        return normalized;
    }

    /// <summary>
    /// Punctuation and whitespace collapse to single spaces between letter-or-digit runs,
    /// lowercased with the invariant culture.
    /// </summary>
    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var builder = new System.Text.StringBuilder(value.Length);
        bool pendingSeparator = false;
        foreach (var c in value)
        {
            if (char.IsLetterOrDigit(c))
            {
                // The builder check stops a leading separator from producing a leading space.
                if (pendingSeparator && builder.Length > 0) builder.Append(' ');
                builder.Append(char.ToLowerInvariant(c));
                pendingSeparator = false;
            }
            else pendingSeparator = true;
        }
        return builder.ToString();
    }

    private static readonly string[] DefaultBareConfirmations =
    {
        "make it so",
        "do it",
        "approved",
        "go ahead",
        "execute",
        "execute it",
        "proceed",
        "yes",
        "on my mark go",
    };

    private static readonly string[] DefaultCourtesyWords = { "okay", "ok", "please" };
}
