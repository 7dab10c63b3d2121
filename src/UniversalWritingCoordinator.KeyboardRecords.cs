/*
 * Declares two nested records for the coordinator: one ties field evidence to an epoch and field
 * id, the other holds a clipboard commit's data.
 */
namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable
{
    internal sealed record KeyboardFieldEvidenceState(
        string EpochId,
        string FieldId,
        FieldExpectationEvidence Evidence);

    /// <summary>
    /// Private, unlike the evidence record, so only the coordinator can create or read it;
    /// Successor may be null.
    /// </summary>
    private sealed record KeyboardClipboardCommit(
        KeyboardEpochTarget Target,
        string Projection,
        CachedSuccessorHandoff? Successor,
        long StartedAt);
}
