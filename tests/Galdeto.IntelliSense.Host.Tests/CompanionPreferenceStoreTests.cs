using System.IO;
using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class CompanionPreferenceStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so parallel tests never share a preferences file;
    /// Dispose removes it.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "galdeto-prefs-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void SavedPreferencesLoadBackAndReplaceTheOldFileWithoutLeftovers()
    {
        // The "nested" folder does not exist yet, so Save has to create the missing directories
        // itself.
        var path = Path.Combine(folder, "nested", "prefs.json");
        var store = new CompanionPreferenceStore(path);

        Assert.True(store.Save(new CompanionPreferencesV1(false, -1200, 340)));
        // The second save replaces the first, and its null last value has to survive the round
        // trip.
        Assert.True(store.Save(new CompanionPreferencesV1(true, 15, null)));

        Assert.Equal(new CompanionPreferencesV1(true, 15, null), new CompanionPreferenceStore(path).Load());
        // Only the target file may remain; a temporary file left behind by either save would show
        // up here.
        Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"visible\":fal")]
    [InlineData("null")]
    public void MissingOrUnreadableFileGivesDefault(string? content)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "prefs.json");
        if (content is not null) File.WriteAllText(path, content);

        // Assert.Same: a missing file, truncated JSON and a literal JSON null all give the shared
        // Default instance, not an equal copy.
        Assert.Same(CompanionPreferencesV1.Default, new CompanionPreferenceStore(path).Load());
    }

    [Fact]
    public void FailedSaveReturnsFalseAndLeavesNoTemporaryFile()
    {
        // The target is an existing directory, so the final move cannot succeed.
        var target = Path.Combine(folder, "prefs.json");
        Directory.CreateDirectory(target);

        Assert.False(new CompanionPreferenceStore(target).Save(CompanionPreferencesV1.Default));
        // A failed save must remove its temporary file too, not just report false.
        Assert.Empty(Directory.GetFiles(folder));
    }
}
