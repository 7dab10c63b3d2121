/*
 * Groups seventeen string and boolean values into one immutable record, and two instances compare
 * equal only when every value matches.
 */
namespace Galdeto.IntelliSense.Host;

/// <summary>
/// Each positional parameter becomes an init-only property, so a changed copy is made with a
/// with-expression.
/// </summary>
internal sealed record IntellisenseLauncherSelection(
    string AccessMode,
    bool WelcomeCompleted,
    bool RecoveryAccepted,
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
    bool OpenControlCenter,
    string LicenseAction,
    string LicenseKey,
    string LocalDataAction);
