/*
 * Groups version and operating system details, license state, and readiness flags for preferences,
 * shortcuts, launch, writing, spelling and learned memory into one immutable record.
 */
namespace Galdeto.IntelliSense.Host
{
    /// <summary>
    /// Each positional parameter becomes an init-only property, and two snapshots are equal when
    /// every field matches; the license end times are held as strings, so nothing here parses them
    /// as dates.
    /// </summary>
    internal sealed record ContentFreeHealthSnapshot(
        int SchemaVersion,
        string Surface,
        string AppVersion,
        string NativeHostVersion,
        string OsName,
        string OsVersion,
        int OsBuild,
        string OsArchitecture,
        string LicenseMode,
        string LicenseState,
        bool LicenseUsable,
        string LicenseDiagnosticCategory,
        string LicenseSnapshotScope,
        string LicenseEntitlementEndsAtUtc,
        string LicenseGraceEndsAtUtc,
        bool PreferencesRecoveryRequired,
        bool ShortcutConfigurationValid,
        bool LaunchConfigurationReady,
        bool RuntimeReadinessObserved,
        bool WritingRuntimeActive,
        bool WritingAssistancePaused,
        bool WritingHostReady,
        bool SpellingProviderReady,
        bool LearnedMemoryReady);
}
