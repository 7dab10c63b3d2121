/*
 * Immutable value grouping generation, suggestion, surface and field epoch with accepted writing
 * state.
 */
namespace Galdeto.IntelliSense.Host;

internal sealed record FocusedUiaPostAcceptFence(
    long Generation,
    string SuggestionId,
    string SurfaceId,
    string FieldEpoch,
    long AcceptedWritingRevision,
    string AcceptedStateSignature);
