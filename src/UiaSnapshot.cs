/*
 * Immutable snapshot of a focused text field as read through UI Automation: window and process
 * handles, field identity and classification, protection and edit flags, the text with selection
 * and caret offsets, optional caret, field and window rectangles, and signatures. The derived
 * properties turn these values into checks for editability, geometry and selection state.
 */
namespace Galdeto.IntelliSense.Host;

internal sealed record UiaSnapshot(
    int ProcessId,
    long ForegroundHwnd,
    long NativeFocusHwnd,
    string ApplicationId,
    string ResourceId,
    string FieldId,
    string StableCarrierId,
    string ClassName,
    string ControlType,
    string ControlKind,
    string FieldPurpose,
    string FieldMode,
    string LanguageHint,
    string UiaLanguageHint,
    string KeyboardLanguageHint,
    string LanguageHintSource,
    string ProtectionDetail,
    string NativeCompletionConflict,
    bool Protected,
    bool Enabled,
    bool ReadOnly,
    string Text,
    int SelectionStart,
    int SelectionEnd,
    int Caret,
    double? CaretX,
    double? CaretY,
    double? CaretWidth,
    double? CaretHeight,
    double? FieldX,
    double? FieldY,
    double? FieldWidth,
    double? FieldHeight,
    double? WindowX,
    double? WindowY,
    double? WindowWidth,
    double? WindowHeight,
    string TextCapability,
    bool NativeExactEdit,
    string StateSignature,
    string GeometrySignature,
    string? WorkSurfaceId = null,
    FieldExpectationEvidence? FieldEvidence = null)
{
    /// <summary>
    /// Collapsed only when start is non-negative and start, end and caret coincide; for example,
    /// start 5, end 5, caret 5 qualifies, but caret 4 does not.
    /// </summary>
    internal bool CollapsedSelection =>
        SelectionStart >= 0 &&
        SelectionStart == SelectionEnd &&
        Caret == SelectionEnd;

    /// <summary>
    /// X and Y only need to be present, so zero or negative values pass; a null or non-positive
    /// width or height fails `is &gt; 0`.
    /// </summary>
    internal bool HasCaretGeometry =>
        CaretX is not null &&
        CaretY is not null &&
        CaretWidth is > 0 &&
        CaretHeight is > 0;

    internal bool HasFieldGeometry =>
        FieldX is not null &&
        FieldY is not null &&
        FieldWidth is > 0 &&
        FieldHeight is > 0;

    internal bool HasWindowGeometry =>
        WindowX is not null &&
        WindowY is not null &&
        WindowWidth is > 0 &&
        WindowHeight is > 0;

    /// <summary>
    /// Any capability string other than "none" passes here, and the selection must be collapsed.
    /// </summary>
    internal bool FullWriting =>
        !Protected &&
        Enabled &&
        !ReadOnly &&
        CollapsedSelection &&
        TextCapability is not "none";

    // An ORDINARY local writing field with the caret at the end of its text,
    // read through one of the known text capabilities.
    internal bool KnownRightBoundary =>
        FullWriting &&
        ProtectionDetail is "ORDINARY" &&
        Caret == Text.Length &&
        (TextCapability is "TextPattern" ||
         TextCapability is "TextPattern+Win32Caret" ||
         TextCapability is "ValuePattern+Win32Selection" ||
         TextCapability is "ValuePattern+Win32Selection+Win32Caret");

    /// <summary>
    /// Needs a forward selection of 1 to 2000 characters that ends at the caret; for example, start
    /// 10, end 15, caret 15 qualifies, while a collapsed selection fails.
    /// </summary>
    internal bool FieldValueSelection =>
        ExplicitResolution &&
        FieldEvidence is not null &&
        SelectionEnd > SelectionStart &&
        SelectionEnd - SelectionStart <= 2000 &&
        Caret == SelectionEnd;

    /// <summary>
    /// Unlike FullWriting, this allows a non-collapsed selection but keeps it within Text; the
    /// caret is not checked.
    /// </summary>
    internal bool ExplicitResolution =>
        !Protected &&
        Enabled &&
        !ReadOnly &&
        TextCapability is not "none" &&
        SelectionStart >= 0 &&
        SelectionEnd >= SelectionStart &&
        SelectionEnd <= Text.Length;

    /// <summary>
    /// Yields one of two fixed strings, chosen by NativeExactEdit.
    /// </summary>
    internal string InsertionCapability =>
        NativeExactEdit ? "NATIVE_EDIT_VERIFIED" : "SEND_INPUT_VERIFIED";
}
