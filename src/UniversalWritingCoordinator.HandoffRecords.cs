namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable
{
    /// <summary>
    /// A value type with member-wise equality over Kind and Bounds.
    /// </summary>
    internal readonly partial record struct CaretPopupPlacement(
        CaretPopupPlacementKind Kind,
        PhysicalBounds Bounds);

    /// <summary>
    /// Continuation takes part in equality by list reference, not by its elements.
    /// </summary>
    private sealed record CachedSuccessorHandoff(
        PreparedSuggestion Suggestion,
        IReadOnlyList<PreparedSuggestion> Continuation,
        SuccessorLanePlan LanePlan);

    /// <summary>
    /// Record equality compares LeftContextWords by array reference, not by its contents, so two
    /// publications holding equal words in separate arrays are unequal.
    /// </summary>
    private sealed record KeyboardShadowSurfacePublication(
        string ApplicationId,
        string ResourceId,
        string WorkSurfaceId,
        string StableCarrierId,
        string EpochId,
        long BaseRevision,
        string Tail,
        string[] LeftContextWords,
        PhysicalBounds CaretBounds,
        PhysicalBounds FieldBounds,
        PhysicalBounds WindowBounds,
        PhysicalBounds CaptureWindowBounds,
        string FieldKind,
        string FieldPurpose,
        FieldExpectationEvidence FieldEvidence,
        string FieldMode,
        string ControlKind,
        string LanguageHint,
        string UiaLanguageHint,
        string KeyboardLanguageHint,
        string SystemLanguageHint,
        string LanguageHintSource,
        string NativeCompletionConflict,
        string GroundSource,
        bool KnownLeftBoundary,
        string ExactLeftBoundary,
        bool KnownRightBoundary,
        long GeometryRevision,
        string ObservedAt,
        double ObservedMonotonicMs,
        string PostAcceptanceSuggestionId);
}
