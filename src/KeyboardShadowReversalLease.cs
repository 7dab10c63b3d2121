/*
 * Holds the data for one shadow reversal lease: IDs, window handles, token pair, replacement
 * position and expiry time.
 */
namespace Galdeto.IntelliSense.Host;

/// <summary>
/// As a positional record, its properties are init-only and two leases are equal only when all ten
/// values match.
/// </summary>
internal sealed record KeyboardShadowReversalLease(
    string ActionId,
    string EpochId,
    long ShadowRevision,
    long ForegroundHwnd,
    long NativeFocusHwnd,
    string OriginalToken,
    string ReplacementToken,
    string Boundary,
    int ReplacementStart,
    double ExpiresAtMonotonicMs);
