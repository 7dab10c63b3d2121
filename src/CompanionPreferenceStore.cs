namespace Galdeto.IntelliSense.Host;

using System.IO;
using System.Text;
using System.Text.Json;

/// <summary>
/// Keeps the floating button's visibility and position in one small JSON file. A null path means
/// companion-preferences-v1.json under the user's local application data, in Galdeto\IntelliSense.
/// </summary>
internal sealed class CompanionPreferenceStore
{
    private const string FileName = "companion-preferences-v1.json";
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    private readonly string path;

    internal CompanionPreferenceStore(string? path)
    {
        this.path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Galdeto",
            "IntelliSense",
            FileName);
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or one holding JSON null, gives
    /// CompanionPreferencesV1.Default.
    /// </summary>
    internal CompanionPreferencesV1 Load()
    {
        try
        {
            return JsonSerializer.Deserialize<CompanionPreferencesV1>(File.ReadAllBytes(path), Options)
                ?? CompanionPreferencesV1.Default;
        }
        catch
        {
            return CompanionPreferencesV1.Default;
        }
    }

    /// <summary>
    /// Writes a temporary file beside the target, flushed to disk, then moves it over the target,
    /// so the target holds either the old or the new preferences and never a partial file. Returns
    /// false when the write fails; the old file is then left as it was.
    /// </summary>
    internal bool Save(CompanionPreferencesV1 preferences)
    {
        string? temporaryPath = null;
        try
        {
            var fullPath = Path.GetFullPath(path);
            var directory = Path.GetDirectoryName(fullPath)!;
            Directory.CreateDirectory(directory);
            var payload = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(preferences, Options));
            temporaryPath = Path.Combine(directory, $".{FileName}.{Guid.NewGuid():N}.tmp");
            using (var stream = new FileStream(
                temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
                FileOptions.WriteThrough))
            {
                stream.Write(payload);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, fullPath, overwrite: true);
            temporaryPath = null;
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (temporaryPath is not null)
            {
                try { File.Delete(temporaryPath); } catch { }
            }
        }
    }
}
