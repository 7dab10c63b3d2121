/*
 * Holds memory metadata for one candidate. Parse accepts a JSON object only when sourceIdentity
 * equals the expected value and kind is in a fixed list. Component and contextText are kept only
 * if they pass StringValue, otherwise they are null. ContextFor returns the context only for a
 * candidate with the same source identity.
 */
using System.Text.Json;

namespace Galdeto.IntelliSense.Host;

internal sealed record MemoryPresentation(
    string Kind,
    string? Component,
    string SourceIdentity,
    string? ContextText)
{
    internal static MemoryPresentation? Parse(
        JsonElement value,
        string sourceIdentity)
    {
        if (value.ValueKind != JsonValueKind.Object)
            return null;
        var kind = StringValue(value, "kind", 32);
        var identity = StringValue(value, "sourceIdentity", 512);
        if (identity is null || identity != sourceIdentity
            || kind is not ("UNKNOWN" or "COMMAND" or "PERSON" or "GENERAL_NAME"
                or "ORGANIZATION" or "EMAIL" or "PHONE" or "POSTAL_ADDRESS"
                or "DATE" or "TIME" or "FILE" or "PATH" or "DATE_TIME"
                or "URL" or "IDENTIFIER"))
            return null;
        return new MemoryPresentation(
            kind,
            StringValue(value, "component", 32),
            identity,
            StringValue(value, "contextText", 160));
    }

    internal string? ContextFor(PreparedCandidate candidate) =>
        SourceIdentity == candidate.RecallSourceIdentity ? ContextText : null;

    /// <summary>
    /// Returns null when the value is missing, not a string, empty, longer than maximum, or
    /// contains any control character. For example, 161 characters against a maximum of 160 is
    /// dropped.
    /// </summary>
    internal static string? StringValue(JsonElement value, string key, int maximum)
    {
        if (!value.TryGetProperty(key, out var property)
            || property.ValueKind != JsonValueKind.String)
            return null;
        var text = property.GetString();
        return text is { Length: > 0 } && text.Length <= maximum
            && !text.Any(char.IsControl) ? text : null;
    }
}
