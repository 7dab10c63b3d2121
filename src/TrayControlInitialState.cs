/*
 * Bundles tray settings, status texts and license details into one immutable positional record.
 */
namespace Galdeto.IntelliSense.Host;

/// <summary>
/// As a record, instances compare by field values, and a changed copy needs a with-expression.
/// </summary>
internal sealed record TrayControlInitialState(
    string AutocorrectMode,
    bool ContextualIntellisenseEnabled,
    string RememberShortcut,
    string SummonShortcut,
    bool Paused,
    bool OnboardingCompleted,
    string ProviderStatus,
    string PersistenceStatus,
    string AppVersion,
    string LicenseMode,
    string LicenseState,
    bool LicenseUsable,
    long LicenseEntitlementEndsAt,
    long LicenseGraceEndsAt,
    string LicenseDiagnostic);
