using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class HostStartLineTests
{
    private const string FullTrayState =
        "{\"autocorrectMode\":\"OFF\",\"contextualIntellisenseEnabled\":true,\"rememberShortcut\":\"ALT+CTRL+M\"," +
        "\"summonShortcut\":\"CTRL+SHIFT+SPACE\",\"paused\":false,\"onboardingCompleted\":true,\"providerStatus\":\"READY\"," +
        "\"persistenceStatus\":\"READY\",\"appVersion\":\"1.0.0\",\"licenseMode\":\"REQUIRED\",\"licenseState\":\"TRIAL_ACTIVE\"," +
        "\"licenseUsable\":true,\"licenseEntitlementEndsAt\":1700000000,\"licenseGraceEndsAt\":0,\"licenseDiagnostic\":\"NONE\",\"theme\":\"DARK\"}";

    private static JsonObject? Line(string text) => HostStartLine.ReadInitialStateLine(new StringReader(text));

    private static readonly string[] Licence = ["licenseMode", "licenseUsable"];

    [Fact]
    public void LauncherStateKeepsTheDefaultForMissingOrNullValuesButNotForParentOnlyOnes()
    {
        var state = HostStartLine.ParseInitialState(
            Line("{\"theme\":\"DARK\",\"licenseMode\":\"REQUIRED\",\"licenseUsable\":false,\"betaUrl\":null,\"notAParameter\":1}"),
            IntellisenseLauncherInitialState.Default, Licence);

        Assert.Equal(IntellisenseLauncherInitialState.Default with { Theme = "DARK", LicenseMode = "REQUIRED", LicenseUsable = false }, state);
        Assert.Same(IntellisenseLauncherInitialState.Default,
            HostStartLine.ParseInitialState(Line(""), IntellisenseLauncherInitialState.Default));
        Assert.ThrowsAny<JsonException>(() => HostStartLine.ParseInitialState(Line(""), IntellisenseLauncherInitialState.Default, Licence));
        Assert.ThrowsAny<JsonException>(() => HostStartLine.ParseInitialState(
            Line("{\"theme\":\"DARK\",\"licenseMode\":\"REQUIRED\"}"), IntellisenseLauncherInitialState.Default, Licence));
    }

    [Fact]
    public void TrayStateWithoutDefaultsTakesEveryValueFromTheLine()
    {
        var state = HostStartLine.ParseInitialState<TrayControlInitialState>(Line(FullTrayState), null);

        Assert.Equal(new TrayControlInitialState("OFF", true, "ALT+CTRL+M", "CTRL+SHIFT+SPACE", false, true, "READY", "READY",
            "1.0.0", "REQUIRED", "TRIAL_ACTIVE", true, 1700000000, 0, "NONE"), state);
        Assert.Equal("DARK", HostStartLine.RequestedTheme(Line(FullTrayState)));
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

    [Fact]
    public void SelectionLineUsesCamelCaseNamesOnOneLine()
    {
        var selection = new IntellisenseLauncherSelection("LICENSED", true, false, "ACTIVE", "PROMOTION_FUZZY", "DARK", true, false,
            "SUGGESTIONS_ONLY", true, false, "ALT+CTRL+M", "CTRL+SHIFT+SPACE", true, "NONE", "", "KEEP");

        string line = HostStartLine.SelectionLine(selection);

        Assert.DoesNotContain('\n', line);
        using var document = JsonDocument.Parse(line);
        Assert.Equal("DARK", document.RootElement.GetProperty("theme").GetString());
        Assert.True(document.RootElement.GetProperty("openControlCenter").GetBoolean());
        Assert.Equal(17, document.RootElement.EnumerateObject().Count());
    }
}
