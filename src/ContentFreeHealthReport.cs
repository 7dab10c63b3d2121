/*
 * Builds a small JSON health summary from license state, readiness flags and OS and version
 * details, and writes it to a user-chosen file by way of a temporary file. It also finds a bundled
 * notices file and opens it in the system notepad. Every string input is checked against fixed
 * allow-lists or a version pattern, so unknown values become defaults. The file also has a topmost
 * click-through overlay that flashes a tinted box around a corrected word in rise, hold and fade
 * phases, and gives up whenever the native capture-safety call reports failure. A text transaction
 * computes the text and caret after a boundary is typed and a correction is applied, and undoes
 * that correction from a lease.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Galdeto.IntelliSense.Host;

internal static partial class ContentFreeHealthReport
{
    /// <summary>
    /// Serialize throws when the UTF-8 byte count of the JSON, including its trailing newline, goes
    /// over this cap.
    /// </summary>
    private const int MaximumReportBytes = 8192;
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes; a notices file larger than this, or an empty one, is not
    /// resolved.
    /// </summary>
    private const long MaximumNoticesBytes = 8 * 1024 * 1024;
    private const string NoticesFileName = "THIRD-PARTY-NOTICES.md";
    /// <summary>
    /// Web defaults give camelCase property names, and the indentation counts toward the 8192-byte
    /// cap.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    /// <summary>
    /// The three allow-lists below compare ordinally, so case matters: "required" in lower case is
    /// not found and Create replaces it with the "REQUIRED" default.
    /// </summary>
    private static readonly HashSet<string> LicenseModes = new(StringComparer.Ordinal)
    {
        "BYPASS", "REQUIRED"
    };
    /// <summary>
    /// An unlisted state is reported as "UNAVAILABLE".
    /// </summary>
    private static readonly HashSet<string> LicenseStates = new(StringComparer.Ordinal)
    {
        "DEVELOPMENT", "UNACTIVATED", "TRIAL_ACTIVE", "SUBSCRIPTION_ACTIVE", "OFFLINE_GRACE",
        "PAYMENT_GRACE", "EXPIRED", "CANCELED", "INVALID", "UNAVAILABLE"
    };
    /// <summary>
    /// An unlisted diagnostic category is reported as "CONFIGURATION_INVALID".
    /// </summary>
    private static readonly HashSet<string> LicenseDiagnostics = new(StringComparer.Ordinal)
    {
        "NONE", "STATE_INVALID", "STATE_UNAVAILABLE", "CONFIGURATION_INVALID"
    };

    /// <summary>
    /// The first positional argument is the schema version, 1. The launch context is not passed in
    /// but derived from the normalized surface, and the entitlement and grace times become ISO UTC
    /// strings or null.
    /// </summary>
    internal static ContentFreeHealthSnapshot Create(
        string surface,
        string appVersion,
        string licenseMode,
        string licenseState,
        bool licenseUsable,
        long licenseEntitlementEndsAt,
        long licenseGraceEndsAt,
        string licenseDiagnosticCategory,
        bool preferencesRecoveryRequired,
        bool shortcutConfigurationValid,
        bool launchConfigurationReady,
        bool runtimeReadinessObserved,
        bool writingRuntimeActive,
        bool writingAssistancePaused,
        bool writingHostReady,
        bool spellingProviderReady,
        bool learnedMemoryReady)
    {
        // Math.Max clamps each version component at 0, because Version reports -1 for a component
        // that is not defined.
        var os = Environment.OSVersion.Version;
        // Any other surface, null included, falls back to "HUB", which also picks the "HUB_OPEN"
        // context below.
        var normalizedSurface = surface is "HUB" or "CONTROL_CENTER" ? surface : "HUB";
        var normalizedLicenseMode = LicenseModes.Contains(licenseMode) ? licenseMode : "REQUIRED";
        return new ContentFreeHealthSnapshot(
            1,
            normalizedSurface,
            BoundedReleaseVersion(appVersion),
            NativeHostVersion(),
            "Windows",
            $"{Math.Max(0, os.Major)}.{Math.Max(0, os.Minor)}.{Math.Max(0, os.Build)}",
            Math.Max(0, os.Build),
            RuntimeInformation.OSArchitecture.ToString().ToUpperInvariant() switch
            {
                "X64" => "X64",
                "ARM64" => "ARM64",
                "X86" => "X86",
                _ => "UNKNOWN"
            },
            normalizedLicenseMode,
            LicenseStates.Contains(licenseState) ? licenseState : "UNAVAILABLE",
            licenseUsable,
            LicenseDiagnostics.Contains(licenseDiagnosticCategory) ? licenseDiagnosticCategory : "CONFIGURATION_INVALID",
            normalizedSurface == "CONTROL_CENTER" ? "LAUNCH_AUTHORIZATION" : "HUB_OPEN",
            UtcDate(licenseEntitlementEndsAt),
            UtcDate(licenseGraceEndsAt),
            preferencesRecoveryRequired,
            shortcutConfigurationValid,
            launchConfigurationReady,
            runtimeReadinessObserved,
            writingRuntimeActive,
            writingAssistancePaused,
            writingHostReady,
            spellingProviderReady,
            learnedMemoryReady);
    }

    /// <summary>
    /// If the environment variable is missing or does not match the release pattern, the result is
    /// "development".
    /// </summary>
    internal static string CurrentAppVersion()
    {
        return BoundedReleaseVersion(Environment.GetEnvironmentVariable("GALDETO_INTELLISENSE_APP_VERSION"));
    }

    /// <summary>
    /// Over-long output throws instead of being cut short; TryWriteAtomic catches the exception and
    /// returns false.
    /// </summary>
    internal static string Serialize(ContentFreeHealthSnapshot snapshot)
    {
        var payload = JsonSerializer.Serialize(snapshot, JsonOptions) + "\n";
        if (Encoding.UTF8.GetByteCount(payload) > MaximumReportBytes)
        {
            throw new InvalidOperationException("health_report_schema_exceeded");
        }
        return payload;
    }

    /// <summary>
    /// Gives Cancelled only when the dialog does not return true; any exception, including one
    /// thrown by the dialog itself, gives Failed.
    /// </summary>
    internal static ContentFreeHealthSaveResult PromptAndSave(Window owner, ContentFreeHealthSnapshot snapshot)
    {
        try
        {
            var dialog = new SaveFileDialog
            {
                AddExtension = true,
                CheckPathExists = true,
                DefaultExt = "json",
                FileName = "galdeto-intellisense-health-v1.json",
                Filter = "JSON file (*.json)|*.json",
                OverwritePrompt = true,
                Title = "Save content-free IntelliSense health summary",
                ValidateNames = true
            };
            // ShowDialog returns bool?, so both null and false count as a cancel.
            if (dialog.ShowDialog(owner) != true)
            {
                return ContentFreeHealthSaveResult.Cancelled;
            }
            return TryWriteAtomic(dialog.FileName, snapshot)
                ? ContentFreeHealthSaveResult.Saved
                : ContentFreeHealthSaveResult.Failed;
        }
        catch
        {
            return ContentFreeHealthSaveResult.Failed;
        }
    }

    /// <summary>
    /// The report goes first to a uniquely named file in the target's own directory, which is then
    /// swapped into place. The finally block deletes any temporary file left behind by a failure,
    /// and the method returns false on any exception.
    /// </summary>
    internal static bool TryWriteAtomic(string targetPath, ContentFreeHealthSnapshot snapshot)
    {
        string? temporaryPath = null;
        try
        {
            // GetFullPath resolves a relative path against the current directory before the parent
            // is checked.
            var fullPath = Path.GetFullPath(targetPath);
            var parent = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent))
            {
                return false;
            }
            var name = Path.GetFileName(fullPath);
            // Names longer than 240 characters are refused.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 240)
            {
                return false;
            }
            // An existing target that is a reparse point, such as a symlink or junction, is
            // refused, so nothing is written through a link.
            if (File.Exists(fullPath))
            {
                var existingAttributes = File.GetAttributes(fullPath);
                if ((existingAttributes & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }
            }
            // UTF8Encoding(false) writes no byte-order mark.
            var payload = new UTF8Encoding(false).GetBytes(Serialize(snapshot));
            // Keeping the temporary file in the same directory keeps Replace and Move on one
            // volume; the "N" format gives 32 hex digits with no dashes.
            temporaryPath = Path.Combine(parent, $".galdeto-intellisense-health-{Guid.NewGuid():N}.tmp");
            // CreateNew fails if the name already exists rather than overwriting it, and
            // FileShare.None keeps other handles out while the bytes are written.
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough))
            {
                stream.Write(payload);
                // flushToDisk asks the OS to push its buffers to storage before the rename.
                stream.Flush(flushToDisk: true);
            }
            // File.Replace needs an existing destination, so a new target is created with Move
            // instead; the null backup name means no backup copy is kept.
            if (File.Exists(fullPath))
            {
                File.Replace(temporaryPath, fullPath, null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporaryPath, fullPath);
            }
            // Clearing the path marks success, so the finally block's TryDelete does nothing; on
            // any earlier failure it removes the temporary file.
            temporaryPath = null;
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            TryDelete(temporaryPath);
        }
    }

    /// <summary>
    /// The root comes from the argument or, when that is null, from the environment. A path is
    /// returned only when the file sits directly in that root, has exactly this name, is not a
    /// reparse point and is 1 byte to 8 MiB long; otherwise, and on any exception, the result is
    /// null.
    /// </summary>
    internal static string? ResolveBundledThirdPartyNotices(string? installRoot = null)
    {
        try
        {
            var root = installRoot ?? Environment.GetEnvironmentVariable("GALDETO_INTELLISENSE_INSTALL_ROOT");
            if (string.IsNullOrWhiteSpace(root))
            {
                return null;
            }
            // Trimming the trailing separator lets the root match GetDirectoryName output, for
            // example "C:\App\" becomes "C:\App".
            var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            if (!Directory.Exists(normalizedRoot))
            {
                return null;
            }
            var noticesPath = Path.GetFullPath(Path.Combine(normalizedRoot, NoticesFileName));
            // The directory is compared case-insensitively, while the file name must match
            // exactly, so a name that normalizes to something else is rejected.
            if (!string.Equals(Path.GetDirectoryName(noticesPath), normalizedRoot, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetFileName(noticesPath), NoticesFileName, StringComparison.Ordinal))
            {
                return null;
            }
            var file = new FileInfo(noticesPath);
            return file.Exists
                && (file.Attributes & FileAttributes.ReparsePoint) == 0
                && file.Length is > 0 and <= MaximumNoticesBytes
                    ? noticesPath
                    : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// notepad.exe is taken only from the System folder, and the notices path is passed as one
    /// argument. It returns true when a process object comes back; it does not wait for notepad.
    /// </summary>
    internal static bool OpenBundledThirdPartyNotices()
    {
        try
        {
            var noticesPath = ResolveBundledThirdPartyNotices();
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            if (noticesPath is null || string.IsNullOrWhiteSpace(system))
            {
                return false;
            }
            var notepadPath = Path.GetFullPath(Path.Combine(system, "notepad.exe"));
            if (!File.Exists(notepadPath)
                || !string.Equals(Path.GetFileName(notepadPath), "notepad.exe", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // UseShellExecute false starts the executable directly, not through file associations.
            // ArgumentList quotes a path that has spaces, and disposing the Process object only
            // frees its handle.
            using var process = Process.Start(new ProcessStartInfo(notepadPath)
            {
                UseShellExecute = false,
                ArgumentList = { noticesPath }
            });
            return process is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// For example "1.4.0-rc.2" is kept, while "01.4.0", "1.4" or a string over 64 characters
    /// becomes "development".
    /// </summary>
    private static string BoundedReleaseVersion(string? candidate)
    {
        if (candidate is null || candidate.Length > 64 || !BoundedReleaseVersionPattern().IsMatch(candidate))
        {
            return "development";
        }
        return candidate;
    }

    /// <summary>
    /// Reports major.minor.build of the executing assembly, with a build of -1 clamped to 0; the
    /// revision is dropped.
    /// </summary>
    private static string NativeHostVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version is null
            ? "development"
            : $"{Math.Max(0, version.Major)}.{Math.Max(0, version.Minor)}.{Math.Max(0, version.Build)}";
    }

    /// <summary>
    /// Zero, negative or too-large timestamps give null, meaning no date. Valid values are
    /// formatted in UTC with a literal 'Z', using the invariant culture so the output does not
    /// change with locale.
    /// </summary>
    private static string? UtcDate(long unixSeconds)
    {
        if (unixSeconds is < 1 or > 4102444800)
        {
            return null;
        }
        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds)
                .UtcDateTime
                .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// A null path means nothing to delete, and deletion failures are swallowed so cleanup never
    /// throws.
    /// </summary>
    private static void TryDelete(string? path)
    {
        if (path is null)
        {
            return;
        }
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Temporary files never contain private product content.
        }
    }

    /// <summary>
    /// The pattern requires three dot-separated numbers without leading zeros, optionally followed
    /// by -alpha, -beta, -preview or -rc with an optional numeric suffix. It is anchored at both
    /// ends, so nothing else may follow.
    /// </summary>
    [GeneratedRegex("^(?:0|[1-9][0-9]*)\\.(?:0|[1-9][0-9]*)\\.(?:0|[1-9][0-9]*)(?:-(?:alpha|beta|preview|rc)(?:\\.(?:0|[1-9][0-9]*))?)?$", RegexOptions.CultureInvariant)]
    private static partial Regex BoundedReleaseVersionPattern();
}

/// <summary>
/// A borderless, transparent, topmost window that never takes focus or hit tests, used to highlight
/// one word briefly.
/// </summary>
internal sealed class CorrectionFlashOverlay : Window
{
    /// <summary>
    /// Physical pixels added on each side: a word at X=100 and width 40 becomes left 97 and width
    /// 46.
    /// </summary>
    internal const double HorizontalExpansion = 3.0;
    internal const double VerticalExpansion = 2.0;
    /// <summary>
    /// Opacity rises in 55 ms, is held for 85 ms by the hold timer, then fades over 180 ms, about
    /// 320 ms in all.
    /// </summary>
    internal const int RiseMilliseconds = 55;
    internal const int HoldMilliseconds = 85;
    internal const int FadeMilliseconds = 180;

    /// <summary>
    /// SetWindowPos flags: do not activate the window, and show it.
    /// </summary>
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;

    private readonly Border wash;
    private readonly System.Windows.Threading.DispatcherTimer holdTimer;
    private readonly IntellisenseVisualTheme theme;
    /// <summary>
    /// The native handle is fetched lazily and, once set, reused.
    /// </summary>
    private IntPtr hwnd;
    private bool captureSafe;
    /// <summary>
    /// ShowFlash and ClearNow each bump this counter. Animation callbacks compare it with the value
    /// they captured, so a stale rise or fade from an earlier flash can neither start the hold
    /// timer nor hide a newer flash.
    /// </summary>
    private long animationGeneration;

    internal CorrectionFlashOverlay(string? requestedTheme = "SYSTEM")
    {
        theme = IntellisenseVisualTheme.Resolve(requestedTheme);
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The window is parked far off-screen until SetWindowPos places it over the word.
        Left = -32000.0;
        Top = -32000.0;
        IsHitTestVisible = false;
        Focusable = false;
        // The accent wash is stronger on dark themes (fill alpha 38, border alpha 105) than on
        // light ones (28, 82) and starts fully transparent.
        wash = new Border
        {
            Background = Brush(WithAlpha(theme.Accent, theme.IsDark ? (byte)38 : (byte)28)),
            BorderBrush = Brush(WithAlpha(theme.Accent, theme.IsDark ? (byte)105 : (byte)82)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Opacity = 0
        };
        Content = wash;
        // Each tick calls BeginFade, which stops the timer, so the timer fires once per flash.
        holdTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Render,
            Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(HoldMilliseconds)
        };
        holdTimer.Tick += (_, _) => BeginFade();
        // Native styles can only be applied once the handle exists, which SourceInitialized
        // signals.
        SourceInitialized += (_, _) => ConfigureNativeWindow();
    }

    /// <summary>
    /// Forces handle creation so the styles and capture safety are applied before the first flash,
    /// and reports whether capture safety took effect.
    /// </summary>
    internal bool InitializeCaptureSafety()
    {
        if (hwnd == IntPtr.Zero)
        {
            hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        }
        ConfigureNativeWindow();
        return captureSafe;
    }

    /// <summary>
    /// Returns false for bad bounds, for a box that leaves the monitor's work area, or when
    /// positioning or any capture-safety check fails; only positioning and capture failures also
    /// hide the overlay. Capture safety is checked again after each native change, before the rise
    /// animation starts.
    /// </summary>
    internal bool ShowFlash(PhysicalBounds wordBounds)
    {
        if (!ValidWordBounds(wordBounds))
        {
            return false;
        }
        if (hwnd == IntPtr.Zero)
        {
            hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        }
        captureSafe = ApplyCaptureSafety();
        if (!captureSafe)
        {
            ClearNow();
            return false;
        }

        // Floor on the origin and ceiling on the size make the integer box cover fractional
        // bounds: Y=10.6 with height 20.2 gives top 8 and height 25.
        var scaledLeft = (int)Math.Floor(wordBounds.X - HorizontalExpansion);
        var scaledTop = (int)Math.Floor(wordBounds.Y - VerticalExpansion);
        var scaledWidth = (int)Math.Ceiling(wordBounds.Width + HorizontalExpansion * 2.0);
        var scaledHeight = (int)Math.Ceiling(wordBounds.Height + VerticalExpansion * 2.0);
        // The monitor is found from the word's top-left corner, and the box may overhang that work
        // area by at most 2 pixels.
        var monitor = NativeMethods.MonitorMetrics(wordBounds.X, wordBounds.Y);
        if (scaledLeft < monitor.work.Left - 2
            || scaledTop < monitor.work.Top - 2
            || scaledLeft + scaledWidth > monitor.work.Right + 2
            || scaledTop + scaledHeight > monitor.work.Bottom + 2)
        {
            return false;
        }

        // The window is moved before Show so it first appears at the word, not at its parked
        // position.
        if (!NativeMethods.SetWindowPos(
            hwnd,
            NativeMethods.HwndTopmost,
            scaledLeft,
            scaledTop,
            scaledWidth,
            scaledHeight,
            SwpNoActivate))
        {
            ClearNow();
            return false;
        }
        captureSafe = ApplyCaptureSafety();
        if (!captureSafe)
        {
            ClearNow();
            return false;
        }

        // Bumping the generation and clearing any running animation lets a flash that starts
        // mid-fade restart cleanly from opacity 0.
        animationGeneration += 1;
        holdTimer.Stop();
        wash.BeginAnimation(OpacityProperty, null);
        wash.Opacity = 0;
        if (!IsVisible)
        {
            Show();
        }
        // The return value of this second call, which adds the show flag, is ignored; the capture
        // check after it decides the outcome.
        NativeMethods.SetWindowPos(
            hwnd,
            NativeMethods.HwndTopmost,
            scaledLeft,
            scaledTop,
            scaledWidth,
            scaledHeight,
            SwpNoActivate | SwpShowWindow);
        captureSafe = ApplyCaptureSafety();
        if (!captureSafe)
        {
            ClearNow();
            return false;
        }

        var generation = animationGeneration;
        var rise = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(RiseMilliseconds))
        {
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
        };
        // The hold only starts if no newer flash or clear has happened and the window is still
        // visible.
        rise.Completed += (_, _) =>
        {
            if (generation != animationGeneration || !IsVisible)
            {
                return;
            }
            holdTimer.Start();
        };
        wash.BeginAnimation(OpacityProperty, rise, System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
        return true;
    }

    /// <summary>
    /// Invalidates pending animation callbacks, drops the opacity to 0 at once and hides the window
    /// without a fade.
    /// </summary>
    internal void ClearNow()
    {
        animationGeneration += 1;
        holdTimer.Stop();
        wash.BeginAnimation(OpacityProperty, null);
        wash.Opacity = 0;
        if (IsVisible)
        {
            Hide();
        }
    }

    /// <summary>
    /// FillBehavior.Stop returns opacity to its base value once the fade ends; the completion
    /// handler still sets it to 0 and hides the window, unless a newer flash has taken over.
    /// </summary>
    private void BeginFade()
    {
        holdTimer.Stop();
        var generation = animationGeneration;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(FadeMilliseconds))
        {
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn },
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
        };
        fade.Completed += (_, _) =>
        {
            if (generation != animationGeneration)
            {
                return;
            }
            wash.Opacity = 0;
            Hide();
        };
        wash.BeginAnimation(OpacityProperty, fade, System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Before SourceInitialized the Handle is zero and this returns early. Otherwise it keeps the
    /// existing extended style bits and adds tool-window, no-activate and mouse-transparent ones,
    /// then sets dark mode and refreshes the capture-safety flag.
    /// </summary>
    private void ConfigureNativeWindow()
    {
        if (hwnd == IntPtr.Zero)
        {
            hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        }
        if (hwnd == IntPtr.Zero)
        {
            return;
        }
        var ex = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
        ex |= NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TRANSPARENT;
        NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE, new IntPtr(ex));
        NativeMethods.ApplyImmersiveDarkMode(hwnd, theme.IsDark);
        captureSafe = ApplyCaptureSafety();
    }

    private bool ApplyCaptureSafety()
    {
        return NativeMethods.ApplyPresentationCaptureSafety(hwnd);
    }

    /// <summary>
    /// Position may be any finite value; width must be 1 to 800 and height 4 to 120 physical
    /// pixels.
    /// </summary>
    private static bool ValidWordBounds(PhysicalBounds value)
    {
        return double.IsFinite(value.X)
            && double.IsFinite(value.Y)
            && double.IsFinite(value.Width)
            && double.IsFinite(value.Height)
            && value is { Width: >= 1 and <= 800, Height: >= 4 and <= 120 };
    }

    private static System.Windows.Media.Color WithAlpha(System.Windows.Media.Color value, byte alpha)
    {
        return System.Windows.Media.Color.FromArgb(alpha, value.R, value.G, value.B);
    }

    /// <summary>
    /// Freezing makes the brush read-only.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(System.Windows.Media.Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// PostBoundary fields hold the text right after the boundary is typed; Corrected fields hold it
/// after the replacement, with CorrectedEnd marking where the replacement token stops.
/// </summary>
internal sealed record CorrectionTextState(
    string PostBoundaryText,
    int PostBoundaryCaret,
    string CorrectedText,
    int CorrectedCaret,
    int CorrectedEnd);

internal static class CorrectionTextTransaction
{
    /// <summary>
    /// Returns null unless the boundary is 1 to 3 characters long, the caret is inside the text,
    /// and the span to replace ends exactly at the caret and matches ExpectedReplacedText character
    /// for character. Example: "alot" with caret 4, span 0..4 becoming "a lot" and boundary "."
    /// gives "alot." with caret 5, then "a lot." with caret 5+5-4=6 and end 5.
    /// </summary>
    internal static CorrectionTextState? Prepare(
        string preBoundaryText,
        int preBoundaryCaret,
        PreparedCandidate correction,
        string boundary)
    {
        if (boundary.Length is < 1 or > 3
            || preBoundaryCaret < 0
            || preBoundaryCaret > preBoundaryText.Length
            || correction.ReplacementStart < 0
            || correction.ReplacementEnd < correction.ReplacementStart
            || correction.ReplacementEnd > preBoundaryText.Length
            || correction.ReplacementStart > preBoundaryCaret
            || correction.ReplacementEnd != preBoundaryCaret
            || !preBoundaryText.AsSpan(
                correction.ReplacementStart,
                correction.ReplacementEnd - correction.ReplacementStart)
                .SequenceEqual(correction.ExpectedReplacedText.AsSpan()))
        {
            return null;
        }

        var postBoundaryText = preBoundaryText.Insert(preBoundaryCaret, boundary);
        var postBoundaryCaret = preBoundaryCaret + boundary.Length;
        // Because ReplacementEnd equals the old caret, the suffix taken from ReplacementEnd keeps
        // the newly inserted boundary after the replacement.
        var correctedText = postBoundaryText[..correction.ReplacementStart]
            + correction.ExactReplacement
            + postBoundaryText[correction.ReplacementEnd..];
        var correctedCaret = postBoundaryCaret
            + correction.ExactReplacement.Length
            - correction.ExpectedReplacedText.Length;
        var correctedEnd = correction.ReplacementStart + correction.ExactReplacement.Length;
        return new CorrectionTextState(
            postBoundaryText,
            postBoundaryCaret,
            correctedText,
            correctedCaret,
            correctedEnd);
    }

    /// <summary>
    /// Undoes a correction only if the text still holds the replacement token followed by the
    /// boundary, ending exactly at the expected caret. Otherwise it returns null. With "a lot.",
    /// start 0, end 5 and boundary ".", tokenStart is 6 and the original "alot" is restored.
    /// </summary>
    internal static (string Text, int Caret)? Reverse(CorrectionReversalLease lease)
    {
        var tokenStart = lease.CorrectedEnd + lease.Boundary.Length;
        // The checks give start <= end <= tokenStart <= length, so both span reads below stay in
        // range.
        if (lease.ReplacementStart < 0
            || lease.CorrectedEnd < lease.ReplacementStart
            || tokenStart != lease.ExpectedCaret
            || tokenStart > lease.ExpectedText.Length
            || !lease.ExpectedText.AsSpan(
                    lease.ReplacementStart,
                    lease.CorrectedEnd - lease.ReplacementStart)
                .SequenceEqual(lease.ReplacementToken.AsSpan())
            || !lease.ExpectedText.AsSpan(lease.CorrectedEnd, lease.Boundary.Length)
                .SequenceEqual(lease.Boundary.AsSpan()))
        {
            return null;
        }

        // The restored region uses whatever boundary ReversalPreservedBoundary returns, not
        // necessarily the typed one, and the caret is placed right after it.
        var replacementBoundary = UniversalWritingCoordinator.ReversalPreservedBoundary(lease.Boundary);
        var restoredRegion = lease.OriginalToken + replacementBoundary;
        var text = lease.ExpectedText[..lease.ReplacementStart]
            + restoredRegion
            + lease.ExpectedText[tokenStart..];
        return (text, lease.ReplacementStart + restoredRegion.Length);
    }
}
