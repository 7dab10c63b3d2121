namespace Galdeto.IntelliSense.Host;

internal static partial class NativeMethods
{
    /// <summary>
    /// Replaces [replacementStart, replacementEnd) of a writable, unmasked native edit through
    /// EM_SETSEL and EM_REPLACESEL, then moves the caret to expectedPostCaret. Nothing is sent, and
    /// the status is Unavailable, unless the foreground and its focus are still the given windows and
    /// the edit still holds exactly the given text with a collapsed caret at expectedCaret. Once a
    /// message is sent the edit is read back and judged by ClassifyNativeEditReplacement, so a
    /// failed send never reads as Unavailable and never invites a second insertion.
    /// </summary>
    internal static NativeEditReplacementResult ReplaceNativeEditExact(
        IntPtr foreground,
        IntPtr focus,
        string text,
        int expectedCaret,
        int replacementStart,
        int replacementEnd,
        string exactReplacement,
        int expectedPostCaret)
    {
        var unavailable = new NativeEditReplacementResult(NativeEditReplacementStatus.Unavailable, null, -1);
        if (foreground == IntPtr.Zero || focus == IntPtr.Zero
            || replacementStart < 0 || replacementEnd < replacementStart || replacementEnd > text.Length
            || expectedCaret < 0 || expectedCaret > text.Length)
            return unavailable;
        var expectedText = text[..replacementStart] + exactReplacement + text[replacementEnd..];
        if (expectedPostCaret < 0 || expectedPostCaret > expectedText.Length
            || GetForegroundWindow() != foreground || ForegroundFocus(foreground) != focus
            || EditFlags(focus) is not { IsReadOnly: false, IsPassword: false }
            || ReadEditSelection(focus) != (expectedCaret, expectedCaret)
            || !string.Equals(ReadEditText(focus), text, StringComparison.Ordinal))
            return unavailable;

        if (SetEditSelection(focus, replacementStart, replacementEnd)
            && ReplaceEditSelection(focus, exactReplacement)
            && expectedPostCaret != replacementStart + exactReplacement.Length)
            SetEditSelection(focus, expectedPostCaret, expectedPostCaret);

        var observedText = ReadEditText(focus);
        var (status, caret) = ClassifyNativeEditReplacement(
            text, expectedText, expectedPostCaret, observedText, ReadEditSelection(focus));
        return new NativeEditReplacementResult(status, observedText, caret);
    }
}
