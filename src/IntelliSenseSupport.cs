/*
 * Declares two positional records that only hold data and have no behaviour of their own; because
 * they are records, two instances with equal values compare equal.
 */
namespace Galdeto.IntelliSense.Host;

/// <summary>
/// The last two parameters are optional, so callers may omit them and get false and null.
/// </summary>
internal sealed record TypingHold(
    string ProviderKind,
    string ApplicationId,
    string ResourceId,
    string SurfaceId,
    string FieldEpoch,
    long BaseWritingRevision,
    long SpeculativeOperationSequence,
    int ExpectedCaret,
    string LiteralText,
    int ExpectedSelectionStart,
    int ExpectedSelectionEnd,
    PhysicalBounds CaretBounds,
    PhysicalBounds FieldBounds,
    PhysicalBounds WindowBounds,
    bool PreservePresentation = false,
    string? TypingPresentation = null);

/// <summary>
/// ApplicationIconKey is optional and is null when a caller omits it.
/// </summary>
internal sealed record RecallSourceReference(
    string OccurrenceHandle,
    string SourceViewHandle,
    string SourceIdentity,
    string DisplaySource,
    string ApplicationId,
    string ResourceId,
    string ObservedAt,
    string? ApplicationIconKey = null);
