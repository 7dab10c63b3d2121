using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable
{
    // The WPF UI thread that created the coordinator. Overlay, strip and every presentation
    // state change run on it.
    private readonly Dispatcher dispatcher;
    private readonly SuggestionOverlay overlay;
    private readonly PredictionStripOverlay predictionStrip;
    private readonly IntellisenseDebugWindowHost? debugWindow;
    private readonly UiaMtaWorker uiaWorker;
    private readonly PendingPreparations pendingPreparations = new();
    private bool paused;
    // The focused-UIA surface last published for the open field, or null with no open field.
    private UiaSnapshot? current;
    // The suggestion that is shown and may be accepted. It is set only after presentation
    // succeeded.
    private PreparedSuggestion? prepared;
    // Non-zero once shutdown was requested; read through `stopping`.
    private int shutdownRequested;
    private bool disposed;
    private bool started;

    /// <summary>
    /// Runs on the WPF UI thread, whose dispatcher becomes the coordinator's. Nothing watches
    /// input or reads commands until Start.
    /// </summary>
    internal UniversalWritingCoordinator(
        SuggestionOverlay overlay,
        PredictionStripOverlay predictionStrip,
        IntellisenseDebugWindowHost? debugWindow)
    {
        dispatcher = Dispatcher.CurrentDispatcher;
        this.overlay = overlay;
        this.predictionStrip = predictionStrip;
        this.debugWindow = debugWindow;
        uiaWorker = new UiaMtaWorker();
        correctionFlash = new CorrectionFlashOverlay();
        overlay.PopupActionRequested += OnPopupAction;
        overlay.RecallSourceNavigationRequested += NavigateRecallSource;
        overlay.RecallSourceDismissRequested += DismissRecallSource;
        overlay.FieldRecallActionRequested += OnFieldRecallAction;
        overlay.RecallTextSelectionChanged += (start, end) =>
        {
            if (recallSelection is not { } selection) return;
            selection.SelectTextRange(start, end);
            PublishRecallSelectionState(selection);
        };
        // The parent answers with popup_placement_hint.
        overlay.PixelPlacementRequested += request => HostProtocol.Write("popup_placement_request", request);
        overlay.PrivateDebugStateChanged += (stage, detail) => QueuePrivateDebug("overlay_" + stage, detail);
        predictionStrip.PresentationFailed += HandlePredictionStripPresentationFailure;
        predictionStrip.PrivateDebugStateChanged += (stage, detail) => QueuePrivateDebug("strip_" + stage, detail);
    }

    /// <summary>
    /// Runs once. Windows get their capture exclusion before anything is shown, then the hooks go
    /// in, the command reader starts on standard input and the first read of the focused field is
    /// queued. End of input requests shutdown.
    /// </summary>
    internal void Start()
    {
        if (started || disposed || stopping)
        {
            return;
        }
        started = true;
        overlay.InitializeCaptureSafety();
        predictionStrip.InitializeCaptureSafety();
        predictionStrip.StartCompanion();
        correctionFlash.InitializeCaptureSafety();
        InstallInputHooks();
        HostProtocol.StartCommandReader(
            Console.In,
            action => dispatcher.InvokeAsync(action).Task,
            ApplyCommand,
            pendingPreparations,
            RequestShutdown);
        QueueRead("start");
    }

    /// <summary>
    /// Safe from any thread and idempotent: only the first request disposes the coordinator and
    /// ends the WPF Application, on the dispatcher.
    /// </summary>
    private void RequestShutdown()
    {
        if (Interlocked.Exchange(ref shutdownRequested, 1) != 0)
        {
            return;
        }
        pendingPreparations.CancelAll();
        dispatcher.BeginInvoke(DispatcherPriority.Send, () =>
        {
            Dispose();
            Application.Current?.Shutdown();
        });
    }

    /// <summary>
    /// Runs on the dispatcher and only once. The hooks go first, so no input reaches a
    /// coordinator that is being torn down; the worker, windows and debug window follow.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        Volatile.Write(ref disposed, true);
        UninstallInputHooks();
        pendingPreparations.CancelAll();
        recallSourceRequestTimer?.Stop();
        CancelCorrectionFeedback();
        uiaWorker.Dispose();
        overlay.ClearNow();
        overlay.Close();
        predictionStrip.Dispose();
        correctionFlash.Close();
        debugWindow?.Dispose();
    }

    /// <summary>
    /// Application ids, field epochs and recall handles are bounded by this many UTF-16 units.
    /// </summary>
    private const int MaximumApplicationIdUtf16 = 256;

    /// <summary>
    /// Bounds of recall payloads. Segments and passage length are those a RecallSourceView may
    /// hold; source references per candidate row share the 128 bound of candidates per suggestion.
    /// </summary>
    private static class Limits
    {
        internal const int MaximumRecallSegmentsPerView = RecallSourceView.MaximumSegmentCount;
        internal const int MaximumPassageCharacters = RecallSourceView.MaximumPayloadUtf16;
        internal const int MaximumRecallSourceReferences = 128;
    }

    /// <summary>
    /// The application id of a process, as focused reads name it.
    /// </summary>
    private static string ApplicationId(int processId) => UiaSnapshotReader.ApplicationId(processId);

    /// <summary>
    /// Milliseconds on the performance counter, the monotonic clock the parent also stamps
    /// visual captures with. It never goes back and ignores wall-clock changes.
    /// </summary>
    internal static double MonotonicMs() => Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency;

    /// <summary>
    /// A required string property: null when the property is missing, is not a JSON string, is
    /// longer than maximumUtf16 UTF-16 units, or is empty while emptyAllowed is false.
    /// </summary>
    internal static string? Text(JsonElement value, string property, int maximumUtf16, bool emptyAllowed = false)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty(property, out JsonElement element) ||
            element.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        string? text = element.GetString();
        return text is null || text.Length > maximumUtf16 || (!emptyAllowed && text.Length == 0) ? null : text;
    }

    /// <summary>
    /// An optional string property read leniently: a missing, JSON null or invalid value all give
    /// null, so a bad optional value counts as absent.
    /// </summary>
    internal static string? OptionalText(JsonElement value, string property, int maximumUtf16)
        => TryOptionalText(value, property, maximumUtf16, out string? text) ? text : null;

    /// <summary>
    /// An optional string property read strictly: missing or JSON null is valid and gives null;
    /// a present value must be a non-empty string of at most maximumUtf16 UTF-16 units, or the
    /// result is false.
    /// </summary>
    internal static bool TryOptionalText(JsonElement value, string property, int maximumUtf16, out string? text)
    {
        text = null;
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty(property, out JsonElement element) ||
            element.ValueKind == JsonValueKind.Null)
        {
            return value.ValueKind == JsonValueKind.Object;
        }
        text = Text(value, property, maximumUtf16);
        return text is not null;
    }

    /// <summary>
    /// Text that is echoed in protocol events and shown as a caption must be non-empty, well-formed
    /// UTF-16 (no lone surrogate) and free of control characters, tabs and line breaks included.
    /// </summary>
    internal static bool ProtocolTextSafe(string value)
    {
        if (value.Length == 0) return false;
        for (var index = 0; index < value.Length; index++)
        {
            char character = value[index];
            if (char.IsHighSurrogate(character))
            {
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1])) return false;
                index++;
            }
            else if (char.IsLowSurrogate(character) || char.IsControl(character))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// An object property {x, y, width, height} in physical pixels. Other properties (such as
    /// coordinateSpace) are ignored. Any missing or non-numeric value, a non-finite number or a
    /// negative size gives null.
    /// </summary>
    internal static PhysicalBounds? Bounds(JsonElement value, string property)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty(property, out JsonElement bounds) ||
            bounds.ValueKind != JsonValueKind.Object ||
            !Coordinate(bounds, "x", out double x) ||
            !Coordinate(bounds, "y", out double y) ||
            !Coordinate(bounds, "width", out double width) ||
            !Coordinate(bounds, "height", out double height) ||
            width < 0 ||
            height < 0)
        {
            return null;
        }
        return new PhysicalBounds(x, y, width, height);

        static bool Coordinate(JsonElement bounds, string name, out double number)
        {
            number = 0;
            return bounds.TryGetProperty(name, out JsonElement element) &&
                element.ValueKind == JsonValueKind.Number &&
                element.TryGetDouble(out number) &&
                double.IsFinite(number);
        }
    }

    /// <summary>
    /// Private debug state carries field text, so it leaves the host only when the debug window
    /// runs. It is written off the caller's thread, in order, on its own lane, so hook callbacks
    /// never wait on standard output.
    /// </summary>
    private void QueuePrivateDebug(string stage, object detail)
    {
        if (debugWindow is null) return;
        _ = HostProtocol.QueueAsync(
            "private_debug",
            () => HostProtocol.Write("private_debug", new { stage, detail }),
            "private_debug");
    }

    /// <summary>
    /// Input times are GetTickCount milliseconds that wrap after 49.7 days, so they are compared
    /// through their signed difference: an event at or after the epoch start is not older than
    /// it. A start time of 0 is unknown and bounds nothing.
    /// </summary>
    internal static bool NativeObjectFocusAtOrAfterEpoch(uint eventTime, uint epochStartedAtInputTime)
        => epochStartedAtInputTime == 0 || unchecked((int)(eventTime - epochStartedAtInputTime)) >= 0;

    /// <summary>
    /// A focus event belongs to the target only when it names the target's focused native window,
    /// under the target's foreground root, in the target's process. A null target matches nothing.
    /// </summary>
    internal static bool NativeObjectFocusMatchesCurrentTarget(
        KeyboardEpochTarget? target,
        long hwnd,
        long rootHwnd,
        int processId)
    {
        return target is not null &&
            hwnd != 0 &&
            hwnd == target.NativeFocusHwnd &&
            rootHwnd == target.ForegroundHwnd &&
            processId == target.ProcessId;
    }

    /// <summary>
    /// A re-announcement names the same accessible object as the earlier stamp: window, root,
    /// process, object id and child id. Epoch, thread and event time do not take part, so a
    /// delayed duplicate still counts. No earlier stamp means no re-announcement.
    /// </summary>
    internal static bool NativeObjectFocusReannouncesSameObject(
        NativeObjectFocusEventStamp? previous,
        NativeObjectFocusEventStamp next)
    {
        return previous is not null &&
            previous.Hwnd == next.Hwnd &&
            previous.RootHwnd == next.RootHwnd &&
            previous.ProcessId == next.ProcessId &&
            previous.ObjectId == next.ObjectId &&
            previous.ChildId == next.ChildId;
    }

    /// <summary>
    /// The field still holds the candidate's range: the caret is at the expected caret and the
    /// text between ReplacementStart and ReplacementEnd is exactly ExpectedReplacedText. The bounds
    /// checks precede the slice, so a range outside the text gives false rather than throwing.
    /// </summary>
    internal static bool RangeMatches(UiaSnapshot snapshot, PreparedCandidate candidate, int expectedCaret)
    {
        return snapshot.Caret == expectedCaret &&
            candidate.ReplacementStart >= 0 &&
            candidate.ReplacementEnd >= candidate.ReplacementStart &&
            candidate.ReplacementEnd <= snapshot.Text.Length &&
            snapshot.Text.AsSpan(candidate.ReplacementStart, candidate.ReplacementEnd - candidate.ReplacementStart)
                .SequenceEqual(candidate.ExpectedReplacedText.AsSpan());
    }

    /// <summary>
    /// Undoing a correction keeps the boundary the user typed after the word: reversal restores
    /// only the token, so the boundary comes back unchanged and the caret stays after it.
    /// </summary>
    internal static string ReversalPreservedBoundary(string boundary) => boundary;
}
