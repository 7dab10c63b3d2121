namespace Galdeto.IntelliSense.Host;

/// <summary>
/// Where a caret popup is placed: at the caller's candidate bounds, kept where it is already
/// painted, or at refreshed caret geometry of the same field and input.
/// </summary>
internal enum CaretPopupPlacementKind
{
    Candidate = 0,
    PreservePainted = 1,
    Refreshed = 2
}

/// <summary>
/// The outcome of an automatic keyboard action at a boundary key. NotAttempted is zero, so an unset
/// disposition never reads as passed through.
/// </summary>
internal enum KeyboardAutomaticApplyDisposition
{
    /// <summary>No automatic action owned the boundary key; ordinary key handling continues.</summary>
    NotAttempted = 0,
    /// <summary>
    /// The action ended with a terminal receipt before it changed the field, so the boundary key
    /// goes on to the application unchanged.
    /// </summary>
    PassThroughAfterTerminalReceipt = 1,
    /// <summary>The host typed the correction and the boundary, so the boundary key is swallowed.</summary>
    Applied = 2
}

/// <summary>
/// One validated screen_status message. WordCount is already capped for display, and Reason is
/// null when the message carried none.
/// </summary>
internal sealed record ParsedScreenStatus(
    long Revision,
    string Phase,
    int? WordCount,
    string AppTextLane,
    string ScreenTextLane,
    string CombineLane,
    string? Reason);

/// <summary>
/// The hold an accepted keyboard suggestion keeps while it waits for its successor. When no
/// successor has taken the hold over within the timeout, the hold owner is retired.
/// </summary>
internal static class PostAcceptanceHoldRecovery
{
    internal const int TimeoutMilliseconds = 1_500;
}
