/*
 * Decides whether a completion can be delivered by typing or pasting, and sends it. Supports
 * admits only a suffix from the two named provider kinds, at most 512 UTF-16 units long, with no
 * control characters, line or paragraph separators or unpaired surrogates. FieldMatches compares a
 * fresh snapshot with the accepted field, text and expected selection, and Dispatch types when the
 * clipboard was not acquired and pastes when it was, sending nothing to a destination that is not
 * owned. The self-test class checks these rules with derived suggestions and counting send
 * callbacks.
 */
namespace Galdeto.IntelliSense.Host;

internal static class ClipboardTypingFallback
{
    /// <summary>
    /// Counted in UTF-16 code units, so a surrogate pair counts as two; the self-test admits 512
    /// characters and refuses 513.
    /// </summary>
    internal const int MaximumUtf16Length = 512;
    internal static bool Supports(PreparedSuggestion suggestion, PreparedCandidate candidate)
    {
        // Rejects before scanning: MemoryClipboardUsesSuffix must agree, the provider must be one
        // of the two kinds, and the length limit must hold.
        if (!UniversalWritingCoordinator.MemoryClipboardUsesSuffix(suggestion, candidate)
            || suggestion.ProviderKind is not ("FOCUSED_UIA" or "KEYBOARD_SHADOW")
            || candidate.RemainingSuffix.Length > MaximumUtf16Length) return false;
        string text = candidate.RemainingSuffix;
        // Scans by code unit; an empty suffix passes this loop, so refusing it rests on the
        // earlier checks.
        for (int i = 0; i < text.Length; i++)
        {
            char value = text[i];
            // IsControl covers tab, CR, LF, NUL, backspace and escape; U+2028 and U+2029 are
            // separators but not control characters, so they are listed explicitly.
            if (char.IsControl(value) || value is '\u2028' or '\u2029') return false;
            if (char.IsSurrogate(value))
            {
                // A high surrogate needs a following low surrogate; a lone low surrogate, or a
                // high one at the end or before an ordinary character, fails. A valid pair skips
                // its second half.
                if (i + 1 >= text.Length || !char.IsSurrogatePair(value, text[i + 1]))
                    return false;
                i++;
            }
        }
        return true;
    }
    /// <summary>
    /// Every condition must hold: a null accepted field id or null snapshot fails at once, and the
    /// snapshot must be full-writing with ORDINARY protection and the same field, application,
    /// resource, foreground and focus handles, text, expected selection and range.
    /// </summary>
    internal static bool FieldMatches(UiaSnapshot? snapshot, PreparedSuggestion suggestion, PreparedCandidate candidate,
        string? acceptedFieldId, string acceptedText, long acceptedForeground,
        long acceptedFocus) => acceptedFieldId is not null && snapshot is not null && snapshot.FullWriting
        && snapshot.ProtectionDetail == "ORDINARY"
        && snapshot.FieldId == acceptedFieldId && snapshot.ApplicationId == suggestion.ApplicationId
        && snapshot.ResourceId == suggestion.ResourceId && snapshot.ForegroundHwnd == acceptedForeground
        && snapshot.NativeFocusHwnd == acceptedFocus && snapshot.Text == acceptedText
        && snapshot.SelectionStart == suggestion.ExpectedSelectionStart
        && snapshot.SelectionEnd == suggestion.ExpectedSelectionEnd
        && UniversalWritingCoordinator.RangeMatches(
            snapshot, candidate, suggestion.ExpectedCaret);
    /// <summary>
    /// Returns the send callback's result directly and calls it at most once, so a false report
    /// after partial delivery is never retried or sent another way.
    /// </summary>
    internal static bool Dispatch(bool clipboardAcquired, bool destinationOwned,
        PreparedSuggestion suggestion, PreparedCandidate candidate,
        Func<string, string, string, bool> sendUnicode,
        Func<string, string, bool> sendPaste)
    {
        if (!destinationOwned) return false;
        // Typing sends only the suffix with empty before and after text, and only when Supports
        // admits it.
        if (!clipboardAcquired) return Supports(suggestion, candidate)
            && sendUnicode("", "", candidate.RemainingSuffix);
        // Pasting passes empty context in suffix mode or for a field-value selection; otherwise it
        // passes the candidate text before and after the expected caret.
        bool suffix = UniversalWritingCoordinator.MemoryClipboardUsesSuffix(suggestion, candidate)
            || suggestion.IsFieldValueSelection;
        return sendPaste(suffix ? "" : candidate.BeforeCaret(suggestion.ExpectedCaret),
            suffix ? "" : candidate.AfterCaret(suggestion.ExpectedCaret));
    }
}

internal static class ClipboardTypingFallbackSelfTest
{
    /// <summary>
    /// Derives suggestions from the template and throws InvalidOperationException at the first
    /// broken rule.
    /// </summary>
    internal static void AssertContract(PreparedSuggestion template, UiaSnapshot snapshot)
    {
        PreparedSuggestion Insertion(string prefix, string text) => template with
        {
            ExpectedCaret = prefix.Length, ExpectedSelectionStart = prefix.Length,
            ExpectedSelectionEnd = prefix.Length,
            Candidates = [template.Selected with
            {
                ExactCandidate = text, ExactReplacement = text, ExpectedPrefix = prefix,
                ExpectedReplacedText = prefix, RemainingSuffix = text[prefix.Length..],
                ReplacementStart = 0,
                ReplacementEnd = prefix.Length, ExpectedPostCaret = text.Length,
                AppendOnlySafe = true
            }]
        };
        var suffix = Insertion("", "https://example.invalid/a-path?probe=12345678");
        var replacement = Insertion("https://", "https://example.invalid/a-path?probe=12345678");
        foreach (var valid in new[] { suffix, replacement, Insertion("", "Zażółć 🙂 é 東京"), Insertion("", new string('x', 512)), suffix with { ProviderKind = "KEYBOARD_SHADOW" } })
            if (!ClipboardTypingFallback.Supports(valid, valid.Selected))
                throw new InvalidOperationException("clipboard_typing_fallback_valid_completion_refused");
        // Each case must be refused: empty, control characters, separators, lone or unpaired
        // surrogates, and one unit past the limit.
        foreach (var unsafeText in new[] { "", "line\r\nnext", "value\tother", "value\0", "value\u0008", "value\u001B", "line\u2028next", "line\u2029next", "value\uD800", "value\uDC00", "value\uD800x", new string('x', 513) })
        {
            var unsafeSuggestion = Insertion("", unsafeText);
            if (ClipboardTypingFallback.Supports(unsafeSuggestion, unsafeSuggestion.Selected))
                throw new InvalidOperationException("clipboard_typing_fallback_unsafe_text_admitted");
        }
        // A changed presentation, provider, selection end, append-only flag, prefix, replacement
        // end or suffix must each make Supports refuse.
        foreach (var refused in new[]
        {
            suffix with { TypingPresentation = "COMPACT" },
            suffix with { ProviderKind = "UNKNOWN" },
            suffix with { ExpectedSelectionEnd = 1 },
            suffix with { Candidates = [suffix.Selected with { AppendOnlySafe = false }] },
            replacement with
            {
                Candidates = [replacement.Selected with
                {
                    ExpectedPrefix = "http://"
                }]
            },
            suffix with
            {
                Candidates = [suffix.Selected with { ReplacementEnd = 1 }]
            },
            suffix with { Candidates = [suffix.Selected with { RemainingSuffix = "different" }] }
        })
        {
            if (ClipboardTypingFallback.Supports(refused, refused.Selected))
                throw new InvalidOperationException("clipboard_typing_fallback_replacement_admitted");
        }
        if (!Matches(snapshot, suffix)
            || !Matches(snapshot with { Text = "https://", Caret = 8, SelectionStart = 8, SelectionEnd = 8 }, replacement, "https://"))
            throw new InvalidOperationException("clipboard_typing_fallback_current_field_refused");
        // Null and every single changed field must fail to match.
        foreach (var changed in new[]
        {
            null, snapshot with { FieldId = "other-field" },
            snapshot with { ApplicationId = "other-app" },
            snapshot with { ResourceId = "other-resource" },
            snapshot with { ForegroundHwnd = snapshot.ForegroundHwnd + 1 },
            snapshot with { NativeFocusHwnd = snapshot.NativeFocusHwnd + 1 },
            snapshot with { Text = "changed" }, snapshot with { Caret = 1 }, snapshot with { SelectionEnd = 1 },
            snapshot with { SelectionStart = -1 }, snapshot with { Protected = true },
            snapshot with { ProtectionDetail = "UNKNOWN" },
            snapshot with { Enabled = false }, snapshot with { ReadOnly = true },
            snapshot with { TextCapability = "none" }
        })
        {
            if (Matches(changed, suffix))
                throw new InvalidOperationException("clipboard_typing_fallback_changed_field_admitted");
        }
        // Even an otherwise identical snapshot is refused when no accepted field id was recorded.
        if (ClipboardTypingFallback.FieldMatches(snapshot, suffix, suffix.Selected, null, "", snapshot.ForegroundHwnd, snapshot.NativeFocusHwnd))
            throw new InvalidOperationException("clipboard_typing_fallback_missing_field_identity_admitted");
        // State shared by the two send callbacks; SendUnicode throws when given before or after
        // text, so any typing call carrying surrounding text fails the test.
        int typed = 0, pasted = 0; string? inserted = null; bool sendSucceeds = true;
        bool SendUnicode(string before, string after, string text)
        {
            if (before.Length != 0 || after.Length != 0)
                throw new InvalidOperationException("clipboard_typing_fallback_erased_existing_text");
            typed++; inserted = text; return sendSucceeds;
        }
        bool SendPaste(string before, string after) { pasted++; return sendSucceeds; }
        // Without the clipboard both insertions must be typed once, and prefix plus typed text
        // must rebuild the full URL.
        foreach (var insertion in new[] { suffix, replacement })
        {
            typed = pasted = 0;
            if (!ClipboardTypingFallback.Dispatch(false, true, insertion, insertion.Selected, SendUnicode, SendPaste)
                || typed != 1 || pasted != 0 || insertion.Selected.ExpectedPrefix + inserted
                    != "https://example.invalid/a-path?probe=12345678")
                throw new InvalidOperationException("clipboard_typing_fallback_wrong_delivery");
        }
        foreach (bool clipboardAcquired in new[] { false, true })
        {
            typed = pasted = 0;
            if (ClipboardTypingFallback.Dispatch(clipboardAcquired, false, suffix, suffix.Selected, SendUnicode, SendPaste)
                || typed + pasted != 0)
                throw new InvalidOperationException("clipboard_typing_fallback_sent_to_stale_target");
            // sendSucceeds stays false into the second iteration until the reset below; each path
            // must try once and report failure without falling back to the other.
            sendSucceeds = false; // One step may report false after partial delivery.
            if (ClipboardTypingFallback.Dispatch(clipboardAcquired, true, suffix, suffix.Selected, SendUnicode, SendPaste)
                || typed != (clipboardAcquired ? 0 : 1) || pasted != (clipboardAcquired ? 1 : 0))
                throw new InvalidOperationException("clipboard_typing_fallback_retried_uncertain_send");
        }
        typed = pasted = 0; sendSucceeds = true;
        // With the clipboard acquired, only pasting is used.
        if (!ClipboardTypingFallback.Dispatch(true, true, suffix, suffix.Selected, SendUnicode, SendPaste)
            || typed != 0 || pasted != 1)
            throw new InvalidOperationException("clipboard_typing_fallback_typed_after_successful_lease");
        typed = pasted = 0;
        // A non-collapsed expected selection makes Supports refuse, so typing sends nothing.
        var changedSelection = suffix with { ExpectedSelectionEnd = 1 };
        if (ClipboardTypingFallback.Dispatch(false, true, changedSelection, changedSelection.Selected,
                SendUnicode, SendPaste) || typed + pasted != 0)
            throw new InvalidOperationException("clipboard_typing_fallback_replaced_selection");
        // Callable above its declaration as a local function; it compares against the original
        // snapshot's field id and handles.
        bool Matches(UiaSnapshot? fresh, PreparedSuggestion suggestion, string text = "") =>
            ClipboardTypingFallback.FieldMatches(fresh, suggestion, suggestion.Selected, snapshot.FieldId, text,
                snapshot.ForegroundHwnd, snapshot.NativeFocusHwnd);
    }
}
