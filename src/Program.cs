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
