using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace Galdeto.IntelliSense.Host;

internal static partial class Program
{
    /// <summary>
    /// The arguments choose the mode. With none of the mode arguments the process is the host:
    /// overlays, strip, coordinator and tray, running until the parent sends shutdown or closes
    /// standard input. `--debug` adds the debug window to the host; `--protocol-self-test` leaves
    /// the mode as it is and only reports parse exceptions on standard error. `--launcher` and
    /// `--product-setup` (with `--restore-purchase`) show one window and write its selection;
    /// `--self-test` runs the built-in self-tests; `--settings-preview DIR` renders the settings
    /// window into DIR. The self-tests and the preview create their own Application, so none is
    /// created for them here.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args)
    {
        if (HasArgument(args, "--self-test"))
        {
            string? failed = HybridCompletionSelfTest.RunAll();
            Console.Out.WriteLine(JsonSerializer.Serialize(new { selfTest = failed is null ? "PASSED" : "FAILED", failed }));
            return failed is null ? 0 : 1;
        }
        int previewIndex = Array.FindIndex(args, argument => string.Equals(argument, "--settings-preview", StringComparison.OrdinalIgnoreCase));
        if (previewIndex >= 0)
        {
            if (previewIndex + 1 >= args.Length)
            {
                Console.Error.WriteLine("settings_preview_directory_required");
                return 2;
            }
            return SettingsPreview.Run(args[previewIndex + 1]);
        }
        // Commands and initial states arrive as UTF-8, whatever code page a console would have.
        Console.SetIn(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)));
        bool launcher = HasArgument(args, "--launcher");
        bool window = launcher || HasArgument(args, "--product-setup");
        JsonObject? line;
        IntellisenseLauncherInitialState? windowState = null;
        TrayControlInitialState? trayState = null;
        try
        {
            line = HostStartLine.ReadInitialStateLine(Console.In);
            if (window)
            {
                windowState = HostStartLine.ParseInitialState(line, IntellisenseLauncherInitialState.Default, HostStartLine.LicenceValues);
            }
            else
            {
                trayState = HostStartLine.ParseInitialState<TrayControlInitialState>(line, null);
            }
        }
        catch (JsonException)
        {
            Console.Error.WriteLine("initial_state_invalid");
            return 2;
        }
        // Runs before the Application or any window is created.
        NativeMethods.EnsurePerMonitorV2();
        var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        if (windowState is not null)
        {
            return launcher
                ? RunWindow(application, new IntellisenseLauncherWindow(windowState), shown => shown.Selection)
                : RunWindow(application, new IntellisenseProductSetupWindow(windowState, restorePurchase: HasArgument(args, "--restore-purchase")), shown => shown.Selection);
        }
        return RunHost(application, trayState!, HostStartLine.RequestedTheme(line), HasArgument(args, "--debug"));
    }

    /// <summary>
    /// The selection is written once the window has closed, as one line, and not at all when the
    /// window closed without a choice. The process then ends with 0.
    /// </summary>
    private static int RunWindow<TWindow>(Application application, TWindow window, Func<TWindow, IntellisenseLauncherSelection?> selection)
        where TWindow : Window
    {
        window.Closed += (_, _) =>
        {
            if (selection(window) is { } chosen)
            {
                Console.Out.WriteLine(HostStartLine.SelectionLine(chosen));
                Console.Out.Flush();
            }
            application.Shutdown(0);
        };
        application.Run(window);
        return 0;
    }

    /// <summary>
    /// The tray and the floating button show one companion state: the tray's menu item drives the
    /// strip, and a change made on the strip is shown in the tray. The strip's menu asks the tray
    /// for Settings, pause and exit, as the tray's own menu does. The coordinator's RequestShutdown
    /// ends the Application; the tray is released once the dispatcher loop has returned.
    /// </summary>
    private static int RunHost(Application application, TrayControlInitialState trayState, string theme, bool debug)
    {
        var overlay = new SuggestionOverlay(theme);
        var strip = new PredictionStripOverlay(theme);
        var coordinator = new UniversalWritingCoordinator(overlay, strip, debug ? new IntellisenseDebugWindowHost() : null);
        var tray = new TrayControlSurface(trayState);
        try
        {
            tray.AttachCompanion(() => strip.CompanionVisible, visible => strip.SetCompanionVisible(visible));
            strip.CompanionVisibilityChanged += visible => tray.SetCompanionVisibleState(visible, showRestoreHint: !visible);
            strip.SettingsRequested += tray.Show;
            strip.PauseToggleRequested += tray.RequestPauseToggle;
            strip.ExitRequested += tray.RequestExit;
            coordinator.Start();
            tray.Start();
            tray.MarkHostReady();
            return application.Run();
        }
        finally
        {
            tray.Dispose();
            coordinator.Dispose();
        }
    }

    private static bool HasArgument(string[] args, string name)
    {
        return args.Contains(name, StringComparer.OrdinalIgnoreCase);
    }
}
