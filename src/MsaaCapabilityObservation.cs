/*
 * Records the MSAA and IA2 role and state read for one element, with flags for available IA2 and
 * OS caret features.
 */
namespace Galdeto.IntelliSense.Host;

internal sealed record MsaaCapabilityObservation(
    int? MsaaRole,
    int? MsaaState,
    bool Ia2Available = false,
    int? Ia2Role = null,
    int? Ia2State = null,
    bool Ia2TextAvailable = false,
    bool Ia2IdentityAvailable = false,
    bool Ia2CaretExtentsAvailable = false,
    bool Ia2CaretOwned = false,
    bool OsCaretAvailable = false,
    bool OsCaretTargetBound = false,
    bool OsCaretOwned = false)
{
    /// <summary>
    /// Both derived flags are false when no IA2 state was read; otherwise each tests one bit from
    /// the reader's constants.
    /// </summary>
    internal bool Ia2Editable => Ia2State is { } state && (state & MsaaWritingCapabilityReader.Ia2StateEditable) != 0;
    internal bool Ia2Stale => Ia2State is { } state && (state & MsaaWritingCapabilityReader.Ia2StateStale) != 0;
}
