/*
 * Immutable positional records that carry keyboard focus and visual placement data by value, with
 * no behavior of their own.
 */
namespace Galdeto.IntelliSense.Host;

/// <summary>
/// Record equality compares all eight fields, so two stamps are equal only when every handle, id
/// and event value matches.
/// </summary>
internal sealed record NativeObjectFocusEventStamp(
    string EpochId,
    long Hwnd,
    long RootHwnd,
    int ProcessId,
    int ObjectId,
    int ChildId,
    uint EventThread,
    uint EventTime);

internal sealed record NativeObjectFocusTransition(
    long Sequence,
    string ExpectedEpochId,
    KeyboardEpochTarget? Target = null,
    string? FieldId = null,
    double ObservedMonotonicMs = 0);

/// <summary>
/// InputSequence and OperationKind default to zero and null when a caller omits them.
/// </summary>
internal sealed record KeyboardVisualVerificationChallenge(
    string RequestId,
    long Generation,
    string EpochId,
    long OperationSequence,
    KeyboardEpochTarget Target,
    string VerificationMode,
    string LocalityToken,
    PhysicalBounds VerificationBounds,
    MsaaWritingCapability Capability,
    double OccurredAtMonotonicMs,
    double ExpiresAtMonotonicMs,
    long InputSequence = 0,
    string? OperationKind = null);

/// <summary>
/// Unlike the challenge record, EpochId and Target may be null here.
/// </summary>
internal sealed record KeyboardVisualPlacementOperation(
    string? EpochId,
    long OperationSequence,
    KeyboardEpochTarget? Target,
    long InputSequence,
    string Kind,
    double OccurredAtMonotonicMs);
