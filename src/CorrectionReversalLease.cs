/*
 * Holds, as one immutable value, a token correction's replaced and replacement text, the window,
 * caret and text state expected afterward, an input sequence and an expiry time.
 */
namespace Galdeto.IntelliSense.Host;

/// <summary>
/// Being a positional record, two leases are equal only when every one of these values is equal.
/// </summary>
internal sealed record CorrectionReversalLease(
    string ActionId,
    string FieldId,
    string SurfaceId,
    string FieldEpoch,
    long ForegroundHwnd,
    long NativeFocusHwnd,
    string OriginalToken,
    string ReplacementToken,
    string Boundary,
    int ReplacementStart,
    int CorrectedEnd,
    int ExpectedCaret,
    string ExpectedText,
    string ExpectedStateSignature,
    string EditMechanism,
    long InputSequence,
    double ExpiresAtMonotonicMs);
