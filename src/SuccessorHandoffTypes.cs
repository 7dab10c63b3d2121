namespace Galdeto.IntelliSense.Host;

/// <summary>
/// One entry of a cache_successors command: the parent literal it follows and its tape of 1 to 24
/// successor rows, in replay order.
/// </summary>
internal sealed record ParsedSuccessorTape(
    string AcceptedLiteralId,
    IReadOnlyList<PreparedSuggestion> Suggestions);

/// <summary>
/// Continues a successor lane whose displayed page is complete onto its next page at the same
/// target. CompletedLaneId names the finished lane, AcceptedSegmentCount how many segments of the
/// next plan are already accepted, and ActionableSuggestionId the row Tab applies next, or null when
/// none is actionable yet.
/// </summary>
internal sealed record SuccessorLanePageHandoff(
    string CompletedLaneId,
    SuccessorLanePlan NextPlan,
    KeyboardEpochTarget Target,
    int AcceptedSegmentCount,
    string? ActionableSuggestionId);
