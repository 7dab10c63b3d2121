using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class HostStartLineTests
{
    /// <summary>
    /// Holds every tray value plus theme. Theme is not part of TrayControlInitialState and is read
    /// separately by RequestedTheme.
    /// </summary>
    private const string FullTrayState =
        "{\"autocorrectMode\":\"OFF\",\"contextualIntellisenseEnabled\":true,\"rememberShortcut\":\"ALT+CTRL+M\"," +
        "\"summonShortcut\":\"CTRL+SHIFT+SPACE\",\"paused\":false,\"onboardingCompleted\":true,\"providerStatus\":\"READY\"," +
        "\"persistenceStatus\":\"READY\",\"appVersion\":\"1.0.0\",\"licenseMode\":\"REQUIRED\",\"licenseState\":\"TRIAL_ACTIVE\"," +
        "\"licenseUsable\":true,\"licenseEntitlementEndsAt\":1700000000,\"licenseGraceEndsAt\":0,\"licenseDiagnostic\":\"NONE\",\"theme\":\"DARK\"}";

    private static JsonObject? Line(string text) => HostStartLine.ReadInitialStateLine(new StringReader(text));

    private const string LicenceLine =
        "{\"licenseMode\":\"REQUIRED\",\"licenseState\":\"TRIAL_ACTIVE\",\"licenseUsable\":false,\"licenseEntitlementEndsAt\":1700000000," +
        "\"licenseGraceEndsAt\":0,\"licenseDiagnostic\":\"NONE\",\"licenseOperation\":\"NONE\"}";

    [Fact]
    public void LauncherStateKeepsTheDefaultForMissingOrNullValuesButTakesEveryLicenceValueFromTheLine()
    {
        var state = HostStartLine.ParseInitialState(
            Line(LicenceLine.TrimEnd('}') + ",\"theme\":\"DARK\",\"betaUrl\":null,\"notAParameter\":1}"),
            IntellisenseLauncherInitialState.Default, HostStartLine.LicenceValues);

        Assert.Equal(IntellisenseLauncherInitialState.Default with
        {
            Theme = "DARK", LicenseMode = "REQUIRED", LicenseState = "TRIAL_ACTIVE", LicenseUsable = false,
            LicenseEntitlementEndsAt = 1700000000, LicenseGraceEndsAt = 0, LicenseDiagnostic = "NONE", LicenseOperation = "NONE"
        }, state);
        // LicenceLine names exactly the LicenceValues set, so the loop below removes each required
        // licence value once.
        Assert.Equal(Line(LicenceLine)!.Select(value => value.Key).Order(), HostStartLine.LicenceValues.Order());
        Assert.ThrowsAny<JsonException>(() => HostStartLine.ParseInitialState(
            Line(""), IntellisenseLauncherInitialState.Default, HostStartLine.LicenceValues));
        // Dropping any one licence value is rejected, even though the launcher default has a value
        // for it.
        foreach (string name in HostStartLine.LicenceValues)
        {
            var partial = Line(LicenceLine)!;
            partial.Remove(name);
            Assert.ThrowsAny<JsonException>(() => HostStartLine.ParseInitialState(
                partial, IntellisenseLauncherInitialState.Default, HostStartLine.LicenceValues));
        }
    }

    [Fact]
    public void TrayStateWithoutDefaultsTakesEveryValueFromTheLine()
    {
        var state = HostStartLine.ParseInitialState<TrayControlInitialState>(Line(FullTrayState), null);

        Assert.Equal(new TrayControlInitialState("OFF", true, "ALT+CTRL+M", "CTRL+SHIFT+SPACE", false, true, "READY", "READY",
            "1.0.0", "REQUIRED", "TRIAL_ACTIVE", true, 1700000000, 0, "NONE"), state);
        Assert.Equal("DARK", HostStartLine.RequestedTheme(Line(FullTrayState)));
        // A theme that is not a string falls back to "SYSTEM".
        Assert.Equal("SYSTEM", HostStartLine.RequestedTheme(Line("{\"theme\":3}")));
    }

    [Theory]
    [InlineData("{\"paused\":false}", false)]
    [InlineData("", false)]
    [InlineData("{\"welcomeCompleted\":\"true\"}", true)]
    public void InvalidOrIncompleteStateIsRejected(string text, bool launcher)
    {
        Assert.ThrowsAny<JsonException>(() => launcher
            ? HostStartLine.ParseInitialState(Line(text), IntellisenseLauncherInitialState.Default)
            : HostStartLine.ParseInitialState<TrayControlInitialState>(Line(text), null));
    }

    [Theory]
    [InlineData("[1]")]
    [InlineData("not json")]
    public void FirstLineMustBeAJsonObject(string text)
    {
        Assert.ThrowsAny<JsonException>(() => Line(text));
    }
}
