/*
 * Holds one field's label, accessible name, optional help text and freshness.
 */
namespace Galdeto.IntelliSense.Host;

internal sealed record FieldExpectationEvidence(
    string TargetLabel,
    string AccessibleName,
    string? HelpText = null,
    string Freshness = "CURRENT");
