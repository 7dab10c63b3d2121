using System.IO;
using System.Text.Json;
using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class ContentFreeHealthReportTests : IDisposable
{
    /// <summary>
    /// Text shaped like user field content; it must never reach a report, whichever input it is
    /// passed through.
    /// </summary>
    private const string FieldText = "Dear Anna, my card ends 4421";
    private readonly string folder = Directory.CreateTempSubdirectory("galdeto-health-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// The flags after the diagnostic stay fixed; the tests vary only the strings and endsAt.
    /// </summary>
    private static ContentFreeHealthSnapshot Snapshot(
        string surface = "CONTROL_CENTER", string appVersion = "1.2.3-rc.1", string licenseMode = "REQUIRED",
        string licenseState = "TRIAL_ACTIVE", string diagnostic = "NONE", long endsAt = 1700000000) =>
        ContentFreeHealthReport.Create(surface, appVersion, licenseMode, licenseState, true, endsAt, 0, diagnostic,
            false, true, true, true, true, false, true, true, true);

    [Fact]
    public void CreateKeepsKnownValuesAndDates()
    {
        var snapshot = Snapshot();

        // The scope is not an input: the CONTROL_CENTER surface gives LAUNCH_AUTHORIZATION here,
        // while the HUB fallback gives HUB_OPEN.
        Assert.Equal(("CONTROL_CENTER", "1.2.3-rc.1", "REQUIRED", "TRIAL_ACTIVE", "NONE", "LAUNCH_AUTHORIZATION"),
            (snapshot.Surface, snapshot.AppVersion, snapshot.LicenseMode, snapshot.LicenseState,
                snapshot.LicenseDiagnosticCategory, snapshot.LicenseSnapshotScope));
        // Unix seconds 1700000000 are written as an ISO 8601 UTC time with a trailing Z.
        Assert.Equal("2023-11-14T22:13:20Z", snapshot.LicenseEntitlementEndsAtUtc);
        // The grace value passed is 0, and no grace date is written for it.
        Assert.Null(snapshot.LicenseGraceEndsAtUtc);
    }

    [Fact]
    public void CreateReplacesAnyOtherValueWithAFixedOne()
    {
        // Every string gets the field text, and endsAt is far in the future, so each value is out
        // of range at once.
        var snapshot = Snapshot(FieldText, FieldText, FieldText, FieldText, FieldText, endsAt: 4102444801);

        // Each unrecognised value becomes a fixed fallback for its field rather than being echoed.
        Assert.Equal(("HUB", "development", "REQUIRED", "UNAVAILABLE", "CONFIGURATION_INVALID", "HUB_OPEN"),
            (snapshot.Surface, snapshot.AppVersion, snapshot.LicenseMode, snapshot.LicenseState,
                snapshot.LicenseDiagnosticCategory, snapshot.LicenseSnapshotScope));
        // An end time this far out is dropped rather than written.
        Assert.Null(snapshot.LicenseEntitlementEndsAtUtc);
        Assert.DoesNotContain(FieldText, ContentFreeHealthReport.Serialize(snapshot));
    }

    [Fact]
    public void SerializeWritesIndentedCamelCaseJsonEndingInANewline()
    {
        string json = ContentFreeHealthReport.Serialize(Snapshot());

        // The newline is "\n", not the platform line ending, so the report ends the same way on
        // every OS.
        Assert.EndsWith("}\n", json);
        Assert.Contains("  \"schemaVersion\": 1,", json);
        // 24 top-level properties; adding or removing a report field must change this count.
        Assert.Equal(24, JsonDocument.Parse(json).RootElement.EnumerateObject().Count());
    }

    [Fact]
    public void TryWriteAtomicPublishesAndReplacesTheReportWithoutLeavingTemporaryFiles()
    {
        string target = Path.Combine(folder, "health.json");
        // The old report holds the field text, so the check below proves the file was replaced,
        // not appended to.
        File.WriteAllText(target, FieldText);
        var snapshot = Snapshot(surface: FieldText, appVersion: FieldText);

        Assert.True(ContentFreeHealthReport.TryWriteAtomic(target, snapshot));

        string saved = File.ReadAllText(target);
        Assert.Equal(ContentFreeHealthReport.Serialize(snapshot), saved);
        Assert.DoesNotContain(FieldText, saved);
        // Only the target remains; no temporary file is left beside it.
        Assert.Equal([target], Directory.GetFiles(folder));
    }

    [Theory]
    [InlineData("missing-folder/health.json")]
    [InlineData("")]
    public void TryWriteAtomicRefusesATargetOutsideAnExistingFolder(string relative)
    {
        // The empty case points at the folder itself with a trailing separator, which has no file
        // name.
        string target = relative.Length == 0 ? folder + Path.DirectorySeparatorChar : Path.Combine(folder, relative);

        Assert.False(ContentFreeHealthReport.TryWriteAtomic(target, Snapshot()));
        // A refused write must create nothing, neither a temporary file nor a folder.
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    }
}
