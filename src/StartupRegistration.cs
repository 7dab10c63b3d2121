/*
 * Manages a per-user Run registry entry that starts the installed executable with a background
 * startup flag. InstalledCommand builds that command only for a validated install root. IsEnabled
 * reads both the Run value and the StartupApproved value. SetEnabled writes or deletes the entry,
 * then checks the result through IsEnabled. The key paths are parameters that default to the real
 * keys.
 */
using System.IO;
using Microsoft.Win32;

namespace Galdeto.IntelliSense.Host;

internal static class StartupRegistration
{
    internal const string ValueName = "Galdeto IntelliSense";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovalKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    internal static string? InstalledCommand()
    {
        var root = Environment.GetEnvironmentVariable("GALDETO_INTELLISENSE_INSTALL_ROOT");
        if (string.IsNullOrEmpty(root))
        {
            return null;
        }

        try
        {
            var versions = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                ValueName,
                "versions");
            // The root must sit directly under the versions folder, for example versions\x, and
            // the executable must exist there. A marker file one level above versions must also
            // hold the expected text.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(root)), versions, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(Path.Combine(root, "GaldetoIntellisense.exe")) ||
                File.ReadAllText(Path.Combine(Path.GetDirectoryName(versions)!, ".galdeto-intellisense-install-root-v1")).Trim()
                    != "Galdeto.IntelliSense.InstallRoot.v1")
            {
                return null;
            }

            return $"\"{Path.Combine(root, "GaldetoIntellisense.exe")}\" --background-startup";
        }
        catch
        {
            return null;
        }
    }

    internal static bool IsEnabled(string command, string runKey = RunKey, string approvalKey = ApprovalKey)
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(runKey);
            using var approval = Registry.CurrentUser.OpenSubKey(approvalKey);
            var value = approval?.GetValue(ValueName) as byte[];
            // The Run value must equal the command string exactly. A missing or empty approval
            // value counts as enabled, while a first byte of 3 or 7 counts as disabled.
            return Equals(run?.GetValue(ValueName), command) &&
                (value is not { Length: > 0 } || value[0] is not (3 or 7));
        }
        catch
        {
            return false;
        }
    }

    internal static bool SetEnabled(string command, bool enabled, string runKey = RunKey, string approvalKey = ApprovalKey)
    {
        try
        {
            using (var run = Registry.CurrentUser.CreateSubKey(runKey, true)!)
            {
                if (enabled)
                {
                    run.SetValue(ValueName, command, RegistryValueKind.String);
                    using var approval = Registry.CurrentUser.OpenSubKey(approvalKey, true);
                    // When enabling, any StartupApproved value is removed so that the check in
                    // IsEnabled cannot report the entry as disabled.
                    approval?.DeleteValue(ValueName, false);
                }
                else
                {
                    run.DeleteValue(ValueName, false);
                }
            }

            // The call reads the registry again, so this returns true only when the state actually
            // stored matches the requested one.
            return IsEnabled(command, runKey, approvalKey) == enabled;
        }
        catch
        {
            return false;
        }
    }
}
