/*
 * Runs an MSAA writing-capability read on a thread-pool task under a caller-given timeout, and
 * allows only one unfinished read at a time. ReadAsync reports Busy while an earlier read still
 * runs. It reports TimedOut when the delay wins and Completed with the result otherwise. The
 * in-flight slot clears when the task finishes, not when the caller stops waiting, so a timed-out
 * read keeps later calls Busy until it ends. Read failures become an "MSAA_UNAVAILABLE" rejection
 * with a failure observation.
 */
namespace Galdeto.IntelliSense.Host;

internal sealed record MsaaCapabilityProbeResult(
    MsaaWritingCapability? Capability,
    string? RejectionReason,
    MsaaCapabilityObservation Observation);

internal sealed record MsaaCapabilityProbeRead(
    MsaaCapabilityProbeDisposition Disposition,
    MsaaCapabilityProbeResult? Result,
    Task<MsaaCapabilityProbeResult>? Completion);

internal sealed class BoundedMsaaCapabilityProbe
{
    private readonly Func<KeyboardEpochTarget, MsaaCapabilityProbeResult> reader;
    private readonly object gate = new();
    private Task<MsaaCapabilityProbeResult>? inFlight;
    /// <summary>
    /// A null reader falls back to ReadCapability.
    /// </summary>
    internal BoundedMsaaCapabilityProbe(Func<KeyboardEpochTarget, MsaaCapabilityProbeResult>? reader = null)
    {
        this.reader = reader ?? ReadCapability;
    }

    /// <summary>
    /// A new observation with every field null or false, built on each access for failure results.
    /// </summary>
    private static MsaaCapabilityObservation FailureObservation =>
        new(null, null, false, null, null, false, false, false, false, false, false, false);

    internal async Task<MsaaCapabilityProbeRead> ReadAsync(KeyboardEpochTarget target, int timeoutMs)
    {
        if (timeoutMs < 1) throw new ArgumentOutOfRangeException(nameof(timeoutMs));
        Task<MsaaCapabilityProbeResult> operation;
        lock (gate)
        {
            if (inFlight is { IsCompleted: false })
                return new(MsaaCapabilityProbeDisposition.Busy, null, null);
            operation = inFlight = Task.Run(() => reader(target));
            // Ownership ends exactly with the completed operation; it is independent of
            // caller cancellation and contains no capability policy.
            operation.ContinueWith(completed =>
            {
                // The identity check matters because a new call may see this task completed and
                // replace the slot before this continuation runs.
                lock (gate) { if (ReferenceEquals(inFlight, completed)) inFlight = null; }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        var winner = await Task.WhenAny(operation, Task.Delay(timeoutMs)).ConfigureAwait(false);
        if (!ReferenceEquals(winner, operation))
            return new(MsaaCapabilityProbeDisposition.TimedOut, null, operation);
        MsaaCapabilityProbeResult result;
        // Awaiting rethrows a fault from an injected reader, and that fault is mapped to the same
        // failure result the default reader returns.
        try { result = await operation.ConfigureAwait(false); }
        catch { result = new(null, "MSAA_UNAVAILABLE", FailureObservation); }
        return new(MsaaCapabilityProbeDisposition.Completed, result, operation);
    }

    internal bool InFlightForTest {
        get { lock (gate) return inFlight is { IsCompleted: false }; }
    }

    private static MsaaCapabilityProbeResult ReadCapability(KeyboardEpochTarget target)
    {
        try
        {
            var capability = MsaaWritingCapabilityReader.Read(target, out var reason, out var observation);
            return new(capability, reason, observation);
        }
        catch { return new(null, "MSAA_UNAVAILABLE", FailureObservation); }
    }
}
