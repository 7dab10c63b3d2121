/*
 * Immutable value carrying a field's id, label, flags and owning TypingHold.
 */
namespace Galdeto.IntelliSense.Host;

internal sealed record FieldRecallPresentation(
    string Id,
    string Label,
    bool HasValues,
    bool Expanded,
    TypingHold Owner);
