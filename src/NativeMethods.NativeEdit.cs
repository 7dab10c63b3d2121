using System.Runtime.InteropServices;

namespace Galdeto.IntelliSense.Host;

/// <summary>
/// Reads of standard Win32 edit controls, including superclassed ones such as Windows Forms text
/// boxes. Edit messages below WM_USER are marshalled across processes by the system, so these work
/// on another application's focus window. Rich edit controls are not native edits here: their
/// offsets count a line break as one character while WM_GETTEXT returns two.
/// </summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// Styles of the focused native edit; null from NativeEditState means the focus is no native
    /// edit or could not be read.
    /// </summary>
    internal readonly record struct NativeEditFlags(bool IsReadOnly, bool IsPassword, bool IsMultiline);

    private const uint WmGetText = 0x000D;
    private const uint WmGetTextLength = 0x000E;
    private const uint EmGetSel = 0x00B0;
    private const uint EmSetSel = 0x00B1;
    private const uint EmReplaceSel = 0x00C2;
    private const long EsMultiline = 0x0004;
    private const long EsPassword = 0x0020;
    private const long EsReadOnly = 0x0800;
    private const uint SmtoAbortIfHung = 0x0002;

    /// <summary>
    /// Each message to another application's edit waits at most this long; a hung or slow target
    /// fails the read instead of stalling the hook thread.
    /// </summary>
    private const uint NativeEditMessageTimeoutMs = 100;

    [DllImport("user32.dll", EntryPoint = "RealGetWindowClassW", CharSet = CharSet.Unicode)]
    private static extern uint RealGetWindowClass(IntPtr window, [Out] char[] className, uint length);

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr window, uint message, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr window, uint message, out int wParam, out int lParam, uint flags, uint timeout, out IntPtr result);

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr window, uint message, IntPtr wParam, [Out] char[] lParam, uint flags, uint timeout, out IntPtr result);

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr window, uint message, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);

    /// <summary>
    /// True when the window's base class is the system "Edit" class.
    /// </summary>
    internal static bool IsNativeEditFocus(IntPtr focus)
    {
        if (focus == IntPtr.Zero) return false;
        var buffer = new char[256];
        var length = RealGetWindowClass(focus, buffer, (uint)buffer.Length);
        return length > 0 && string.Equals(new string(buffer, 0, (int)length), "Edit", StringComparison.OrdinalIgnoreCase);
    }

    internal static NativeEditFlags? NativeEditState(IntPtr foreground) => EditFlags(ForegroundFocus(foreground));

    internal static bool NativeEditMultiline(IntPtr focus) => EditFlags(focus)?.IsMultiline == true;

    /// <summary>
    /// The selection of the foreground's focused native edit, start before end, or null when the
    /// focus is no native edit or the range does not fit its text.
    /// </summary>
    internal static (int Start, int End)? NativeSelection(IntPtr foreground)
    {
        var focus = ForegroundFocus(foreground);
        if (!IsNativeEditFocus(focus)) return null;
        var selection = ReadEditSelection(focus);
        var length = ReadEditTextLength(focus);
        return selection is { } range && length is { } textLength
            ? SelectionFromEditRange(range.Start, range.End, textLength)
            : null;
    }

    /// <summary>
    /// EM_GETSEL reports start and end in order; a negative start, an end before the start, or an
    /// end past the text length gives null. A collapsed range at the text end is a valid caret.
    /// </summary>
    internal static (int Start, int End)? SelectionFromEditRange(int start, int end, int textLength) =>
        start >= 0 && end >= start && end <= textLength ? (start, end) : null;

    private static NativeEditFlags? EditFlags(IntPtr focus)
    {
        if (!IsNativeEditFocus(focus)) return null;
        var style = GetWindowLongPtr(focus, GwlStyle).ToInt64();
        return new NativeEditFlags(
            (style & EsReadOnly) != 0,
            (style & EsPassword) != 0,
            (style & EsMultiline) != 0);
    }

    private static (int Start, int End)? ReadEditSelection(IntPtr edit) =>
        SendMessageTimeout(edit, EmGetSel, out int start, out int end, SmtoAbortIfHung,
            NativeEditMessageTimeoutMs, out _) == IntPtr.Zero
            ? null
            : (start, end);

    private static int? ReadEditTextLength(IntPtr edit) =>
        SendMessageTimeout(edit, WmGetTextLength, IntPtr.Zero, IntPtr.Zero, SmtoAbortIfHung,
            NativeEditMessageTimeoutMs, out var length) == IntPtr.Zero
            ? null
            : (int)length.ToInt64();

    /// <summary>
    /// The whole text of the edit, or null when a message fails. The copied count, not the reported
    /// length, bounds the result, since the length may overstate it.
    /// </summary>
    private static string? ReadEditText(IntPtr edit)
    {
        if (ReadEditTextLength(edit) is not { } length || length < 0) return null;
        var buffer = new char[length + 1];
        if (SendMessageTimeout(edit, WmGetText, new IntPtr(buffer.Length), buffer, SmtoAbortIfHung,
                NativeEditMessageTimeoutMs, out var copied) == IntPtr.Zero)
            return null;
        var count = (int)Math.Clamp(copied.ToInt64(), 0, length);
        return new string(buffer, 0, count);
    }

    private static bool SetEditSelection(IntPtr edit, int start, int end) =>
        SendMessageTimeout(edit, EmSetSel, new IntPtr(start), new IntPtr(end), SmtoAbortIfHung,
            NativeEditMessageTimeoutMs, out _) != IntPtr.Zero;

    /// <summary>
    /// wParam 1 lets the user undo the replacement.
    /// </summary>
    private static bool ReplaceEditSelection(IntPtr edit, string replacement) =>
        SendMessageTimeout(edit, EmReplaceSel, new IntPtr(1), replacement, SmtoAbortIfHung,
            NativeEditMessageTimeoutMs, out _) != IntPtr.Zero;

    /// <summary>
    /// Judges the edit read back after a replacement was sent. Unreadable text is unverified. The
    /// expected text with a collapsed caret at the expected position is applied; the expected text
    /// with any other selection is unverified, as is the original text left unchanged (the edit
    /// refused the input). Any other text means the edit changed the input, for example through
    /// ES_UPPERCASE or its length limit, and is transformed. The caret is the collapsed caret read
    /// back, or -1.
    /// </summary>
    internal static (NativeEditReplacementStatus Status, int Caret) ClassifyNativeEditReplacement(
        string originalText,
        string expectedText,
        int expectedPostCaret,
        string? observedText,
        (int Start, int End)? observedSelection)
    {
        if (observedText is null) return (NativeEditReplacementStatus.AttemptedUnverified, -1);
        var caret = observedSelection is { } selection && selection.Start == selection.End ? selection.End : -1;
        if (string.Equals(observedText, expectedText, StringComparison.Ordinal))
            return (caret == expectedPostCaret
                ? NativeEditReplacementStatus.Applied
                : NativeEditReplacementStatus.AttemptedUnverified, caret);
        return (string.Equals(observedText, originalText, StringComparison.Ordinal)
            ? NativeEditReplacementStatus.AttemptedUnverified
            : NativeEditReplacementStatus.Transformed, caret);
    }
}
