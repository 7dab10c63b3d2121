using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galdeto.IntelliSense.Host;

/// <summary>
/// Being a record, two states holding the same values compare equal with ==, so an unchanged state
/// can be detected by comparison.
/// </summary>
internal sealed record IntellisenseLauncherInitialState(
    bool WelcomeCompleted,
    bool RecoveryRequired,
    string Mode,
    string PassiveStage,
    string Theme,
    bool LocalRoleEnabled,
    bool DebugEnabled,
    string AutocorrectMode,
    bool ContextualIntellisenseEnabled,
    bool WritingAssistancePaused,
    string RememberShortcut,
    string SummonShortcut,
    string LicenseMode,
    string LicenseState,
    bool LicenseUsable,
    long LicenseEntitlementEndsAt,
    long LicenseGraceEndsAt,
    string LicenseDiagnostic,
    string LicenseOperation,
    string BetaUrl,
    string AccountUrl)
{
    /// <summary>
    /// One shared instance. Positional record properties are init-only, so callers build variants
    /// with `with`, which yields a new copy and leaves this default unchanged.
    /// </summary>
    internal static readonly IntellisenseLauncherInitialState Default = new(
        WelcomeCompleted: false,
        RecoveryRequired: false,
        Mode: "ACTIVE",
        PassiveStage: "PROMOTION_FUZZY",
        Theme: "SYSTEM",
        LocalRoleEnabled: true,
        DebugEnabled: false,
        AutocorrectMode: "SUGGESTIONS_ONLY",
        ContextualIntellisenseEnabled: true,
        WritingAssistancePaused: false,
        RememberShortcut: "ALT+CTRL+M",
        SummonShortcut: "CTRL+SHIFT+SPACE",
        LicenseMode: "BYPASS",
        LicenseState: "DEVELOPMENT",
        LicenseUsable: true,
        LicenseEntitlementEndsAt: 0,
        LicenseGraceEndsAt: 0,
        LicenseDiagnostic: "NONE",
        LicenseOperation: "NONE",
        BetaUrl: "https://portal.example/beta",
        AccountUrl: "https://portal.example/account");
}

/// <summary>
/// The parent hands over the state a window or the host needs as the first line of standard
/// input: one JSON object whose property names are the record's parameters in camelCase. A window
/// hands its choice back the same way, as one JSON line on standard output.
/// </summary>
internal static class HostStartLine
{
    /// <summary>
    /// The licence is the parent's: a window shows only the licence values the parent's line
    /// gives, never the defaults, so a line without them is refused like any incomplete state.
    /// </summary>
    internal static readonly string[] LicenceValues =
    [
        "licenseMode", "licenseState", "licenseUsable", "licenseEntitlementEndsAt",
        "licenseGraceEndsAt", "licenseDiagnostic", "licenseOperation"
    ];

    private static readonly JsonSerializerOptions LineOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true
    };

    /// <summary>
    /// Reads the first line of the input. No line, or a blank one, gives null; a line that is not a
    /// JSON object throws JsonException.
    /// </summary>
    internal static JsonObject? ReadInitialStateLine(TextReader input)
    {
        string? line = input.ReadLine();
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }
        return JsonNode.Parse(line) as JsonObject ?? throw new JsonException("initial_state_not_an_object");
    }

    /// <summary>
    /// A value that is missing or null keeps the one in defaults, except the values named in
    /// parentOnly, which only the line can give; with no defaults every value is required. With no
    /// line at all the defaults are the state, unless some values are parentOnly. A value of the
    /// wrong JSON kind, or a required value that is missing, throws JsonException. Unknown
    /// properties are ignored.
    /// </summary>
    internal static T ParseInitialState<T>(JsonObject? line, T? defaults, params string[] parentOnly)
        where T : class
    {
        if (line is null)
        {
            return defaults is not null && parentOnly.Length == 0
                ? defaults
                : throw new JsonException("initial_state_missing");
        }
        JsonObject merged = defaults is null
            ? new JsonObject()
            : JsonSerializer.SerializeToNode(defaults, LineOptions)!.AsObject();
        foreach (string name in parentOnly)
        {
            merged.Remove(name);
        }
        foreach ((string name, JsonNode? value) in line)
        {
            if (value is not null)
            {
                merged[name] = value.DeepClone();
            }
        }
        return merged.Deserialize<T>(LineOptions) ?? throw new JsonException("initial_state_missing");
    }

    /// <summary>
    /// The overlays take the theme the user chose in the launcher, which the parent passes as
    /// <c>theme</c> beside the host's state; without one they follow the launcher's default.
    /// </summary>
    internal static string RequestedTheme(JsonObject? line)
    {
        return line?["theme"] is JsonValue value && value.TryGetValue(out string? theme) && theme is not null
            ? theme
            : IntellisenseLauncherInitialState.Default.Theme;
    }

    internal static string SelectionLine(IntellisenseLauncherSelection selection)
    {
        return JsonSerializer.Serialize(selection, LineOptions);
    }
}
