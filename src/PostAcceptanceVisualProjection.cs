namespace Galdeto.IntelliSense.Host;

/// <summary>
/// Pairs an accepted suggestion and its target with the tail expected after the next ground
/// revision.
/// </summary>
internal sealed record PostAcceptanceVisualProjection(
    string SuggestionId,
    string EpochId,
    long OperationSequence,
    KeyboardEpochTarget Target,
    string ProjectedTail,
    long ExpectedPostGroundRevision);
