using System.Globalization;
using System.Text;

namespace Galdeto.IntelliSense.Host;

/// <summary>
/// The shadow of the current field kept from keyboard input: Tail is the text left of the caret
/// that typing has produced in one target since the epoch began. A provisional epoch holds only
/// what was typed. Grounding binds that tail to the field (a focused UIA read, visual typing
/// activity or tracked pixels) without rewriting it: BaseRevision advances by one and
/// OperationSequence returns to zero. Each later change of the tail (typed text, a deletion, a host
/// commit) is one more operation, so suggestions prepared against (EpochId, BaseRevision,
/// OperationSequence) own the tail only while all three are unchanged. Invalidation leaves the
/// epoch awaiting a new ground with an empty tail. The class is not thread-safe: the coordinator
/// holds keyboardEpochGate around every use.
/// </summary>
internal sealed class KeyboardShadowEpoch
{
    /// <summary>
    /// Bound, in UTF-16 units, of the tail and of every projection of it; successor tapes use the
    /// same bound.
    /// </summary>
    internal const int MaximumTailLength = 2048;
    internal const int MaximumLeftContextWords = 16;

    private string? invalidationReason;

    internal string EpochId { get; private set; } = "";
    internal KeyboardEpochPhase Phase { get; private set; }
    internal KeyboardEpochTarget? Target { get; private set; }
    internal string Tail { get; private set; } = "";
    internal long BaseRevision { get; private set; }
    internal long OperationSequence { get; private set; }
    internal double StartedAtMonotonicMs { get; private set; }
    /// <summary>
    /// The focused UIA read the epoch was grounded from; null for every other ground.
    /// </summary>
    internal UiaSnapshot? GroundSnapshot { get; private set; }
    /// <summary>
    /// The authority of the current ground (FOCUSED_UIA, VISUAL_TYPING, PIXEL_TRACKED_TYPING, or
    /// KEYBOARD_INPUT once typing after the ground is confirmed); null while ungrounded.
    /// </summary>
    internal string? GroundSource { get; private set; }
    /// <summary>
    /// What lies immediately left of the tail. UNKNOWN while typing began at an unread position.
    /// </summary>
    internal KeyboardExactLeftBoundary ExactLeftBoundary { get; private set; }
    internal bool LeftEdgeKnown => ExactLeftBoundary != KeyboardExactLeftBoundary.UNKNOWN;
    /// <summary>
    /// Up to MaximumLeftContextWords whitespace-separated words left of the tail, in reading order.
    /// A word cut by the tail's left edge is left out.
    /// </summary>
    internal IReadOnlyList<string> LeftContextWords { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// True while a read of the grounded field showed the tail ending at the end of the field's
    /// text, so nothing follows the caret.
    /// </summary>
    internal bool KnownRightBoundary { get; private set; }
    /// <summary>
    /// Set when a grounded epoch's tail changes through typing; cleared when that input is
    /// confirmed to have reached the field, or by a new ground.
    /// </summary>
    internal bool AwaitingTypingConfirmation { get; private set; }
    internal bool IsGrounded => Phase == KeyboardEpochPhase.Grounded;
    /// <summary>
    /// The phase as the exact ground sees it: a provisional epoch awaits the focused UIA read asked
    /// for when it began (ExactGroundRequested), an epoch grounded on such a read has it ready
    /// (ExactGroundReady); any other epoch is in Phase.
    /// </summary>
    internal KeyboardEpochPhase ExactGroundPhase =>
        Phase == KeyboardEpochPhase.Provisional ? KeyboardEpochPhase.ExactGroundRequested
        : IsGrounded && GroundSnapshot is not null ? KeyboardEpochPhase.ExactGroundReady
        : Phase;
    private bool IsLive => Phase is KeyboardEpochPhase.Provisional or KeyboardEpochPhase.Grounded;

    /// <summary>
    /// Only a provisional or grounded epoch owns a target, and only the target equal to its own in
    /// all five parts.
    /// </summary>
    internal bool SameTarget(KeyboardEpochTarget? target) =>
        IsLive && target is not null && Target == target;

    /// <summary>
    /// Starts a new provisional epoch for the target with a fresh id, an empty tail, revision and
    /// operation zero, and no ground. Returns the new id.
    /// </summary>
    internal string Begin(KeyboardEpochTarget target, double startedAtMonotonicMs)
    {
        EpochId = Guid.NewGuid().ToString("N");
        Phase = KeyboardEpochPhase.Provisional;
        Target = target;
        Tail = "";
        BaseRevision = 0;
        OperationSequence = 0;
        StartedAtMonotonicMs = startedAtMonotonicMs;
        invalidationReason = null;
        ClearGround();
        return EpochId;
    }

    /// <summary>
    /// Appends typed text to the tail as one operation. Past MaximumTailLength the tail keeps its
    /// newest part, cut at a text-element boundary (Rebased); the dropped text then names the left
    /// boundary and feeds the context words. A text element too long to fit the bound alone cannot
    /// be shadowed: the epoch is left as it was and OversizedTextElement returned, so that the
    /// caller invalidates it. Only a live epoch takes input.
    /// </summary>
    internal KeyboardTailAppendResult Append(string text)
    {
        if (!IsLive) throw new InvalidOperationException("keyboard_epoch_not_live");
        var combined = Tail + text;
        var result = KeyboardTailAppendResult.Appended;
        if (combined.Length > MaximumTailLength)
        {
            var cut = TextElementStartAtOrAfter(combined, combined.Length - MaximumTailLength);
            if (cut < 0) return KeyboardTailAppendResult.OversizedTextElement;
            var dropped = combined.AsSpan(0, cut);
            ExactLeftBoundary = ClassifyLeftBoundary(dropped);
            LeftContextWords = LastWords(
                LeftContextWords.Concat(Words(dropped, ExactLeftBoundary)));
            combined = combined[cut..];
            result = KeyboardTailAppendResult.Rebased;
        }
        Tail = combined;
        OperationSequence++;
        if (IsGrounded) AwaitingTypingConfirmation = true;
        return result;
    }

    /// <summary>
    /// Removes the last character of the tail, as Backspace does in a text field: one Unicode scalar,
    /// so a surrogate pair goes whole and a combining mark goes alone. An empty tail (or an epoch that
    /// is not live) returns false and changes nothing; the deletion then reached text the shadow never
    /// held.
    /// </summary>
    internal bool TryDeleteBackward()
    {
        if (!IsLive || Tail.Length == 0) return false;
        Rune.DecodeLastFromUtf16(Tail, out _, out var consumed);
        Tail = Tail[..^consumed];
        OperationSequence++;
        if (IsGrounded) AwaitingTypingConfirmation = true;
        return true;
    }

    /// <summary>
    /// Grounds a provisional epoch from a focused UIA read of its field. The caller has established
    /// that the snapshot belongs to the target. The field must be ordinary (else
    /// PROTECTED_OR_UNKNOWN), enabled and writable (else FIELD_READ_ONLY), readable with a collapsed
    /// selection, and the text left of the caret must end with the tail. The tail is kept as typed;
    /// the text before it names the left boundary and the context words. On success reason is null.
    /// </summary>
    internal bool TryGround(
        UiaSnapshot snapshot,
        string authorityMode,
        double groundedAtMonotonicMs,
        out string? reason)
    {
        reason = GroundRejectionReason(
            authorityMode, groundedAtMonotonicMs, snapshot.Protected, snapshot.ProtectionDetail,
            snapshot.Enabled && !snapshot.ReadOnly);
        if (reason is null)
        {
            if (snapshot.TextCapability == "none")
                reason = "TEXT_UNAVAILABLE";
            else if (!snapshot.CollapsedSelection || snapshot.Caret > snapshot.Text.Length)
                reason = "SELECTION_NOT_COLLAPSED";
            else if (!snapshot.Text.AsSpan(0, snapshot.Caret).EndsWith(Tail.AsSpan(), StringComparison.Ordinal))
                reason = "TAIL_MISMATCH";
        }
        if (reason is not null) return false;
        var before = snapshot.Text.AsSpan(0, snapshot.Caret - Tail.Length);
        ExactLeftBoundary = before.IsEmpty
            ? KeyboardExactLeftBoundary.DOCUMENT_START
            : ClassifyLeftBoundary(before);
        LeftContextWords = LastWords(Words(before, ExactLeftBoundary));
        Ground(authorityMode, snapshot);
        KnownRightBoundary = snapshot.KnownRightBoundary;
        return true;
    }

    /// <summary>
    /// Grounds a provisional epoch on visible typing activity in a field the accessibility probe
    /// found enabled, ordinary and writable. The tail, left boundary and context stay as typed;
    /// the right boundary is unknown. On success rejectionReason is NONE.
    /// </summary>
    internal bool TryGroundVisualActivity(
        string applicationId,
        bool enabled,
        string protectionDetail,
        bool writable,
        double groundedAtMonotonicMs,
        out string rejectionReason) =>
        TryGroundWithoutText(
            "VISUAL_TYPING", applicationId, enabled, protectionDetail, writable,
            groundedAtMonotonicMs, out rejectionReason);

    /// <summary>
    /// As TryGroundVisualActivity, with the typing edge tracked in captured pixels.
    /// </summary>
    internal bool TryGroundPixelTrackedTyping(
        string applicationId,
        bool enabled,
        string protectionDetail,
        bool writable,
        double groundedAtMonotonicMs,
        out string rejectionReason) =>
        TryGroundWithoutText(
            "PIXEL_TRACKED_TYPING", applicationId, enabled, protectionDetail, writable,
            groundedAtMonotonicMs, out rejectionReason);

    /// <summary>
    /// A later read of the grounded field refreshes the right boundary: known only while the read
    /// shows nothing after the caret and the field's text ends with the tail. The caller has
    /// established that the snapshot belongs to the target.
    /// </summary>
    internal void ObserveRightBoundary(UiaSnapshot snapshot)
    {
        if (!IsGrounded) return;
        KnownRightBoundary = snapshot.KnownRightBoundary &&
            snapshot.Text.EndsWith(Tail, StringComparison.Ordinal);
    }

    /// <summary>
    /// Confirms that typing into a grounded epoch reached the target field. True only while that
    /// confirmation is awaited for this target; the ground then rests on KEYBOARD_INPUT.
    /// </summary>
    internal bool ConfirmKeyboardInput(KeyboardEpochTarget target)
    {
        if (!IsGrounded || !AwaitingTypingConfirmation || !SameTarget(target)) return false;
        AwaitingTypingConfirmation = false;
        GroundSource = "KEYBOARD_INPUT";
        return true;
    }

    /// <summary>
    /// The tail after the candidate's replacement, followed by a typed boundary (empty for none).
    /// Null when the epoch is not live, the candidate's range is outside the tail or its text there
    /// is not ExpectedReplacedText, or the result would pass MaximumTailLength. For example, tail
    /// "teh cat" with 0..3 "teh" replaced by "the" and boundary " " gives "the cat ".
    /// </summary>
    internal string? ProjectReplacement(PreparedCandidate candidate, string boundary = "")
    {
        if (!IsLive ||
            candidate.ReplacementStart < 0 ||
            candidate.ReplacementEnd < candidate.ReplacementStart ||
            candidate.ReplacementEnd > Tail.Length ||
            !Tail.AsSpan(candidate.ReplacementStart, candidate.ReplacementEnd - candidate.ReplacementStart)
                .SequenceEqual(candidate.ExpectedReplacedText.AsSpan()))
            return null;
        var length = candidate.ReplacementStart + candidate.ExactReplacement.Length +
            (Tail.Length - candidate.ReplacementEnd) + boundary.Length;
        if (length > MaximumTailLength) return null;
        return string.Concat(
            Tail.AsSpan(0, candidate.ReplacementStart),
            candidate.ExactReplacement.AsSpan(),
            Tail.AsSpan(candidate.ReplacementEnd),
            boundary.AsSpan());
    }

    /// <summary>
    /// Records the host's own insertion: the tail becomes the projection the insertion was made
    /// from (see ProjectReplacement), as one more operation. Nothing is committed when the epoch is
    /// not live or the projection passes MaximumTailLength.
    /// </summary>
    internal bool CommitSynthetic(string projectedTail)
    {
        if (!IsLive || projectedTail.Length > MaximumTailLength) return false;
        Tail = projectedTail;
        OperationSequence++;
        return true;
    }

    /// <summary>
    /// Ends a provisional or grounded epoch: it keeps its id and target but awaits a new ground,
    /// with an empty tail and no ground, and owns nothing. The first reason is kept; an epoch that
    /// is not live is left as it is.
    /// </summary>
    internal void Invalidate(string reason)
    {
        if (!IsLive) return;
        Phase = KeyboardEpochPhase.AwaitingReground;
        invalidationReason = reason;
        Tail = "";
        ClearGround();
    }

    /// <summary>
    /// Why the epoch does not own a keyboard-shadow action on its tail, or null when it does. A
    /// grounded epoch may own it; a provisional one only under a manual keyboard projection. The
    /// target, epoch id, base revision and operation sequence must be the epoch's own, the
    /// suggestion's collapsed caret must sit at the end of the tail, and the candidate must be valid
    /// there and project within the bound.
    /// </summary>
    internal string? ActionOwnershipRejectionReason(
        PreparedSuggestion suggestion,
        PreparedCandidate candidate,
        KeyboardEpochTarget? target,
        bool manualKeyboardProjection)
    {
        if (suggestion.ProviderKind != "KEYBOARD_SHADOW") return "keyboard_provider";
        switch (Phase)
        {
            case KeyboardEpochPhase.Grounded:
                break;
            case KeyboardEpochPhase.Provisional:
                if (!manualKeyboardProjection) return "keyboard_epoch_provisional";
                break;
            case KeyboardEpochPhase.AwaitingReground:
                return "keyboard_epoch_" + invalidationReason;
            default:
                return "keyboard_epoch_missing";
        }
        if (!SameTarget(target)) return "keyboard_target_changed";
        if (suggestion.FieldEpoch != EpochId) return "keyboard_epoch_changed";
        if (suggestion.BaseWritingRevision != BaseRevision ||
            suggestion.SpeculativeOperationSequence != OperationSequence)
            return "keyboard_revision_changed";
        if (suggestion.ExpectedCaret != Tail.Length ||
            suggestion.ExpectedSelectionStart != Tail.Length ||
            suggestion.ExpectedSelectionEnd != Tail.Length)
            return "keyboard_caret_changed";
        if (!candidate.ValidForCaret(Tail.Length) || ProjectReplacement(candidate) is null)
            return "keyboard_range_changed";
        return null;
    }

    private bool TryGroundWithoutText(
        string source,
        string applicationId,
        bool enabled,
        string protectionDetail,
        bool writable,
        double groundedAtMonotonicMs,
        out string rejectionReason)
    {
        var reason = GroundRejectionReason(
            source, groundedAtMonotonicMs, false, protectionDetail, enabled && writable);
        if (reason is null && string.IsNullOrWhiteSpace(applicationId)) reason = "APPLICATION_UNKNOWN";
        rejectionReason = reason ?? "NONE";
        if (reason is not null) return false;
        Ground(source, null);
        return true;
    }

    /// <summary>
    /// Checks shared by every ground, in order: a provisional epoch, a named authority, a ground not
    /// older than the epoch, an ordinary unprotected field, an enabled writable one.
    /// </summary>
    private string? GroundRejectionReason(
        string authorityMode,
        double groundedAtMonotonicMs,
        bool isProtected,
        string protectionDetail,
        bool writable)
    {
        if (Phase != KeyboardEpochPhase.Provisional) return "EPOCH_NOT_PROVISIONAL";
        if (string.IsNullOrWhiteSpace(authorityMode)) return "AUTHORITY_MODE_UNSUPPORTED";
        if (!(groundedAtMonotonicMs >= StartedAtMonotonicMs)) return "GROUND_BEFORE_EPOCH";
        if (isProtected || protectionDetail != "ORDINARY") return "PROTECTED_OR_UNKNOWN";
        if (!writable) return "FIELD_READ_ONLY";
        return null;
    }

    private void Ground(string source, UiaSnapshot? snapshot)
    {
        Phase = KeyboardEpochPhase.Grounded;
        BaseRevision++;
        OperationSequence = 0;
        GroundSource = source;
        GroundSnapshot = snapshot;
        KnownRightBoundary = false;
        AwaitingTypingConfirmation = false;
    }

    private void ClearGround()
    {
        GroundSnapshot = null;
        GroundSource = null;
        ExactLeftBoundary = KeyboardExactLeftBoundary.UNKNOWN;
        LeftContextWords = Array.Empty<string>();
        KnownRightBoundary = false;
        AwaitingTypingConfirmation = false;
    }

    /// <summary>
    /// The first text-element start at or after minimum, or -1 when the last text element itself
    /// starts before it.
    /// </summary>
    private static int TextElementStartAtOrAfter(string text, int minimum)
    {
        foreach (var start in StringInfo.ParseCombiningCharacters(text))
            if (start >= minimum) return start;
        return -1;
    }

    /// <summary>
    /// Classifies the non-empty text just left of the tail. Whitespace there is LINE when it holds a
    /// line break; otherwise the character before the whitespace decides (PERIOD for '.', SENTENCE
    /// for other sentence ends, CLAUSE for ',', ';' and ':'), and SPACE for anything else. Without
    /// whitespace the same punctuation decides, and any other character is OTHER (the tail starts
    /// inside a word).
    /// </summary>
    private static KeyboardExactLeftBoundary ClassifyLeftBoundary(ReadOnlySpan<char> before)
    {
        var end = before.Length;
        while (end > 0 && char.IsWhiteSpace(before[end - 1]))
        {
            if (before[end - 1] is '\n' or '\r' or '\u2028' or '\u2029')
                return KeyboardExactLeftBoundary.LINE;
            end--;
        }
        var spaced = end < before.Length;
        if (end == 0) return KeyboardExactLeftBoundary.SPACE;
        return before[end - 1] switch
        {
            '.' => KeyboardExactLeftBoundary.PERIOD,
            '!' or '?' or '\u2026' or '\u3002' or '\uFF01' or '\uFF1F' => KeyboardExactLeftBoundary.SENTENCE,
            ',' or ';' or ':' or '\u3001' or '\uFF0C' or '\uFF1B' or '\uFF1A' => KeyboardExactLeftBoundary.CLAUSE,
            _ => spaced ? KeyboardExactLeftBoundary.SPACE : KeyboardExactLeftBoundary.OTHER
        };
    }

    /// <summary>
    /// The whitespace-separated words of the text, leaving out a last word that continues into the
    /// tail (boundary OTHER).
    /// </summary>
    private static IEnumerable<string> Words(ReadOnlySpan<char> text, KeyboardExactLeftBoundary boundary)
    {
        var words = new List<string>();
        var start = -1;
        for (var index = 0; index <= text.Length; index++)
        {
            var inWord = index < text.Length && !char.IsWhiteSpace(text[index]);
            if (inWord && start < 0) start = index;
            else if (!inWord && start >= 0)
            {
                words.Add(text[start..index].ToString());
                start = -1;
            }
        }
        if (boundary == KeyboardExactLeftBoundary.OTHER && words.Count > 0) words.RemoveAt(words.Count - 1);
        return words;
    }

    private static IReadOnlyList<string> LastWords(IEnumerable<string> words) =>
        words.TakeLast(MaximumLeftContextWords).ToArray();
}
