/*
 * Immutable records carry edit results and caret or placement geometry. A lock-guarded gate merges
 * refresh requests so at most one refresh runs at once.
 */
namespace Galdeto.IntelliSense.Host;
internal sealed record NativeEditReplacementResult(NativeEditReplacementStatus Status,string? Text,int Caret);
internal sealed record PhysicalBounds(double X,double Y,double Width,double Height);
internal sealed record FocusedCaretGeometryRequest(string EpochId,KeyboardEpochTarget Target,string StableCarrierId,long InputSequence,bool AllowUiaFallback);
internal sealed record FocusedCaretGeometry(string EpochId,KeyboardEpochTarget Target,string StableCarrierId,long InputSequence,PhysicalBounds? CaretBounds,string Source);
internal sealed record VisualPlacementGeometry(string EpochId,KeyboardEpochTarget Target,long InputSequence,long OperationSequence,PhysicalBounds? Bounds,string Source);
internal sealed class CaretGeometryRefreshGate{readonly object sync=new();private bool pending,inFlight;
/// <summary>
/// Returns true only when nothing was pending or running, so repeated requests wake the worker
/// once.
/// </summary>
internal bool Request(){lock(sync){var wake=!pending&&!inFlight;pending=true;return wake;}}
internal bool TryBegin(){lock(sync){if(!pending||inFlight)return false;pending=false;inFlight=true;return true;}}
/// <summary>
/// Returns true when a request arrived during the run, telling the caller to TryBegin again.
/// </summary>
internal bool Complete(){lock(sync){if(!inFlight)return false;inFlight=false;return pending;}}
internal void CancelPending(){lock(sync)pending=false;}}
