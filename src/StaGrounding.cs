namespace Galdeto.IntelliSense.Host;

/// <summary>
/// Focused UI Automation grounding runs in the multithreaded apartment only. A UIA client call made
/// on an STA thread pumps messages while it waits, so it can re-enter the host and deadlock against
/// the host's own windows; UiaMtaWorker keeps its reads on an MTA thread for the same reason.
/// </summary>
internal static class StaGrounding
{
    /// <summary>
    /// A thread whose apartment is not chosen yet joins the MTA. A thread already in the STA cannot
    /// leave it, so grounding there is refused with InvalidOperationException.
    /// </summary>
    internal static void EnsureMta()
    {
        var thread = Thread.CurrentThread;
        if (thread.GetApartmentState() == ApartmentState.MTA) return;
        if (!thread.TrySetApartmentState(ApartmentState.MTA))
            throw new InvalidOperationException("focused_uia_grounding_requires_mta");
    }
}
