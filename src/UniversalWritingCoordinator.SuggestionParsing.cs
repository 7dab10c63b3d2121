/*
 * Turns one JSON suggestion message into a validated PreparedSuggestion, or null, and reports what
 * happened to a suggestion as a "receipt" protocol message. ParseSuggestion reads the top-level
 * fields and each candidate row, handing successor passages to ParseSuccessorPassage and character
 * checks to PassageTextSafe. It then cross-checks display indices, automatic spelling, recall
 * visibility, lifetime and typing presentation before it builds the object. A failed rule and a
 * thrown exception both produce null. Receipt writes the message and, depending on
 * presentationMode and the status, hides UI through the dispatcher or ends the automatic
 * transaction that automaticTransactionInProgress tracks.
 */
using System.Text.Json;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable
{
    /// <summary>
    /// Reports every failure as null and never throws to the caller. Required properties read with
    /// GetProperty or GetInt32 throw when they are absent or mistyped, and the catch block below
    /// turns that into null.
    /// </summary>
    internal static PreparedSuggestion? ParseSuggestion(JsonElement value)
    {
        try
        {
            // interactionMode may be absent, but when present it must be one of the two known
            // modes.
            var interactionMode = OptionalText(value, "interactionMode", 32);
            if (interactionMode is not null && interactionMode != "WORD_COMPLETION" && interactionMode != "SOURCE_RECALL") return null;
            // When recallExpanded is absent, recallExpandedValue stays a default element whose
            // ValueKind is Undefined, so the next line reads it as false.
            if (value.TryGetProperty("recallExpanded", out var recallExpandedValue) && recallExpandedValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
            var recallExpanded = recallExpandedValue.ValueKind == JsonValueKind.True;
            // A null from Text for any of these required fields rejects the whole message at the
            // check below.
            var suggestionId = Text(value, "suggestionId", 128);
            var applicationId = Text(value, "applicationId", MaximumApplicationIdUtf16);
            var resourceId = Text(value, "resourceId", 512);
            var surfaceId = Text(value, "surfaceId", 512);
            var epoch = Text(value, "fieldEpoch", MaximumApplicationIdUtf16);
            var provider = Text(value, "providerKind", 64);
            var trigger = Text(value, "trigger", 32);
            var fieldText = Text(value, "literalText", 128, true);
            // This suggestion-level kind is also the fallback for each row that has no actionKind
            // of its own.
            var actionKind = OptionalText(value, "actionKind", 64) ?? "CONTEXT_COMPLETION";
            // Requires every mandatory string and a candidates array holding 1 to 128 rows.
            if (new[] { suggestionId, applicationId, resourceId, surfaceId, epoch, provider, trigger, fieldText }.Any(item => item is null) ||
                !value.TryGetProperty("candidates", out var candidateValue) || candidateValue.ValueKind != JsonValueKind.Array ||
                candidateValue.GetArrayLength() is < 1 or > 128) return null;

            // Candidates keep the array order, and every index used later (selected, automatic and
            // display indices) points into this list.
            var candidates = new List<PreparedCandidate>();
            foreach (var item in candidateValue.EnumerateArray())
            {
                var literalId = Text(item, "literalId", 128);
                var exact = Text(item, "exactCandidate", 1000);
                var replacement = Text(item, "exactReplacement", 1000);
                var replaced = Text(item, "expectedReplacedText", 2000, true);
                var typed = Text(item, "expectedTypedPrefix", 512, true);
                var suffix = Text(item, "remainingSuffix", 1000, true);
                var category = Text(item, "category", 64);
                var source = Text(item, "sourceAuthority", 64);
                var observed = Text(item, "observedAt", 64);
                // One malformed row rejects the whole suggestion. Each row needs all of its
                // strings, three integer offsets and a strictly boolean appendOnlySafe.
                if (new[] { literalId, exact, replacement, replaced, typed, suffix, category, source, observed }.Any(item => item is null) ||
                    !item.TryGetProperty("replacementStart", out var start) || !start.TryGetInt32(out var parsedStart) ||
                    !item.TryGetProperty("replacementEnd", out var end) || !end.TryGetInt32(out var parsedEnd) ||
                    !item.TryGetProperty("expectedPostCaret", out var post) || !post.TryGetInt32(out var postCaret) ||
                    !item.TryGetProperty("appendOnlySafe", out var safeValue) || safeValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
                // The row's own actionKind wins over the suggestion-level one.
                var rowActionKind = OptionalText(item, "actionKind", 64) ?? actionKind;
                var rowReasonCode = OptionalText(item, "reasonCode", 64);
                // Unlike hasImmediateSuccessor, a non-boolean automaticEligible is not rejected
                // and simply reads as false.
                var automaticEligible = item.TryGetProperty("automaticEligible", out var automaticValue) && automaticValue.ValueKind == JsonValueKind.True;
                var hasImmediateSuccessor = item.TryGetProperty("hasImmediateSuccessor", out var successorValue)
                    && successorValue.ValueKind == JsonValueKind.True;
                // Reads the property a second time so that a present but non-boolean value rejects
                // the message.
                if (item.TryGetProperty("hasImmediateSuccessor", out successorValue)
                    && successorValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
                // A missing or non-integer successorCount falls back to 1 or 0 from
                // hasImmediateSuccessor. An explicit count is checked against that flag below, so
                // true with a count of 0 is rejected.
                var successorCount = item.TryGetProperty("successorCount", out var successorCountValue)
                    && successorCountValue.TryGetInt32(out var parsedSuccessorCount)
                    ? parsedSuccessorCount
                    : hasImmediateSuccessor ? 1 : 0;
                string? displayBreakBefore = null;
                // When displayBreakBefore is present it must read LINE or PARAGRAPH. A value that
                // Text returns as null also fails this comparison.
                if (item.TryGetProperty("displayBreakBefore", out var breakValue))
                {
                    displayBreakBefore = Text(item, "displayBreakBefore", 16);
                    if (displayBreakBefore != "LINE" && displayBreakBefore != "PARAGRAPH") return null;
                }
                SuccessorPassagePlan? successorPassagePlan = null;
                if (item.TryGetProperty("successorPassage", out var passageValue))
                {
                    // The row's replacement is non-null here because of the check above. The
                    // passage's owned suffix is validated against it.
                    successorPassagePlan = ParseSuccessorPassage(passageValue, replacement!);
                    if (successorPassagePlan is null) return null;
                }
                // Any handle that TryOptionalText reports as invalid rejects the message. The
                // three handles are then checked as an all-or-none group.
                if (!TryOptionalText(item, "recallOccurrenceHandle", MaximumApplicationIdUtf16, out var occurrenceHandle)
                    || !TryOptionalText(item, "recallSourceViewHandle", MaximumApplicationIdUtf16, out var sourceViewHandle)
                    || !TryOptionalText(item, "recallSourceIdentity", 512, out var sourceIdentity)) return null;
                var anyRecallSourceHandle = occurrenceHandle is not null || sourceViewHandle is not null || sourceIdentity is not null;
                var allRecallSourceHandles = occurrenceHandle is not null && sourceViewHandle is not null && sourceIdentity is not null;
                // Rows may be completion, typo or spelling rows, and only spelling rows may be
                // automatic. Recall handles come all or none. A row with handles must be a
                // non-automatic context row whose handles pass ProtocolTextSafe.
                if (rowActionKind is not ("CONTEXT_COMPLETION" or "CONTEXT_TYPO_CORRECTION" or "SPELLING_CORRECTION")
                    || (automaticEligible && rowActionKind != "SPELLING_CORRECTION") || anyRecallSourceHandle != allRecallSourceHandles
                    || (allRecallSourceHandles && (rowActionKind is not ("CONTEXT_COMPLETION" or "CONTEXT_TYPO_CORRECTION")
                    || automaticEligible || !ProtocolTextSafe(occurrenceHandle!) || !ProtocolTextSafe(sourceViewHandle!) || !ProtocolTextSafe(sourceIdentity!))))
                    return null;
                // Keeps successorCount within 0 to 128 and consistent with the flag, so a count of
                // 3 with hasImmediateSuccessor false fails.
                if (successorCount is < 0 or > 128 || hasImmediateSuccessor != successorCount > 0)
                    return null;
                // A null source list rejects the message. A non-empty list needs the row's three
                // handles and at least one source matching all three of them.
                var sources = ParseRecallSources(item);
                if (sources is null || sources.Count > 0 && (!allRecallSourceHandles || !sources.Any(source => source.OccurrenceHandle == occurrenceHandle
                    && source.SourceViewHandle == sourceViewHandle && source.SourceIdentity == sourceIdentity))) return null;
                // A missing or non-numeric score becomes 0. An empty source list is stored as
                // null, and memoryPresentation is parsed against the row's sourceIdentity.
                candidates.Add(new PreparedCandidate(literalId!, OptionalText(item, "familyId", 128), OptionalText(item, "variantId", 128),
                    exact!, replacement!, replaced, parsedStart, parsedEnd, postCaret, safeValue.GetBoolean(), typed, suffix, category!,
                    source!, Text(item, "displaySource", 512, true), Text(item, "applicationId", MaximumApplicationIdUtf16, true), observed!,
                    item.TryGetProperty("score", out var scoreValue) && scoreValue.TryGetDouble(out var scoreNumber) ? scoreNumber : 0,
                    rowActionKind, rowReasonCode, automaticEligible, hasImmediateSuccessor, successorCount, displayBreakBefore,
                    successorPassagePlan, occurrenceHandle, sourceViewHandle, sourceIdentity, sources.Count > 0 ? sources : null,
                    item.TryGetProperty("plainCompletion", out var plainCompletion) && plainCompletion.ValueKind == JsonValueKind.True,
                    item.TryGetProperty("memoryPresentation", out var memoryValue) ? MemoryPresentation.Parse(memoryValue, sourceIdentity) : null));
            }
            // Only the first expected selection is used. A missing property or an empty array
            // throws here and ends in null.
            var expected = value.GetProperty("expectedSelections")[0];
            // selectedIndex defaults to 0. The value -1 marks a delayed recall display (see
            // delayedRecallVisible), and a non-integer value throws and yields null.
            var selected = value.TryGetProperty("selectedIndex", out var selectedValue) ? selectedValue.GetInt32() : 0;
            var automatic = value.TryGetProperty("automaticEligible", out var suggestionAutomaticValue)
                && suggestionAutomaticValue.ValueKind == JsonValueKind.True;
            int? automaticCandidateIndex = null;
            // An explicit automatic index must be an integer. Without one, an automatic suggestion
            // points at row 0.
            if (value.TryGetProperty("automaticCandidateIndex", out var automaticIndexValue))
            {
                if (!automaticIndexValue.TryGetInt32(out var parsedAutomaticIndex)) return null;
                automaticCandidateIndex = parsedAutomaticIndex;
            }
            else if (automatic)
            {
                automaticCandidateIndex = 0;
            }
            int? totalCandidateCount = null;
            // The announced total may exceed the rows received, but never fall below them or go
            // over 128. For example, with 5 rows, 5 to 128 passes and 4 fails.
            if (value.TryGetProperty("totalCandidateCount", out var totalValue))
            {
                if (!totalValue.TryGetInt32(out var parsedTotal) || parsedTotal < candidates.Count
                    || parsedTotal > 128) return null;
                totalCandidateCount = parsedTotal;
            }
            // Without displayCandidateIndices, the canonical order is used as is.
            var displayIndices = PreparedSuggestion.CanonicalDisplayCandidateIndices(candidates);
            var recallDisplayIndices = displayIndices;
            if (value.TryGetProperty("displayCandidateIndices", out var displayValue))
            {
                // Supplied indices must be in range and unique, and as a whole they must equal
                // exactly the canonical display order or the canonical recall order.
                if (displayValue.ValueKind != JsonValueKind.Array || displayValue.GetArrayLength() > 128) return null;
                var parsed = new List<int>();
                foreach (var item in displayValue.EnumerateArray())
                {
                    if (!item.TryGetInt32(out var displayIndex) || displayIndex < 0 || displayIndex >= candidates.Count
                        || parsed.Contains(displayIndex))
                        return null;
                    parsed.Add(displayIndex);
                }
                var recallIndices = PreparedSuggestion.CanonicalRecallDisplayCandidateIndices(candidates);
                if (!parsed.SequenceEqual(displayIndices) && !parsed.SequenceEqual(recallIndices)) return null;
                recallDisplayIndices = parsed;
            }
            var boundary = OptionalText(value, "boundary", 16);
            var language = OptionalText(value, "language", 32);
            var languageReason = OptionalText(value, "reasonCode", 64);
            // Only a finite JSON number counts. Anything else leaves the confidence null, and that
            // makes validSpelling false.
            double? languageConfidence = value.TryGetProperty("spellingConfidence", out var confidenceValue)
                && confidenceValue.ValueKind == JsonValueKind.Number && confidenceValue.TryGetDouble(out var confidence)
                && double.IsFinite(confidence)
                ? confidence : null;
            var boundaries = new List<string>();
            // An absent or JSON-null eligibleBoundaries leaves the list empty. Otherwise it needs
            // 1 to 12 strings of 1 to 16 characters with no case-insensitive duplicates.
            if (value.TryGetProperty("eligibleBoundaries", out var boundariesValue)
                && boundariesValue.ValueKind != JsonValueKind.Null)
            {
                if (boundariesValue.ValueKind != JsonValueKind.Array
                    || boundariesValue.GetArrayLength() is < 1 or > 12) return null;
                foreach (var item in boundariesValue.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.String || item.GetString() is not { Length: >= 1 and <= 16 } parsedBoundary
                        || boundaries.Contains(parsedBoundary, StringComparer.OrdinalIgnoreCase)) return null;
                    boundaries.Add(parsedBoundary);
                }
            }
            // Counts the rows flagged automatic. Exactly one is allowed when the suggestion is
            // automatic, and none when it is not.
            var automaticCount = candidates.Count(item => item.AutomaticEligible);
            // Automatic spelling holds only if the automatic index names an automatic spelling row
            // with a reason code, that row is the only automatic one, some boundary is given, a
            // language is set and the confidence lies in [0, 1].
            var validSpelling = automaticCandidateIndex is int index && index is >= 0 && index < candidates.Count
                && candidates[index].IsAutomaticSpelling && automaticCount == 1
                && (boundary is not null || boundaries.Count > 0) && language is not null
                && candidates[index].ReasonCode is not null
                && languageConfidence is double parsedConfidence && parsedConfidence >= 0 && parsedConfidence <= 1;
            // A null interactionMode also counts as not WORD_COMPLETION. Every displayed row must
            // be a recall occurrence.
            var recallVisible = interactionMode != "WORD_COMPLETION" && recallDisplayIndices.Count > 0
                && recallDisplayIndices.All(index => candidates[index].IsRecallOccurrence);
            // The delayed form needs selected == -1 and a context completion or typo kind shared
            // by every displayed row.
            var delayedRecallVisible = selected == -1 && recallVisible
                && actionKind is "CONTEXT_COMPLETION" or "CONTEXT_TYPO_CORRECTION"
                && recallDisplayIndices.All(index => candidates[index].ActionKind == actionKind);
            // The selected row must be visible or be the automatic row, and it must share the
            // suggestion's action kind.
            var selectedCandidateAvailable = selected >= 0 && selected < candidates.Count
                && (recallDisplayIndices.Contains(selected) || automaticCandidateIndex == selected)
                && candidates[selected].ActionKind == actionKind;
            // Visible recall must take the delayed form, and any other suggestion needs a usable
            // selected row. The automatic flag must match validSpelling. For example, automatic
            // false with one automaticEligible row gives automaticCount 1 and is rejected.
            if (actionKind is not ("CONTEXT_COMPLETION" or "CONTEXT_TYPO_CORRECTION" or "SPELLING_CORRECTION")
                || (recallVisible && !delayedRecallVisible)
                || (!delayedRecallVisible && !selectedCandidateAvailable)
                || automatic != validSpelling
                || (!automatic && (automaticCandidateIndex is not null || automaticCount != 0)))
                return null;
            // A missing or non-integer expectedCaret throws and yields null.
            var expectedCaret = value.GetProperty("expectedCaret").GetInt32();
            // True when the automatic correction ends before the caret. For example,
            // ReplacementEnd 10 with expectedCaret 12 gives true, and this feeds the lifetime
            // calculation.
            var splitSpellingReplacement = validSpelling && automaticCandidateIndex is int automaticIndex
                && candidates[automaticIndex].ReplacementEnd < expectedCaret;
            // expiresAfterMs is required. The absolute deadline is optional but must be a finite
            // number when present.
            var lifetimeMilliseconds = value.GetProperty("expiresAfterMs").GetDouble();
            double? expiresAtUnixTimeMs = null;
            if (value.TryGetProperty("expiresAtUnixTimeMs", out var deadlineValue))
            {
                if (deadlineValue.ValueKind != JsonValueKind.Number || !deadlineValue.TryGetDouble(out var parsedDeadline) || !double.IsFinite(parsedDeadline))
                    return null;
                expiresAtUnixTimeMs = parsedDeadline;
            }
            // Combines the relative lifetime, the optional wall-clock deadline and the current UTC
            // time. A null result rejects the suggestion.
            var effectiveLifetime = PrepareTransportLifetimeMs(
                splitSpellingReplacement,
                lifetimeMilliseconds,
                expiresAtUnixTimeMs,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            if (effectiveLifetime is null) return null;

            var typingPresentation = ParseTypingPresentation(value);
            // COMPACT presentation is limited to WORD_COMPLETION with at most 33 rows. Each row
            // must be a context completion or be automatic.
            if (typingPresentation == "COMPACT"
                && (interactionMode != "WORD_COMPLETION"
                    || candidates.Count > 33
                    || candidates.Any(candidate => candidate.ActionKind != "CONTEXT_COMPLETION" && !candidate.AutomaticEligible)))
            {
                return null;
            }
            // The three revision numbers are read here with GetInt64, so a missing or non-integer
            // value throws and yields null. The expiry is stored as the monotonic clock plus the
            // effective lifetime.
            return new PreparedSuggestion(
                suggestionId!,
                provider!,
                applicationId!,
                resourceId!,
                surfaceId!,
                epoch!,
                value.GetProperty("baseWritingRevision").GetInt64(),
                value.GetProperty("baseAuthoritativeRevision").GetInt64(),
                value.GetProperty("speculativeOperationSequence").GetInt64(),
                expectedCaret,
                fieldText!,
                expected.GetProperty("anchor").GetInt32(),
                expected.GetProperty("active").GetInt32(),
                trigger!,
                actionKind,
                automatic,
                automaticCandidateIndex,
                boundary,
                boundaries,
                language,
                languageConfidence,
                languageReason,
                candidates,
                selected,
                Bounds(value, "caretBounds"),
                Bounds(value, "fieldBounds"),
                Bounds(value, "windowBounds"),
                MonotonicMs() + effectiveLifetime.Value,
                totalCandidateCount,
                recallDisplayIndices,
                interactionMode,
                recallExpanded,
                typingPresentation);
        }
        catch (Exception exception)
        {
            // Exception details go to stderr only when the process runs with --protocol-self-test.
            // Otherwise failures stay silent.
            if (Environment.GetCommandLineArgs().Contains("--protocol-self-test", StringComparer.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("parse_exception:" + exception.GetType().Name + ":" + exception.Message);
            }
            return null;
        }
    }

    /// <summary>
    /// Returns null unless the element is an object with IDs and a termination. The owned suffix
    /// must be all whitespace, pass PassageTextSafe and end the accepted replacement. For example,
    /// replacement "word  " with suffix " " passes, and suffix "d " fails. The segment count must
    /// also lie within the plan's limits.
    /// </summary>
    internal static SuccessorPassagePlan? ParseSuccessorPassage(
        JsonElement value,
        string acceptedExactReplacement)
    {
        if (value.ValueKind != JsonValueKind.Object) return null;
        var passageId = Text(value, "passageId", MaximumApplicationIdUtf16);
        var sourceLockId = Text(value, "sourceLockId", MaximumApplicationIdUtf16);
        var replaceOwnedSuffix = Text(value, "replaceOwnedSuffix", SuccessorPassagePlan.MaximumReplaceOwnedSuffixUtf16, true);
        var terminationValue = Text(value, "termination", 16);
        // The passage must reconstitute the accepted predecessor's exact whitespace suffix.
        if (passageId is null || sourceLockId is null || replaceOwnedSuffix is null
            || terminationValue is null || !acceptedExactReplacement.EndsWith(replaceOwnedSuffix, StringComparison.Ordinal)
            || replaceOwnedSuffix.Any(character => !char.IsWhiteSpace(character))
            || !PassageTextSafe(replaceOwnedSuffix, true)
            || !value.TryGetProperty("segments", out var segmentsValue)
            || segmentsValue.ValueKind != JsonValueKind.Array
            || segmentsValue.GetArrayLength() is < SuccessorPassagePlan.MinimumSegmentCount or > SuccessorPassagePlan.MaximumSegmentCount) return null;
        // An unknown termination string maps to null and rejects the passage.
        var termination = terminationValue switch
        {
            "END" => SuccessorPassageTermination.End,
            "DIVERGENCE" => SuccessorPassageTermination.Divergence,
            "LIMIT" => SuccessorPassageTermination.Limit,
            _ => (SuccessorPassageTermination?)null
        };
        if (termination is null) return null;
        var segments = new List<SuccessorPassageSegment>();
        var payloadUtf16Units = 0;
        foreach (var segmentValue in segmentsValue.EnumerateArray())
        {
            if (segmentValue.ValueKind != JsonValueKind.Object) return null;
            var exactText = Text(segmentValue, "exactText", SuccessorPassagePlan.MaximumSegmentUtf16);
            // Each segment must be non-empty safe text. The running total is compared as payload >
            // maximum - length, so the sum is never computed beyond the limit.
            if (exactText is null || !PassageTextSafe(exactText, false)
                || payloadUtf16Units > SuccessorPassagePlan.MaximumPayloadUtf16 - exactText.Length)
                return null;
            payloadUtf16Units += exactText.Length;
            // Segments without displayBreakBefore get no break. A present value must be LINE or
            // PARAGRAPH.
            var breakBefore = SuccessorLaneDisplayBreak.None;
            if (segmentValue.TryGetProperty("displayBreakBefore", out var breakValue))
            {
                var parsedBreak = Text(segmentValue, "displayBreakBefore", 16);
                var recognizedBreak = parsedBreak switch
                {
                    "LINE" => SuccessorLaneDisplayBreak.Line,
                    "PARAGRAPH" => SuccessorLaneDisplayBreak.Paragraph,
                    _ => (SuccessorLaneDisplayBreak?)null
                };
                if (recognizedBreak is null) return null;
                breakBefore = recognizedBreak.Value;
            }
            segments.Add(new SuccessorPassageSegment(exactText, breakBefore));
        }
        return new SuccessorPassagePlan(
            passageId,
            sourceLockId,
            replaceOwnedSuffix,
            segments,
            termination.Value);
    }

    private static bool PassageTextSafe(string value, bool allowEmpty = false)
    {
        if (!allowEmpty && value.Length == 0) return false;
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (char.IsHighSurrogate(character))
            {
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1])) return false;
                // Skips the low half of a valid pair so it is not flagged as a lone low surrogate.
                index++;
            }
            else if (char.IsLowSurrogate(character) || (char.IsControl(character)
                && character is not ('\t' or '\n' or '\r')))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Adds an all-whitespace rule on top of PassageTextSafe. Empty input passes by default, since
    /// All is true for an empty string.
    /// </summary>
    private static bool RecallSeparatorSafe(string value, bool allowEmpty = true)
        => PassageTextSafe(value, allowEmpty) && value.All(char.IsWhiteSpace);

    private void Receipt(PreparedSuggestion suggestion, string status,
        long? postRevision = null, int? postCaret = null, string? acceptedLiteralId = null,
        string? reason = null, string? editMechanism = null, bool? reversalAvailable = null,
        string? optimisticSuccessorId = null, string? compactionId = null)
    {
        // The receipt refers to a candidate only when the suggestion has a selected one.
        var receiptCandidate = suggestion.HasSelectedCandidate ? suggestion.Selected : null;
        var acceptedPresentationGeneration = suggestion.SuggestionId == lastPresentedSuggestionId
            ? Volatile.Read(ref lastPresentedSuggestionGeneration) : -1;
        // Candidate index, family and variant are sent only with an accepted literal. The
        // replacement range is sent only for inserted or applied, and its end comes from
        // ExpectedPostCaret. A reversal hint needs both reversalAvailable and reversalHintEnabled.
        HostProtocol.Write("receipt", new
        {
            suggestionId = suggestion.SuggestionId,
            status,
            trusted = true,
            recallExpanded = suggestion.RecallExpanded,
            acceptedLiteralId,
            acceptedCandidateIndex = acceptedLiteralId is null ? (int?)null : suggestion.SelectedIndex,
            familyId = acceptedLiteralId is null ? null : receiptCandidate?.FamilyId,
            variantId = acceptedLiteralId is null ? null : receiptCandidate?.VariantId,
            postRevision,
            postCaret,
            replacementStart = status is "inserted" or "applied" ? receiptCandidate?.ReplacementStart : null,
            replacementEnd = status is "inserted" or "applied" ? receiptCandidate?.ExpectedPostCaret : null,
            guardReason = reason,
            compactionId,
            editMechanism,
            reversalAvailable,
            optimisticSuccessorId,
            reversalHintAvailable = reversalAvailable == true && reversalHintEnabled,
            actionKind = receiptCandidate?.ActionKind ?? suggestion.ActionKind
        });

        // On the phone strip, any status other than prepared, inserted or applied ends the
        // presentation. The spelling affordance is kept while a post-acceptance visual projection
        // owns this suggestion.
        var presentationFinished = presentationMode == SuggestionPresentationMode.PhoneStrip
            && status is not ("prepared" or "inserted" or "applied");
        if (presentationFinished && !PostAcceptanceVisualProjectionOwns(suggestion.SuggestionId))
        {
            // UI work runs on the dispatcher thread. Other threads queue it at Send priority.
            if (dispatcher.CheckAccess())
            {
                HideSpellingAffordance();
            }
            else
            {
                dispatcher.BeginInvoke(HideSpellingAffordance, DispatcherPriority.Send);
            }
        }
        // After an insert or apply on the phone strip, the suggestion is hidden unless recall
        // shows it in the caret popup.
        if (!RecallUsesCaretPopup(suggestion) && presentationMode == SuggestionPresentationMode.PhoneStrip
            && status is "inserted" or "applied")
        {
            if (dispatcher.CheckAccess())
            {
                HideSuggestion();
            }
            else
            {
                dispatcher.BeginInvoke(HideSuggestion, DispatcherPriority.Send);
            }
        }
        // For an automatic spelling candidate, any status other than prepared or inserted ends the
        // transaction and queues a read. Off-thread, the read is queued at ContextIdle priority.
        if (receiptCandidate?.IsAutomaticSpelling == true && status is not ("prepared" or "inserted"))
        {
            automaticTransactionInProgress = false;
            if (dispatcher.CheckAccess()) QueueRead("automatic_transaction_complete");
            else dispatcher.BeginInvoke(() => QueueRead("automatic_transaction_complete"),
                DispatcherPriority.ContextIdle);
        }
    }
}
