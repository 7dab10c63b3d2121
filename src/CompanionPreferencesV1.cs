/*
 * Holds a visibility flag and optional left and top values; Default is visible with neither set.
 */
namespace Galdeto.IntelliSense.Host;

internal sealed record CompanionPreferencesV1(
    bool Visible, int? Left, int? Top)
{
    internal static readonly CompanionPreferencesV1 Default = new(true, null, null);
}
